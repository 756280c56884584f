using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace mixerproj5004M.Tests
{
    public class ConnectionTests : FormTest
    {
        [Fact]
        public void StartsDisconnectedWithTheOutputResolutions()
        {
            // Before any connect, the title names the network target and ends in "Disconnected",
            // and the output list holds five resolutions.
            Assert.Equal("Quad-View Video Processor - NET 127.0.0.1:" + Port + " - Disconnected", Form.Text);
            Assert.Equal(5, Get<ComboBox>("comboBoxOutputResolution").Items.Count);
        }

        [Fact]
        public void ConnectReadsTheDeviceAndSecondClickDisconnects()
        {
            // Sources are stored from 0, so register value "3" must show as "Source 4" after
            // connecting. A second click on the same picture disconnects.
            Device.Registers["WIN.B.SRC"] = "3";
            Connect();
            Assert.Equal("Source 4", Get<ComboBox>("comboBoxSourceWinB").Text);
            Assert.Null(Click("pictureBoxConnectState"));
            Assert.EndsWith("Disconnected", Form.Text);
        }

        [Fact]
        public void ConnectWithNoDeviceSaysWhy()
        {
            // With the listener stopped, connecting must fail with a reason and leave the title
            // disconnected.
            Device.Stop();
            Assert.Contains("Cannot connect", Click("pictureBoxConnectState"));
            Assert.EndsWith("Disconnected", Form.Text);
        }
   
        [Fact]
        public void ConnectionTypeSwitchesOnlyWhileDisconnected()
        {
            // While disconnected the type switches to USB, and connecting there fails. Once
            // connected on the network, the switch is refused with a request to disconnect, and
            // the title stays on NET.
            Assert.Null(Click("pictureBoxConnectType"));
            Assert.Contains(" - USB /dev/ttyMX5004M-none - ", Form.Text);
            Assert.Contains("Cannot connect", Click("pictureBoxConnectState"));
            Assert.EndsWith("Disconnected", Form.Text);
            Click("pictureBoxConnectType");
            Connect();
            Assert.Contains("Disconnect", Click("pictureBoxConnectType"));
            Assert.Contains(" - NET 127.0.0.1:", Form.Text);
        }

        [Fact]
        public void RefreshRereadsTheDevice()
        {
            Assert.Contains("No device", Click("pictureBoxRefresh"));
            Connect();
            // Changed after connecting, so only a reread can show index 2, "1920x1080 60Hz".
            Device.Registers["OUT.RES"] = "2";
            Assert.Null(Click("pictureBoxRefresh"));
            Assert.Equal("1920x1080 60Hz", Get<ComboBox>("comboBoxOutputResolution").Text);
        }

        [Fact]
        public void InfoShowsModelFirmwareAndMac()
        {
            Assert.Contains("No device", Click("pictureBoxInfo"));
            Connect();
            string info = Click("pictureBoxInfo");
            Assert.Contains("MX5004M", info);
            Assert.Contains("1.00", info);
            Assert.Contains("02:00:00:50:04:01", info);
        }

        [Fact]
        public void TabsNeedAConnectionAndRereadTheDevice()
        {
            TabControl tabs = Get<TabControl>("tabControlFunction");
            // Leaving the first tab while disconnected is undone with a message. After connecting,
            // switching tabs rereads the device, which brings in "Camera".
            Assert.Contains("connect", Answer(() => tabs.SelectedIndex = 1));
            Assert.Equal(0, tabs.SelectedIndex);
            Connect();
            Device.Registers["WIN.B.TEXT"] = "Camera";
            Assert.Null(Answer(() => tabs.SelectedIndex = 1));
            Assert.Equal("Camera", Get<TextBox>("textBoxCustomTextWin2").Text);
            Click("pictureBoxIPConfigure");
            Assert.Same(Get<TabPage>("tabPageNet"), tabs.SelectedTab);
        }

        [Fact]
        public void ReadingTheDeviceWritesNothingBack()
        {
            // a device that records every request and only knows OUT.RES and the sources
            Device.Stop();
            // Reuses Port, which Device.Stop freed. The listener answers "OK 2" only for OUT.RES
            // and the source keys and an error for the rest, so connecting must get past unknown
            // keys.
            TcpListener listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
            List<string> requests = new List<string>();
            Task serve = Task.Run(() =>
            {
                using (TcpClient device = listener.AcceptTcpClient())
                {
                    StreamReader reader = new StreamReader(device.GetStream());
                    StreamWriter writer = new StreamWriter(device.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
                    for (string line; (line = reader.ReadLine()) != null; )
                    {
                        // The worker thread fills the list, so adds are locked.
                        lock (requests)
                            requests.Add(line);
                        writer.WriteLine(line == "GET OUT.RES" || line.EndsWith(".SRC") ? "OK 2" : "ERR unknown key");
                    }
                }
            });
            Connect();
            Assert.Equal("1920x1080 60Hz", Get<ComboBox>("comboBoxOutputResolution").Text);
            Assert.Equal("Source 3", Get<ComboBox>("comboBoxSourceWinD").Text);
            // Disconnecting closes the socket, ReadLine returns null and the task ends. Wait runs
            // before the list is checked so that no request is missed.
            Click("pictureBoxConnectState");
            serve.Wait();
            listener.Stop();
            Assert.Contains("GET OUT.RES", requests);
            Assert.DoesNotContain(requests, r => !r.StartsWith("GET "));
        }
    }
}
