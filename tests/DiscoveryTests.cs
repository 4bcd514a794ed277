using System;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class DiscoveryTests
{
    static void Send(string text)
    {
        byte[] data = Encoding.UTF8.GetBytes(text);
        using (var client = new UdpClient())
            client.Send(data, data.Length, "127.0.0.1", 12346);
    }

    [Fact]
    public void ListsPlatformsOnceEachSortedByMac()
    {
        var scanner = new DeviceScanner();
        typeof(DeviceScanner).GetMethod("Start", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(scanner, null);
        scanner.StartScanning();
        try
        {
            for (int i = 0; i < 100 && scanner.discoveredDevices.Count == 0; i++)
            {
                Send("HEXVRSCAN+B+00:00:00:00:00:0B");
                Thread.Sleep(50);
            }
            Send("HEXVRSCAN+A+00:00:00:00:00:0A");
            Send("HEXVRSCAN+B+00:00:00:00:00:0B");
            Send("HELLO+X+00:00:00:00:00:01");
            Send("HEXVRSCAN+C");
            Thread.Sleep(300);
            var listed = scanner.discoveredDevices.Select(d => d.deviceName + " " + d.macAddress + " " + d.ipAddress);
            Assert.Equal(new[] { "A 00:00:00:00:00:0A 127.0.0.1", "B 00:00:00:00:00:0B 127.0.0.1" }, listed);
        }
        finally
        {
            scanner.StopScanning();
        }
    }
}
