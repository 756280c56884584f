using System.Windows.Forms;
using Xunit;

namespace mixerproj5004M.Tests
{
    public class ConnectionTests : FormTest
    {
        [Fact]
        public void StartsDisconnectedWithTheOutputResolutions()
        {
            Assert.Equal("Quad-View Video Processor - NET 127.0.0.1:" + Port + " - Disconnected", Form.Text);
            Assert.Equal(5, Get<ComboBox>("comboBoxOutputResolution").Items.Count);
        }

        [Fact]
        public void ConnectReadsTheDeviceAndSecondClickDisconnects()
        {
            Device.Registers["WIN.B.SRC"] = "3";
            Connect();
            Assert.Equal("Source 4", Get<ComboBox>("comboBoxSourceWinB").Text);
            Assert.Null(Click("pictureBoxConnectState"));
            Assert.EndsWith("Disconnected", Form.Text);
        }

        [Fact]
        public void ConnectWithNoDeviceSaysWhy()
        {
            Device.Stop();
            Assert.Contains("Cannot connect", Click("pictureBoxConnectState"));
            Assert.EndsWith("Disconnected", Form.Text);
        }
    }
}
