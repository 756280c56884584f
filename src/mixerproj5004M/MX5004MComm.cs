/*
 * Sends one-line ASCII commands to the device over a TCP socket or a serial port and reads back
 * one CRLF-terminated reply per command. Open fills the shared stream that every other method
 * uses. Get, Set, Delete and Load all go through Request, and an I/O error or timeout closes the
 * link and leaves the message in LastError.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;

namespace mixerdev5004M
{
    /// <summary>
    /// The link to the MX5004M: TCP (NET) or the USB virtual COM port, both carrying the same
    /// line protocol (GET / SET / DEL / LOAD, replies OK / ERR / READY).
    /// </summary>
    public class MX5004MComm
    {
        /// <summary>
        /// Timeout is in milliseconds and covers both the TCP connect and each read.
        /// </summary>
        private const int Timeout = 3000, ChunkSize = 4096;

        private TcpClient tcp;
        private SerialPort serial;
        private Stream stream;

        public string LastError { get; private set; }

        public bool IsOpen
        {
            get { return stream != null; }
        }

        public bool Open(bool usb, string ip, int port, string comPort)
        {
            // Drops any earlier link first, so calling Open again can switch transports.
            Close();
            try
            {
                if (usb)
                {
                    serial = new SerialPort(comPort, 115200, Parity.None, 8, StopBits.One);
                    serial.Open();
                    stream = serial.BaseStream;
                }
                else
                {
                    tcp = new TcpClient();
                    // Wait stops waiting after Timeout; GetBaseException below unwraps the
                    // exception that Wait wraps a connect failure in.
                    if (!tcp.ConnectAsync(ip, port).Wait(Timeout))
                        throw new TimeoutException("No answer from " + ip + ":" + port);
                    stream = tcp.GetStream();
                }
                stream.ReadTimeout = Timeout;
                return true;
            }
            catch (Exception ex)
            {
                LastError = ex.GetBaseException().Message;
                Close();
                return false;
            }
        }

        public void Close()
        {
            // Cleared first so IsOpen turns false even if closing the socket or port throws.
            stream = null;
            if (tcp != null)
                tcp.Close();
            if (serial != null)
                serial.Close();
            tcp = null;
            serial = null;
        }

        /// <summary>The register's value, or null.</summary>
        public string Get(string key)
        {
            string reply = Request("GET " + key);
            // A bare OK means an empty value, "OK 5" gives "5", and ERR or a broken link gives
            // null.
            if (reply == "OK")
                return "";
            return reply != null && reply.StartsWith("OK ") ? reply.Substring(3) : null;
        }

        public bool Set(string key, string value)
        {
            return Request("SET " + key + " " + value) == "OK";
        }

        public bool Delete(string key)
        {
            return Request("DEL " + key) == "OK";
        }

        /// <summary>Sends data to be stored under key; true when the device's checksum matches.</summary>
        public bool Load(string key, byte[] data, Action<int> progress)
        {
            // The device must answer READY to this header before the raw bytes follow.
            if (Request("LOAD " + key + " " + data.Length) != "READY")
                return false;
            try
            {
                int sum = 0;
                for (int i = 0; i < data.Length; i += ChunkSize)
                {
                    int n = Math.Min(ChunkSize, data.Length - i);
                    stream.Write(data, i, n);
                    for (int j = i; j < i + n; j++)
                        sum = (sum + data[j]) % 65536;
                    if (progress != null)
                        progress((int)((long)(i + n) * 100 / data.Length));
                }
                return ReadLine() == "OK " + sum;
            }
            catch (Exception ex)
            {
                return Fail(ex);
            }
        }

        private string Request(string line)
        {
            if (stream == null)
                return null;
            try
            {
                byte[] bytes = Encoding.ASCII.GetBytes(line + "\r\n");
                stream.Write(bytes, 0, bytes.Length);
                string reply = ReadLine();
                // "ERR bad key" stores "bad key" in LastError; the reply is still returned, so
                // callers compare it with the reply they expect.
                if (reply.StartsWith("ERR"))
                    LastError = reply.Substring(3).Trim();
                return reply;
            }
            catch (Exception ex)
            {
                Fail(ex);
                return null;
            }
        }

        /// <summary>The link is broken after an I/O error or a timeout: close it.</summary>
        private bool Fail(Exception ex)
        {
            LastError = ex.Message;
            Close();
            return false;
        }

        // Byte by byte: a buffering reader could take bytes that are not part of the line.
        private string ReadLine()
        {
            StringBuilder sb = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) != '\n')
            {
                // -1 means end of stream; a read timeout throws from ReadByte instead, and both
                // reach the caller's catch.
                if (b < 0)
                    throw new IOException("The device closed the connection.");
                if (b != '\r')
                    sb.Append((char)b);
            }
            return sb.ToString();
        }
    }
}
