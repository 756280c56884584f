/*
 * Acts as the device end of the link to check that a load with a mismatched reply fails. It
 * listens on loopback and lets MX5004MComm connect. It reads the LOAD header, answers READY,
 * consumes the three payload bytes and replies with a sum the test expects Load to reject.
 */
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using mixerdev5004M;
using Xunit;

namespace mixerproj5004M.Tests
{
    public class MX5004MCommTests
    {
        [Fact]
        public void LoadFailsWhenTheDeviceSumDiffers()
        {
            int port = int.Parse(ConfigurationManager.AppSettings["DevicePort"]);
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            // The listener starts before Open, so the connection is queued and AcceptTcpClient
            // then completes it.
            listener.Start();
            MX5004MComm comm = new MX5004MComm();
            Assert.True(comm.Open(false, ConfigurationManager.AppSettings["DeviceIP"], port, null));
            using (TcpClient device = listener.AcceptTcpClient())
            {
                StreamReader reader = new StreamReader(device.GetStream());
                // CRLF endings and AutoFlush send each reply at once as a complete line.
                StreamWriter writer = new StreamWriter(device.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
                // Load runs on a worker task because it blocks waiting for replies that this
                // thread writes.
                Task<bool> load = Task.Run(() => comm.Load("FW", new byte[] { 1, 2, 3 }, null));
                Assert.Equal("LOAD FW 3", reader.ReadLine());
                writer.WriteLine("READY");
                // Consumes exactly the three payload characters so that the reply follows them.
                reader.Read(new char[3], 0, 3);
                writer.WriteLine("OK 5");
                Assert.False(load.Result);
            }
            comm.Close();
            listener.Stop();
        }
    }
}
