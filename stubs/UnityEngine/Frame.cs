// Stand-in for the Unity engine (UnityEngine.CoreModule): the frame loop (Frame), Time, Application, Screen, Input, and the SceneManagement namespace.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    // One Run is one frame at a fixed 60 frames per second, so every run is repeatable.
    public static partial class Frame
    {
        public static void Run()
        {
            Time.frameCount++;
            Input.BeginFrame();
            var list = Lifecycle.behaviours.ToArray();
            // A behaviour updates from the first frame that begins with it ready.
            foreach (var b in list) if (Lifecycle.Ready(b)) b.started = true;
            foreach (var b in list) if (Lifecycle.Ready(b) && b.started) Lifecycle.Call(b, "Update");
            Lifecycle.StepCoroutines();
            GUI.RunPasses();
        }

        // The clock keeps running across a reset, as a process's clock does across world loads.
        public static void Reset()
        {
            foreach (var o in Object.live.Values.OrderBy(o => o.GetInstanceID()).ToArray())
                if (o is GameObject g && g.transform.parent == null) Object.Destroy(g);
            foreach (var o in Object.live.Values.ToArray()) Object.Destroy(o);
            Lifecycle.behaviours.Clear(); Lifecycle.coroutines.Clear(); Physics.colliders.Clear(); Camera.all.Clear();
            Input.Clear(); GUI.Clear();
        }
    }

    public static partial class Time
    {
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup => frameCount / 60f;
    }

    public static partial class Application
    {
        public static bool isFocused => true;
    }

    public static partial class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    // Keys and mouse buttons (Mouse0 + button) share one state; edges are computed at frame start.
    public static partial class Input
    {
        static HashSet<KeyCode> now = new HashSet<KeyCode>(), before = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> holds = new HashSet<KeyCode>(), presses = new HashSet<KeyCode>();
        static readonly Dictionary<KeyCode, Vector2> clicks = new Dictionary<KeyCode, Vector2>();
        public static Vector3 mousePosition { get; private set; } = new Vector3(960, 540, 0);

        public static void Press(KeyCode key) { if (key != KeyCode.None) presses.Add(key); }
        public static void Hold(KeyCode key) { if (key != KeyCode.None) holds.Add(key); }
        public static void Release(KeyCode key) { holds.Remove(key); presses.Remove(key); clicks.Remove(key); }
        public static void Click(int button, Vector2 screenPosition)
        {
            var key = KeyCode.Mouse0 + button;
            Press(key); clicks[key] = screenPosition;
        }

        // A press waits while its key is still down from the previous frame, so it always makes a down edge.
        internal static void BeginFrame()
        {
            (before, now) = (now, before);
            now.Clear(); now.UnionWith(holds);
            foreach (var key in presses.ToArray())
            {
                if (before.Contains(key) && !holds.Contains(key)) continue;
                now.Add(key); presses.Remove(key);
                if (clicks.Remove(key, out var p))
                {
                    mousePosition = new Vector3(p.x, p.y, 0);
                    GUI.mouseEvent = (key - KeyCode.Mouse0, new Vector2(p.x, Screen.height - p.y));
                }
            }
        }
        internal static void Clear() { now.Clear(); before.Clear(); holds.Clear(); presses.Clear(); clicks.Clear(); mousePosition = new Vector3(960, 540, 0); }

        public static bool GetKey(KeyCode key) => now.Contains(key);
        public static bool GetKeyDown(KeyCode key) => now.Contains(key) && !before.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
    }
}

namespace UnityEngine.SceneManagement
{
    public static partial class SceneManager
    {
    }
}
