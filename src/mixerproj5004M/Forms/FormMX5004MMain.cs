/*
 * Edits a four-window device's settings through an MX5004MComm connection, using text keys such as
 * "WIN.A.POS" built from window letters and 1-based slot numbers. ReadDevice pulls the device's
 * values into the controls with bUpdating set, so the SelectedIndexChanged handlers do not send
 * them back. The click handlers write single values through SetReg. The window layout is held in
 * winRect and order: layout buttons rewrite both, SendLayout sends them, and ShowLayout redraws
 * both canvases from them. focusWin, advanceWin and cropWin select which window A-D the Output,
 * Advance and Crop tabs act on.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using jrd001UILib;
using miserdev5004M.Properties;

namespace mixerdev5004M.Forms
{
    public partial class FormMX5004MMain : Form
    {
        /// <summary>
        /// Maps window index 0-3 to its key letter; index 2 gives keys such as "WIN.C.SRC", and the
        /// letters also make up the order string.
        /// </summary>
        private const string WinKeys = "ABCD";
        /// <summary>
        /// Window rectangles, the PAP tables, the PIP placement and the position range check are
        /// all in these canvas units.
        /// </summary>
        private const int CanvasWidth = FrameControlContainer.CanvasWidth, CanvasHeight = FrameControlContainer.CanvasHeight;
        /// <summary>
        /// Pairs by index with AddressControls, so both lists must keep the same IP, mask, gateway,
        /// DNS1, DNS2 order.
        /// </summary>
        private static readonly string[] AddressKeys = { "NET.IP", "NET.MASK", "NET.GW", "NET.DNS1", "NET.DNS2" };
        /// <summary>
        /// The index in this list is the number sent as OUT.RES and read back by SelectFromDevice,
        /// so reordering changes what each number means.
        /// </summary>
        private static readonly string[] OutputResolutions = { "3840x2160 60Hz", "3840x2160 30Hz", "1920x1080 60Hz", "1920x1080 50Hz", "1280x720 60Hz" };

        // PAP1-PAP5: hs, he, vs, ve of windows A-D
        private static readonly int[][,] PapLayouts =
        {
            new[,] { { 0, 1920, 0, 1080 }, { 1920, 3840, 0, 1080 }, { 0, 1920, 1080, 2160 }, { 1920, 3840, 1080, 2160 } },
            new[,] { { 0, 2880, 0, 2160 }, { 2880, 3840, 0, 720 }, { 2880, 3840, 720, 1440 }, { 2880, 3840, 1440, 2160 } },
            new[,] { { 0, 3840, 0, 1620 }, { 0, 1280, 1620, 2160 }, { 1280, 2560, 1620, 2160 }, { 2560, 3840, 1620, 2160 } },
            new[,] { { 0, 960, 0, 2160 }, { 960, 1920, 0, 2160 }, { 1920, 2880, 0, 2160 }, { 2880, 3840, 0, 2160 } },
            new[,] { { 0, 3840, 0, 540 }, { 0, 3840, 540, 1080 }, { 0, 3840, 1080, 1620 }, { 0, 3840, 1620, 2160 } },
        };

        /// <summary>
        /// The only device connection; SetReg sends nothing while it is closed.
        /// </summary>
        private readonly MX5004MComm comm = new MX5004MComm();
        /// <summary>
        /// Chooses between the USB port and the network address; it can be toggled only while
        /// disconnected.
        /// </summary>
        private bool usb;
        private string deviceIP, comPort;
        private int devicePort;
        /// <summary>
        /// Rectangles of windows A-D in canvas units, indexed like WinKeys.
        /// </summary>
        private readonly Rectangle[] winRect = new Rectangle[4];
        /// <summary>
        /// Stacking order as window letters. The layout buttons keep it a permutation of "ABCD",
        /// while ReadDevice and custom layouts take it as the device returns it.
        /// </summary>
        private string order = "ABCD";
        /// <summary>
        /// Window index each tab works on; all start at window A.
        /// </summary>
        private int focusWin, advanceWin, cropWin;
        /// <summary>
        /// Which output, 1 or 2, the Crop tab's visibility flags belong to.
        /// </summary>
        private int cropOutput = 1;
        /// <summary>
        /// True only while ReadDevice fills controls, so that handlers checking it do not echo
        /// values to the device.
        /// </summary>
        private bool bUpdating;
        /// <summary>
        /// Raw bytes of the chosen picture, kept until SplashProcess uploads them unchanged.
        /// </summary>
        private byte[] backgroundData;

        public FormMX5004MMain()
        {
            InitializeComponent();
            // Both canvases share one FrameChanged handler, which finds the canvas from sender.
            frameControlContainerOutput1.FrameSelected += frameControlContainerOutput1_FrameSelected;
            frameControlContainerOutput1.FrameChanged += frameControlContainer_FrameChanged;
            frameControlContainerOutput2.FrameSelected += frameControlContainerOutput2_FrameSelected;
            frameControlContainerOutput2.FrameChanged += frameControlContainer_FrameChanged;
        }

        /// <summary>
        /// Each of these array properties builds a new array on every read, but always with the
        /// same control references in window or field order. Array.IndexOf(array, sender) therefore
        /// gives the clicked window's index.
        /// </summary>
        private ComboBox[] SourceCombos
        {
            get { return new[] { comboBoxSourceWinA, comboBoxSourceWinB, comboBoxSourceWinC, comboBoxSourceWinD }; }
        }

        private PictureBox[] T1SelWins
        {
            get { return new[] { pictureBoxT1SelWin1, pictureBoxT1SelWin2, pictureBoxT1SelWin3, pictureBoxT1SelWin4 }; }
        }

        private PictureBox[] T2SelWins
        {
            get { return new[] { pictureBoxT2SelWin1, pictureBoxT2SelWin2, pictureBoxT2SelWin3, pictureBoxT2SelWin4 }; }
        }

        private PictureBox[] T3SelWins
        {
            get { return new[] { pictureBoxT3SelWin1, pictureBoxT3SelWin2, pictureBoxT3SelWin3, pictureBoxT3SelWin4 }; }
        }

        private CheckBox[] OsdBoxes
        {
            // Order matches the four comma-separated flags of a window's ".OSD" value.
            get { return new[] { checkBoxWindowOSD, checkBoxWindowLabel, checkBoxWindowBorder, checkBoxWindowSource }; }
        }

        private CheckBox[] CropWinBoxes
        {
            get { return new[] { Crop_WinA, Crop_WinB, Crop_WinC, Crop_WinD }; }
        }

        private TextBox[] CropBoxes
        {
            // Order matches fields 1-4 of a ".CROP" value: x, y, width, height.
            get { return new[] { Crop_HStart, Crop_VStart, Crop_Width, Crop_Height }; }
        }

        private TextBox[] LabelTextBoxes
        {
            get { return new[] { textBoxCustomTextWin1, textBoxCustomTextWin2, textBoxCustomTextWin3, textBoxCustomTextWin4 }; }
        }

        private TextBox[] SourceTextBoxes
        {
            get { return new[] { textBoxCustomTextSource1, textBoxCustomTextSource2, textBoxCustomTextSource3, textBoxCustomTextSource4 }; }
        }

        private IPAddressControlLib.IPAddressControl[] AddressControls
        {
            get { return new[] { ipAddress, maskAddress, gatewayAddress, PrimaryDNSAddress, SecondDNSAddress }; }
        }

        private static string Flags(IEnumerable<CheckBox> boxes)
        {
            // Four boxes checked, unchecked, checked, checked give "1,0,1,1".
            return string.Join(",", boxes.Select(b => b.Checked ? "1" : "0"));
        }

        private static string PosText(Rectangle r)
        {
            // Uses the hs,he,vs,ve order of PapLayouts; a rectangle at 0,0 sized 1920x1080 gives
            // "0,1920,0,1080".
            return r.Left + "," + r.Right + "," + r.Top + "," + r.Bottom;
        }

        private static Rectangle ParsePos(string text)
        {
            int[] v = text.Split(',').Select(int.Parse).ToArray();
            // Reverses PosText; fields 0 and 1 are left and right, and fields 2 and 3 are top and
            // bottom.
            return Rectangle.FromLTRB(v[0], v[2], v[1], v[3]);
        }

        private static void Highlight(PictureBox[] pictures, int selected)
        {
            for (int i = 0; i < pictures.Length; i++)
                pictures[i].BackColor = i == selected ? Color.Yellow : Color.Transparent;
        }

        private bool SetReg(string key, object value)
        {
            // Returns false without sending when disconnected; the value is sent as its ToString
            // text, so an int 3 becomes "3".
            return comm.IsOpen && comm.Set(key, value.ToString());
        }

        private int GetInt(string key)
        {
            int value;
            // A missing or non-numeric reply becomes -1, which callers treat as no value.
            return int.TryParse(comm.Get(key), out value) ? value : -1;
        }

        private void SelectFromDevice(ComboBox combo, string key)
        {
            int value = GetInt(key);
            // Out-of-range values, including -1, leave the combo's current selection as it is.
            if (value >= 0 && value < combo.Items.Count)
                combo.SelectedIndex = value;
        }

        private Size SourceSize(int source)
        {
            // A reply of "1920x1080" gives Size(1920, 1080). A null reply becomes "" and then a
            // single part, so the result is Size.Empty.
            string[] wh = (comm.Get("IN." + source + ".RES") ?? "").Split('x');
            int w, h;
            return wh.Length == 2 && int.TryParse(wh[0], out w) && int.TryParse(wh[1], out h) ? new Size(w, h) : Size.Empty;
        }

        /// <summary>The signal size of the window's source; false, with a message, when the window has none.</summary>
        private bool WindowSourceSize(int win, out Size size)
        {
            int source = GetInt("WIN." + WinKeys[win] + ".SRC");
            // Only source indexes 0-3 count. The input keys are 1-based, so index 0 reads
            // "IN.1.RES".
            bool hasSource = source >= 0 && source < 4;
            size = hasSource ? SourceSize(source + 1) : Size.Empty;
            if (!hasSource)
                MessageBox.Show("Window " + WinKeys[win] + " has no source.", Text);
            return hasSource;
        }

        private void UpdateTitle()
        {
            Text = "Quad-View Video Processor - " + (usb ? "USB " + comPort : "NET " + deviceIP + ":" + devicePort)
                + " - " + (comm.IsOpen ? "Connected" : "Disconnected");
        }

        private void ReadDevice()
        {
            // Set before any control changes; the finally block clears it even if a read throws
            // partway.
            bUpdating = true;
            try
            {
                SelectFromDevice(comboBoxOutputResolution, "OUT.RES");
                for (int i = 0; i < 4; i++)
                {
                    string win = "WIN." + WinKeys[i];
                    SelectFromDevice(SourceCombos[i], win + ".SRC");
                    string pos = comm.Get(win + ".POS");
                    // An empty reply keeps the window's previous rectangle.
                    if (!string.IsNullOrEmpty(pos))
                        winRect[i] = ParsePos(pos);
                    LabelTextBoxes[i].Text = comm.Get(win + ".TEXT");
                    SourceTextBoxes[i].Text = comm.Get("SRC." + (i + 1) + ".TEXT");
                }
                // A null reply keeps the current order.
                order = comm.Get("WIN.ORDER") ?? order;
                // Runs after all four positions and the order are read, so the canvases redraw
                // once with the full set.
                ShowLayout();
                SelectFromDevice(SwitchMode, "SW.MODE");
                // Wipe settings apply only to switch mode index 3.
                WipeMode.Enabled = SwitchMode.SelectedIndex == 3;
                SelectFromDevice(WipeMode, "SW.WIPE");
                int rot = GetInt("ROT");
                // A value outside 0-2, including -1 for no reply, leaves none of the three buttons
                // checked.
                radioButtonROT1.Checked = rot == 0;
                radioButtonROT2.Checked = rot == 1;
                radioButtonROT3.Checked = rot == 2;
                RES1080to4K.Checked = comm.Get("UP4K") == "1";
                RESYUV420.Checked = comm.Get("YUV420") == "1";

                ShowAdvanceWindow();
                checkBoxWindowTally.Checked = comm.Get("TALLY") == "1";
                SelectFromDevice(comboBoxAudioSource, "AUDIO.SRC");
                SelectFromDevice(comboBoxAudioChannel, "AUDIO.CH");
                AudioModeFull.Checked = comm.Get("AUDIO.MODE") == "1";
                AudioModeFix.Checked = !AudioModeFull.Checked;
                comboBoxAudioSource.Enabled = AudioModeFix.Checked;
                HDR_ON.Checked = comm.Get("HDR") == "1";
                HDR_OFF.Checked = !HDR_ON.Checked;
                SelectFromDevice(comboBoxBackground, "BG");
                // Only backgrounds 0-3 can be deleted; the same rule is applied when the user
                // picks one.
                buttonBackgroundDelete.Enabled = comboBoxBackground.SelectedIndex >= 0 && comboBoxBackground.SelectedIndex < 4;

                // Refreshes the Crop tab for the output and window already selected there.
                ShowCropOutput();
                ShowCropWindow();

                // EDID is read back only for a single input 0-3; "All Inputs" at index 4 or no
                // selection skips it.
                int input = comboBoxEDIDInitChannel.SelectedIndex;
                if (input >= 0 && input < 4)
                    SelectFromDevice(comboBoxEDIDInitSelect, "EDID." + (input + 1));

                IP_MODE_DHCP.Checked = comm.Get("NET.DHCP") == "1";
                IP_MODE_Static.Checked = !IP_MODE_DHCP.Checked;
                for (int i = 0; i < AddressKeys.Length; i++)
                {
                    AddressControls[i].Text = comm.Get(AddressKeys[i]);
                    // Addresses are editable only in static mode.
                    AddressControls[i].Enabled = IP_MODE_Static.Checked;
                }
                _Text_MAC.Text = comm.Get("NET.MAC");
            }
            finally
            {
                bUpdating = false;
            }
        }

        /// <summary>Both canvases, the focus window's numbers and the Layer pictures follow winRect and order.</summary>
        private void ShowLayout()
        {
            foreach (FrameControlContainer canvas in new[] { frameControlContainerOutput1, frameControlContainerOutput2 })
            {
                // Both canvases get identical frames; only their selection and visibility differ.
                for (int i = 0; i < 4; i++)
                    canvas.SetFrame(i, winRect[i]);
                canvas.Order = order;
            }
            PictureBox[] layers = { Layer1, Layer2, Layer3, Layer4 };
            for (int k = 0; k < 4; k++)
                layers[k].Image = (Image)Resources.ResourceManager.GetObject("Window" + order[k]);
            ShowFocusWindow();
        }

        private void SendLayout()
        {
            // Sends all four positions and then the order. It redraws even when disconnected,
            // because SetReg then does nothing.
            for (int i = 0; i < 4; i++)
                SetReg("WIN." + WinKeys[i] + ".POS", PosText(winRect[i]));
            SetReg("WIN.ORDER", order);
            ShowLayout();
        }

        private void FormMX5004MMain_Load(object sender, EventArgs e)
        {
            comboBoxOutputResolution.Items.AddRange(OutputResolutions);
            // Division choices 1-4, so SelectedIndex + 1 is the division count used by
            // ReadCropCells.
            for (int i = 1; i <= 4; i++)
            {
                comboBoxCropHArray.Items.Add(i.ToString());
                comboBoxCropVArray.Items.Add(i.ToString());
            }
            // Only the exact text "USB" selects USB. Missing settings fall back to the defaults
            // given, and a DevicePort that is not a number makes int.Parse throw.
            usb = ConfigurationManager.AppSettings["ConnectType"] == "USB";
            deviceIP = ConfigurationManager.AppSettings["DeviceIP"] ?? "127.0.0.1";
            devicePort = int.Parse(ConfigurationManager.AppSettings["DevicePort"] ?? "5004");
            comPort = ConfigurationManager.AppSettings["ComPort"] ?? "COM3";
            // Shows the first PAP layout until a device is read.
            SetPapLayout(PapLayouts[0]);
            ShowLayout();
            UpdateTitle();
        }

        private void FormMX5004MMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            comm.Close();
        }

        private void pictureBoxConnectState_Click(object sender, EventArgs e)
        {
            // The same picture toggles the connection; a successful open immediately loads the
            // device's settings.
            if (comm.IsOpen)
                comm.Close();
            else if (comm.Open(usb, deviceIP, devicePort, comPort))
                ReadDevice();
            else
                MessageBox.Show("Cannot connect to the device: " + comm.LastError, Text);
            UpdateTitle();
        }

        private void pictureBoxConnectType_Click(object sender, EventArgs e)
        {
            if (comm.IsOpen)
            {
                MessageBox.Show("Disconnect before changing the connection type.", Text);
                return;
            }
            // Allowed only while disconnected, so the title always names the type of the open
            // connection.
            usb = !usb;
            UpdateTitle();
        }

        private void pictureBoxRefresh_Click(object sender, EventArgs e)
        {
            if (comm.IsOpen)
                ReadDevice();
            else
                MessageBox.Show("No device is connected.", Text);
        }

        private void pictureBoxInfo_Click(object sender, EventArgs e)
        {
            if (comm.IsOpen)
                MessageBox.Show("Model: " + comm.Get("INFO.MODEL") + "\nFirmware: " + comm.Get("INFO.FW") + "\nMAC: " + comm.Get("NET.MAC"), Text);
            else
                MessageBox.Show("No device is connected.", Text);
        }

        private void pictureBoxIPConfigure_Click(object sender, EventArgs e)
        {
            tabControlFunction.SelectedTab = tabPageNet;
        }

        private void tabControlFunction_Selecting(object sender, TabControlCancelEventArgs e)
        {
            if (comm.IsOpen)
                return;
            // Canceling Selecting keeps the current tab while disconnected.
            e.Cancel = true;
            MessageBox.Show("Please connect to the device first.", Text);
        }

        private void tabControlFunction_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Each tab change reloads every setting from the device.
            if (comm.IsOpen)
                ReadDevice();
        }

        // ---- Output Setting ----

        private void comboBoxSourceWin_SelectedIndexChanged(object sender, EventArgs e)
        {
            // IndexOf on sender gives the window, so one handler serves all four source combos.
            if (!bUpdating)
                SetReg("WIN." + WinKeys[Array.IndexOf(SourceCombos, sender)] + ".SRC", ((ComboBox)sender).SelectedIndex);
        }

        private void pictureBoxPAPDef_Click(object sender, EventArgs e)
        {
            // The five PAP pictures map in order to rows of PapLayouts.
            SetPapLayout(PapLayouts[Array.IndexOf(new[] { pictureBoxPAP1, pictureBoxPAP2, pictureBoxPAP3, pictureBoxPAP4, pictureBoxPAP5 }, sender)]);
            SendLayout();
        }

        private void SetPapLayout(int[,] layout)
        {
            for (int i = 0; i < 4; i++)
                winRect[i] = Rectangle.FromLTRB(layout[i, 0], layout[i, 2], layout[i, 1], layout[i, 3]);
            order = "ABCD";
        }

        private void pictureBoxPIPDef_Click(object sender, EventArgs e)
        {
            // A full screen at the bottom; B, C, D quarter-size insets along the top, bottom, left or right edge,
            // 1/16 of the canvas from the edge and from each other.
            int edge = Array.IndexOf(new[] { pictureBoxPIP1, pictureBoxPIP2, pictureBoxPIP3, pictureBoxPIP4 }, sender);
            // On a 3840x2160 canvas, insets are 960x540 with gaps of 240 and 135. Edge 0 (top)
            // gives x = 240, 1440, 2640 at y = 135. Edge 3 (right) gives x = 2640 at y = 135, 810,
            // 1485.
            int w = CanvasWidth / 4, h = CanvasHeight / 4, gapX = CanvasWidth / 16, gapY = CanvasHeight / 16;
            winRect[0] = new Rectangle(0, 0, CanvasWidth, CanvasHeight);
            for (int k = 0; k < 3; k++)
            {
                // Edges 0 and 1 (top, bottom) lay the insets out in a row; edges 2 and 3 (left,
                // right) stack them in a column.
                int x = edge < 2 ? gapX + k * (w + gapX) : (edge == 2 ? gapX : CanvasWidth - gapX - w);
                int y = edge >= 2 ? gapY + k * (h + gapY) : (edge == 0 ? gapY : CanvasHeight - gapY - h);
                winRect[k + 1] = new Rectangle(x, y, w, h);
            }
            // A is last, and the comment above puts A at the bottom, so the first letter is the
            // top window.
            order = "BCDA";
            SendLayout();
        }

        private void pictureBoxFullScreenWin_Click(object sender, EventArgs e)
        {
            int i = Array.IndexOf(new[] { pictureBoxFullScreenWinA, pictureBoxFullScreenWinB, pictureBoxFullScreenWinC, pictureBoxFullScreenWinD }, sender);
            winRect[i] = new Rectangle(0, 0, CanvasWidth, CanvasHeight);
            // Moves the chosen letter to the front, making it the top window; window C with order
            // "ABCD" gives "CABD".
            order = WinKeys[i] + order.Replace(WinKeys[i].ToString(), "");
            SendLayout();
        }

        private void ShowFocusWindow()
        {
            Rectangle r = winRect[focusWin];
            // Shown as start and end edges, matching the fields read back by
            // pictureBoxFocusWinPosSize_Click.
            textBoxFocusWinHStart.Text = r.Left.ToString();
            textBoxFocusWinHEnd.Text = r.Right.ToString();
            textBoxFocusWinVStart.Text = r.Top.ToString();
            textBoxFocusWinVEnd.Text = r.Bottom.ToString();
            Highlight(T1SelWins, focusWin);
            frameControlContainerOutput1.SelectedIndex = focusWin;
        }

        private void pictureBoxT1SelWin_Click(object sender, EventArgs e)
        {
            focusWin = Array.IndexOf(T1SelWins, sender);
            ShowFocusWindow();
        }

        private void frameControlContainerOutput1_FrameSelected(object sender, EventArgs e)
        {
            focusWin = frameControlContainerOutput1.SelectedIndex;
            ShowFocusWindow();
        }

        private void pictureBoxFocusWinPosSize_Click(object sender, EventArgs e)
        {
            int hs, he, vs, ve;
            // TryParse failures or any range error reject the input. For example, 1920 to 1920
            // fails because start must be below end.
            if (!int.TryParse(textBoxFocusWinHStart.Text, out hs) || !int.TryParse(textBoxFocusWinHEnd.Text, out he)
                || !int.TryParse(textBoxFocusWinVStart.Text, out vs) || !int.TryParse(textBoxFocusWinVEnd.Text, out ve)
                || hs < 0 || hs >= he || he > CanvasWidth || vs < 0 || vs >= ve || ve > CanvasHeight)
            {
                MessageBox.Show("Enter whole numbers with 0 <= start < end <= " + CanvasWidth + " horizontally and <= " + CanvasHeight + " vertically.", Text);
                return;
            }
            // Only this window's position is sent; the order is unchanged.
            winRect[focusWin] = Rectangle.FromLTRB(hs, vs, he, ve);
            SetReg("WIN." + WinKeys[focusWin] + ".POS", PosText(winRect[focusWin]));
            ShowLayout();
        }

        private void frameControlContainer_FrameChanged(object sender, EventArgs e)
        {
            FrameControlContainer canvas = (FrameControlContainer)sender;
            int i = canvas.SelectedIndex;
            // The canvas reports the frame it changed through its selection, so winRect takes that
            // frame's new rectangle.
            winRect[i] = canvas.GetFrame(i);
            SetReg("WIN." + WinKeys[i] + ".POS", PosText(winRect[i]));
            ShowLayout();
        }

        private void trackBarPercent_Scroll(object sender, EventArgs e)
        {
            // Only the label follows the drag; the display ratio is applied when mouse capture
            // ends.
            labelPercent.Text = trackBarPercent.Value + "%";
        }

        private void trackBarPercent_MouseCaptureChanged(object sender, EventArgs e)
        {
            frameControlContainerOutput1.DisplayRatio = trackBarPercent.Value;
        }

        private void comboBoxOutputResolution_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (!bUpdating)
                SetReg("OUT.RES", comboBoxOutputResolution.SelectedIndex);
        }

        private void SwitchMode_SelectionChangeCommitted(object sender, EventArgs e)
        {
            // SelectionChangeCommitted fires only for user choices, so ReadDevice setting
            // SelectedIndex does not send this back.
            SetReg("SW.MODE", SwitchMode.SelectedIndex);
            WipeMode.Enabled = SwitchMode.SelectedIndex == 3;
        }

        private void WipeMode_SelectionChangeCommitted(object sender, EventArgs e)
        {
            SetReg("SW.WIPE", WipeMode.SelectedIndex);
        }

        private void pictureBoxSaveCustomizeLayout_Click(object sender, EventArgs e)
        {
            if (comboBoxSaveCustomLayout.SelectedIndex < 0)
            {
                MessageBox.Show("Choose a custom layout to save to.", Text);
                return;
            }
            // Saves four PosText positions and the order, joined by ';', such as
            // "0,1920,0,1080;...;ABCD", into slot index + 1.
            SetReg("LAYOUT." + (comboBoxSaveCustomLayout.SelectedIndex + 1), string.Join(";", winRect.Select(PosText)) + ";" + order);
        }

        private void pictureBoxPAPCustom_Click(object sender, EventArgs e)
        {
            int n = Array.IndexOf(new[] { pictureBoxPAPCustom1, pictureBoxPAPCustom2, pictureBoxPAPCustom3, pictureBoxPAPCustom4,
                pictureBoxPAPCustom5, pictureBoxPAPCustom6, pictureBoxPAPCustom7, pictureBoxPAPCustom8 }, sender) + 1;
            string layout = comm.Get("LAYOUT." + n);
            if (string.IsNullOrEmpty(layout))
            {
                MessageBox.Show("Custom Layout " + n + " is not saved.", Text);
                return;
            }
            // Reads the saved format back: parts 0-3 are positions and part 4 is the order.
            string[] parts = layout.Split(';');
            for (int i = 0; i < 4; i++)
                winRect[i] = ParsePos(parts[i]);
            order = parts[4];
            SendLayout();
        }

        private void radioButtonROT_Click(object sender, EventArgs e)
        {
            // The clicked button's index 0-2 is the value sent.
            SetReg("ROT", Array.IndexOf(new[] { radioButtonROT1, radioButtonROT2, radioButtonROT3 }, sender));
        }

        private void RES1080to4K_Click(object sender, EventArgs e)
        {
            SetReg("UP4K", RES1080to4K.Checked ? 1 : 0);
        }

        private void RESYUV420_Click(object sender, EventArgs e)
        {
            SetReg("YUV420", RESYUV420.Checked ? 1 : 0);
        }

        // ---- Advance Setting ----

        private void ShowAdvanceWindow()
        {
            Highlight(T2SelWins, advanceWin);
            labelT2SelectLable.Text = "Selected Window: Window " + WinKeys[advanceWin];
            string[] flags = (comm.Get("WIN." + WinKeys[advanceWin] + ".OSD") ?? "").Split(',');
            // Any value that is not exactly four flags, including no reply, leaves the boxes as
            // they are.
            if (flags.Length == 4)
                for (int i = 0; i < 4; i++)
                    OsdBoxes[i].Checked = flags[i] == "1";
        }

        private void pictureBoxT2SelWin_Click(object sender, EventArgs e)
        {
            advanceWin = Array.IndexOf(T2SelWins, sender);
            ShowAdvanceWindow();
        }

        private void checkBoxWindowOSD_Click(object sender, EventArgs e)
        {
            // Any OSD box click sends all four flags together in OsdBoxes order.
            SetReg("WIN." + WinKeys[advanceWin] + ".OSD", Flags(OsdBoxes));
        }

        private void checkBoxWindowOSD_CheckStateChanged(object sender, EventArgs e)
        {
            // The label, border and source options are usable only while OSD is on.
            checkBoxWindowLabel.Enabled = checkBoxWindowBorder.Enabled = checkBoxWindowSource.Enabled = checkBoxWindowOSD.Checked;
        }

        private void checkBoxWindowTally_Click(object sender, EventArgs e)
        {
            SetReg("TALLY", checkBoxWindowTally.Checked ? 1 : 0);
        }

        private void TextBoxCheck_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Allows letters, digits, space, '-', '_', '.' and control keys such as Backspace;
            // marking a key handled discards it.
            e.Handled = !(char.IsLetterOrDigit(e.KeyChar) || " -_.".IndexOf(e.KeyChar) >= 0 || char.IsControl(e.KeyChar));
        }

        private void pictureBoxTextSetting_Click(object sender, EventArgs e)
        {
            // Sends all eight texts, window labels and source labels, on every click.
            for (int i = 0; i < 4; i++)
            {
                SetReg("WIN." + WinKeys[i] + ".TEXT", LabelTextBoxes[i].Text);
                SetReg("SRC." + (i + 1) + ".TEXT", SourceTextBoxes[i].Text);
            }
        }

        private void comboBoxAudioSource_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Audio source index 4 has no channel to choose.
            comboBoxAudioChannel.Enabled = comboBoxAudioSource.SelectedIndex != 4;
        }

        private void pictureBoxSoundSetting_Click(object sender, EventArgs e)
        {
            SetReg("AUDIO.SRC", comboBoxAudioSource.SelectedIndex);
            SetReg("AUDIO.CH", comboBoxAudioChannel.SelectedIndex);
        }

        private void AudioModeFix_Click(object sender, EventArgs e)
        {
            SetReg("AUDIO.MODE", 0);
            // Fixed mode lets the user choose the audio source; full mode locks it.
            comboBoxAudioSource.Enabled = true;
        }

        private void AudioModeFull_Click(object sender, EventArgs e)
        {
            SetReg("AUDIO.MODE", 1);
            comboBoxAudioSource.Enabled = false;
        }

        private void comboBoxBackground_SelectionChangeCommitted(object sender, EventArgs e)
        {
            buttonBackgroundDelete.Enabled = comboBoxBackground.SelectedIndex >= 0 && comboBoxBackground.SelectedIndex < 4;
        }

        private void buttonBackgroundApply_Click(object sender, EventArgs e)
        {
            if (comboBoxBackground.SelectedIndex < 0)
                MessageBox.Show("Choose a background first.", Text);
            else
                SetReg("BG", comboBoxBackground.SelectedIndex);
        }

        private void pictureBoxBackgroundSetting_Click(object sender, EventArgs e)
        {
            // Same action as the Apply button.
            buttonBackgroundApply_Click(sender, e);
        }

        private void buttonBackgroundDelete_Click(object sender, EventArgs e)
        {
            // Background slots are 1-based in keys, so index 0 deletes "BG.1".
            int picture = comboBoxBackground.SelectedIndex + 1;
            if (MessageBox.Show("Delete Picture " + picture + " from the device?", Text, MessageBoxButtons.YesNo) == DialogResult.Yes)
                comm.Delete("BG." + picture);
        }

        private void FileIn_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog { Filter = "Pictures (*.bmp;*.jpg;*.png)|*.bmp;*.jpg;*.jpeg;*.png" })
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    OpenBackgroundFile(dialog.FileName);
        }

        private void OpenBackgroundFile(string path)
        {
            backgroundData = File.ReadAllBytes(path);
            PIC5.SizeMode = PictureBoxSizeMode.Zoom;
            // The stream is left open, because an Image made by Image.FromStream needs its stream
            // for its whole life.
            PIC5.Image = Image.FromStream(new MemoryStream(backgroundData));
            ImageWidth.Text = PIC5.Image.Width.ToString();
            ImageHeight.Text = PIC5.Image.Height.ToString();
            StatusInfo.Text = "Ready";
            FW_ProgressBar.Value = 0;
        }

        private void SplashProcess_Click(object sender, EventArgs e)
        {
            // Checks run in order: a picture, a target slot, then a size no larger than the
            // canvas.
            if (backgroundData == null)
                StatusInfo.Text = "No picture chosen";
            else if (BackGroundSel.SelectedIndex < 0)
                StatusInfo.Text = "No background chosen";
            else if (PIC5.Image.Width > CanvasWidth || PIC5.Image.Height > CanvasHeight)
                StatusInfo.Text = "Picture larger than 3840x2160";
            else
                StatusInfo.Text = comm.Load("BG." + (BackGroundSel.SelectedIndex + 1), backgroundData, percent =>
                {
                    FW_ProgressBar.Value = percent;
                    // Update repaints the bar at once, not when the message loop next gets to it.
                    FW_ProgressBar.Update();
                }) ? "Done" : "Failed";
        }

        private void HDR_ON_Click(object sender, EventArgs e)
        {
            SetReg("HDR", 1);
        }

        private void HDR_OFF_Click(object sender, EventArgs e)
        {
            SetReg("HDR", 0);
        }

        private bool ReadCropCells(out int hDiv, out int hStart, out int hEnd, out int vDiv, out int vStart, out int vEnd)
        {
            // No selection gives 0 divisions, which the range checks below reject.
            hDiv = comboBoxCropHArray.SelectedIndex + 1;
            vDiv = comboBoxCropVArray.SelectedIndex + 1;
            // The non-short-circuit & runs all four TryParse calls, so every out value is assigned
            // before the && range checks. With divisions of 4, cells 2-3 pass but an end cell of 5
            // fails.
            return int.TryParse(textBoxCropHStart.Text, out hStart) & int.TryParse(textBoxCropHEnd.Text, out hEnd)
                & int.TryParse(textBoxCropVStart.Text, out vStart) & int.TryParse(textBoxCropVEnd.Text, out vEnd)
                && hStart >= 1 && hStart <= hEnd && hEnd <= hDiv && vStart >= 1 && vStart <= vEnd && vEnd <= vDiv;
        }

        private void comboBoxCropArray_SelectedIndexChanged(object sender, EventArgs e)
        {
            int hDiv, hStart, hEnd, vDiv, vStart, vEnd;
            // The result is ignored here because CropImageControl hides its outline for invalid
            // cells itself.
            ReadCropCells(out hDiv, out hStart, out hEnd, out vDiv, out vStart, out vEnd);
            cropImageControl.SetCrop(hDiv, hStart, hEnd, vDiv, vStart, vEnd);
        }

        private void checkBoxWindowCropEnable_Click(object sender, EventArgs e)
        {
            panelCropSetting.Enabled = checkBoxWindowCropEnable.Checked;
        }

        private void pictureBoxCropSetting_Click(object sender, EventArgs e)
        {
            int hDiv, hStart, hEnd, vDiv, vStart, vEnd;
            if (!ReadCropCells(out hDiv, out hStart, out hEnd, out vDiv, out vStart, out vEnd))
            {
                MessageBox.Show("Choose cells within the division.", Text);
                return;
            }
            Size size;
            if (!WindowSourceSize(advanceWin, out size))
                return;
            // Turns cells into source pixels, multiplying before dividing. For a 1920x1080 source
            // with 4 columns (cells 2-3) and 2 rows (cells 1-2), it sends "1,480,0,960,1080" when
            // enabled.
            SetReg("WIN." + WinKeys[advanceWin] + ".CROP", (checkBoxWindowCropEnable.Checked ? 1 : 0) + "," + (hStart - 1) * size.Width / hDiv + "," + (vStart - 1) * size.Height / vDiv
                + "," + (hEnd - hStart + 1) * size.Width / hDiv + "," + (vEnd - vStart + 1) * size.Height / vDiv);
        }

        // ---- Crop ----

        private void ShowCropOutput()
        {
            // Expects four window flags for the selected output; any other reply leaves the boxes
            // unchanged, though the canvas still follows them.
            string[] flags = (comm.Get("OUT." + cropOutput + ".VIS") ?? "").Split(',');
            if (flags.Length == 4)
                for (int i = 0; i < 4; i++)
                    CropWinBoxes[i].Checked = flags[i] == "1";
            ShowCropVisibility();
        }

        private void ShowCropVisibility()
        {
            for (int i = 0; i < 4; i++)
                frameControlContainerOutput2.SetFrameVisible(i, CropWinBoxes[i].Checked);
        }

        private void Crop_Output_Select_Click(object sender, EventArgs e)
        {
            cropOutput = Crop_Output2.Checked ? 2 : 1;
            ShowCropOutput();
        }

        private void Crop_WinSel_Click(object sender, EventArgs e)
        {
            // Sends the visibility of all four windows for the current output.
            SetReg("OUT." + cropOutput + ".VIS", Flags(CropWinBoxes));
            ShowCropVisibility();
        }

        private void ShowCropWindow()
        {
            Highlight(T3SelWins, cropWin);
            frameControlContainerOutput2.SelectedIndex = cropWin;
            string win = "WIN." + WinKeys[cropWin];
            string[] crop = (comm.Get(win + ".CROP") ?? "").Split(',');
            // A ".CROP" value is enable,x,y,width,height; any other field count leaves the boxes
            // untouched.
            if (crop.Length == 5)
            {
                Crop_Enable.Checked = crop[0] == "1";
                for (int i = 0; i < 4; i++)
                    CropBoxes[i].Text = crop[i + 1];
            }
            // Syncs the boxes' enabled state with the enable box, which may have just changed.
            Crop_Enable_Click(this, EventArgs.Empty);
            int source = GetInt(win + ".SRC");
            // A missing source stays -1 and clears the selection; higher values also clear it.
            Input_Info_Sel.SelectedIndex = source < 4 ? source : -1;
            // Called directly because setting SelectedIndex in code does not raise
            // SelectionChangeCommitted.
            Input_Info_Sel_SelectionChangeCommitted(this, EventArgs.Empty);
        }

        private void pictureBoxT3SelWin_Click(object sender, EventArgs e)
        {
            cropWin = Array.IndexOf(T3SelWins, sender);
            ShowCropWindow();
        }

        private void frameControlContainerOutput2_FrameSelected(object sender, EventArgs e)
        {
            cropWin = frameControlContainerOutput2.SelectedIndex;
            ShowCropWindow();
        }

        private void Input_Info_Sel_SelectionChangeCommitted(object sender, EventArgs e)
        {
            Size size = SourceSize(Input_Info_Sel.SelectedIndex + 1);
            Source_Width.Text = size.Width.ToString();
            Source_Height.Text = size.Height.ToString();
            DrawCropPreview();
        }

        private void Crop_Enable_Click(object sender, EventArgs e)
        {
            foreach (TextBox box in CropBoxes)
                box.Enabled = Crop_Enable.Checked;
        }

        private bool ReadCropArea(out Rectangle area)
        {
            int x, y, w, h;
            // The & runs every TryParse, so unparsed fields become 0 in the rectangle, but the
            // result is still false.
            bool ok = int.TryParse(Crop_HStart.Text, out x) & int.TryParse(Crop_VStart.Text, out y)
                & int.TryParse(Crop_Width.Text, out w) & int.TryParse(Crop_Height.Text, out h);
            area = new Rectangle(x, y, w, h);
            return ok;
        }

        /// <summary>The preview stands for the whole source: black, with the crop area outlined.</summary>
        private void DrawCropPreview()
        {
            // A new bitmap on each redraw; the old image is disposed once this one replaces it.
            Bitmap preview = new Bitmap(Crop_Preview.Width, Crop_Preview.Height);
            int sourceW, sourceH;
            Rectangle area;
            using (Graphics g = Graphics.FromImage(preview))
            {
                g.Clear(Color.Black);
                // For a 1920x1080 source on a 320x180 preview, area 480,270,960,540 draws at 80,45
                // with size 159x89. The -1 keeps the outline's far edges inside the area.
                if (int.TryParse(Source_Width.Text, out sourceW) && int.TryParse(Source_Height.Text, out sourceH)
                    && sourceW > 0 && sourceH > 0 && ReadCropArea(out area))
                    g.DrawRectangle(Pens.Yellow, area.X * preview.Width / sourceW, area.Y * preview.Height / sourceH,
                        area.Width * preview.Width / sourceW - 1, area.Height * preview.Height / sourceH - 1);
            }
            if (Crop_Preview.Image != null)
                Crop_Preview.Image.Dispose();
            Crop_Preview.Image = preview;
        }

        private void Crop_Apply_Click(object sender, EventArgs e)
        {
            Size size;
            if (!WindowSourceSize(cropWin, out size))
                return;
            Rectangle area;
            // The area must lie fully inside the source; with a 1920-wide source, x 960 and width
            // 1000 give a right edge of 1960, which is rejected.
            if (!ReadCropArea(out area) || area.X < 0 || area.Y < 0 || area.Width <= 0 || area.Height <= 0
                || area.Right > size.Width || area.Bottom > size.Height)
            {
                MessageBox.Show("The crop area must be whole numbers inside the " + size.Width + "x" + size.Height + " source.", Text);
                return;
            }
            SetReg("WIN." + WinKeys[cropWin] + ".CROP", (Crop_Enable.Checked ? 1 : 0) + "," + area.X + "," + area.Y + "," + area.Width + "," + area.Height);
            DrawCropPreview();
        }

        private void Crop_Preview_MouseMove(object sender, MouseEventArgs e)
        {
            int sourceW, sourceH;
            Rectangle area;
            if (e.Button != MouseButtons.Left || !int.TryParse(Source_Width.Text, out sourceW) || !int.TryParse(Source_Height.Text, out sourceH)
                || !ReadCropArea(out area))
                return;
            // Dragging moves the area's top-left to the mouse in source units, clamped to keep the
            // area inside. With a 320-wide preview, a 1920 source and width 960, mouse x 300 maps
            // to 1800, which is clamped to 960.
            Crop_HStart.Text = Math.Max(0, Math.Min(e.X * sourceW / Crop_Preview.Width, sourceW - area.Width)).ToString();
            Crop_VStart.Text = Math.Max(0, Math.Min(e.Y * sourceH / Crop_Preview.Height, sourceH - area.Height)).ToString();
            DrawCropPreview();
        }

        // ---- EDID ----

        /// <summary>Inputs 1-4 of an "Input n / All Inputs" combo.</summary>
        private static IEnumerable<int> EdidInputs(ComboBox channel)
        {
            // Index 4 is all inputs 1-4; any other index n means input n + 1, so callers check for
            // a selection first.
            return channel.SelectedIndex == 4 ? new[] { 1, 2, 3, 4 } : new[] { channel.SelectedIndex + 1 };
        }

        private void buttonEDIDLearn_Click(object sender, EventArgs e)
        {
            // Both an EDID choice and an input are needed before anything is sent.
            if (comboBoxEDIDInitSelect.SelectedIndex < 0 || comboBoxEDIDInitChannel.SelectedIndex < 0)
            {
                MessageBox.Show("Choose an EDID and an input.", Text);
                return;
            }
            foreach (int input in EdidInputs(comboBoxEDIDInitChannel))
                SetReg("EDID." + input, comboBoxEDIDInitSelect.SelectedIndex);
        }

        private void buttonEDIDLoad_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog { Filter = "EDID (*.bin)|*.bin|All files (*.*)|*.*" })
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    LoadEdidFile(dialog.FileName);
        }

        private void LoadEdidFile(string path)
        {
            byte[] edid = File.ReadAllBytes(path);
            // Only 128- or 256-byte files are accepted, and only when an input is chosen.
            if (comboBoxEDIDWriteChannel.SelectedIndex < 0 || (edid.Length != 128 && edid.Length != 256))
            {
                MessageBox.Show("Choose an input and a 128- or 256-byte EDID file.", Text);
                return;
            }
            foreach (int input in EdidInputs(comboBoxEDIDWriteChannel))
                comm.Load("EDID." + input, edid, null);
        }

        private void buttonEDIDLearn2_Click(object sender, EventArgs e)
        {
            // Nothing is sent when no input is chosen.
            if (comboBoxEDIDLearnChannel.SelectedIndex >= 0)
                foreach (int input in EdidInputs(comboBoxEDIDLearnChannel))
                    SetReg("EDID." + input, 4);
        }

        // ---- Net ----

        private void IP_MODE_DHCP_Click(object sender, EventArgs e)
        {
            // Switching modes only changes which fields are editable; nothing is sent until
            // IP_Apply.
            foreach (Control address in AddressControls)
                address.Enabled = false;
        }

        private void IP_MODE_Static_Click(object sender, EventArgs e)
        {
            foreach (Control address in AddressControls)
                address.Enabled = true;
        }

        private void IP_Apply_Click(object sender, EventArgs e)
        {
            byte part;
            if (IP_MODE_Static.Checked && !AddressControls.All(a => a.Text.Split('.').Length == 4 && a.Text.Split('.').All(p => byte.TryParse(p, out part))))
            {
                MessageBox.Show("Each address must be four numbers from 0 to 255.", Text);
                return;
            }
            // The DHCP flag is always sent; the addresses follow only in static mode.
            SetReg("NET.DHCP", IP_MODE_Static.Checked ? 0 : 1);
            if (!IP_MODE_Static.Checked)
                return;
            for (int i = 0; i < AddressKeys.Length; i++)
                SetReg(AddressKeys[i], AddressControls[i].Text);
        }

        private void button1_Click(object sender, EventArgs e)
        {
            _Text_MAC.Text = comm.Get("NET.MAC");
        }

        private void RunNormalCloud_Click(object sender, EventArgs e)
        {
            SetReg("CLOUD.MODE", 1);
        }

        private void GetASSCCode_Click(object sender, EventArgs e)
        {
            string code = comm.Get("CLOUD.CODE");
            // A null reply means no code is available yet.
            if (code == null)
                MessageBox.Show("Set register mode first.", Text);
            else
                Text_CloudAssCode.Text = CloudAssCode.Text = code;
        }

        private void ConnectCloud_Click(object sender, EventArgs e)
        {
            SetReg("CLOUD.RUN", 1);
        }

        // ---- Control ----

        private void pictureBoxFactoryReset_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show("Restore the factory defaults?", Text, MessageBoxButtons.YesNo) != DialogResult.Yes)
                return;
            SetReg("RESET", 1);
            // Reloads the controls so they show the settings after the reset.
            ReadDevice();
        }

        private void pictureBoxFirmwareUpdate_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog { Filter = "Firmware (*.bin)|*.bin" })
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    UpdateFirmware(dialog.FileName);
        }

        private void UpdateFirmware(string path)
        {
            // The whole firmware file is read into memory and uploaded in one call; the message
            // shows whether the upload succeeded.
            MessageBox.Show(comm.Load("FW", File.ReadAllBytes(path), null) ? "Firmware update succeeded." : "Firmware update failed.", Text);
        }
    }
}
