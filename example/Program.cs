using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Threading;
using UnityEngine;

/// <summary>
/// The start: runs a frame about every 20 ms. A typed line `N` clicks control N, `N V` sets
/// slider N to V, an empty line only shows; `q` or the end of input quits.
/// </summary>
public static class Program
{
    public static void Main()
    {
        var player = new Player();
        var input = new ConcurrentQueue<string>();
        var reader = new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) input.Enqueue(line);
            input.Enqueue("q");
        });
        reader.IsBackground = true;
        reader.Start();

        while (true)
        {
            input.TryDequeue(out string line);
            if (line != null && line.Trim() == "q") break;
            string[] parts = (line ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            int control = parts.Length > 0 && int.TryParse(parts[0], out int n) ? n : -1;
            float value = parts.Length > 1 && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : 0;
            var screen = player.Frame(control, value);
            if (line != null)
            {
                foreach (string row in screen) Console.WriteLine(row);
                foreach (string name in new[] { "Sphere1", "Sphere2", "Cube" })
                {
                    Transform t = GameObject.Find(name).transform;
                    Console.WriteLine(name + " position " + t.position.ToString("F2") + " rotation " + t.rotation.eulerAngles.ToString("F2"));
                }
                Console.WriteLine();
            }
            Thread.Sleep(20);
        }
        player.Quit();
        Environment.Exit(0);
    }
}
