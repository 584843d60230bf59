// Stand-in for the engine's player loop, clock, input, screen and cursor: the engine itself can't
// be had here. The game stand-in queues the player's input and calls Engine.Frame once a frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>One thing a Repaint drew, in screen coordinates.</summary>
    public sealed class Drawn
    {
        public string Kind, Text;
        public Rect Rect;
        public bool Enabled = true;
    }

    /// <summary>The frame loop: a virtual clock of 1/60 s a frame, the messages of every behaviour, and the GUI passes.</summary>
    public static class Engine
    {
        public const float FrameTime = 1f / 60f;
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<Object> PendingDestroy = new List<Object>();
        /// <summary>The textures made and not yet destroyed, as the engine's memory holds them.</summary>
        public static readonly List<Texture> Textures = new List<Texture>();
        /// <summary>The input events of the next frame.</summary>
        public static readonly List<Event> Pending = new List<Event>();
        /// <summary>What the last Repaint drew, in order.</summary>
        public static List<Drawn> LastRepaint { get; private set; } = new List<Drawn>();
        internal static List<Drawn> Drawing;
        internal static float Now;

        static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        static MethodInfo Message(Type type, string name)
        {
            if (Messages.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return Messages[(type, name)] = m;
        }

        /// <summary>Calls a message; an exception is printed, as the engine logs it, and the loop goes on.</summary>
        internal static void Send(Component c, string name)
        {
            var m = Message(c.GetType(), name);
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Console.WriteLine($"[Error  :  Unity Log] {e.InnerException}"); }
        }

        /// <summary>Runs Awake on the behaviours of an object that is active in the hierarchy, and of its children.</summary>
        internal static void Awaken(GameObject go)
        {
            if (!go || !go.activeInHierarchy) return;
            foreach (var c in go.components.ToList())
                if (c is MonoBehaviour mb && mb && !mb.awoken) { mb.awoken = true; Send(mb, "Awake"); }
            foreach (var child in go.transform.children.ToList()) Awaken(child.gameObject);
        }

        internal static void DestroyNow(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.children.ToList()) DestroyNow(child.gameObject);
                foreach (var c in go.components.ToList()) DestroyNow(c);
                go.transform.SetParent(null, true);
                Objects.Remove(go);
            }
            else if (obj is Component c)
            {
                if (c is MonoBehaviour mb && mb.awoken) Send(mb, "OnDestroy");
                c.gameObject.components.Remove(c);
            }
            else if (obj is Texture t) Textures.Remove(t);
            obj.destroyed = true;
        }

        static IEnumerable<MonoBehaviour> Running() =>
            Objects.ToList().Where(o => o && o.activeInHierarchy)
                .SelectMany(o => o.components.OfType<MonoBehaviour>().ToList())
                .Where(b => b && b.enabled && b.gameObject.activeInHierarchy);

        /// <summary>One frame: Start, Update, LateUpdate, then OnGUI for each input event and for Layout and Repaint, then the destroys.</summary>
        public static void Frame()
        {
            Now += FrameTime;
            var events = Pending.ToList();
            Pending.Clear();
            Input.BeginFrame(events);
            foreach (var b in Running())
                if (!b.started) { b.started = true; Send(b, "Start"); }
            foreach (var b in Running()) Send(b, "Update");
            foreach (var b in Running()) Send(b, "LateUpdate");
            foreach (var e in events)
            {
                Gui(new Event(EventType.Layout, e.screenMouse));
                Gui(e);
            }
            Gui(new Event(EventType.Layout, Input.MouseScreen));
            Drawing = new List<Drawn>();
            Gui(new Event(EventType.Repaint, Input.MouseScreen));
            LastRepaint = Drawing;
            Drawing = null;
            foreach (var o in PendingDestroy.ToList()) DestroyNow(o);
            PendingDestroy.Clear();
        }

        static void Gui(Event e)
        {
            e.FillModifiers();
            foreach (var b in Running())
            {
                Event.current = e;
                GUI.BeginPass();
                Send(b, "OnGUI");
            }
            Event.current = null;
        }
    }

    public static class Time
    {
        public static float realtimeSinceStartup => Engine.Now;
        public static float unscaledTime => Engine.Now;
        public static float unscaledDeltaTime => Engine.FrameTime;
        public static float time => Engine.Now;
        public static float deltaTime => Engine.FrameTime;
    }

    /// <summary>The keys and mouse the player holds, from the input events of this frame.</summary>
    public static class Input
    {
        static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> Up = new HashSet<KeyCode>();
        /// <summary>Top-left origin, as the GUI counts.</summary>
        internal static Vector2 MouseScreen = new Vector2(Screen.width / 2f, Screen.height / 2f);

        internal static void BeginFrame(List<Event> events)
        {
            Down.Clear(); Up.Clear();
            foreach (var e in events)
            {
                MouseScreen = e.screenMouse;
                var key = e.type == EventType.MouseDown || e.type == EventType.MouseUp ? KeyCode.Mouse0 + e.button : e.keyCode;
                if (key == KeyCode.None) continue;
                if (e.type == EventType.KeyDown || e.type == EventType.MouseDown) { if (Held.Add(key)) Down.Add(key); }
                else if (e.type == EventType.KeyUp || e.type == EventType.MouseUp) { if (Held.Remove(key)) Up.Add(key); }
            }
        }

        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => Up.Contains(key);
        /// <summary>Bottom-left origin, as the engine counts.</summary>
        public static Vector3 mousePosition => new Vector3(MouseScreen.x, Screen.height - MouseScreen.y, 0);
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; } = CursorLockMode.Locked;
        public static bool visible { get; set; }
    }
}
