// Stand-in for the engine's immediate-mode GUI: the engine itself can't be had here. The layout is
// plain: each control is placed after the one before it in its group (down in a vertical group,
// right in a horizontal one), sized by its Width/Height options or its style; a group inside a
// vertical group takes its width; FlexibleSpace takes no room and a scroll view is as tall as its
// content. Coordinates inside a window, a group or a
// scroll view are relative to it. Each Repaint records what it drew (Engine.LastRepaint).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class Event
    {
        public static Event current { get; internal set; }

        public EventType type;
        public EventType rawType { get; private set; }
        public KeyCode keyCode;
        public char character;
        public int button;
        public bool shift, control, alt, command;
        internal Vector2 screenMouse;

        public Event(EventType type, Vector2 screenMouse) { this.type = rawType = type; this.screenMouse = screenMouse; }

        /// <summary>Relative to the current window, group or scroll view.</summary>
        public Vector2 mousePosition => GUI.ToLocal(screenMouse);

        public void Use() => type = EventType.Used;

        /// <summary>While the GUI is disabled, mouse and key events are ignored by controls.</summary>
        public EventType GetTypeForControl(int controlId) =>
            !GUI.enabled && type <= EventType.KeyUp ? EventType.Ignore : type;

        internal void FillModifiers()
        {
            shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            control = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt) || Input.GetKey(KeyCode.AltGr);
            command = Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand);
        }
    }

    public class GUIContent
    {
        public string text;
        /// <summary>
        /// Each read builds a new content, where the engine hands out one shared instance.
        /// </summary>
        public static GUIContent none => new GUIContent("");
        public GUIContent() : this("") { }
        public GUIContent(string text) { this.text = text ?? ""; }
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
    }

    public sealed class GUILayoutOption
    {
        internal readonly string Kind;
        internal readonly float Value;
        internal GUILayoutOption(string kind, float value) { Kind = kind; Value = value; }
    }

    public class Font : Object
    {
#pragma warning disable CS0067 // never raised: there is no font atlas to rebuild
        public static event Action<Font> textureRebuilt;
#pragma warning restore CS0067
        /// <summary>
        /// Every font reports itself dynamic here; in the engine a font imported with a fixed
        /// character set reports false.
        /// </summary>
        public bool dynamic => true;
        /// <summary>There is no font atlas here; nothing is to be built.</summary>
        public void RequestCharactersInTexture(string characters, int size = 0, FontStyle style = FontStyle.Normal) { }
    }

    public class GUIStyle
    {
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public bool richText, wordWrap;
        public TextAnchor alignment;
        public TextClipping clipping;
        public float fixedHeight;
        public Vector2 contentOffset;
        public RectOffset border = new RectOffset(), padding = new RectOffset(), margin = new RectOffset();
        public GUIStyleState normal = new GUIStyleState(), onNormal = new GUIStyleState(), hover = new GUIStyleState(),
            active = new GUIStyleState(), focused = new GUIStyleState(), onFocused = new GUIStyleState();

        /// <summary>
        /// Each read gives a new style, so changing it changes nothing shared, unlike the engine's
        /// single instance.
        /// </summary>
        public static GUIStyle none => new GUIStyle();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; richText = other.richText;
            wordWrap = other.wordWrap; alignment = other.alignment; clipping = other.clipping; fixedHeight = other.fixedHeight;
            contentOffset = other.contentOffset;
            border = Copy(other.border); padding = Copy(other.padding); margin = Copy(other.margin);
            normal = Copy(other.normal); onNormal = Copy(other.onNormal); hover = Copy(other.hover);
            active = Copy(other.active); focused = Copy(other.focused); onFocused = Copy(other.onFocused);
        }

        static RectOffset Copy(RectOffset r) => new RectOffset(r.left, r.right, r.top, r.bottom);
        static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { background = s.background, textColor = s.textColor };

        /// <summary>A plain measure: each character is 0.55 of the font size wide, a line 1.3 of it high.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            var size = fontSize > 0 ? fontSize : 13;
            var text = content?.text ?? "";
            return new Vector2(text.Length * size * 0.55f + padding.horizontal, Mathf.CeilToInt(size * 1.3f) + padding.vertical);
        }

        /// <summary>
        /// The width is ignored, so text always measures one line high; the engine wraps the text
        /// to that width when wordWrap is set.
        /// </summary>
        public float CalcHeight(GUIContent content, float width) => CalcSize(content).y;

        public void Draw(Rect position, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) => Draw(position, GUIContent.none, isHover, isActive, on, hasKeyboardFocus);

        /// <summary>
        /// Only the content text and rect are recorded; the hover, active, on and focus flags are
        /// ignored and nothing of the style's look is drawn.
        /// </summary>
        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) =>
            GUI.Record("style", content.text, position);
    }

    public class GUISkin
    {
        public Font font = new Font();
        public GUIStyle label = new GUIStyle { padding = new RectOffset(2, 2, 2, 2), margin = new RectOffset(4, 4, 2, 2) };
        public GUIStyle button = new GUIStyle { padding = new RectOffset(6, 6, 3, 3), margin = new RectOffset(4, 4, 3, 3) };
        public GUIStyle textField = new GUIStyle { padding = new RectOffset(3, 3, 3, 3), margin = new RectOffset(4, 4, 2, 2) };
        public GUIStyle window = new GUIStyle { padding = new RectOffset(8, 8, 20, 8) };
        public GUIStyle verticalScrollbar = new GUIStyle();
    }

    public static class GUIUtility
    {
        public static int hotControl;
        public static int keyboardControl;
        internal static int NextId;
        internal static string NextName;
        internal static readonly Dictionary<int, string> Names = new Dictionary<int, string>();

        public static int GetControlID(int hint, FocusType focus) => GetControlID(focus);

        public static int GetControlID(FocusType focus)
        {
            var id = ++NextId;
            if (NextName != null) { Names[id] = NextName; NextName = null; }
            return id;
        }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static GUISkin skin { get; } = new GUISkin();
        public static bool enabled = true;
        public static Color color = Color.white;
        public static Matrix4x4 matrix = Matrix4x4.identity;
        /// <summary>The origins of the open windows, groups and scroll views, in GUI space.</summary>
        static readonly Stack<Vector2> Clips = new Stack<Vector2>();
        static Vector2 Origin => Clips.Count > 0 ? Clips.Peek() : Vector2.zero;

        internal static void BeginPass()
        {
            enabled = true; color = Color.white; matrix = Matrix4x4.identity;
            Clips.Clear();
            GUIUtility.NextId = 1000;
            GUIUtility.NextName = null;
            GUILayoutUtility.Reset();
        }

        internal static Vector2 ToLocal(Vector2 screen) =>
            new Vector2((screen.x - matrix.m03) / matrix.m00 - Origin.x, (screen.y - matrix.m13) / matrix.m11 - Origin.y);

        internal static Rect ToScreen(Rect r) =>
            new Rect((r.x + Origin.x) * matrix.m00 + matrix.m03, (r.y + Origin.y) * matrix.m11 + matrix.m13, r.width * matrix.m00, r.height * matrix.m11);

        internal static void Push(Vector2 offset) => Clips.Push(Origin + offset);
        internal static void Pop() => Clips.Pop();

        internal static bool Repainting => Event.current != null && Event.current.type == EventType.Repaint && Engine.Drawing != null;

        internal static void Record(string kind, string text, Rect rect)
        {
            if (Repainting) Engine.Drawing.Add(new Drawn { Kind = kind, Text = text ?? "", Rect = ToScreen(rect), Enabled = enabled });
        }

        /// <summary>
        /// The window function runs at once, inside this call, with no drag handling, so the rect
        /// comes back as given; the engine can return a moved rect after the window is dragged.
        /// </summary>
        public static Rect Window(int id, Rect rect, WindowFunction func, string title, GUIStyle style)
        {
            Record("window", title, rect);
            Push(new Vector2(rect.x, rect.y));
            GUILayoutUtility.BeginRoot(style.padding, rect.width - style.padding.horizontal);
            try { func(id); }
            finally { Pop(); }
            return rect;
        }

        public static void Label(Rect rect, string text, GUIStyle style) => Record("label", text, rect);
        public static void DrawTexture(Rect rect, Texture image) => DrawTexture(rect, image, ScaleMode.StretchToFill);
        /// <summary>
        /// The scale mode and GUI.color are ignored; only the texture's size is recorded.
        /// </summary>
        public static void DrawTexture(Rect rect, Texture image, ScaleMode mode) => Record("texture", image ? image.width + "x" + image.height : "none", rect);
        public static void BeginGroup(Rect rect) => Push(new Vector2(rect.x, rect.y));
        public static void EndGroup() => Pop();
        public static void SetNextControlName(string name) => GUIUtility.NextName = name;

        public static void FocusControl(string name) =>
            GUIUtility.keyboardControl = name == null ? 0 : GUIUtility.Names.FirstOrDefault(p => p.Value == name).Key;

        public static string GetNameOfFocusedControl() =>
            GUIUtility.Names.TryGetValue(GUIUtility.keyboardControl, out var n) ? n : "";

        /// <summary>Acts on mouse-up over the button that took the mouse-down.</summary>
        internal static bool Button(Rect rect, string text, GUIStyle style)
        {
            var id = GUIUtility.GetControlID(FocusType.Passive);
            var e = Event.current;
            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (rect.Contains(e.mousePosition)) { GUIUtility.hotControl = id; e.Use(); }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0;
                        e.Use();
                        return rect.Contains(e.mousePosition);
                    }
                    break;
                case EventType.Repaint:
                    Record("button", text, rect);
                    break;
            }
            return false;
        }

        /// <summary>Takes keyboard focus when clicked, then typed characters and Backspace.</summary>
        internal static string TextField(Rect rect, string text, int maxLength)
        {
            var id = GUIUtility.GetControlID(FocusType.Keyboard);
            var e = Event.current;
            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (rect.Contains(e.mousePosition)) { GUIUtility.hotControl = GUIUtility.keyboardControl = id; e.Use(); }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); }
                    break;
                case EventType.KeyDown:
                    if (GUIUtility.keyboardControl != id) break;
                    // Text is only added or removed at its end: there is no cursor, selection,
                    // arrow keys, Delete or clipboard, all of which the engine's text field
                    // handles.
                    if (e.keyCode == KeyCode.Backspace) { if (text.Length > 0) text = text.Substring(0, text.Length - 1); e.Use(); }
                    else if (e.character != 0 && !char.IsControl(e.character)) { if (text.Length < maxLength) text += e.character; e.Use(); }
                    break;
                case EventType.Repaint:
                    Record("textfield", text, rect);
                    break;
            }
            return text;
        }
    }

    public static class GUILayoutUtility
    {
        sealed class Group
        {
            public bool Horizontal, Scroll;
            public Rect Rect;
            public RectOffset Padding;
            public float Cursor, Extent;
            public GUILayoutOption[] Options;
            public RectOffset Margin;
            public Rect Outer;
            /// <summary>The width a group stretches to inside a vertical group; 0 inside a horizontal one.</summary>
            public float Avail;
        }

        static readonly Stack<Group> Groups = new Stack<Group>();
        static Rect _last;

        internal static void Reset() { Groups.Clear(); _last = Rect.zero; }

        internal static void BeginRoot(RectOffset padding, float width) =>
            Groups.Push(new Group { Rect = new Rect(0, 0, width + padding.horizontal, 0), Padding = padding, Avail = width + padding.horizontal });

        static float? Option(GUILayoutOption[] options, string kind) =>
            options?.Where(o => o.Kind == kind).Select(o => (float?)o.Value).LastOrDefault();

        /// <summary>Places a rectangle of the given size after the one before it in the current group.</summary>
        internal static Rect Place(float width, float height, RectOffset margin)
        {
            margin ??= new RectOffset();
            if (Groups.Count == 0) return _last = new Rect(0, 0, width, height);
            var g = Groups.Peek();
            Rect r;
            if (g.Horizontal)
            {
                r = new Rect(g.Rect.x + g.Padding.left + g.Cursor + margin.left, g.Rect.y + g.Padding.top + margin.top, width, height);
                g.Cursor += width + margin.horizontal;
                g.Extent = Mathf.Max(g.Extent, height + margin.vertical);
            }
            else
            {
                r = new Rect(g.Rect.x + g.Padding.left + margin.left, g.Rect.y + g.Padding.top + g.Cursor + margin.top, width, height);
                g.Cursor += height + margin.vertical;
                g.Extent = Mathf.Max(g.Extent, width + margin.horizontal);
            }
            return _last = r;
        }

        internal static void Space(float pixels)
        {
            if (Groups.Count > 0) Groups.Peek().Cursor += pixels;
        }

        internal static Rect Control(GUIContent content, GUIStyle style, GUILayoutOption[] options)
        {
            var size = style.CalcSize(content);
            var width = Option(options, "width") ?? size.x;
            var height = Option(options, "height") ?? (style.fixedHeight > 0 ? style.fixedHeight : size.y);
            return Place(width, height, style.margin);
        }

        internal static void Begin(bool horizontal, bool scroll, GUIStyle style, GUILayoutOption[] options)
        {
            style ??= GUIStyle.none;
            var g = new Group { Horizontal = horizontal, Scroll = scroll, Padding = style.padding, Options = options };
            if (Groups.Count > 0)
            {
                var p = Groups.Peek();
                g.Rect = p.Horizontal
                    ? new Rect(p.Rect.x + p.Padding.left + p.Cursor + style.margin.left, p.Rect.y + p.Padding.top + style.margin.top, 0, 0)
                    : new Rect(p.Rect.x + p.Padding.left + style.margin.left, p.Rect.y + p.Padding.top + p.Cursor + style.margin.top, 0, 0);
                if (!p.Horizontal && p.Avail > 0) g.Avail = p.Avail - p.Padding.horizontal - style.margin.horizontal;
            }
            g.Margin = style.margin;
            Groups.Push(g);
            if (scroll)
            {
                GUI.Push(new Vector2(g.Rect.x, g.Rect.y));
                g.Outer = g.Rect;
                g.Rect = new Rect(0, 0, 0, 0);
            }
        }

        internal static void End()
        {
            var g = Groups.Pop();
            if (g.Scroll) { GUI.Pop(); g.Rect = g.Outer; }
            var along = g.Cursor;
            var across = g.Extent;
            var width = Mathf.Max(g.Avail, (g.Horizontal ? along : across) + g.Padding.horizontal);
            var height = (g.Horizontal ? across : along) + g.Padding.vertical;
            width = Option(g.Options, "width") ?? width;
            height = Option(g.Options, "height") ?? height;
            _last = new Rect(g.Rect.x, g.Rect.y, width, height);
            if (Groups.Count == 0) return;
            var p = Groups.Peek();
            var m = g.Margin;
            if (p.Horizontal) { p.Cursor += width + m.horizontal; p.Extent = Mathf.Max(p.Extent, height + m.vertical); }
            else { p.Cursor += height + m.vertical; p.Extent = Mathf.Max(p.Extent, width + m.horizontal); }
        }

        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => Control(content, style, options);
        public static Rect GetLastRect() => _last;
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float w) => new GUILayoutOption("width", w);
        public static GUILayoutOption Height(float h) => new GUILayoutOption("height", h);
        /// <summary>
        /// Expand options are stored but never read, since Option is only asked for width and
        /// height; in the engine they let a control stretch.
        /// </summary>
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption("expandWidth", expand ? 1 : 0);
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption("expandHeight", expand ? 1 : 0);

        public static void BeginHorizontal(params GUILayoutOption[] options) => GUILayoutUtility.Begin(true, false, null, options);
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => GUILayoutUtility.Begin(true, false, style, options);
        public static void EndHorizontal() => GUILayoutUtility.End();
        public static void BeginVertical(params GUILayoutOption[] options) => GUILayoutUtility.Begin(false, false, null, options);
        public static void EndVertical() => GUILayoutUtility.End();

        public static Vector2 BeginScrollView(Vector2 scroll, bool alwaysHorizontal, bool alwaysVertical, GUIStyle horizontalScrollbar,
            GUIStyle verticalScrollbar, GUIStyle background, params GUILayoutOption[] options)
        {
            // No scrollbars, clipping or offset: the position passed in is returned unchanged,
            // where the engine moves the content by it and returns the new position after the user
            // scrolls.
            GUILayoutUtility.Begin(false, true, background, options);
            return scroll;
        }

        public static void EndScrollView() => GUILayoutUtility.End();
        public static void Space(float pixels) => GUILayoutUtility.Space(pixels);
        public static void FlexibleSpace() { }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) =>
            GUI.Label(GUILayoutUtility.Control(new GUIContent(text), style, options), text, style);

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) =>
            GUI.Button(GUILayoutUtility.Control(new GUIContent(text), style, options), text, style);

        public static void Box(GUIContent content, GUIStyle style, params GUILayoutOption[] options) =>
            GUI.Record("box", content.text, GUILayoutUtility.Control(content, style, options));

        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options) =>
            GUI.TextField(GUILayoutUtility.Control(new GUIContent(text), style, options), text ?? "", maxLength);
    }
}
