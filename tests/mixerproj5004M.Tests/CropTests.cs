using System.Drawing;
using System.Windows.Forms;
using jrd001UILib;
using Xunit;

namespace mixerproj5004M.Tests
{
    public class CropTests : FormTest
    {
        public CropTests()
        {
            Connect();
        }

        /// <summary>
        /// The four boxes are in source pixels, in the order of the last four fields of a CROP
        /// register.
        /// </summary>
        private void SetCropBoxes(string hStart, string vStart, string width, string height)
        {
            Get<TextBox>("Crop_HStart").Text = hStart;
            Get<TextBox>("Crop_VStart").Text = vStart;
            Get<TextBox>("Crop_Width").Text = width;
            Get<TextBox>("Crop_Height").Text = height;
        }

        [Fact]
        public void VisibleWindowsPerOutput()
        {
            FrameControlContainer canvas = Get<FrameControlContainer>("frameControlContainerOutput2");
            // The fourth flag is 0, so window D is unchecked once output 2 is chosen. Unchecking B
            // clears only the second flag of output 2 and leaves output 1 as it was.
            Device.Registers["OUT.2.VIS"] = "1,1,1,0";
            Click("Crop_Output2");
            Assert.False(Get<CheckBox>("Crop_WinD").Checked);
            Click("Crop_WinB");
            Assert.Equal("1,0,1,0", Device.Registers["OUT.2.VIS"]);
            Assert.Equal("1,1,1,1", Device.Registers["OUT.1.VIS"]);
            // B's frame no longer answers the mouse
            Raise(canvas, "MouseDown", new MouseEventArgs(MouseButtons.Left, 1, 1000, 100, 0));
            // With B hidden on output 2, a click at this point must not select index 1. On output
            // 1, where B is visible, the same point selects it and the window picture turns
            // yellow.
            Assert.NotEqual(1, canvas.SelectedIndex);
            Click("Crop_Output1");
            Assert.True(Get<CheckBox>("Crop_WinB").Checked);
            Raise(canvas, "MouseDown", new MouseEventArgs(MouseButtons.Left, 1, 1000, 100, 0));
            Assert.Equal(1, canvas.SelectedIndex);
            Assert.Equal(Color.Yellow, Get<PictureBox>("pictureBoxT3SelWin2").BackColor);
        }

        [Fact]
        public void CropWindowShowsItsCropAndSource()
        {
            // The register reads enabled, horizontal start 10, vertical start 20, width 300,
            // height 400. B's source "1" shows as "Source 2", with 3840x2160. Committing index 2
            // shows input 3 at 1280x720.
            Device.Registers["WIN.B.CROP"] = "1,10,20,300,400";
            Click("pictureBoxT3SelWin2");
            Assert.True(Get<CheckBox>("Crop_Enable").Checked);
            Assert.Equal("10", Get<TextBox>("Crop_HStart").Text);
            Assert.Equal("400", Get<TextBox>("Crop_Height").Text);
            Assert.Equal("Source 2", Get<ComboBox>("Input_Info_Sel").Text);
            Assert.Equal("3840", Get<TextBox>("Source_Width").Text);
            Assert.Equal("2160", Get<TextBox>("Source_Height").Text);
            Commit("Input_Info_Sel", 2);
            Assert.Equal("1280", Get<TextBox>("Source_Width").Text);
            Assert.Equal("720", Get<TextBox>("Source_Height").Text);
        }

        [Fact]
        public void CropApplySendsTheAreaAndDrawsIt()
        {
            Click("pictureBoxT3SelWin2");
            Click("Crop_Enable");
            SetCropBoxes("100", "50", "1280", "720");
            Assert.Null(Click("Crop_Apply"));
            Assert.Equal("1,100,50,1280,720", Device.Registers["WIN.B.CROP"]);
            Bitmap preview = (Bitmap)Get<PictureBox>("Crop_Preview").Image;
            // the preview stands for the whole 3840x2160 source
            Assert.Equal(Color.Yellow.ToArgb(), preview.GetPixel(100 * preview.Width / 3840, 400 * preview.Height / 2160).ToArgb());
            Assert.Equal(Color.Black.ToArgb(), preview.GetPixel(2000 * preview.Width / 3840, 1500 * preview.Height / 2160).ToArgb());
            Click("Crop_Enable");
            Assert.False(Get<TextBox>("Crop_Width").Enabled);
        }

        [Theory]
        [InlineData("x", "50", "1280", "720")]
        [InlineData("100", "50", "0", "720")]
        [InlineData("3000", "50", "1280", "720")]
        [InlineData("100", "1500", "1280", "720")]
        public void CropApplyRefusesBadAreas(string hStart, string vStart, string width, string height)
        {
            Click("pictureBoxT3SelWin2");
            SetCropBoxes(hStart, vStart, width, height);
            Assert.NotNull(Click("Crop_Apply"));
            Assert.Equal("0,0,0,1920,1080", Device.Registers["WIN.B.CROP"]);
        }

        [Fact]
        public void CropApplyNeedsASource()
        {
            // Source "4" names no input, so applying must be refused and the crop keep its reset
            // value.
            Device.Registers["WIN.C.SRC"] = "4";
            Click("pictureBoxT3SelWin3");
            SetCropBoxes("0", "0", "100", "100");
            Assert.Contains("no source", Click("Crop_Apply"));
            Assert.Equal("0,0,0,1920,1080", Device.Registers["WIN.C.CROP"]);
        }

        [Fact]
        public void PreviewDragMovesTheAreaInsideTheSource()
        {
            Click("pictureBoxT3SelWin2");
            SetCropBoxes("0", "0", "1280", "720");
            PictureBox preview = Get<PictureBox>("Crop_Preview");
            int x = preview.Width / 2, y = preview.Height / 2;
            // A move without a button pressed leaves the area where it is.
            Raise(preview, "MouseMove", new MouseEventArgs(MouseButtons.None, 0, x, y, 0));
            Assert.Equal("0", Get<TextBox>("Crop_HStart").Text);
            // The preview's centre maps to source point (1920,1080), and the area's top-left
            // corner follows the pointer to that point. At the far corner the area is held inside
            // the source, at 3840-1280=2560 and 2160-720=1440.
            Raise(preview, "MouseMove", new MouseEventArgs(MouseButtons.Left, 0, x, y, 0));
            Assert.Equal("1920", Get<TextBox>("Crop_HStart").Text);
            Assert.Equal("1080", Get<TextBox>("Crop_VStart").Text);
            Raise(preview, "MouseMove", new MouseEventArgs(MouseButtons.Left, 0, preview.Width - 1, preview.Height - 1, 0));
            Assert.Equal("2560", Get<TextBox>("Crop_HStart").Text);
            Assert.Equal("1440", Get<TextBox>("Crop_VStart").Text);
        }
    }
}
