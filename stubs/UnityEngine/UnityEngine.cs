// Stands in for the Unity engine, which is not on these machines: only the members that the
// scripts in src/ call. Nothing is drawn: each IMGUI control of a pass adds a numbered line to
// GUI.lines, and GUI.hotControl / GUI.hotValue play the user's hand on one control.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public class MonoBehaviour { }

    public static class Debug
    {
        public static void Log(object message) { Console.Error.WriteLine(message); }
        public static void LogError(object message) { Console.Error.WriteLine("Error: " + message); }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
        public static Vector3 operator -(Vector3 a) { return new Vector3(-a.x, -a.y, -a.z); }
        public override string ToString() { return ToString(null); }
        public string ToString(string format)
        {
            CultureInfo c = CultureInfo.InvariantCulture;
            return "(" + x.ToString(format, c) + ", " + y.ToString(format, c) + ", " + z.ToString(format, c) + ")";
        }
    }

    public struct Quaternion
    {
        public Vector3 eulerAngles;
        /// <summary>
        /// Keeps the angles exactly as given, whereas Unity's eulerAngles come back normalised to
        /// the range 0 to 360, so -180 would read as 180 there.
        /// </summary>
        public static Quaternion Euler(float x, float y, float z) { return new Quaternion { eulerAngles = new Vector3(x, y, z) }; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Rect(Rect source) : this(source.x, source.y, source.width, source.height) { }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) { return Math.Max(a, b); }
    }

    public static class Time
    {
        public static float deltaTime;
    }

    public static class Screen
    {
        public static int height = 600;
    }

    public class Transform
    {
        public Vector3 position;
        public Quaternion rotation;
        /// <summary>
        /// Adds the vector along world axes, whereas Unity's Translate without a Space argument
        /// moves along the object's own rotated axes.
        /// </summary>
        public void Translate(Vector3 translation)
        {
            position = new Vector3(position.x + translation.x, position.y + translation.y, position.z + translation.z);
        }
    }

    public class GameObject
    {
        private static readonly Dictionary<string, GameObject> scene = new Dictionary<string, GameObject>();
        public readonly Transform transform = new Transform();

        /// <summary>
        /// A second object with the same name replaces the first for Find, and the registry
        /// outlives each Player, whereas Unity keeps both objects and Find returns one of them.
        /// </summary>
        public GameObject(string name) { lock (scene) scene[name] = this; }

        public static GameObject Find(string name)
        {
            lock (scene) return scene.TryGetValue(name, out GameObject found) ? found : null;
        }
    }

    public class GUILayoutOption { }

    public static class GUI
    {
        public static List<string> lines = new List<string>();
        public static int hotControl = -1;
        public static float hotValue;

        // Adds the control's line and tells whether it is the control the user works.
        internal static bool Add(string line)
        {
            lines.Add(lines.Count + " " + line);
            return hotControl == lines.Count - 1;
        }

        public static bool Button(Rect position, string text) { return Add("[" + text + "]"); }
        public static string TextField(Rect position, string text) { Add(text); return text; }
        public static string TextArea(Rect position, string text) { Add(text); return text; }
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) { return scrollPosition; }
        public static void EndScrollView() { }
    }

    public static class GUILayout
    {
        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }
        public static bool Toggle(bool value, string text) { return GUI.Add((value ? "(x) " : "( ) ") + text) ? !value : value; }
        public static void Label(string text) { GUI.Add(text); }
        public static bool Button(string text, params GUILayoutOption[] options) { return GUI.Add("[" + text + "]"); }
        public static GUILayoutOption Height(float height) { return new GUILayoutOption(); }

        public static float HorizontalSlider(float value, float leftValue, float rightValue)
        {
            bool hot = GUI.Add("<" + value.ToString(CultureInfo.InvariantCulture) + ">");
            return hot ? Math.Max(leftValue, Math.Min(rightValue, GUI.hotValue)) : value;
        }
    }
}
