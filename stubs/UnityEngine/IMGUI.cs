// Stand-in for the Unity engine (UnityEngine.CoreModule): immediate-mode GUI (GUI, GUILayout, skins, styles, Event) that records what each frame drew.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public partial class GUIContent
    {
        public string text = "";
        public GUIContent(string text) { this.text = text ?? ""; }
    }

    public partial class GUIStyleState
    {
        public Texture2D background;
        public Color textColor = Color.black;
        internal GUIStyleState Copy() => (GUIStyleState)MemberwiseClone();
    }

    public partial class GUIStyle
    {
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public RectOffset padding = new RectOffset(), margin = new RectOffset(), border = new RectOffset(), overflow = new RectOffset();
        public bool wordWrap, richText = true;
        public float fixedWidth, fixedHeight;
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState(),
            onNormal = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState(), onFocused = new GUIStyleState();
        public GUIStyle() { }
        /// <summary>
        /// Unity's copy constructor copies every setting; this one leaves font, fontSize, fontStyle
        /// and alignment at their defaults.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            padding = other.padding.Copy(); margin = other.margin.Copy(); border = other.border.Copy(); overflow = other.overflow.Copy();
            wordWrap = other.wordWrap; richText = other.richText;
            fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
        }
    }

    public partial class GUISkin : Object
    {
        public Font font;
        public GUIStyle box = new GUIStyle(), label = new GUIStyle(), button = new GUIStyle(), window = new GUIStyle(),
            horizontalSlider = new GUIStyle(), horizontalSliderThumb = new GUIStyle(), verticalScrollbar = new GUIStyle(), verticalScrollbarThumb = new GUIStyle();
        // Instantiate gives the copy its own styles.
        internal override void ResetClone()
        {
            box = new GUIStyle(box); label = new GUIStyle(label); button = new GUIStyle(button); window = new GUIStyle(window);
            horizontalSlider = new GUIStyle(horizontalSlider); horizontalSliderThumb = new GUIStyle(horizontalSliderThumb);
            verticalScrollbar = new GUIStyle(verticalScrollbar); verticalScrollbarThumb = new GUIStyle(verticalScrollbarThumb);
        }
        internal static GUISkin MakeDefault()
        {
            var s = new GUISkin { name = "GameSkin" };
            s.box.padding = new RectOffset(4, 4, 4, 4); s.box.alignment = TextAnchor.UpperCenter;
            s.label.padding = new RectOffset(2, 2, 1, 2); s.label.margin = new RectOffset(4, 4, 4, 4); s.label.wordWrap = true;
            s.button.padding = new RectOffset(6, 6, 3, 3); s.button.margin = new RectOffset(4, 4, 4, 4); s.button.alignment = TextAnchor.MiddleCenter;
            s.window.padding = new RectOffset(8, 8, 20, 8); s.window.alignment = TextAnchor.UpperCenter;
            s.horizontalSlider.fixedHeight = 12; s.horizontalSlider.margin = new RectOffset(4, 4, 4, 4);
            s.horizontalSliderThumb.fixedWidth = 12; s.horizontalSliderThumb.fixedHeight = 12;
            s.verticalScrollbar.fixedWidth = 15; s.verticalScrollbarThumb.fixedWidth = 15;
            foreach (var st in new[] { s.box, s.label, s.button, s.window }) st.normal.textColor = Color.white;
            return s;
        }
    }

    // A fixed height: the only option the plugin asks for.
    public sealed partial class GUILayoutOption
    {
        internal readonly float height;
        internal GUILayoutOption(float height) { this.height = height; }
    }

    public sealed partial class Event
    {
        public EventType type;
        public int button;
        public Vector2 mousePosition;
        public static Event current { get; set; } = new Event { type = EventType.Layout };
        public void Use() => type = EventType.Used;
    }

    public static partial class GUIUtility
    {
        /// <summary>
        /// A plain value here that no control sets during input, unlike Unity, where a pressed
        /// control takes it.
        /// </summary>
        public static int hotControl { get; set; }
    }

    public static partial class GUI
    {
        public delegate void WindowFunction(int id);
        static GUISkin defaultSkin, current;
        public static GUISkin skin { get { if (!Object.Alive(current)) current = DefaultSkin; return current; } set => current = value; }
        static GUISkin DefaultSkin { get { if (!Object.Alive(defaultSkin)) defaultSkin = GUISkin.MakeDefault(); return defaultSkin; } }
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;

        static string queuedClick; static bool clickUsed;
        static int queuedSlider = -1; static float queuedValue; static bool sliderUsed;
        internal static (int button, Vector2 position)? mouseEvent;
        static EventType pass;
        static int sliderIndex;
        static readonly List<string> record = new List<string>();
        static List<string> shown = new List<string>();

        public static void QueueClick(string text) { queuedClick = text; clickUsed = false; }
        public static void QueueSlider(int index, float value) { queuedSlider = index; queuedValue = value; sliderUsed = false; }
        public static IReadOnlyList<string> Screen => shown;

        // Layout, then the queued mouse event, then Repaint; only the Repaint pass is recorded.
        internal static void RunPasses()
        {
            record.Clear();
            RunPass(EventType.Layout);
            if (mouseEvent != null) RunPass(EventType.MouseDown);
            RunPass(EventType.Repaint);
            shown = new List<string>(record); record.Clear();
            queuedClick = null; queuedSlider = -1; mouseEvent = null;
        }
        static void RunPass(EventType type)
        {
            pass = type; sliderIndex = 0;
            var mouse = new Vector2(Input.mousePosition.x, UnityEngine.Screen.height - Input.mousePosition.y);
            var e = new Event { type = type, button = mouseEvent?.button ?? 0, mousePosition = type == EventType.MouseDown ? mouseEvent.Value.position : mouse };
            foreach (var b in Lifecycle.behaviours.ToArray())
            {
                if (!Lifecycle.Ready(b) || !b.started || Lifecycle.Find(b.GetType(), "OnGUI") == null) continue;
                Event.current = e; current = null; color = backgroundColor = contentColor = Color.white; enabled = true;
                GUILayout.Begin(0, 0, UnityEngine.Screen.width);
                Lifecycle.Call(b, "OnGUI");
            }
            Event.current = new Event { type = EventType.Layout, mousePosition = mouse };
        }
        internal static void Clear()
        {
            record.Clear(); shown = new List<string>(); queuedClick = null; queuedSlider = -1; mouseEvent = null;
            current = null; color = backgroundColor = contentColor = Color.white; enabled = true;
            GUIUtility.hotControl = 0; Event.current = new Event { type = EventType.Layout };
        }

        static string F(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);
        /// <summary>
        /// No control draws anything: labels, buttons, sliders and windows only add a text line
        /// during Repaint, whereas Unity renders them.
        /// </summary>
        internal static void Record(string line) { if (pass == EventType.Repaint) record.Add(line); }
        /// <summary>
        /// A click comes only from QueueClick, matched by text: the first enabled button with that
        /// text returns true, already in the Layout pass, while a Unity button answers to the mouse
        /// and never returns true during Layout.
        /// </summary>
        internal static bool ButtonLogic(string text)
        {
            bool on = enabled;
            Record("button: " + text + (on ? "" : " [disabled]"));
            if (!on || clickUsed || queuedClick == null || queuedClick != text) return false;
            clickUsed = true; return true;
        }
        /// <summary>
        /// Values change only through QueueSlider, matched by the slider's order in the pass, not
        /// by dragging the thumb as in Unity.
        /// </summary>
        internal static float SliderLogic(float value, float min, float max)
        {
            int index = sliderIndex++;
            if (enabled && !sliderUsed && index == queuedSlider)
            {
                sliderUsed = true;
                value = min <= max ? Mathf.Clamp(queuedValue, min, max) : Mathf.Clamp(queuedValue, max, min);
            }
            Record("slider #" + index + ": " + F(value) + " (" + F(min) + ".." + F(max) + ")" + (enabled ? "" : " [disabled]"));
            return value;
        }

        public static void Label(Rect position, string text, GUIStyle style) => Record("box: " + text);
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => ButtonLogic(content?.text ?? "");
        /// <summary>
        /// DrawTexture and FocusControl have empty bodies here: no texture is drawn and keyboard
        /// focus never moves, unlike Unity.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static void FocusControl(string name) { }
        /// <summary>
        /// DragWindow does nothing, so Window always returns the rectangle it got; in Unity a drag
        /// moves the window and Window returns the moved rectangle.
        /// </summary>
        public static void DragWindow(Rect position) { }

        // Runs the window function with its own layout, and mouse coordinates relative to the window.
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            Record("window: " + text);
            var e = Event.current; var mouse = e.mousePosition; var pad = skin.window.padding;
            var outer = GUILayout.Save();
            try
            {
                e.mousePosition = mouse - clientRect.position;
                GUILayout.Begin(pad.left, pad.top, clientRect.width - pad.left - pad.right);
                func?.Invoke(id);
            }
            finally { e.mousePosition = mouse; GUILayout.Restore(outer); }
            return clientRect;
        }
    }

    public static partial class GUILayout
    {
        sealed partial class Group { public float x, y, width, cursor, extent; public bool horizontal; public float? height; }
        static Stack<Group> groups = new Stack<Group>();

        internal static void Begin(float x, float y, float width) { groups = new Stack<Group>(); groups.Push(new Group { x = x, y = y, width = width }); }
        internal static object Save() => groups;
        internal static void Restore(object saved) => groups = (Stack<Group>)saved;
        static Group Top { get { if (groups.Count == 0) Begin(0, 0, Screen.width); return groups.Peek(); } }

        // A plain cursor: vertical groups stack full-width rows, horizontal groups place 120 px cells.
        internal static Rect Next(GUIStyle style, GUILayoutOption[] options, float defaultHeight, float? width = null, float? height = null)
        {
            foreach (var o in options ?? Array.Empty<GUILayoutOption>()) height = o.height;
            if (width == null && style != null && style.fixedWidth > 0) width = style.fixedWidth;
            if (height == null && style != null && style.fixedHeight > 0) height = style.fixedHeight;
            // Unity measures content to size a control; here the height is only an option, a fixed
            // style size or the caller's default.
            float h = height ?? defaultHeight;
            var g = Top;
            if (g.horizontal)
            {
                float w = width ?? 120f;
                var r = new Rect(g.x + g.cursor, g.y, w, h); g.cursor += w + 4; g.extent = Math.Max(g.extent, h); return r;
            }
            var v = new Rect(g.x, g.y + g.cursor, width ?? g.width, h); g.cursor += h + 4; return v;
        }
        static void Open(bool horizontal, GUILayoutOption[] options)
        {
            var p = Top; float? h = null;
            foreach (var o in options ?? Array.Empty<GUILayoutOption>()) h = o.height;
            groups.Push(new Group { x = p.horizontal ? p.x + p.cursor : p.x, y = p.horizontal ? p.y : p.y + p.cursor, width = p.horizontal ? 120f : p.width, horizontal = horizontal, height = h });
        }
        static void Close()
        {
            if (groups.Count < 2) return;
            var g = groups.Pop();
            Next(null, null, 0, g.horizontal ? g.cursor : g.width, g.height ?? (g.horizontal ? g.extent : g.cursor));
        }

        public static GUILayoutOption Height(float height) => new GUILayoutOption(height);
        public static void Label(string text, params GUILayoutOption[] options) => Label(text, GUI.skin.label, options);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { Next(style, options, 22); GUI.Record("label: " + text); }
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) { Next(style, options, 24); return GUI.ButtonLogic(text ?? ""); }
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
            => HorizontalSlider(value, leftValue, rightValue, GUI.skin.horizontalSlider, GUI.skin.horizontalSliderThumb, options);
        public static float HorizontalSlider(float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb, params GUILayoutOption[] options)
        { Next(slider, options, 12); return GUI.SliderLogic(value, leftValue, rightValue); }
        public static void BeginHorizontal(params GUILayoutOption[] options) => Open(true, options);
        public static void EndHorizontal() => Close();
        /// <summary>
        /// The scroll position comes back unchanged and nothing is clipped, whereas Unity's scroll
        /// view scrolls with the wheel and scrollbars and clips its content.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { Open(false, options); return scrollPosition; }
        public static void EndScrollView() => Close();
    }

    public static partial class GUILayoutUtility
    {
        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUILayout.Next(style, options, 24);
    }
}
