/*
 * Runs an IMGUI panel and a TCP server on port 12345 that runs in a background thread and accepts
 * only a connection from the IP of the device selected in DeviceScanner. Once connected, it reads
 * fixed 56-byte packets and answers each one with a 23-byte command built from the panel's mode
 * and slider values. Packets update two points, their rotations and a speed, which Update applies
 * to scene objects under packetLock. Scanning stops while a client is connected, and when the
 * connection ends the scanner is reset and started again.
 */
using System; 
using System.Text;
using System.Threading;
using System.Net;
using System.Net.Sockets;

using UnityEngine;

public class HexVR_Sokcet : MonoBehaviour
{

	/// <summary>
	/// Label of the connect button; both the UI thread and the server thread write it.
	/// </summary>
	private string socketstr = "建立网络连接";

    private Vector2 scrollPosition = new Vector2(0, 0);
    private Vector2 ODTscrollPosition = new Vector2(0, 0);
    private Vector2 scrollPosition2 = new Vector2(0, 0);

    /// <summary>
    /// Written by the server thread and read by Update, both under packetLock, so that a frame
    /// never mixes values of two packets.
    /// </summary>
    public Vector3 odt_speed = new Vector3(0, 0, 0);
    public Vector3 point1 = new Vector3(0, 0, 0);
    public Vector3 point2 = new Vector3(0, 0, 0);
    public Vector3 point1_euler = new Vector3(0, 0, 0);
    public Vector3 point2_euler = new Vector3(0, 0, 0);

    private string message = "";
    /// <summary>
    /// Number of lines in message, used to size the log scroll view.
    /// </summary>
    private int rownum = 1;
    private string ODTmessage = "平台当前速度：未连接";
    private int ODTrownum = 1;

    private Thread thStartServer;
    private TcpListener serverListener;
    private readonly object packetLock = new object();
    private bool issocketopen;
    public int tracking_state;
    public int ID;

    private string[] radioName = { "默认自适应模式", "速度上限自适应模式", "恒速模式" };
    /// <summary>
    /// Mirrors odt_cmd_mode: only the entry at odt_cmd_mode is true, starting with mode 0.
    /// </summary>
    private bool[] radioState = { true, false, false };
    public int odt_cmd_mode = 0;
    public float maxX_Value = 1.0f;
    public float maxZ_Value = 1.0f;
    public float setX_Value = 0.0f;
    public float setZ_Value = 0.0f;
    /// <summary>
    /// 3 header bytes plus five 4-byte fields gives 23.
    /// </summary>
    private byte cmd_length = 23;
    /// <summary>
    /// In mode 2 the set speeds are sent only while this is true; otherwise zeros go out.
    /// </summary>
    private bool start_const_speed = false;

    public DeviceScanner deviceScanner;

    // Use this for initialization
    void Start()
    {
        // deviceScanner must be assigned; scanning starts before any device is selected.
        deviceScanner.StartScanning();
    }

    void OnGUI()
    {
		if (GUI.Button(new Rect(110, Screen.height-470, 120, 30), socketstr))
		{
            // Closing stops the listener, which makes a pending AcceptTcpClient throw so the
            // thread returns; an open connection instead ends after its next packet, when the loop
            // sees issocketopen false.
            if (!issocketopen)
            {
                thStartServer = new Thread(StartServer);
                thStartServer.Start();
                issocketopen = true;
                socketstr = "断开网络连接";
            }
            else
            {
                issocketopen = false;
                serverListener.Stop();
                socketstr = "建立网络连接";
				Myprint("服务器断开连接......", false);
                ODTmessage = "平台当前速度：未连接";
				Debug.Log("服务器断开连接......");
            }
			
        }
		if (GUI.Button(new Rect(240, Screen.height - 470, 60, 30), "清空"))
		{
			message = "";
			rownum = 1;
		}

        
		// The content is 400 px tall up to 26 rows, then grows 15 px per extra row; for example 30
		// rows gives 400 + 60 = 460.
		scrollPosition = GUI.BeginScrollView(new Rect(0, Screen.height-400, 300, 400), scrollPosition, new Rect(0, 0, 400, Math.Max(400, 400+Math.Max(0,15*(rownum-26)))));
        GUI.TextField(new Rect(0, 0, 400, Math.Max(400, 400 + Math.Max(0, 15 * (rownum - 26)))), message);
		GUI.EndScrollView();
		
        GUI.TextField(new Rect(new Rect(0, Screen.height - 435, 300, 30)), ODTmessage);

        // Devices not heard from in more than 5 seconds drop off the list; the scanner thread adds
        // to the same list, so both lock it.
        lock (deviceScanner.discoveredDevices)
        {
            // Item4 is the last-heard time stamped by the scan thread.
            deviceScanner.discoveredDevices.RemoveAll(device => (DateTime.Now - device.Item4).TotalSeconds > 5);

            if (!deviceScanner.selectedDevice_exist)
            {
                GUI.TextArea(new Rect(0, Screen.height - 560, 300,20), "选择待连接设备：");
            }else if (deviceScanner.selectedDevice_connected)
            {
                GUI.TextArea(new Rect(0, Screen.height - 560, 300, 20), "设备已连接：" + deviceScanner.selectedDevice.Item1);
            }
            else
            {
                GUI.TextArea(new Rect(0, Screen.height - 560, 300, 20), "已选择设备：" + deviceScanner.selectedDevice.Item1);
            }

            // The content is 20 px per device, at least 80, inside a 60 px view.
            scrollPosition2 = GUI.BeginScrollView(new Rect(0, Screen.height-535, 300, 60), scrollPosition2, new Rect(0, 0, 280, Mathf.Max(80, 20* deviceScanner.discoveredDevices.Count)));
            for(int i=0;i< deviceScanner.discoveredDevices.Count;i++)
            {
                if (GUI.Button(new Rect(0, i * 20, 280, 20), deviceScanner.discoveredDevices[i].Item1))
                {
                    // Picking a device whose name differs from the current selection first sends a
                    // disconnect to that selection.
                    if (deviceScanner.discoveredDevices[i].Item1 != deviceScanner.selectedDevice.Item1)
                    {
                        deviceScanner.SendDisconnect(deviceScanner.selectedDevice.Item1, deviceScanner.selectedDevice.Item2, deviceScanner.selectedDevice.Item3);
                    }
                    deviceScanner.SelectOneDevice(deviceScanner.discoveredDevices[i]);
                }
            }
            GUI.EndScrollView();
        }

        GUILayout.BeginArea(new Rect(0, 20, 200, 600));

       for (int i = 0; i < radioName.Length; i++)
        {                  
            // Toggle returns the new state; a changed toggle for a different mode switches to it,
            // unchecks the old one and resets the limits, set speeds and run flag so values don't
            // carry between modes. Unchecking the current mode is ignored, so it is drawn checked
            // again next frame.
            if (radioState[i] != GUILayout.Toggle(radioState[i], radioName[i]) && odt_cmd_mode != i)
            {
                radioState[odt_cmd_mode] = false;
                radioState[i] = true;
                odt_cmd_mode = i;
                start_const_speed = false;
                maxX_Value = 1.0f;
                maxZ_Value = 1.0f;
                setX_Value = 0.0f;
                setZ_Value = 0.0f;
            }
        }

        if (odt_cmd_mode == 1)
        {
            // Mode 1 sets speed limits from 0 to 1.8 m/s.
            maxX_Value = GUILayout.HorizontalSlider(maxX_Value, 0f, 1.8f);
            GUILayout.Label("X方向速度上限：" + maxX_Value.ToString("F2") + "m/s");
            maxZ_Value = GUILayout.HorizontalSlider(maxZ_Value, 0f, 1.8f);
            GUILayout.Label("Z方向速度上限：" + maxZ_Value.ToString("F2") + "m/s");
        }
        else if(odt_cmd_mode == 2)
        {
            // Mode 2 sets signed constant speeds from -1.8 to 1.8 m/s.
            setX_Value = GUILayout.HorizontalSlider(setX_Value, -1.8f, 1.8f);
            GUILayout.Label("设定X方向恒定速度：" + setX_Value.ToString("F2") + "m/s");
            setZ_Value = GUILayout.HorizontalSlider(setZ_Value, -1.8f, 1.8f);
            GUILayout.Label("设定Z方向恒定速度：" + setZ_Value.ToString("F2") + "m/s");

            if (start_const_speed == false)
            {
                if (GUILayout.Button("开始运行", GUILayout.Height(30)))
                {
                    start_const_speed = true;
                }
            }
            else
            {
                if (GUILayout.Button("停止运行", GUILayout.Height(30)))
                {
                    start_const_speed = false;
                }
            }
                       
        }
        GUILayout.EndArea();
    }

    void Update()
    {
        if (issocketopen==false)
		    socketstr = "建立网络连接";

        
        lock (packetLock)
        {
            if (tracking_state == 2)
            {
                // Positions are scaled by 2 in the scene and are applied only while tracking_state
                // is 2.
                GameObject.Find("Sphere1").transform.position = point1 * 2;
                GameObject.Find("Sphere2").transform.position = point2 * 2;
                GameObject.Find("Sphere1").transform.rotation = Quaternion.Euler(point1_euler.x, point1_euler.y, point1_euler.z);
                GameObject.Find("Sphere2").transform.rotation = Quaternion.Euler(point2_euler.x, point2_euler.y, point2_euler.z);
            }
             
            // The cube moves opposite to odt_speed, scaled by frame time so that the speed is per
            // second.
            GameObject.Find("Cube").transform.Translate((-odt_speed) * Time.deltaTime);
        }

    }

	void StartServer()
	{
        TcpListener mTcpListener;
        // The listener is also stored in serverListener so that the UI thread can stop it.
        mTcpListener = new TcpListener(IPAddress.Any, 12345);
        serverListener = mTcpListener;

        mTcpListener.Start();

        socketstr = "服务器监听启动...";
        Myprint("Socket服务器监听启动......", false);
        Debug.Log("Socket服务器监听启动......");
        // Blocks until a connection arrives; turning the button off stops the listener, which ends
        // this wait.
        TcpClient mTcpClient;
        try
        {
            mTcpClient = mTcpListener.AcceptTcpClient();

            // Connections from other IPs are closed and the listener waits again; if the user has
            // closed the server meanwhile, it stops and returns.
            while (!IsSelectedDevice(mTcpClient))
            {
                Debug.Log("忽略非所选设备的连接：" + mTcpClient.Client.RemoteEndPoint);
                mTcpClient.Close();
                if (!issocketopen)
                {
                    mTcpListener.Stop();
                    ODTmessage = "平台当前速度：未连接";
                    return;
                }
                mTcpClient = mTcpListener.AcceptTcpClient();
            }
        }
        catch (Exception e) when (e is SocketException || e is InvalidOperationException)
        {
            return;
        }

        Debug.Log("客户端已连接！local:" + mTcpClient.Client.LocalEndPoint + "<---Client:" + mTcpClient.Client.RemoteEndPoint);
        Myprint("客户端已连接！\nlocal:" + mTcpClient.Client.LocalEndPoint + "\n<---Client:" + mTcpClient.Client.RemoteEndPoint, false);
        NetworkStream stream = mTcpClient.GetStream();

        socketstr = "断开网络连接";

        deviceScanner.StopScanning();

        // This marks the selection as connected so the UI shows the connected label.
        if ((mTcpClient.Client.RemoteEndPoint as IPEndPoint).Address.ToString() == deviceScanner.selectedDevice.Item3)
        {
            deviceScanner.selectedDevice_connected = true;
        }

        // Packet layout: int32 ID at 0; for ID 1, point1 at 12/16/20, speed at 24/28/32 and point2
        // at 36/40/44; for ID 2, rotations at those point offsets; int32 tracking state at 52.
        // BitConverter reads in this machine's byte order.
        byte[] buffer = new Byte[56];

        do
        {
            try
            {

                // Reads until one whole 56-byte packet has arrived, however TCP splits the stream.
                Int32 bytes = 0, read;
                while (bytes < 56 && (read = stream.Read(buffer, bytes, 56 - bytes)) > 0)
                    bytes += read;

                // Fewer bytes mean the peer closed the connection.
                if (bytes < 56)
                {
                    socketstr = "建立网络连接";
                    issocketopen = false;
                    Myprint("客户端连接断开......", false);
                    ODTmessage = "平台当前速度：未连接";
                    Debug.Log("客户端连接断开......");
                    break;
                }
                lock (packetLock)
                {
                    ID = System.BitConverter.ToInt32(buffer, 0);
                    if (ID == 1)
                    {
                        point1.x = System.BitConverter.ToSingle(buffer, 12);
                        point1.y = System.BitConverter.ToSingle(buffer, 16);
                        point1.z = System.BitConverter.ToSingle(buffer, 20);
                        // The packet holds the speed as x, z, y at 24, 28, 32, and x is negated.
                        odt_speed.x = -System.BitConverter.ToSingle(buffer, 24);
                        odt_speed.y = System.BitConverter.ToSingle(buffer, 32);
                        odt_speed.z = System.BitConverter.ToSingle(buffer, 28);
                        point2.x = System.BitConverter.ToSingle(buffer, 36);
                        point2.y = System.BitConverter.ToSingle(buffer, 40);
                        point2.z = System.BitConverter.ToSingle(buffer, 44);           
                    }
                    else if(ID==2)
                    {
                        // Radians to degrees.
                        point1_euler.x = System.BitConverter.ToSingle(buffer, 12) / (float)Math.PI * 180.0f;
                        point1_euler.y = System.BitConverter.ToSingle(buffer, 16) / (float)Math.PI * 180.0f;
                        point1_euler.z = System.BitConverter.ToSingle(buffer, 20) / (float)Math.PI * 180.0f;

                        // Same conversion; for example 3.1416 rad gives about 180 degrees.
                        point2_euler.x = System.BitConverter.ToSingle(buffer, 36) / (float)Math.PI * 180.0f;
                        point2_euler.y = System.BitConverter.ToSingle(buffer, 40) / (float)Math.PI * 180.0f;
                        point2_euler.z = System.BitConverter.ToSingle(buffer, 44) / (float)Math.PI * 180.0f;
                    }
                

                    // Read for every packet whatever its ID; Update moves the spheres only when it
                    // is 2.
                    tracking_state = System.BitConverter.ToInt32(buffer,52);
                }
                ODTmessage = "平台当前速度：" + odt_speed.ToString("F4");

                // One command goes back per received packet, so commands go out as often as
                // packets arrive and always carry the current panel values.
                mTcpClient.Client.Send(get_cmd_bytes());

                Debug.Log(tracking_state.ToString()+point1.ToString()+point2.ToString()+odt_speed.ToString());
                Debug.Log(".数据长度:[" + bytes.ToString() + "byte]");
            }
            catch (Exception mException)
            {
                socketstr = "建立网络连接";
                issocketopen = false;
                ODTmessage = "平台当前速度：未连接";

                Myprint("客户端异常：" + mException.Message, false);
                Debug.Log("客户端异常：" + mException.Message);
                break;
            }
        } while (issocketopen);

        // ResetScanner sends a disconnect to the selected device and clears the selection before
        // scanning resumes.
        mTcpClient.Close();
        mTcpListener.Stop();

        deviceScanner.ResetScanner();
        deviceScanner.StartScanning();

        ODTmessage = "平台当前速度：未连接";
    }

    /// <summary>
    /// True only when a device is selected and the remote IP text equals the selected IP.
    /// </summary>
    private bool IsSelectedDevice(TcpClient client)
    {
        IPEndPoint remote = client.Client.RemoteEndPoint as IPEndPoint;
        return remote != null
            && deviceScanner.selectedDevice_exist
            && remote.Address.ToString() == deviceScanner.selectedDevice.Item3;
    }

    /// <summary>
    /// Layout: 0xA0 0xA0, the length 23, an int32 mode at 3, then floats maxX at 7, maxZ at 11,
    /// setX at 15 and setZ at 19. For example, mode 2 with the run flag on and setX at 0.5 puts 0.5
    /// in bytes 15-18; the limits are sent in every mode.
    /// </summary>
    private byte[] get_cmd_bytes()
    {
        byte[] cmd_data = new byte[cmd_length];
        cmd_data[0] = 0xA0;
        cmd_data[1] = 0xA0;
        cmd_data[2] = cmd_length;

        System.Buffer.BlockCopy(BitConverter.GetBytes(odt_cmd_mode), 0, cmd_data, 3, 4);
        System.Buffer.BlockCopy(BitConverter.GetBytes(maxX_Value), 0, cmd_data, 7, 4);
        System.Buffer.BlockCopy(BitConverter.GetBytes(maxZ_Value), 0, cmd_data, 11, 4);
        if (start_const_speed)
        {
            System.Buffer.BlockCopy(BitConverter.GetBytes(setX_Value), 0, cmd_data, 15, 4);
            System.Buffer.BlockCopy(BitConverter.GetBytes(setZ_Value), 0, cmd_data, 19, 4);
        }
        else
        {
            System.Buffer.BlockCopy(BitConverter.GetBytes(0f), 0, cmd_data, 15, 4);
            System.Buffer.BlockCopy(BitConverter.GetBytes(0f), 0, cmd_data, 19, 4);
        }
        return cmd_data;
    }

    /// <summary>
    /// replace_org is ignored; text is always appended on a new line, and rownum counts the rows.
    /// </summary>
    private void Myprint(string str, bool replace_org = false)
    {
        // This keeps the log from starting with an empty line.
        if (message.Length == 0)
        {
            message = str;
        }
        else
        {
            message = message + "\n" + str;
        }
        // For example "a\nb" counts 2 rows.
        rownum = message.Split('\n').Length;
    }

    void OnApplicationQuit()
    {
        // Clearing the flag lets the read loop end after its current pass.
        issocketopen = false;
        if (thStartServer != null)
            thStartServer.Abort();
        Debug.Log("程序结束了，杀掉thStartServer线程");
    }

}
