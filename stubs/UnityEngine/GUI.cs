// Stand-in for the Unity engine (no registry serves it): immediate-mode GUI and input events. Nothing is
// drawn; each pass records the labels, buttons and fields it lays out (for the runner to show), and a
// button returns true when a click lands in its rect, as in the engine.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Ignore = 11, Used = 12 }
    public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4 }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Minus = 45, Equals = 61,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        Mouse0 = 323, Mouse1 = 324, Mouse2 = 325,
    }

    public class Event
    {
        public static Event current { get; internal set; } = new Event { type = EventType.Layout };
        public EventType type { get; set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public EventModifiers modifiers { get; set; }
        public int clickCount { get; set; } = 1;
        public bool alt => (modifiers & EventModifiers.Alt) != 0;
        public bool shift => (modifiers & EventModifiers.Shift) != 0;
        public bool control => (modifiers & EventModifiers.Control) != 0;
        public bool isKey => type == EventType.KeyDown || type == EventType.KeyUp;
        public bool isMouse => type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseDrag || type == EventType.MouseMove;
        public bool isScrollWheel => type == EventType.ScrollWheel;
        public void Use() { type = EventType.Used; }
    }

    /// <summary>One thing an IMGUI pass laid out, in screen pixels from the top left.</summary>
    public struct GuiItem
    {
        public string Kind, Text;
        public Rect Rect;
        public bool Enabled;
        public override string ToString() => $"{Kind} '{Text}' at ({Rect.center.x:F0},{Rect.center.y:F0}){(Enabled ? "" : " disabled")}";
    }

    public sealed class ExitGUIException : Exception { }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
        public Texture2D background { get; set; }
    }

    public enum TextClipping { Overflow, Clip, Ellipsis }
    public enum ImagePosition { ImageLeft, ImageAbove, ImageOnly, TextOnly }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; wordWrap = other.wordWrap; alignment = other.alignment; fontStyle = other.fontStyle;
            clipping = other.clipping; richText = other.richText; font = other.font;
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
            hover = new GUIStyleState { textColor = other.hover.textColor, background = other.hover.background };
            active = new GUIStyleState { textColor = other.active.textColor, background = other.active.background };
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
        }
        /// <summary>
        /// Any style name gives a fresh default style here, with the name ignored, unlike Unity,
        /// which looks the name up in the current GUI.skin.
        /// </summary>
        public static implicit operator GUIStyle(string name) => new GUIStyle();
        public int fontSize { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextAnchor alignment { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextClipping clipping { get; set; }
        public Font font { get; set; }
        public float fixedHeight { get; set; }
        public float fixedWidth { get; set; }
        public bool stretchWidth { get; set; }
        public ImagePosition imagePosition { get; set; }
        public Vector2 contentOffset { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset border { get; set; } = new RectOffset();
        public static GUIStyle none => new GUIStyle();
        /// <summary>
        /// Size is estimated from the character count: 0.55 of the font size, at least 12, for each
        /// character, and 1.3 of it for the line. Unity measures the text with the font instead.
        /// </summary>
        public Vector2 CalcSize(GUIContent c) => new Vector2((c.text ?? "").Length * Math.Max(fontSize, 12) * 0.55f, Math.Max(fontSize, 12) * 1.3f);
        public float CalcHeight(GUIContent c, float width) => Math.Max(fontSize, 12) * 1.3f * Math.Max(1, (int)Math.Ceiling(CalcSize(c).x / Math.Max(width, 1)));
    }

    public class GUIContent
    {
        public string text;
        public Texture image;
        public string tooltip;
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public GUIContent(string text, Texture image) { this.text = text; this.image = image; }
        public static GUIContent none => new GUIContent("");
    }

    public class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; set; } = new GUIStyle { fontSize = 12, wordWrap = true };
        public GUIStyle button { get; set; } = new GUIStyle { fontSize = 12, alignment = TextAnchor.MiddleCenter };
        public GUIStyle box { get; set; } = new GUIStyle { fontSize = 12 };
        public GUIStyle textField { get; set; } = new GUIStyle { fontSize = 12 };
        public GUIStyle textArea { get; set; } = new GUIStyle { fontSize = 12 };
        public GUIStyle toggle { get; set; } = new GUIStyle { fontSize = 12 };
        public GUIStyle window { get; set; } = new GUIStyle { fontSize = 12 };
        public GUIStyle horizontalSlider { get; set; } = new GUIStyle();
        public GUIStyle horizontalSliderThumb { get; set; } = new GUIStyle();
        public GUIStyle verticalScrollbar { get; set; } = new GUIStyle();
        public Font font { get; set; }
    }

    public static class GUIUtility
    {
        public static int keyboardControl { get; set; }
        public static int hotControl { get; set; }
        public static int GetControlID(FocusType f) => ++GUI.s_ControlId;
        public static int GetControlID(int hint, FocusType f) => ++GUI.s_ControlId;
        public static void ExitGUI() => throw new ExitGUIException();
        public static Vector2 GUIToScreenPoint(Vector2 p) => p + GUI.Offset;
        public static Vector2 ScreenToGUIPoint(Vector2 p) => p - GUI.Offset;
    }
    public enum FocusType { Passive, Keyboard }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public static class GUI
    {
        static GUISkin s_Skin;
        public static GUISkin skin { get => s_Skin ??= ScriptableObject.CreateInstance<GUISkin>(); set => s_Skin = value; }
        public static bool enabled { get; set; } = true;
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static int depth { get; set; }
        public static bool changed { get; set; }
        /// <summary>
        /// The matrix is stored but never applied to rects or to the mouse in this stub, whereas
        /// Unity transforms drawing and input by it.
        /// </summary>
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        internal static int s_ControlId;
        static string s_NextName;
        static readonly Dictionary<int, string> s_Names = new Dictionary<int, string>();
        static readonly Stack<(Vector2 Offset, Rect Clip)> s_Groups = new Stack<(Vector2, Rect)>();
        internal static Vector2 Offset => s_Groups.Count > 0 ? s_Groups.Peek().Offset : Vector2.zero;
        static Rect Clip => s_Groups.Count > 0 ? s_Groups.Peek().Clip : new Rect(-1e6f, -1e6f, 2e6f, 2e6f);

        /// <summary>What the last Repaint pass laid out, in drawing order.</summary>
        public static List<GuiItem> Drawn { get; private set; } = new List<GuiItem>();
        static List<GuiItem> s_Drawing = new List<GuiItem>();
        static readonly Queue<Event> s_Queued = new Queue<Event>();

        /// <summary>Queues an input event for the next frame's GUI passes.</summary>
        public static void Queue(Event e) => s_Queued.Enqueue(e);

        internal static void RunPasses(Action onGui)
        {
            while (s_Queued.Count > 0) Pass(s_Queued.Dequeue(), onGui);
            Pass(new Event { type = EventType.Layout, mousePosition = Input.GuiMouse }, onGui);
            s_Drawing = new List<GuiItem>();
            Pass(new Event { type = EventType.Repaint, mousePosition = Input.GuiMouse }, onGui);
            Drawn = s_Drawing;
        }

        static void Pass(Event e, Action onGui)
        {
            Event.current = e;
            s_ControlId = 0;
            s_Groups.Clear();
            enabled = true;
            color = Color.white;
            try { onGui(); }
            catch (ExitGUIException) { }
            // Between passes, and before the first, Event.current holds a Layout event in this
            // stub, while in Unity it is null outside OnGUI.
            Event.current = new Event { type = EventType.Layout, mousePosition = Input.GuiMouse };
        }

        static Rect ToScreen(Rect r) => new Rect(r.x + Offset.x, r.y + Offset.y, r.width, r.height);
        static void Record(string kind, Rect r, string text)
        {
            if (Event.current.type != EventType.Repaint) return;
            var s = ToScreen(r);
            if (!Clip.Overlaps(s)) return;
            s_Drawing.Add(new GuiItem { Kind = kind, Text = text ?? "", Rect = s, Enabled = enabled });
        }
        static bool Hit(Rect r)
        {
            var p = Event.current.mousePosition;
            return Clip.Contains(p) && ToScreen(r).Contains(p);
        }

        // A press on MouseUp inside the rect, as the engine reports it.
        static bool Clicked(Rect r, int id)
        {
            var e = Event.current;
            if (!enabled) return false;
            if (e.type == EventType.MouseDown && e.button == 0 && Hit(r)) { GUIUtility.hotControl = id; e.Use(); return false; }
            if (e.type == EventType.MouseUp && e.button == 0 && Hit(r)) { GUIUtility.hotControl = 0; e.Use(); changed = true; return true; }
            return false;
        }

        static int NextId()
        {
            var id = ++s_ControlId;
            if (s_NextName != null) { s_Names[id] = s_NextName; s_NextName = null; }
            else s_Names.Remove(id);
            return id;
        }

        public static void Label(Rect r, string text) => Label(r, text, skin.label);
        public static void Label(Rect r, string text, GUIStyle style) => Record("label", r, text);
        public static void Label(Rect r, GUIContent c) => Record("label", r, c.text);
        public static void Label(Rect r, GUIContent c, GUIStyle style) => Record("label", r, c.text);
        public static void Box(Rect r, string text) => Record("box", r, text);
        public static void Box(Rect r, string text, GUIStyle style) => Record("box", r, text);
        public static void Box(Rect r, GUIContent c) => Record("box", r, c.text);
        /// <summary>
        /// Textures are neither drawn nor recorded in Drawn, so they leave no trace, unlike Unity,
        /// which draws them.
        /// </summary>
        public static void DrawTexture(Rect r, Texture t) { }
        public static void DrawTexture(Rect r, Texture t, ScaleMode m) { }
        public static void DrawTexture(Rect r, Texture t, ScaleMode m, bool alphaBlend) { }

        public static bool Button(Rect r, string text) => Button(r, text, skin.button);
        public static bool Button(Rect r, GUIContent c) => Button(r, c.text, skin.button);
        public static bool Button(Rect r, GUIContent c, GUIStyle style) => Button(r, c.text, style);
        public static bool Button(Rect r, string text, GUIStyle style)
        {
            var id = NextId();
            Record("button", r, text);
            return Clicked(r, id);
        }
        /// <summary>
        /// Returns true only on the release inside the rect, like Button, whereas Unity's
        /// RepeatButton returns true on every frame while the button is held.
        /// </summary>
        public static bool RepeatButton(Rect r, string text) => Button(r, text);

        public static bool Toggle(Rect r, bool value, string text) => Toggle(r, value, text, skin.toggle);
        public static bool Toggle(Rect r, bool value, string text, GUIStyle style)
        {
            var id = NextId();
            Record(value ? "toggle[on]" : "toggle", r, text);
            return Clicked(r, id) ? !value : value;
        }
        public static int Toolbar(Rect r, int selected, string[] texts)
        {
            var w = r.width / Math.Max(1, texts.Length);
            for (int i = 0; i < texts.Length; i++)
                if (Toggle(new Rect(r.x + i * w, r.y, w, r.height), i == selected, texts[i]) && i != selected) selected = i;
            return selected;
        }
        public static float HorizontalSlider(Rect r, float value, float min, float max)
        {
            NextId();
            Record("slider", r, value.ToString("0.##"));
            var e = Event.current;
            if (enabled && (e.type == EventType.MouseDown || e.type == EventType.MouseDrag) && Hit(r))
            {
                e.Use();
                changed = true;
                return Mathf.Lerp(min, max, (e.mousePosition.x - ToScreen(r).x) / r.width);
            }
            return value;
        }

        public static void SetNextControlName(string name) { s_NextName = name; }
        public static string GetNameOfFocusedControl() => s_Names.TryGetValue(GUIUtility.keyboardControl, out var n) ? n : "";
        public static void FocusControl(string name) { GUIUtility.keyboardControl = s_Names.FirstOrDefault(kv => kv.Value == name).Key; }

        public static string TextField(Rect r, string text) => TextField(r, text, int.MaxValue, skin.textField);
        public static string TextField(Rect r, string text, int maxLength) => TextField(r, text, maxLength, skin.textField);
        public static string TextField(Rect r, string text, GUIStyle style) => TextField(r, text, int.MaxValue, style);
        // A click focuses the field; typed keys then edit it, up to maxLength characters.
        public static string TextField(Rect r, string text, int maxLength, GUIStyle style)
        {
            var id = NextId();
            text ??= "";
            Record(GUIUtility.keyboardControl == id ? "field[focus]" : "field", r, text);
            var e = Event.current;
            if (!enabled) return text;
            if (e.type == EventType.MouseDown && e.button == 0)
            {
                if (Hit(r)) { GUIUtility.keyboardControl = id; e.Use(); }
                else if (GUIUtility.keyboardControl == id) GUIUtility.keyboardControl = 0;
            }
            else if (e.type == EventType.KeyDown && GUIUtility.keyboardControl == id)
            {
                // There is no cursor: Backspace removes the last character, and any other key
                // appends its character if that is at least a space. Unity edits at the cursor
                // position and moves it with the arrow keys.
                if (e.keyCode == KeyCode.Backspace && text.Length > 0) text = text.Substring(0, text.Length - 1);
                else if (e.character >= ' ' && text.Length < maxLength) text += e.character;
                e.Use();
                changed = true;
            }
            return text;
        }
        /// <summary>
        /// Shares TextField, so Return, whose character is below a space, adds no line break,
        /// unlike Unity's TextArea.
        /// </summary>
        public static string TextArea(Rect r, string text) => TextField(r, text);
        /// <summary>
        /// The mask is ignored and Drawn records the plain text, whereas Unity shows the mask
        /// character in place of each letter.
        /// </summary>
        public static string PasswordField(Rect r, string text, char mask) => TextField(r, text);

        public static Vector2 BeginScrollView(Rect position, Vector2 scroll, Rect view)
        {
            var e = Event.current;
            var screen = ToScreen(position);
            if (e.type == EventType.ScrollWheel && screen.Contains(e.mousePosition))
            {
                var maxY = Math.Max(0, view.height - position.height);
                // Only the wheel scrolls, and only vertically, 20 pixels per delta unit. No
                // scrollbars are laid out or clickable, unlike Unity's scroll view.
                scroll = new Vector2(scroll.x, Mathf.Clamp(scroll.y + e.delta.y * 20f, 0, maxY));
                e.Use();
            }
            // The new clip is this rect alone, not cut by an enclosing group's clip as nested
            // clips are in Unity.
            s_Groups.Push((new Vector2(screen.x - scroll.x, screen.y - scroll.y), screen));
            return scroll;
        }
        /// <summary>
        /// The two flags are ignored; in Unity they force the horizontal and vertical scrollbars to
        /// show.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scroll, Rect view, bool h, bool v) => BeginScrollView(position, scroll, view);
        public static void EndScrollView() { if (s_Groups.Count > 0) s_Groups.Pop(); }
        public static void EndScrollView(bool handle) => EndScrollView();
        public static void BeginGroup(Rect position)
        {
            var screen = ToScreen(position);
            s_Groups.Push((new Vector2(screen.x, screen.y), screen));
        }
        public static void EndGroup() => EndScrollView();
        public static void FocusWindow(int id) { }
    }

    public enum DeviceOrientation { Unknown, Portrait, LandscapeLeft }
    public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }
    public struct Touch { public int fingerId; public Vector2 position; public TouchPhase phase; public Vector2 deltaPosition; }

    // The legacy input manager: the mouse position and buttons and the keys, fed by the runner.
    public static class Input
    {
        static readonly HashSet<KeyCode> s_Held = new HashSet<KeyCode>(), s_Down = new HashSet<KeyCode>(), s_Up = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_NextDown = new HashSet<KeyCode>(), s_NextUp = new HashSet<KeyCode>();
        /// <summary>Mouse in screen pixels, origin bottom left.</summary>
        public static Vector3 mousePosition { get; set; }
        internal static Vector2 GuiMouse => new Vector2(mousePosition.x, Screen.height - mousePosition.y);
        public static Vector2 mouseScrollDelta { get; internal set; }
        public static bool anyKey => s_Held.Count > 0;
        public static bool anyKeyDown => s_Down.Count > 0;
        public static int touchCount => 0;
        public static bool touchSupported => false;
        public static bool mousePresent => true;
        public static Touch GetTouch(int i) => default;
        public static bool GetKey(KeyCode k) => s_Held.Contains(k);
        public static bool GetKeyDown(KeyCode k) => s_Down.Contains(k);
        public static bool GetKeyUp(KeyCode k) => s_Up.Contains(k);
        public static bool GetMouseButton(int b) => GetKey(KeyCode.Mouse0 + b);
        public static bool GetMouseButtonDown(int b) => GetKeyDown(KeyCode.Mouse0 + b);
        public static bool GetMouseButtonUp(int b) => GetKeyUp(KeyCode.Mouse0 + b);
        /// <summary>
        /// Only "Mouse ScrollWheel" is read, and every other axis name gives 0. Unity reads axes
        /// such as Horizontal from the input manager and throws for names it does not know.
        /// </summary>
        public static float GetAxis(string name) => name == "Mouse ScrollWheel" ? mouseScrollDelta.y * 0.1f : 0f;

        /// <summary>Presses or releases a key (or Mouse0..2) from the next frame on.</summary>
        public static void SetKey(KeyCode k, bool down) { if (down) s_NextDown.Add(k); else s_NextUp.Add(k); }
        internal static void BeginFrame()
        {
            s_Down.Clear(); s_Up.Clear();
            foreach (var k in s_NextDown) { s_Down.Add(k); s_Held.Add(k); }
            foreach (var k in s_NextUp) { s_Up.Add(k); s_Held.Remove(k); }
            s_NextDown.Clear(); s_NextUp.Clear();
        }
        internal static void EndFrame() { mouseScrollDelta = Vector2.zero; }
    }
}
