// Stands in for the motion platform, a device that is not on these machines: it announces itself
// by UDP, connects to the PC when confirmed, streams tracker and speed packets, and obeys the
// command that answers each one. Arguments: name, MAC, its own IPv4 address, broadcast address.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

public static class Platform
{
    private const int ScanPort = 12346, ServerPort = 12345;
    private static IPAddress own;
    private static volatile TcpClient connection;

    public static void Main(string[] args)
    {
        string name = args[0], mac = args[1];
        own = IPAddress.Parse(args[2]);
        var broadcast = new IPEndPoint(IPAddress.Parse(args[3]), ScanPort);
        var udp = new UdpClient(new IPEndPoint(own, ScanPort)) { EnableBroadcast = true };
        byte[] scan = Encoding.UTF8.GetBytes("HEXVRSCAN+" + name + "+" + mac);
        new Thread(() =>
        {
            while (true)
            {
                udp.Send(scan, scan.Length, broadcast);
                Thread.Sleep(1000);
            }
        }) { IsBackground = true }.Start();
        Console.WriteLine(name + " (" + mac + ") announces itself from " + own);

        var from = new IPEndPoint(IPAddress.Any, 0);
        while (true)
        {
            string[] parts = Encoding.UTF8.GetString(udp.Receive(ref from)).Split('+');
            if (parts.Length < 4 || parts[0] != "HEXVRSCANBACK" || parts[1] != name || parts[2] != mac) continue;
            TcpClient current = connection;
            if (parts[3] == "127.0.0.1")
            {
                if (current != null) current.Close();
            }
            else if (current == null)
            {
                Connect(parts[3]);
            }
        }
    }

    private static void Connect(string pc)
    {
        var client = new TcpClient(new IPEndPoint(own, 0));
        try
        {
            client.Connect(pc, ServerPort);
        }
        catch (SocketException e)
        {
            Console.WriteLine("connecting to " + pc + " failed: " + e.Message);
            client.Close();
            return;
        }
        Console.WriteLine("connected to " + pc);
        connection = client;
        new Thread(() => Stream(client)) { IsBackground = true }.Start();
    }

    // A packet every 100 ms, type 1 and type 2 in turn; the command that answers it sets the speed.
    private static void Stream(TcpClient client)
    {
        int mode = 0;
        float maxX = 1, maxZ = 1, setX = 0, setZ = 0;
        string shown = null;
        var packet = new byte[56];
        var cmd = new byte[23];
        try
        {
            NetworkStream stream = client.GetStream();
            for (int n = 0; ; n++)
            {
                double t = n * 0.1, r = 0.5;
                Array.Clear(packet, 0, packet.Length);
                BitConverter.GetBytes(n % 2 + 1).CopyTo(packet, 0);
                if (n % 2 == 0)
                {
                    bool constant = mode == 2 && (setX != 0 || setZ != 0);
                    double x = constant ? setX : 0.2 * Math.Sin(t), z = constant ? setZ : 0.5;
                    if (mode == 1)
                    {
                        x = Math.Max(-maxX, Math.Min(maxX, x));
                        z = Math.Max(-maxZ, Math.Min(maxZ, z));
                    }
                    Floats(packet, r * Math.Cos(t), 1, r * Math.Sin(t), x, z, 0, -r * Math.Cos(t), 1, -r * Math.Sin(t));
                }
                else
                {
                    Floats(packet, 0, t % (2 * Math.PI), 0, 0, 0, 0, 0, (t + Math.PI) % (2 * Math.PI), 0);
                }
                BitConverter.GetBytes(2).CopyTo(packet, 52);
                stream.Write(packet, 0, packet.Length);

                for (int got = 0, read; got < cmd.Length; got += read)
                    if ((read = stream.Read(cmd, got, cmd.Length - got)) == 0) throw new IOException("closed by the PC");
                mode = BitConverter.ToInt32(cmd, 3);
                maxX = BitConverter.ToSingle(cmd, 7);
                maxZ = BitConverter.ToSingle(cmd, 11);
                setX = BitConverter.ToSingle(cmd, 15);
                setZ = BitConverter.ToSingle(cmd, 19);
                string text = string.Format("command: mode {0}, max X {1:F2}, max Z {2:F2}, set X {3:F2}, set Z {4:F2}", mode, maxX, maxZ, setX, setZ);
                if (text != shown) Console.WriteLine(shown = text);
                Thread.Sleep(100);
            }
        }
        catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException)
        {
            Console.WriteLine("disconnected: " + e.Message);
        }
        client.Close();
        connection = null;
    }

    // Writes floats from offset 12 on.
    private static void Floats(byte[] packet, params double[] values)
    {
        for (int i = 0; i < values.Length; i++) BitConverter.GetBytes((float)values[i]).CopyTo(packet, 12 + 4 * i);
    }
}
