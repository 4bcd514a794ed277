/*
 * Drives a Player over loopback as a platform would: UDP announcements to port 12346 make the
 * scanner list devices, and a TCP client on port 12345 plays the selected platform's connection.
 * The helpers build on each other: Listed repeats an announcement until the device shows up,
 * Discovered stops scanning once all are listed, Click works a control found by its on-screen
 * text, and Connected selects A, turns the server on and connects from A's address. Exchange
 * writes one 56-byte packet and reads the 23-byte command that answers it. Every test ends with
 * Quit, and those that used Connected first close the platform and wait for scanning to resume.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;
using Xunit;

// Ports 12345 and 12346 are fixed: one test at a time, each stopping what it started.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class JobTests
{
    static void Send(string text)
    {
        byte[] data = Encoding.UTF8.GetBytes(text);
        using (var client = new UdpClient())
            client.Send(data, data.Length, "127.0.0.1", 12346);
    }

    // Announces a platform from loopback until the scanner lists it.
    static void Listed(Player player, string name)
    {
        // Gives up after 100 tries 50 ms apart, about five seconds, and the Assert below then
        // fails; repeating covers datagrams sent before the scanner is receiving.
        for (int i = 0; i < 100 && !player.scanner.discoveredDevices.Exists(d => d.deviceName == name); i++)
        {
            Send("HEXVRSCAN+" + name + "+mac-" + name);
            Thread.Sleep(50);
        }
        Assert.Contains(player.scanner.discoveredDevices, d => d.deviceName == name);
    }

    // The scanner is stopped before a loopback platform is selected: it would otherwise receive
    // its own confirmations and answer them without end.
    static Player Discovered(params string[] names)
    {
        var player = new Player();
        foreach (string name in names) Listed(player, name);
        player.scanner.StopScanning();
        return player;
    }

    static int Control(List<string> screen, string text)
    {
        // The index of the first matching line is also its control number, because GUI.Add
        // prefixes each line with its index; no match gives -1, which the next Frame treats as no
        // control.
        return screen.FindIndex(line => line.Contains(text));
    }

    // Works the control on the screen as it now stands.
    static List<string> Click(Player player, string text, float value = 0)
    {
        // Three frames: the first finds the control on the current screen, the second works it
        // (OnGUI sees the click, then Update runs), the third returns the screen drawn after the
        // click took effect.
        player.Frame(Control(player.Frame(), text), value);
        return player.Frame();
    }

    static TcpClient Connect(string from)
    {
        // Retries up to 100 times at 50 ms while the server is not yet listening; the exception
        // filter lets the 101st SocketException through. Binding to from sets the source address
        // the server sees.
        for (int i = 0; ; i++)
        {
            var client = new TcpClient(new IPEndPoint(IPAddress.Parse(from), 0));
            try
            {
                client.Connect(IPAddress.Loopback, 12345);
                // The 3-second timeout makes a missing reply throw instead of hanging the test.
                client.ReceiveTimeout = 3000;
                return client;
            }
            catch (SocketException) when (i < 100)
            {
                client.Close();
                Thread.Sleep(50);
            }
        }
    }

    static Player Connected(out TcpClient platform)
    {
        var player = Discovered("A");
        Click(player, "[A]");
        Click(player, "[建立网络连接]");
        platform = Connect("127.0.0.1");
        return player;
    }

    // Floats from offset 12 on, tracking state 2.
    static byte[] Packet(int type, params float[] fields)
    {
        var packet = new byte[56];
        BitConverter.GetBytes(type).CopyTo(packet, 0);
        // With nine fields, as every test passes at most, the floats fill bytes 12 to 47; bytes 4
        // to 11 and 48 to 51 stay zero.
        for (int i = 0; i < fields.Length; i++) BitConverter.GetBytes(fields[i]).CopyTo(packet, 12 + 4 * i);
        BitConverter.GetBytes(2).CopyTo(packet, 52);
        return packet;
    }

    // Sends a packet and reads the command that answers it.
    static string Exchange(TcpClient platform, byte[] packet)
    {
        NetworkStream stream = platform.GetStream();
        stream.Write(packet, 0, packet.Length);
        var cmd = new byte[23];
        // A short Read fails the test instead of being read again.
        Assert.Equal(23, stream.Read(cmd, 0, 23));
        // The first three bytes print as hex, then the int at 3 and the floats at 7, 11, 15 and
        // 19, in the invariant culture; the starting command reads A0-A0-17 0 1 1 0 0.
        return string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} {3} {4} {5}", BitConverter.ToString(cmd, 0, 3),
            BitConverter.ToInt32(cmd, 3), BitConverter.ToSingle(cmd, 7), BitConverter.ToSingle(cmd, 11),
            BitConverter.ToSingle(cmd, 15), BitConverter.ToSingle(cmd, 19));
    }

    // The platform closes; the server tears down and the scanner runs again.
    static void Disconnect(Player player, TcpClient platform)
    {
        platform.Close();
        // Discovered stopped the scanner, so C appearing proves scanning was restarted; this waits
        // up to about five seconds for that.
        Listed(player, "C");
    }

    [Fact]
    public void DiscoveryListsEachPlatformOnceSortedByMacAndDropsSilentOnes()
    {
        var player = new Player();
        try
        {
            // Listing B first ensures the scanner is receiving before the datagrams below, each
            // sent only once.
            Listed(player, "B");
            Send("HEXVRSCAN+A+mac-A");
            Send("HEXVRSCAN+B+mac-B");
            // Neither the wrong prefix nor the three-part message without a MAC adds an entry, and
            // the repeated B updates its entry, so the list holds two, mac-A before mac-B although
            // B was listed first.
            Send("HELLO+X+mac-X");
            Send("HEXVRSCAN+C");
            Thread.Sleep(300);
            Assert.Equal(new[] { "A mac-A 127.0.0.1", "B mac-B 127.0.0.1" },
                player.scanner.discoveredDevices.Select(d => d.deviceName + " " + d.macAddress + " " + d.ipAddress));

            // D is six seconds old, so the next frame draws no button for it; the first two
            // bracketed lines are other buttons, so device buttons start at control 5.
            player.scanner.discoveredDevices.Add(("D", "mac-D", "127.0.0.1", DateTime.Now.AddSeconds(-6)));
            var screen = player.Frame();
            Assert.Equal(new[] { "5 [A]", "6 [B]" }, screen.Where(line => line.EndsWith("]")).Skip(2));
        }
        finally
        {
            player.Quit();
        }
    }

    [Fact]
    public void SelectingAnotherPlatformDisconnectsTheFirst()
    {
        var player = Discovered("A", "B");
        try
        {
            Assert.Contains("4 已选择设备：A", Click(player, "[A]"));
            // With the scanner stopped, the test can bind port 12346 on loopback and receive what
            // the panel sends to platforms.
            using (var platform = new UdpClient(new IPEndPoint(IPAddress.Loopback, 12346)))
            {
                platform.Client.ReceiveTimeout = 3000;
                var from = new IPEndPoint(IPAddress.Any, 0);
                Assert.Contains("4 已选择设备：B", Click(player, "[B]"));
                Assert.Equal("HEXVRSCANBACK+A+mac-A+127.0.0.1", Encoding.UTF8.GetString(platform.Receive(ref from)));

                player.scanner.SendConfirmation("B", "mac-B", "127.0.0.1");
                // A confirmation sent to B carries this PC's own IPv4 address, which the Platform
                // stub connects to.
                Assert.Equal("HEXVRSCANBACK+B+mac-B+" + DeviceScanner.GetLocalIPv4Address(), Encoding.UTF8.GetString(platform.Receive(ref from)));
            }
        }
        finally
        {
            player.Quit();
        }
    }

    [Fact]
    public void ServerKeepsOnlyTheSelectedPlatformAndClosesFromThePanel()
    {
        var player = Discovered("A");
        try
        {
            Click(player, "[A]");
            // Turned off while no platform has connected yet, the server opens again on its port.
            Click(player, "[建立网络连接]");
            // Waits up to about five seconds until the log in control 2 holds just its first
            // message.
            for (int i = 0; i < 100 && !player.Frame().Contains("2 Socket服务器监听启动......"); i++) Thread.Sleep(50);
            // Works control 0, the button that turned the server on, turning it off again; the
            // Click below turns it back on.
            player.Frame(0);
            Click(player, "[建立网络连接]");
            using (var other = Connect("127.0.0.2"))
            {
                Assert.Equal(0, other.GetStream().Read(new byte[56], 0, 56));
                // A zero linger makes Dispose abort the connection with a reset instead of the
                // normal close handshake.
                other.LingerState = new LingerOption(true, 0);
            }
            using (var platform = Connect("127.0.0.1"))
            {
                Exchange(platform, Packet(1));
                var screen = player.Frame();
                Assert.Contains("0 [断开网络连接]", screen);
                // Control 2 keeps the whole log, one message per line, so the stop and restart
                // above appear before the connection message.
                Assert.StartsWith("2 Socket服务器监听启动......\n服务器断开连接......\nSocket服务器监听启动......\n客户端已连接！", screen[2]);
                Assert.Contains("4 设备已连接：A", screen);

                // Turned off once the server waits for the next packet, it answers that one and closes.
                Thread.Sleep(100);
                Click(player, "[断开网络连接]");
                Exchange(platform, Packet(1));
                // After answering the last packet the server has closed its side, so Read returns
                // 0 bytes.
                Assert.Equal(0, platform.GetStream().Read(new byte[56], 0, 56));
                platform.LingerState = new LingerOption(true, 0);
            }
            // C being listed shows that closing from the panel also restarts scanning.
            Listed(player, "C");
            var closed = Click(player, "[清空]");
            // After the clear, control 0 is the connect button again and control 2, the log, is
            // empty.
            Assert.Contains("0 [建立网络连接]", closed);
            Assert.Contains("2 ", closed);
        }
        finally
        {
            player.Quit();
        }
    }

    [Fact]
    public void StreamMovesTheSceneAndShowsTheSpeed()
    {
        var player = Connected(out TcpClient platform);
        try
        {
            // A packet split over two reads is parsed whole.
            byte[] packet = Packet(1, 1, 2, 3, 0.5f, 0.25f, 0.125f, 4, 5, 6);
            // Sends 30 of the 56 bytes, then the other 26 within the exchange 100 ms later.
            platform.GetStream().Write(packet, 0, 30);
            Thread.Sleep(100);
            Exchange(platform, packet.Skip(30).ToArray());
            // Fields 3 to 5, (0.5, 0.25, 0.125), show as (-0.5, 0.125, 0.25): the first is negated
            // and the other two swap places.
            Assert.Contains("3 平台当前速度：(-0.5000, 0.1250, 0.2500)", player.Frame());
            // Sphere1 sits at fields 0 to 2 doubled, (1, 2, 3) giving (2, 4, 6); Sphere2 likewise
            // from fields 6 to 8, (4, 5, 6) giving (8, 10, 12).
            Assert.Equal(new Vector3(2, 4, 6), GameObject.Find("Sphere1").transform.position);
            Assert.Equal(new Vector3(8, 10, 12), GameObject.Find("Sphere2").transform.position);
            Vector3 cube = GameObject.Find("Cube").transform.position;
            // The distance depends on the wall-clock frame time, so only signs are checked, each
            // the opposite of the shown speed's.
            Assert.True(cube.x > 0 && cube.y < 0 && cube.z < 0);

            // A type-2 packet carries radians: π in field 0 turns Sphere1 by 180 degrees about x,
            // and -π in field 8 turns Sphere2 by -180 about z.
            Exchange(platform, Packet(2, (float)Math.PI, 0, 0, 0, 0, 0, 0, 0, -(float)Math.PI));
            player.Frame();
            Assert.Equal(new Vector3(180, 0, 0), GameObject.Find("Sphere1").transform.rotation.eulerAngles);
            Assert.Equal(new Vector3(0, 0, -180), GameObject.Find("Sphere2").transform.rotation.eulerAngles);
        }
        finally
        {
            Disconnect(player, platform);
            player.Quit();
        }
    }

    [Fact]
    public void SpeedModeIsSentWithEveryPacket()
    {
        var player = Connected(out TcpClient platform);
        try
        {
            // Before anything is chosen the command has mode 0, both maxima 1 and both set speeds
            // 0.
            Assert.Equal("A0-A0-17 0 1 1 0 0", Exchange(platform, Packet(1)));
            Click(player, "恒速模式");
            // " <" finds the first slider line, and 1.5 becomes its value within the slider's
            // range.
            Click(player, " <", 1.5f);
            // Choosing the mode and moving the slider change only the mode; the set speed stays 0
            // until the start button is clicked.
            Assert.Equal("A0-A0-17 2 1 1 0 0", Exchange(platform, Packet(1)));
            Click(player, "[开始运行]");
            Assert.Equal("A0-A0-17 2 1 1 1.5 0", Exchange(platform, Packet(1)));
            // Clicking the chosen mode's toggle again leaves it checked and the command unchanged.
            Assert.Contains("(x) 恒速模式", string.Join("\n", Click(player, "恒速模式")));
            Assert.Equal("A0-A0-17 2 1 1 1.5 0", Exchange(platform, Packet(1)));

            Click(player, "速度上限自适应模式");
            // Switching mode sends mode 1 and clears both set speeds back to 0.
            Assert.Equal("A0-A0-17 1 1 1 0 0", Exchange(platform, Packet(1)));
            Click(player, " <", 2.5f);
            // In this mode the slider drives max X, and 2.5 arrives as 1.8, so the value is capped
            // there.
            Assert.Equal("A0-A0-17 1 1.8 1 0 0", Exchange(platform, Packet(1)));
        }
        finally
        {
            Disconnect(player, platform);
            player.Quit();
        }
    }

    [Fact]
    public void PlatformClosingClearsTheSelectionAndResumesScanning()
    {
        var player = Connected(out TcpClient platform);
        try
        {
            // A nonzero speed goes first, so the screen below proves the speed was reset rather
            // than never set.
            Exchange(platform, Packet(1, 0, 0, 0, 0.5f));
            Disconnect(player, platform);
            var screen = player.Frame();
            Assert.Contains("3 平台当前速度：未连接", screen);
            Assert.Contains("4 选择待连接设备：", screen);
            Assert.Contains("[C]", string.Join("\n", screen));
        }
        finally
        {
            player.Quit();
        }
    }

    [Fact]
    public void QuitStopsTheScanner()
    {
        var player = new Player();
        try
        {
            Listed(player, "A");
        }
        finally
        {
            player.Quit();
        }
        // Binding port 12346 afresh throws a SocketException, failing the test, if the port is
        // still in use after Quit.
        new UdpClient(12346).Close();
    }
}
