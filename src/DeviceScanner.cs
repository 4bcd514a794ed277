/*
 * Listens on a UDP port on a background thread for device broadcasts and keeps a list of devices,
 * keyed by name, MAC and sender IP, with the time each was last heard. While a device is selected,
 * every valid broadcast triggers a confirmation to it that carries this host's IPv4 address. The
 * list is shared with the UI thread under a lock. The selection is set through SelectOneDevice and
 * cleared through ResetScanner, which first sends a disconnect message. Start must have created
 * the list before StartScanning runs.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using UnityEngine;

public class DeviceScanner : MonoBehaviour
{
    /// <summary>
    /// Created by the scan thread and closed by StopScanning; closing it makes a blocked Receive
    /// throw ObjectDisposedException, which ends the scan loop.
    /// </summary>
    private UdpClient udpClient;
    private Thread scanThread;
    /// <summary>
    /// Keeps a second call from starting another thread, and is the scan loop's condition.
    /// </summary>
    private bool isScanning = false;
    /// <summary>
    /// Used both to receive broadcasts and as the destination port for confirmation and disconnect
    /// messages.
    /// </summary>
    private int scanPort = 12346;
    

    /// <summary>
    /// Shared with the UI thread, which reads it and prunes stale entries, while the scan thread
    /// adds, removes and sorts it; both lock the list.
    /// </summary>
    public List<(string deviceName, string macAddress, string ipAddress, DateTime)> discoveredDevices;
    /// <summary>
    /// Meaningful only while selectedDevice_exist is true; ResetScanner nulls its strings but
    /// leaves its time.
    /// </summary>
    public (string deviceName, string macAddress, string ipAddress, DateTime) selectedDevice;
    public bool selectedDevice_exist=false;
    public bool selectedDevice_connected = false;
    // Use this for initialization
    void Start()
    {
        // The list is created here, so StartScanning and the UI's lock on it both need Start to
        // have run first.
        discoveredDevices = new List<(string deviceName, string macAddress, string ipAddress, DateTime)>();
    }
    public void StartScanning()
    {
        if (isScanning) return;

        isScanning = true;
        scanThread = new Thread(ScanDevices);
        scanThread.Start();
        UnityEngine.Debug.Log("设备扫描启动...");
    }

    public void StopScanning()
    {
        isScanning = false;

        // Closing the socket unblocks a Receive that would otherwise wait out its 3-second
        // timeout.
        if (udpClient != null)
        {
            udpClient.Close();
            udpClient = null;
        }

        if (scanThread != null && scanThread.IsAlive)
        {
            try
            {
                scanThread.Abort();
            }
            catch (ThreadAbortException ex)
            {
                UnityEngine.Debug.Log("扫描线程中止异常: " + ex.Message);
            }
            scanThread = null;
        }

        UnityEngine.Debug.Log("设备扫描停止...");
    }

    private void ScanDevices()
    {
        // Bound on all interfaces; each Receive overwrites scanEndPoint with the sender's address.
        udpClient = new UdpClient(scanPort);
        IPEndPoint scanEndPoint = new IPEndPoint(IPAddress.Any, scanPort);
        // A receive timeout raises SocketException, which is logged, and the loop then rechecks
        // isScanning, so a stop is seen within about 3 seconds.
        udpClient.Client.ReceiveTimeout = 3000;
        
        try
        {
            while (isScanning)
            {
                try {
                    byte[] data = udpClient.Receive(ref scanEndPoint);
                    string receivedString = Encoding.UTF8.GetString(data);
                    if (receivedString.StartsWith("HEXVRSCAN"))
                    {
                        // The expected form is prefix+name+MAC; a message split into 4 or more
                        // parts keeps parts 1 and 2 and ignores the rest, while one with fewer
                        // than 3 parts is dropped.
                        string[] parts = receivedString.Split('+');
                        if (parts.Length >= 3)
                        {
                            string deviceName = parts[1];
                            string macAddress = parts[2];
                            // The IP is taken from the packet's sender, not from the message text.
                            string ipAddress = scanEndPoint.Address.ToString();
                            DateTime now = DateTime.Now;
                            lock (discoveredDevices)
                            {
                                var existingDevice = discoveredDevices.Find(d => d.deviceName == deviceName && d.macAddress == macAddress && d.ipAddress == ipAddress);

                                // Find returns the default tuple (null strings, DateTime.MinValue)
                                // on a miss; a match is removed and re-added to refresh its time.
                                if (existingDevice != default)
                                {
                                    discoveredDevices.Remove(existingDevice);
                                    discoveredDevices.Add((deviceName, macAddress, ipAddress, now));

                                }
                                else
                                {
                                    UnityEngine.Debug.Log("发现设备: " + deviceName + ", MAC: " + macAddress + ", IP: " + ipAddress);
                                    discoveredDevices.Add((deviceName, macAddress, ipAddress, now));
                                }
                                // The refreshed entry lands at the end, so sorting by MAC with
                                // ordinal order keeps the UI list in a fixed order.
                                discoveredDevices.Sort((a, b) => string.Compare(a.macAddress, b.macAddress, StringComparison.Ordinal));
                            }

                        // The confirmation goes to the selected device whichever device sent this
                        // broadcast.
                        if (selectedDevice_exist)
                            {
                                SendConfirmation(selectedDevice.deviceName, selectedDevice.macAddress, selectedDevice.ipAddress);
                            }
                        }
                    }
                }
                catch (SocketException e)
                {
                    UnityEngine.Debug.LogError("Socket异常: " + e.Message);
                }
                catch (ObjectDisposedException)
                {
                    // Only StopScanning closing the socket gets here; the loop exits.
                    break;
                }
            }
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogError("扫描设备时发生错误: " + e.Message);
        }    
    }

    /// <summary>
    /// Returns the first IPv4 address in this host's DNS entry, or a fixed text when there is none;
    /// callers send the result as-is.
    /// </summary>
    public static string GetLocalIPv4Address()
    {
        IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());
        foreach (IPAddress ip in host.AddressList)
        {
            if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) // inter-network is ipv4
            {
                return ip.ToString();
            }
        }
        return "No IPv4 address found";
    }


    public void SendConfirmation(string deviceName, string macAddress, string deviceIP)
    {
        try
        {
            string sendIP = GetLocalIPv4Address();
            // The reply is prefix+name+MAC+IPv4, sent to the device's IP on scanPort from a
            // short-lived client.
            string message = "HEXVRSCANBACK+" + deviceName + "+" + macAddress + "+" + sendIP;

            byte[] data = Encoding.UTF8.GetBytes(message);

            using (UdpClient confirmationClient = new UdpClient())
            {
                confirmationClient.Send(data, data.Length, deviceIP, scanPort);
                UnityEngine.Debug.Log("发送确认消息到 " + deviceIP + ": " + message);
            }
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogError("发送确认消息时发生错误: " + e.Message);
        }
    }



    public void SendDisconnect(string deviceName, string macAddress, string deviceIP)
    {
        try
        {
            // Same format as the confirmation, with the loopback address in place of this host's
            // address.
            string message = "HEXVRSCANBACK+" + deviceName + "+" + macAddress + "+127.0.0.1";

            byte[] data = System.Text.Encoding.UTF8.GetBytes(message);

            using (UdpClient confirmationClient = new UdpClient())
            {
                confirmationClient.Send(data, data.Length, deviceIP, scanPort);
                UnityEngine.Debug.Log("发送确认消息到 " + deviceIP + ": " + message);
            }
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogError("发送确认消息时发生错误: " + e.Message);
        }
    }

    /// <summary>
    /// Only records the choice; the confirmation goes out when the scan thread receives its next
    /// valid broadcast.
    /// </summary>
    public void SelectOneDevice((string, string, string, DateTime) device)
    {
        selectedDevice = device;
        selectedDevice_exist = true;  
    }

    public void ResetScanner()
    {
        if (selectedDevice_exist)
        {
            SendDisconnect(selectedDevice.deviceName, selectedDevice.macAddress, selectedDevice.ipAddress);
        }
        // The strings are nulled so that later name comparisons in the UI see no selection.
        selectedDevice.deviceName = null; 
        selectedDevice.macAddress = null;
        selectedDevice.ipAddress = null;
        selectedDevice_exist = false;
        selectedDevice_connected = false;
    }

    void OnApplicationQuit()
    {
        StopScanning();
    }
}
