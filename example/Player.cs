using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Does the engine's part: builds the scene that the Unity scene would hold, sends the scripts
/// their messages by reflection as the engine does, and runs frames.
/// </summary>
public class Player
{
    public readonly DeviceScanner scanner = new DeviceScanner();
    public readonly HexVR_Sokcet panel = new HexVR_Sokcet();
    private readonly Stopwatch sinceLastFrame = Stopwatch.StartNew();

    public Player()
    {
        new GameObject("Sphere1");
        new GameObject("Sphere2");
        new GameObject("Cube");
        // Both scripts sit on one object; the panel's scanner is linked as in the Inspector.
        panel.deviceScanner = scanner;
        Send(scanner, "Start");
        Send(panel, "Start");
    }

    private static void Send(MonoBehaviour script, string message)
    {
        script.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(script, null);
    }

    /// <summary>Runs one frame in which the user works control N (-1 for none) and returns the screen.</summary>
    public List<string> Frame(int control = -1, float value = 0)
    {
        Time.deltaTime = (float)sinceLastFrame.Elapsed.TotalSeconds;
        sinceLastFrame.Restart();
        GUI.lines.Clear();
        GUI.hotControl = control;
        GUI.hotValue = value;
        Send(panel, "OnGUI");
        Send(panel, "Update");
        return new List<string>(GUI.lines);
    }

    public void Quit()
    {
        Send(scanner, "OnApplicationQuit");
        Send(panel, "OnApplicationQuit");
    }
}
