using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace mixerproj5004M.Tests
{
    public class EdidNetControlTests : FormTest
    {
        /// <summary>
        /// Kept in the order of NET.IP, NET.MASK, NET.GW, NET.DNS1 and NET.DNS2, which the
        /// static-address test relies on.
        /// </summary>
        private static readonly string[] AddressBoxes = { "ipAddress", "maskAddress", "gatewayAddress", "PrimaryDNSAddress", "SecondDNSAddress" };

        public EdidNetControlTests()
        {
            Connect();
        }

        /// <summary>
        /// The file holds length bytes of i*7 cut to a byte and takes its name from its length. A
        /// second call with the same length rewrites the same content, which the comparison with
        /// Device.Data relies on.
        /// </summary>
        private static string TempFile(int length)
        {
            string path = Path.Combine(Path.GetTempPath(), "mx5004m-" + length + ".bin");
            File.WriteAllBytes(path, Enumerable.Range(0, length).Select(i => (byte)(i * 7)).ToArray());
            return path;
        }

        [Fact]
        public void EdidPresetToOneOrAllInputs()
        {
            // A press with nothing chosen and a press with only a preset chosen both give a
            // message. Channel index 1 then sets only EDID.2 to the preset, leaving EDID.1 at its
            // reset "1". Index 4 sets all four inputs.
            Assert.NotNull(Click("buttonEDIDLearn"));
            Get<ComboBox>("comboBoxEDIDInitSelect").SelectedIndex = 3;
            Assert.NotNull(Click("buttonEDIDLearn"));
            Get<ComboBox>("comboBoxEDIDInitChannel").SelectedIndex = 1;
            Assert.Null(Click("buttonEDIDLearn"));
            Assert.Equal("3", Device.Registers["EDID.2"]);
            Assert.Equal("1", Device.Registers["EDID.1"]);
            Get<ComboBox>("comboBoxEDIDInitChannel").SelectedIndex = 4;
            Click("buttonEDIDLearn");
            Assert.All(new[] { "EDID.1", "EDID.2", "EDID.3", "EDID.4" }, key => Assert.Equal("3", Device.Registers[key]));
        }

        [Fact]
        public void HiddenEdidLoadAndLearn()
        {
            Get<ComboBox>("comboBoxEDIDWriteChannel").SelectedIndex = 0;
            // A 100-byte file is refused before anything is uploaded. A 256-byte file goes to
            // EDID.1, the slot for write channel 0.
            Assert.NotNull(Call("LoadEdidFile", TempFile(100)));
            Assert.Empty(Device.Data);
            Assert.Null(Call("LoadEdidFile", TempFile(256)));
            Assert.Equal(File.ReadAllBytes(TempFile(256)), Device.Data["EDID.1"]);
            Get<ComboBox>("comboBoxEDIDLearnChannel").SelectedIndex = 2;
            Click("buttonEDIDLearn2");
            Assert.Equal("4", Device.Registers["EDID.3"]);
        }

        [Fact]
        public void DhcpAndStaticAddresses()
        {
            // Static mode enables every address box, and applying sends NET.DHCP "0" with the five
            // addresses in box order.
            Click("IP_MODE_Static");
            Assert.All(AddressBoxes, name => Assert.True(Get<Control>(name).Enabled));
            string[] values = { "127.0.0.5", "255.255.255.0", "127.0.0.1", "127.0.0.53", "0.0.0.0" };
            for (int i = 0; i < 5; i++)
                Get<Control>(AddressBoxes[i]).Text = values[i];
            Assert.Null(Click("IP_Apply"));
            Assert.Equal("0", Device.Registers["NET.DHCP"]);
            Assert.Equal(values, new[] { "NET.IP", "NET.MASK", "NET.GW", "NET.DNS1", "NET.DNS2" }.Select(k => Device.Registers[k]));

            // DHCP mode greys the boxes out again, and applying sends NET.DHCP "1".
            Click("IP_MODE_DHCP");
            Assert.All(AddressBoxes, name => Assert.False(Get<Control>(name).Enabled));
            Click("IP_Apply");
            Assert.Equal("1", Device.Registers["NET.DHCP"]);
        }

        [Theory]
        [InlineData("300.1.2.3")]
        [InlineData("...")]
        [InlineData("1.2.3")]
        public void StaticAddressesMustBeValid(string address)
        {
            // An octet above 255, empty octets or only three parts must be refused, with DHCP and
            // the gateway left at their reset values.
            Click("IP_MODE_Static");
            Get<Control>("gatewayAddress").Text = address;
            Assert.NotNull(Click("IP_Apply"));
            Assert.Equal("1", Device.Registers["NET.DHCP"]);
            Assert.Equal("127.0.0.1", Device.Registers["NET.GW"]);
        }

        [Fact]
        public void MacIsShownAndReadAgain()
        {
            Assert.Equal("02:00:00:50:04:01", Get<TextBox>("_Text_MAC").Text);
            Device.Registers["NET.MAC"] = "02:00:00:50:04:02";
            // The MAC is changed after connecting, so the new value can only come from this button
            // rereading the device.
            Click("button1");
            Assert.Equal("02:00:00:50:04:02", Get<TextBox>("_Text_MAC").Text);
        }

        [Fact]
        public void CloudCodeNeedsRegisterMode()
        {
            Assert.Contains("register mode", Click("GetRegisterCode"));
            Click("RunNormalCloud");
            Assert.Equal("1", Device.Registers["CLOUD.MODE"]);
            Assert.Null(Click("GetRegisterCode"));
            Assert.Matches("^[0-9]{8}$", Get<TextBox>("Text_CloudAssCode").Text);
            Click("GetASSCCode");
            Assert.Equal(Get<TextBox>("Text_CloudAssCode").Text, Get<TextBox>("CloudAssCode").Text);
            Click("ConnectCloud");
            Assert.Equal("1", Device.Registers["CLOUD.RUN"]);
        }

        [Fact]
        public void FactoryResetOnlyWhenAnsweredYes()
        {
            Get<TextBox>("textBoxCustomTextWin1").Text = "Stage";
            Click("pictureBoxTextSetting");
            Device.Registers["LAYOUT.2"] = "0,1920,0,1080;1920,3840,0,1080;0,1920,1080,2160;1920,3840,1080,2160;DCBA";
            Assert.NotNull(Click("pictureBoxFactoryReset", DialogResult.No));
            Assert.Equal("Stage", Device.Registers["WIN.A.TEXT"]);
            Assert.NotNull(Click("pictureBoxFactoryReset", DialogResult.Yes));
            Assert.Equal("Window A", Device.Registers["WIN.A.TEXT"]);
            Assert.Equal("", Device.Registers["LAYOUT.2"]);
            Assert.Equal("Window A", Get<TextBox>("textBoxCustomTextWin1").Text);
        }

        [Fact]
        public void FirmwareUpdateReportsTheResult()
        {
            // The 10000-byte file must arrive unchanged in FW. With the device stopped, the same
            // upload must report failure.
            string firmware = TempFile(10000);
            Assert.Contains("succeeded", Call("UpdateFirmware", firmware));
            Assert.Equal(File.ReadAllBytes(firmware), Device.Data["FW"]);
            Device.Stop();
            Assert.Contains("failed", Call("UpdateFirmware", firmware));
        }
    }
}
