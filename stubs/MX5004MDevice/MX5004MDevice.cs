// Stand-in for the MX5004M Quad-View Video Processor itself (the device is not rebuilt here):
// it serves the device's register table over the line protocol on 127.0.0.1, one client at a
// time, and stores uploaded data. It holds no layout, crop or validation logic.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

public class MX5004MDevice
{
    private static readonly string[] ReadOnlyKeys = { "INFO.MODEL", "INFO.FW", "NET.MAC", "IN.1.RES", "IN.2.RES", "IN.3.RES", "IN.4.RES", "CLOUD.CODE" };
    private static readonly string[] DataKeys = { "BG.1", "BG.2", "BG.3", "BG.4", "FW", "EDID.1", "EDID.2", "EDID.3", "EDID.4" };

    public readonly Dictionary<string, string> Registers = new Dictionary<string, string>();
    public readonly Dictionary<string, byte[]> Data = new Dictionary<string, byte[]>();
    private string cloudCode;
    private TcpListener listener;
    private TcpClient client;

    public MX5004MDevice()
    {
        Reset();
    }

    public static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 5004;
        new MX5004MDevice().Start(port);
        Console.WriteLine("MX5004M stand-in listening on 127.0.0.1:" + port);
        Thread.Sleep(Timeout.Infinite);
    }

    public void Start(int port)
    {
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public void Stop()
    {
        listener.Stop();
        if (client != null)
            client.Close();
    }

    private void Reset()
    {
        Registers.Clear();
        Data.Clear();
        cloudCode = null;
        string[] pos = { "0,1920,0,1080", "1920,3840,0,1080", "0,1920,1080,2160", "1920,3840,1080,2160" };
        string[] res = { "1920x1080", "3840x2160", "1280x720", "1920x1080" };
        Registers["INFO.MODEL"] = "MX5004M";
        Registers["INFO.FW"] = "1.00";
        Registers["NET.MAC"] = "02:00:00:50:04:01";
        for (int i = 0; i < 4; i++)
        {
            string w = "WIN." + "ABCD"[i];
            Registers["IN." + (i + 1) + ".RES"] = res[i];
            Registers[w + ".SRC"] = i.ToString();
            Registers[w + ".POS"] = pos[i];
            Registers[w + ".OSD"] = "1,1,1,1";
            Registers[w + ".TEXT"] = "Window " + "ABCD"[i];
            Registers["SRC." + (i + 1) + ".TEXT"] = "Source " + (i + 1);
            Registers[w + ".CROP"] = "0,0,0,1920,1080";
            Registers["EDID." + (i + 1)] = "1";
        }
        Registers["WIN.ORDER"] = "ABCD";
        Registers["OUT.1.VIS"] = Registers["OUT.2.VIS"] = "1,1,1,1";
        foreach (string key in new[] { "OUT.RES", "TALLY", "SW.MODE", "SW.WIPE", "ROT", "UP4K", "YUV420", "AUDIO.SRC", "AUDIO.MODE", "AUDIO.CH", "HDR", "CLOUD.MODE", "CLOUD.RUN" })
            Registers[key] = "0";
        Registers["BG"] = "4";
        Registers["NET.DHCP"] = "1";
        Registers["NET.IP"] = Registers["NET.GW"] = Registers["NET.DNS1"] = "127.0.0.1";
        Registers["NET.MASK"] = "255.0.0.0";
        Registers["NET.DNS2"] = "0.0.0.0";
        for (int i = 1; i <= 8; i++)
            Registers["LAYOUT." + i] = "";
    }

    private void Serve()
    {
        while (true)
        {
            try
            {
                client = listener.AcceptTcpClient();
            }
            catch (Exception)
            {
                return; // stopped
            }
            try
            {
                NetworkStream stream = client.GetStream();
                string line;
                while ((line = ReadLine(stream)) != null)
                {
                    string reply = Handle(line, stream);
                    byte[] bytes = Encoding.ASCII.GetBytes(reply + "\r\n");
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            client.Close();
        }
    }

    private string Handle(string line, Stream stream)
    {
        string[] parts = line.Split(new[] { ' ' }, 3);
        string key = parts.Length > 1 ? parts[1] : "";
        switch (parts[0])
        {
            case "GET":
                if (key == "CLOUD.CODE")
                {
                    if (Registers["CLOUD.MODE"] != "1")
                        return "ERR register mode is off";
                    if (cloudCode == null)
                        cloudCode = new Random().Next(10000000, 100000000).ToString();
                    return "OK " + cloudCode;
                }
                string value;
                return Registers.TryGetValue(key, out value) ? "OK " + value : "ERR unknown key";
            case "SET":
                if (key == "RESET")
                {
                    Reset();
                    return "OK";
                }
                if (!Registers.ContainsKey(key) || Array.IndexOf(ReadOnlyKeys, key) >= 0)
                    return "ERR cannot set " + key;
                Registers[key] = parts.Length > 2 ? parts[2] : "";
                return "OK";
            case "DEL":
                return Data.Remove(key) ? "OK" : "ERR no data " + key;
            case "LOAD":
                int length;
                if (Array.IndexOf(DataKeys, key) < 0 || parts.Length < 3 || !int.TryParse(parts[2], out length) || length < 0)
                    return "ERR cannot load " + key;
                byte[] bytes = Encoding.ASCII.GetBytes("READY\r\n");
                stream.Write(bytes, 0, bytes.Length);
                byte[] data = new byte[length];
                for (int read = 0, n; read < length; read += n)
                    if ((n = stream.Read(data, read, length - read)) == 0)
                        throw new IOException("closed");
                int sum = 0;
                foreach (byte b in data)
                    sum = (sum + b) % 65536;
                Data[key] = data;
                return "OK " + sum;
            default:
                return "ERR unknown command";
        }
    }

    private static string ReadLine(Stream stream)
    {
        StringBuilder sb = new StringBuilder();
        int b;
        while ((b = stream.ReadByte()) != '\n')
        {
            if (b < 0)
                return null;
            if (b != '\r')
                sb.Append((char)b);
        }
        return sb.ToString();
    }
}
