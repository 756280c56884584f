using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace mixerproj5004M.Tests
{
    public class AdvanceSettingTests : FormTest
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so this connect runs before each one and no
        /// test starts disconnected.
        /// </summary>
        public AdvanceSettingTests()
        {
            Connect();
        }

        /// <summary>
        /// Writes a blank PNG of the given size to one fixed temp path, so each call replaces the
        /// picture from the call before.
        /// </summary>
        private string PictureFile(int width, int height)
        {
            string path = Path.Combine(Path.GetTempPath(), "mx5004m-background.png");
            using (Bitmap picture = new Bitmap(width, height))
                picture.Save(path, ImageFormat.Png);
            return path;
        }

        [Fact]
        public void WindowOsdFlagsAndTally()
        {
            // The third OSD flag is 0, so once window C is selected its border box must show
            // unchecked.
            Device.Registers["WIN.C.OSD"] = "1,1,0,1";
            Click("pictureBoxT2SelWin3");
            Assert.Equal("Selected Window: Window C", Get<Label>("labelT2SelectLable").Text);
            Assert.Equal(Color.Yellow, Get<PictureBox>("pictureBoxT2SelWin3").BackColor);
            Assert.False(Get<CheckBox>("checkBoxWindowBorder").Checked);
            // Checking the border box sets the third flag back to 1. Clearing the OSD box clears
            // the first flag and greys out the label and source boxes.
            Click("checkBoxWindowBorder");
            Assert.Equal("1,1,1,1", Device.Registers["WIN.C.OSD"]);
            Click("checkBoxWindowOSD");
            Assert.Equal("0,1,1,1", Device.Registers["WIN.C.OSD"]);
            Assert.False(Get<CheckBox>("checkBoxWindowLabel").Enabled);
            Assert.False(Get<CheckBox>("checkBoxWindowSource").Enabled);
            Click("checkBoxWindowTally");
            Assert.Equal("1", Device.Registers["TALLY"]);
        }

        [Fact]
        public void LabelTextsAreSent()
        {
            // The first four boxes map to WIN.A to WIN.D.TEXT and the last four to SRC.1 to
            // SRC.4.TEXT, so "Label 7" at index 7 must land in SRC.4.TEXT.
            string[] boxes = { "textBoxCustomTextWin1", "textBoxCustomTextWin2", "textBoxCustomTextWin3", "textBoxCustomTextWin4",
                "textBoxCustomTextSource1", "textBoxCustomTextSource2", "textBoxCustomTextSource3", "textBoxCustomTextSource4" };
            for (int i = 0; i < boxes.Length; i++)
                Get<TextBox>(boxes[i]).Text = "Label " + i;
            // A blank box must still be sent, so WIN.B.TEXT becomes empty instead of keeping its
            // reset text "Window B".
            Get<TextBox>("textBoxCustomTextWin2").Text = "";
            Click("pictureBoxTextSetting");
            Assert.Equal("Label 0", Device.Registers["WIN.A.TEXT"]);
            Assert.Equal("", Device.Registers["WIN.B.TEXT"]);
            Assert.Equal("Label 7", Device.Registers["SRC.4.TEXT"]);
        }

        [Theory]
        [InlineData(';', true)]
        [InlineData('a', false)]
        [InlineData('-', false)]
        [InlineData('\b', false)]
        public void LabelBoxesRefuseOtherKeys(char key, bool refused)
        {
            // Handled set to true means the box swallowed the key. Only ';' is expected to be
            // swallowed, while letters, '-' and backspace pass.
            KeyPressEventArgs press = new KeyPressEventArgs(key);
            Raise(Get<TextBox>("textBoxCustomTextSource2"), "KeyPress", press);
            Assert.Equal(refused, press.Handled);
        }

        [Fact]
        public void SoundSourceModeAndMute()
        {
            ComboBox source = Get<ComboBox>("comboBoxAudioSource");
            // The combo index is sent as is, so index 2 becomes AUDIO.SRC "2".
            source.SelectedIndex = 2;
            Click("pictureBoxSoundSetting");
            Assert.Equal("2", Device.Registers["AUDIO.SRC"]);
            // Full mode sends 1 and greys out the source box, and fixed mode sends 0 and enables
            // it again. Source index 4 then greys out the channel box.
            Click("AudioModeFull");
            Assert.Equal("1", Device.Registers["AUDIO.MODE"]);
            Assert.False(source.Enabled);
            Click("AudioModeFix");
            Assert.Equal("0", Device.Registers["AUDIO.MODE"]);
            Assert.True(source.Enabled);
            source.SelectedIndex = 4;
            Assert.False(Get<ComboBox>("comboBoxAudioChannel").Enabled);
        }

        [Fact]
        public void BackgroundApplyAndDelete()
        {
            // With nothing selected, Apply must answer with a message and send nothing.
            Get<ComboBox>("comboBoxBackground").SelectedIndex = -1;
            Assert.NotNull(Click("buttonBackgroundApply"));
            Commit("comboBoxBackground", 1);
            Assert.Null(Click("buttonBackgroundApply"));
            Assert.Equal("1", Device.Registers["BG"]);
            Assert.True(Get<Button>("buttonBackgroundDelete").Enabled);
            // Index 1 was just applied, and its picture is planted in slot BG.2. Answering No must
            // leave it, and Yes must remove it and return a message.
            Device.Data["BG.2"] = new byte[] { 1, 2, 3 };
            Click("buttonBackgroundDelete", DialogResult.No);
            Assert.True(Device.Data.ContainsKey("BG.2"));
            Assert.NotNull(Click("buttonBackgroundDelete", DialogResult.Yes));
            Assert.False(Device.Data.ContainsKey("BG.2"));
            // Index 4 equals the reset value of BG, and for it the delete button must be disabled.
            Commit("comboBoxBackground", 4);
            Click("buttonBackgroundApply");
            Assert.Equal("4", Device.Registers["BG"]);
            Assert.False(Get<Button>("buttonBackgroundDelete").Enabled);
        }

        [Fact]
        public void BackgroundPictureUpload()
        {
            string path = PictureFile(640, 360);
            // Loading a 640x360 file fills the preview and the size boxes. Slot index 2 then
            // uploads the file byte for byte to BG.3, and progress ends at 100.
            Call("OpenBackgroundFile", path);
            Assert.NotNull(Get<PictureBox>("PIC5").Image);
            Assert.Equal("640", Get<TextBox>("ImageWidth").Text);
            Assert.Equal("360", Get<TextBox>("ImageHeight").Text);
            Assert.Equal("Ready", Get<Label>("StatusInfo").Text);
            Get<ComboBox>("BackGroundSel").SelectedIndex = 2;
            Click("SplashProcess");
            Assert.Equal(File.ReadAllBytes(path), Device.Data["BG.3"]);
            Assert.Equal(100, Get<ProgressBar>("FW_ProgressBar").Value);
            Assert.Equal("Done", Get<Label>("StatusInfo").Text);
        }

        [Fact]
        public void BackgroundUploadNeedsPictureSlotAndSize()
        {
            Label status = Get<Label>("StatusInfo");
            // The checks run in this order. First the missing picture is caught. Then a picture
            // one pixel wider than 3840 is caught. Then, with that picture still loaded, the
            // missing slot is caught. Data stays empty, so none of the three uploaded anything.
            Get<ComboBox>("BackGroundSel").SelectedIndex = 0;
            Click("SplashProcess");
            Assert.Contains("No picture", status.Text);
            Call("OpenBackgroundFile", PictureFile(3841, 10));
            Click("SplashProcess");
            Assert.Contains("larger", status.Text);
            Get<ComboBox>("BackGroundSel").SelectedIndex = -1;
            Click("SplashProcess");
            Assert.Contains("No background", status.Text);
            Assert.Empty(Device.Data);
        }

        [Fact]
        public void HdrOnAndOff()
        {
            Click("HDR_ON");
            Assert.Equal("1", Device.Registers["HDR"]);
            Click("HDR_OFF");
            Assert.Equal("0", Device.Registers["HDR"]);
        }

        /// <summary>
        /// Turns the 1-based division counts into combo indices. Start and end stay text, so
        /// callers can pass cells outside the grid or non-numbers.
        /// </summary>
        private void ChooseCells(int hDivide, string hStart, string hEnd, int vDivide, string vStart, string vEnd)
        {
            Get<ComboBox>("comboBoxCropHArray").SelectedIndex = hDivide - 1;
            Get<TextBox>("textBoxCropHStart").Text = hStart;
            Get<TextBox>("textBoxCropHEnd").Text = hEnd;
            Get<ComboBox>("comboBoxCropVArray").SelectedIndex = vDivide - 1;
            Get<TextBox>("textBoxCropVStart").Text = vStart;
            Get<TextBox>("textBoxCropVEnd").Text = vEnd;
        }

        [Fact]
        public void GridCropSendsTheCellsInSourcePixels()
        {
            Click("checkBoxWindowCropEnable");
            Assert.True(Get<Panel>("panelCropSetting").Enabled);
            // Window A shows input 1 at 1920x1080. Four columns are 480 wide and two rows are 540
            // high. Cells 2 to 3 start at 480 and span 960, and row 1 starts at 0 and spans 540,
            // which gives "1,480,0,960,540": enable flag, horizontal start, vertical start, width,
            // height.
            ChooseCells(4, "2", "3", 2, "1", "1");
            Assert.Null(Click("pictureBoxCropSetting"));
            Assert.Equal("1,480,0,960,540", Device.Registers["WIN.A.CROP"]);

            Control grid = Get<Control>("cropImageControl");
            using (Bitmap shown = new Bitmap(grid.Width, grid.Height))
            {
                grid.DrawToBitmap(shown, new Rectangle(Point.Empty, grid.Size));
                // A point just right of the first column line in the top half lies in a chosen
                // cell and must be red. The same column in the bottom half is not chosen and stays
                // white.
                Assert.Equal(Color.Red.ToArgb(), shown.GetPixel(grid.Width / 4 + 2, grid.Height / 4).ToArgb());
                Assert.Equal(Color.White.ToArgb(), shown.GetPixel(grid.Width / 4, grid.Height * 3 / 4).ToArgb());
            }
        }

        [Fact]
        public void GridCropRefusesBadCellsAndWindowsWithoutSource()
        {
            // Each of these three is refused: end cell 5 of 4 columns, start 3 after end 2, and a
            // vertical end that is not a number.
            ChooseCells(4, "2", "5", 2, "1", "1");
            Assert.NotNull(Click("pictureBoxCropSetting"));
            ChooseCells(4, "3", "2", 2, "1", "1");
            Assert.NotNull(Click("pictureBoxCropSetting"));
            ChooseCells(4, "1", "1", 2, "1", "x");
            Assert.NotNull(Click("pictureBoxCropSetting"));
            // The reset sources are 0 to 3, one per input, so "4" names no input. The crop must be
            // refused and WIN.A.CROP keep its reset value.
            Device.Registers["WIN.A.SRC"] = "4";
            ChooseCells(4, "1", "1", 2, "1", "1");
            Assert.Contains("no source", Click("pictureBoxCropSetting"));
            Assert.Equal("0,0,0,1920,1080", Device.Registers["WIN.A.CROP"]);
        }
    }
}
