/*
 * Tests the output layout page against the device's registers. Each test starts connected, changes
 * controls or drives the canvas, then checks the register strings and the canvas state. Windows A
 * to D are frame indices 0 to 3 and the SelWin1 to SelWin4 buttons. Positions are stored as
 * hStart,hEnd,vStart,vEnd on a 3840 by 2160 output, while frames are Rectangles of x, y, width and
 * height.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using jrd001UILib;
using Xunit;

namespace mixerproj5004M.Tests
{
    public class OutputSettingTests : FormTest
    {
        public OutputSettingTests()
        {
            // Runs after the base constructor has started the device and shown the form.
            Connect();
        }

        private FrameControlContainer Canvas
        {
            get { return Get<FrameControlContainer>("frameControlContainerOutput1"); }
        }

        private string[] FocusNumbers()
        {
            // Ordered like the POS registers: horizontal start, horizontal end, vertical start,
            // vertical end.
            return new[] { Get<TextBox>("textBoxFocusWinHStart").Text, Get<TextBox>("textBoxFocusWinHEnd").Text,
                Get<TextBox>("textBoxFocusWinVStart").Text, Get<TextBox>("textBoxFocusWinVEnd").Text };
        }

        private void Mouse(string evt, int x, int y, MouseButtons button = MouseButtons.Left)
        {
            // Coordinates are in view pixels, with a click count of 1.
            Raise(Canvas, evt, new MouseEventArgs(button, 1, x, y, 0));
        }

        private Color LayerColor(string layer)
        {
            // Comparing a layer's top-left pixel with a selector button's shows which window that
            // layer displays.
            return ((Bitmap)Get<PictureBox>(layer).Image).GetPixel(0, 0);
        }

        [Fact]
        public void SourceComboRoutesTheWindow()
        {
            // For these combos a plain index change is enough to reach the device, and the
            // register holds the index as text.
            Get<ComboBox>("comboBoxSourceWinC").SelectedIndex = 4;
            Get<ComboBox>("comboBoxSourceWinA").SelectedIndex = 1;
            Assert.Equal("4", Device.Registers["WIN.C.SRC"]);
            Assert.Equal("1", Device.Registers["WIN.A.SRC"]);
        }

        [Fact]
        public void PresetLayoutsSendPositionsAndOrder()
        {
            // In PAP2, A takes the left three quarters (0-2880) at full height, and B, C and D
            // stack in the right quarter, each 2160/3 = 720 tall.
            Click("pictureBoxPAP2");
            Assert.Equal("0,2880,0,2160", Device.Registers["WIN.A.POS"]);
            Assert.Equal("2880,3840,0,720", Device.Registers["WIN.B.POS"]);
            Assert.Equal("2880,3840,720,1440", Device.Registers["WIN.C.POS"]);
            Assert.Equal("2880,3840,1440,2160", Device.Registers["WIN.D.POS"]);
            Assert.Equal("ABCD", Device.Registers["WIN.ORDER"]);

            // In PIP4, A fills the screen and B to D are 960 by 540 insets at x 2640-3600,
            // separated by 135-pixel gaps: 135-675, 810-1350, 1485-2025.
            Click("pictureBoxPIP4");
            Assert.Equal("0,3840,0,2160", Device.Registers["WIN.A.POS"]);
            Assert.Equal("2640,3600,135,675", Device.Registers["WIN.B.POS"]);
            Assert.Equal("2640,3600,810,1350", Device.Registers["WIN.C.POS"]);
            Assert.Equal("2640,3600,1485,2025", Device.Registers["WIN.D.POS"]);
            Assert.Equal("BCDA", Device.Registers["WIN.ORDER"]);
            // Frame 2 is C: x 2640, y 810, width 3600-2640 = 960, height 1350-810 = 540.
            Assert.Equal(new Rectangle(2640, 810, 960, 540), Canvas.GetFrame(2));
            Assert.Equal("BCDA", Canvas.Order);
            Assert.Equal(new[] { "0", "3840", "0", "2160" }, FocusNumbers());
            // The first letter of the order is Layer1 and the last is Layer4, so B is drawn in
            // Layer1 and A in Layer4.
            Assert.Equal(LayerColor("pictureBoxT1SelWin1"), LayerColor("Layer4"));
            Assert.Equal(LayerColor("pictureBoxT1SelWin2"), LayerColor("Layer1"));
        }

        [Fact]
        public void FullScreenPutsTheWindowOnTop()
        {
            Click("pictureBoxFullScreenWinC");
            Assert.Equal("0,3840,0,2160", Device.Registers["WIN.C.POS"]);
            // C moves to the front and the others keep their relative order: ABCD becomes CABD.
            Assert.Equal("CABD", Device.Registers["WIN.ORDER"]);
            Assert.Equal(LayerColor("pictureBoxT1SelWin3"), LayerColor("Layer1"));
        }

        [Fact]
        public void FocusWindowTakesNumericPosition()
        {
            Click("pictureBoxT1SelWin2");
            Assert.Equal(Color.Yellow, Get<PictureBox>("pictureBoxT1SelWin2").BackColor);
            Assert.Equal(Color.Transparent, Get<PictureBox>("pictureBoxT1SelWin1").BackColor);
            // B's default place is the top-right quarter, 1920-3840 by 0-1080.
            Assert.Equal(new[] { "1920", "3840", "0", "1080" }, FocusNumbers());
            Get<TextBox>("textBoxFocusWinHStart").Text = "100";
            Get<TextBox>("textBoxFocusWinHEnd").Text = "1000";
            Get<TextBox>("textBoxFocusWinVStart").Text = "200";
            Get<TextBox>("textBoxFocusWinVEnd").Text = "900";
            // A null result means no message box opened, so the numbers were accepted.
            Assert.Null(Click("pictureBoxFocusWinPosSize"));
            Assert.Equal("100,1000,200,900", Device.Registers["WIN.B.POS"]);
            // Frame 1 is B: 100 to 1000 gives a width of 900, and 200 to 900 gives a height of
            // 700.
            Assert.Equal(new Rectangle(100, 200, 900, 700), Canvas.GetFrame(1));
        }

        [Theory]
        [InlineData("abc", "1000", "200", "900")]
        [InlineData("1000", "1000", "200", "900")]
        [InlineData("100", "3841", "200", "900")]
        public void FocusWindowRefusesBadNumbers(string hs, string he, string vs, string ve)
        {
            // Each row fails one way: a non-number, a start equal to its end, or an end past the
            // 3840 width; B must keep its default place.
            Click("pictureBoxT1SelWin2");
            Get<TextBox>("textBoxFocusWinHStart").Text = hs;
            Get<TextBox>("textBoxFocusWinHEnd").Text = he;
            Get<TextBox>("textBoxFocusWinVStart").Text = vs;
            Get<TextBox>("textBoxFocusWinVEnd").Text = ve;
            Assert.NotNull(Click("pictureBoxFocusWinPosSize"));
            Assert.Equal("1920,3840,0,1080", Device.Registers["WIN.B.POS"]);
        }

        [Fact]
        public void CanvasDragMovesAndResizesWithinTheCanvas()
        {
            // 100%: one view pixel is three canvas pixels. A is 0-640 x 0-360 in the view.
            Mouse("MouseDown", 100, 100);
            // Dragging 50 by 20 view pixels moves A by 150 by 60 output pixels, from 0-1920 by
            // 0-1080 to 150-2070 by 60-1140.
            Mouse("MouseMove", 150, 120);
            Mouse("MouseUp", 150, 120);
            Assert.Equal("150,2070,60,1140", Device.Registers["WIN.A.POS"]);
            Assert.Equal(new[] { "150", "2070", "60", "1140" }, FocusNumbers());

            Mouse("MouseDown", 200, 200);
            // The drag overshoots every edge, so A is clamped to the top-right: 1920-3840 by
            // 0-1080.
            Mouse("MouseMove", 2000, -500);
            Mouse("MouseUp", 2000, -500);
            Assert.Equal("1920,3840,0,1080", Device.Registers["WIN.A.POS"]);

            // from A's bottom-right corner (view 1280,360): shrink below the minimum
            Mouse("MouseDown", 1278, 358);
            Mouse("MouseMove", 0, 0);
            Mouse("MouseUp", 0, 0);
            // The resize stops at a 64 by 64 minimum anchored at A's top-left: 1920-1984 by 0-64.
            Assert.Equal("1920,1984,0,64", Device.Registers["WIN.A.POS"]);
        }

        [Fact]
        public void CanvasClickSelectsTheTopmostFrameAsFocusWindow()
        {
            Click("pictureBoxFullScreenWinC");
            // Several frames cover output point 3000,1800; C is first in the order after going
            // full screen, so it is picked, and a click with no move leaves its position
            // unchanged.
            Mouse("MouseDown", 1000, 600);
            Mouse("MouseUp", 1000, 600);
            Assert.Equal(2, Canvas.SelectedIndex);
            Assert.Equal(Color.Yellow, Get<PictureBox>("pictureBoxT1SelWin3").BackColor);
            Assert.Equal("0,3840,0,2160", Device.Registers["WIN.C.POS"]);
        }

        [Fact]
        public void DisplayRatioScalesTheCanvas()
        {
            TrackBar bar = Get<TrackBar>("trackBarPercent");
            bar.Value = 50;
            // Scroll only updates the label; the canvas is rescaled when mouse capture changes.
            Raise(bar, "Scroll", EventArgs.Empty);
            Assert.Equal("50%", Get<Label>("labelPercent").Text);
            Raise(bar, "MouseCaptureChanged", EventArgs.Empty);
            // At 50% the canvas is 3840/6 by 2160/6 = 640 by 360 view pixels.
            Assert.Equal(new Size(640, 360), Canvas.AutoScrollMinSize);
            // View point 500,300 is output point 3000,1800, which lies in D's default bottom-right
            // quarter, so index 3 is picked.
            Mouse("MouseDown", 500, 300);
            Assert.Equal(3, Canvas.SelectedIndex);
        }

        [Fact]
        public void SwitchModeEnablesWipeOnlyForWipe()
        {
            // Switch mode index 3 enables the wipe combo, and index 1 disables it again.
            Commit("SwitchMode", 3);
            Assert.Equal("3", Device.Registers["SW.MODE"]);
            Assert.True(Get<ComboBox>("WipeMode").Enabled);
            Commit("WipeMode", 2);
            Assert.Equal("2", Device.Registers["SW.WIPE"]);
            Commit("SwitchMode", 1);
            Assert.Equal("1", Device.Registers["SW.MODE"]);
            Assert.False(Get<ComboBox>("WipeMode").Enabled);
        }

        [Fact]
        public void OutputResolutionFollowsTheCombo()
        {
            Get<ComboBox>("comboBoxOutputResolution").SelectedIndex = 4;
            Assert.Equal("4", Device.Registers["OUT.RES"]);
        }

        [Fact]
        public void CustomLayoutIsSavedAndRecalled()
        {
            Click("pictureBoxPAP2");
            // Combo index 2 is slot 3, so the layout is written to LAYOUT.3 as four positions and
            // the order, separated by semicolons.
            Get<ComboBox>("comboBoxSaveCustomLayout").SelectedIndex = 2;
            Assert.Null(Click("pictureBoxSaveCustomizeLayout"));
            Assert.Equal("0,2880,0,2160;2880,3840,0,720;2880,3840,720,1440;2880,3840,1440,2160;ABCD", Device.Registers["LAYOUT.3"]);
            // PIP1 changes the layout first, so the checks below prove the recall restored PAP2.
            Click("pictureBoxPIP1");
            Assert.Null(Click("pictureBoxPAPCustom3"));
            Assert.Equal("0,2880,0,2160", Device.Registers["WIN.A.POS"]);
            Assert.Equal("ABCD", Device.Registers["WIN.ORDER"]);
            // The recalled C frame: 2880-3840 by 720-1440 gives 960 by 720.
            Assert.Equal(new Rectangle(2880, 720, 960, 720), Canvas.GetFrame(2));
        }

        [Fact]
        public void CustomLayoutNeedsASlotAndASavedLayout()
        {
            // Saving with no slot chosen opens a message box.
            Assert.NotNull(Click("pictureBoxSaveCustomizeLayout"));
            Assert.Contains("not saved", Click("pictureBoxPAPCustom5"));
            // The unsaved slot stays empty, and A keeps its default 0-1920 by 0-1080.
            Assert.Equal("", Device.Registers["LAYOUT.5"]);
            Assert.Equal("0,1920,0,1080", Device.Registers["WIN.A.POS"]);
        }

        [Fact]
        public void HiddenRotationAndScalingControlsSetTheirRegisters()
        {
            // The third rotation button writes 2.
            Click("radioButtonROT3");
            Assert.Equal("2", Device.Registers["ROT"]);
            Click("RES1080to4K");
            Assert.Equal("1", Device.Registers["UP4K"]);
            Click("RESYUV420");
            Assert.Equal("1", Device.Registers["YUV420"]);
        }
    }
}
