// Stand-in of the Unity engine API: the immediate-mode GUI. Each OnGUI pass records what it draws (GuiRecorder);
// controls answer the clicks, typing and events the host queued through GuiRecorder.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Ignore = 11, Used = 12 }
    [Flags] public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8 }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextClipping { Overflow, Clip }
    public enum ImagePosition { ImageLeft, ImageAbove, ImageOnly, TextOnly }
    public enum FocusType { Keyboard = 1, Passive = 2 }
    public enum CursorLockMode { None, Locked, Confined }

    /// <summary>
    /// Both values are only stored and nothing reads them here, whereas Unity really locks,
    /// confines or hides the system cursor when they are set.
    /// </summary>
    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Screen
    {
        /// <summary>
        /// These start at a fixed 1920 by 1080 and can be set freely, unlike Unity, where width and
        /// height are read-only and report the real window size.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public int button { get; set; }
        public int clickCount { get; set; }
        public Vector2 delta { get; set; }
        public EventModifiers modifiers { get; set; }
        internal Vector2 m_screenMouse;
        // In the coordinates of the current group, as controls see it.
        public Vector2 mousePosition { get => m_screenMouse - GUI.s_offset; set => m_screenMouse = value + GUI.s_offset; }
        public bool shift => (modifiers & EventModifiers.Shift) != 0;
        public bool control => (modifiers & EventModifiers.Control) != 0;
        public bool alt => (modifiers & EventModifiers.Alt) != 0;
        public bool isKey => type == EventType.KeyDown || type == EventType.KeyUp;
        public bool isMouse => type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseDrag || type == EventType.MouseMove;
        public void Use() { if (type != EventType.Repaint && type != EventType.Layout) type = EventType.Used; }
    }

    public class GUIContent
    {
        public string text { get; set; } = "";
        public Texture image { get; set; }
        public string tooltip { get; set; } = "";
        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }
        public GUIContent(string text, Texture image) { this.text = text ?? ""; this.image = image; }
        public GUIContent(string text, string tooltip) { this.text = text ?? ""; this.tooltip = tooltip; }
        public GUIContent(Texture image) { this.image = image; }
        public GUIContent(GUIContent src) { text = src.text; image = src.image; tooltip = src.tooltip; }
        public static GUIContent none => new GUIContent("");
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
        public Rect Add(Rect r) => new Rect(r.x - left, r.y - top, r.width + horizontal, r.height + vertical);
        public Rect Remove(Rect r) => new Rect(r.x + left, r.y + top, r.width - horizontal, r.height - vertical);
    }

    public class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
        public int fontSize { get; set; }
        /// <summary>
        /// Only records the name and size it is given and loads no font, unlike Unity, which builds
        /// a dynamic font from the named operating system font.
        /// </summary>
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font(fontname) { fontSize = size };
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Texture2D[] scaledBackgrounds { get; set; } = new Texture2D[0];
        public Color textColor { get; set; } = Color.white;
    }

    public class GUIStyle
    {
        public string name { get; set; } = "";
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset overflow { get; set; } = new RectOffset();
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextClipping clipping { get; set; }
        public ImagePosition imagePosition { get; set; }
        public Vector2 contentOffset { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public bool stretchWidth { get; set; } = true;
        public bool stretchHeight { get; set; }

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            foreach (var p in typeof(GUIStyle).GetProperties())
            {
                if (!p.CanWrite) continue;
                object v = p.GetValue(other);
                if (v is GUIStyleState s) v = new GUIStyleState { background = s.background, scaledBackgrounds = s.scaledBackgrounds, textColor = s.textColor };
                else if (v is RectOffset r) v = new RectOffset(r.left, r.right, r.top, r.bottom);
                p.SetValue(this, v);
            }
        }
        public static GUIStyle none => new GUIStyle { name = "none" };
        public static implicit operator GUIStyle(string str) => GUI.skin.GetStyle(str);

        int Size => fontSize > 0 ? fontSize : 13;
        public float lineHeight => Mathf.Round(Size * 1.2f);
        float CharWidth => Size * (fontStyle == FontStyle.Bold || fontStyle == FontStyle.BoldAndItalic ? 0.6f : 0.55f);

        // Estimated from the text's length and the font size (tags of rich text do not count).
        public Vector2 CalcSize(GUIContent content)
        {
            // Character counts stand in for glyph widths here, whereas Unity measures the text
            // with the style's real font.
            string[] lines = GuiRecorder.Plain(content?.text ?? "").Split('\n');
            float w = lines.Max(l => l.Length) * CharWidth + padding.horizontal;
            float h = lines.Length * lineHeight + padding.vertical;
            if (content?.image != null && imagePosition != ImagePosition.TextOnly) { w += content.image.width; h = Math.Max(h, content.image.height + padding.vertical); }
            return new Vector2(fixedWidth > 0f ? fixedWidth : w, fixedHeight > 0f ? fixedHeight : h);
        }
        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0f) return fixedHeight;
            string[] lines = GuiRecorder.Plain(content?.text ?? "").Split('\n');
            int perLine = Math.Max(1, (int)((width - padding.horizontal) / CharWidth));
            int n = wordWrap ? lines.Sum(l => Math.Max(1, (l.Length + perLine - 1) / perLine)) : lines.Length;
            return n * lineHeight + padding.vertical;
        }
        public void CalcMinMaxWidth(GUIContent content, out float minWidth, out float maxWidth)
        {
            minWidth = maxWidth = CalcSize(content).x;
        }
    }

    public class GUISkin : Object
    {
        public Font font { get; set; }
        public GUIStyle box { get; set; } = new GUIStyle { name = "box" };
        public GUIStyle label { get; set; } = new GUIStyle { name = "label", wordWrap = true };
        public GUIStyle button { get; set; } = new GUIStyle { name = "button", alignment = TextAnchor.MiddleCenter };
        public GUIStyle toggle { get; set; } = new GUIStyle { name = "toggle" };
        public GUIStyle textField { get; set; } = new GUIStyle { name = "textfield" };
        public GUIStyle textArea { get; set; } = new GUIStyle { name = "textarea", wordWrap = true };
        public GUIStyle window { get; set; } = new GUIStyle { name = "window" };
        public GUIStyle scrollView { get; set; } = new GUIStyle { name = "scrollview" };
        public GUIStyle horizontalScrollbar { get; set; } = new GUIStyle { name = "horizontalscrollbar" };
        public GUIStyle verticalScrollbar { get; set; } = new GUIStyle { name = "verticalscrollbar" };
        public GUIStyle horizontalSlider { get; set; } = new GUIStyle { name = "horizontalslider" };
        public GUIStyle horizontalSliderThumb { get; set; } = new GUIStyle { name = "horizontalsliderthumb" };
        public GUIStyle[] customStyles { get; set; } = new GUIStyle[0];
        public GUIStyle FindStyle(string styleName)
        {
            foreach (var p in typeof(GUISkin).GetProperties())
            {
                if (p.PropertyType == typeof(GUIStyle) && p.GetValue(this) is GUIStyle s && string.Equals(s.name, styleName, StringComparison.OrdinalIgnoreCase)) return s;
            }
            return customStyles.FirstOrDefault(s => s != null && string.Equals(s.name, styleName, StringComparison.OrdinalIgnoreCase));
        }
        public GUIStyle GetStyle(string styleName) => FindStyle(styleName) ?? GUIStyle.none;
    }

    public static class GUIUtility
    {
        public static int hotControl { get; set; }
        public static int keyboardControl
        {
            get => string.IsNullOrEmpty(GUI.s_focused) ? 0 : GUI.s_focused.GetHashCode() | 1;
            // Only a value of 0 has any effect, and it clears focus; any other id is ignored,
            // unlike Unity, where setting an id gives keyboard focus to that control.
            set { if (value == 0) GUI.s_focused = ""; }
        }
        public static int GetControlID(FocusType focus) => ++GUI.s_controlId;
        public static int GetControlID(int hint, FocusType focus) => ++GUI.s_controlId;
        public static Vector2 GUIToScreenPoint(Vector2 guiPoint) => guiPoint + GUI.s_offset;
        public static Vector2 ScreenToGUIPoint(Vector2 screenPoint) => screenPoint - GUI.s_offset;
    }

    public class GUI
    {
        internal static Vector2 s_offset;
        internal static Rect s_clip;
        static readonly Stack<(Vector2, Rect)> s_groups = new Stack<(Vector2, Rect)>();
        static readonly Queue<Event> s_queue = new Queue<Event>();
        internal static string s_focused = "";
        internal static int s_controlId;
        static string s_nextName;
        static GUISkin s_skin;

        public delegate void WindowFunction(int id);
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static int depth { get; set; }
        /// <summary>
        /// No control writes this property here, whereas Unity fills it each pass with the tooltip
        /// of the control under the mouse or with keyboard focus.
        /// </summary>
        public static string tooltip { get; set; } = "";
        public static GUISkin skin { get => s_skin ?? (s_skin = new GUISkin { name = "default" }); set => s_skin = value; }

        internal static void Enqueue(Event e) => s_queue.Enqueue(e);
        internal static void QueueKey(KeyCode key)
        {
            char ch = key >= KeyCode.A && key <= KeyCode.Z ? (char)('a' + (key - KeyCode.A)) : key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9 ? (char)('0' + (key - KeyCode.Alpha0)) : '\0';
            Enqueue(new Event { type = EventType.KeyDown, keyCode = key, character = ch });
        }

        // One OnGUI pass per queued event, then the Repaint pass whose drawing GuiRecorder.Items keeps.
        internal static void RunFrame(Behaviour[] all)
        {
            var guis = all.Where(b => b.m_started && EngineLoop.Find(b.GetType(), "OnGUI") != null).ToList();
            GuiRecorder.BeginFrame();
            var passes = s_queue.ToList();
            s_queue.Clear();
            var mouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            foreach (Event e in passes) if (e.isKey) e.m_screenMouse = mouse;
            passes.Add(new Event { type = EventType.Repaint, m_screenMouse = mouse });
            foreach (Event e in passes)
            {
                GuiRecorder.BeginPass();
                foreach (Behaviour b in guis)
                {
                    if (!b.isActiveAndEnabled) continue;
                    Event.current = e;
                    s_offset = Vector2.zero;
                    s_clip = new Rect(0f, 0f, Screen.width, Screen.height);
                    s_groups.Clear();
                    GUILayout.Reset();
                    color = backgroundColor = contentColor = Color.white;
                    enabled = true;
                    s_nextName = null;
                    EngineLoop.Call(b, "OnGUI");
                }
                GuiRecorder.EndPass(e.type == EventType.Repaint);
            }
            Event.current = null;
            GuiRecorder.EndFrame();
        }

        internal static void ResetAll()
        {
            s_queue.Clear();
            s_focused = "";
            s_skin = null;
            Screen.width = 1920;
            Screen.height = 1080;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            GuiRecorder.Reset();
        }

        static string TakeName() { string n = s_nextName; s_nextName = null; return n; }
        static Rect ToScreen(Rect r) => new Rect(r.x + s_offset.x, r.y + s_offset.y, r.width, r.height);
        static bool Hit(Rect r)
        {
            Event e = Event.current;
            return e != null && enabled && s_clip.Contains(e.m_screenMouse) && ToScreen(r).Contains(e.m_screenMouse);
        }
        static GuiRecorder.Item Record(string kind, Rect r, string text, Texture image = null, string controlName = null)
            => GuiRecorder.Add(kind, ToScreen(r), text, image, controlName, enabled);

        // A click answered by this control: a queued text click aimed at it, or a mouse release over it.
        static bool Clicked(GuiRecorder.Item item, Rect r)
        {
            Event e = Event.current;
            if (GuiRecorder.TakeClick(item)) { changed = true; return true; }
            if (e == null || !Hit(r)) return false;
            // A left press over the control is consumed without setting hotControl, so a release
            // over the button counts even if the press began elsewhere; Unity counts a click only
            // when the press and the release both belong to the same control.
            if (e.type == EventType.MouseDown && e.button == 0) { e.Use(); return false; }
            if (e.type == EventType.MouseUp && e.button == 0) { e.Use(); changed = true; return true; }
            return false;
        }

        public static void SetNextControlName(string name) => s_nextName = name;
        public static string GetNameOfFocusedControl() => s_focused ?? "";
        public static void FocusControl(string name) => s_focused = name ?? "";

        public static void Label(Rect position, string text) => Label(position, new GUIContent(text), skin.label);
        public static void Label(Rect position, GUIContent content) => Label(position, content, skin.label);
        public static void Label(Rect position, Texture image) => Label(position, new GUIContent(image), skin.label);
        public static void Label(Rect position, string text, GUIStyle style) => Label(position, new GUIContent(text), style);
        /// <summary>
        /// The style argument is ignored and nothing is drawn with it; only the kind, screen rect,
        /// text and image are recorded, whereas Unity draws the content with the given style.
        /// </summary>
        public static void Label(Rect position, GUIContent content, GUIStyle style) { TakeName(); Record("Label", position, content.text, content.image); }

        public static void Box(Rect position, string text) => Box(position, new GUIContent(text), skin.box);
        public static void Box(Rect position, GUIContent content) => Box(position, content, skin.box);
        public static void Box(Rect position, string text, GUIStyle style) => Box(position, new GUIContent(text), style);
        public static void Box(Rect position, GUIContent content, GUIStyle style) { TakeName(); Record("Box", position, content.text, content.image); }

        public static bool Button(Rect position, string text) => Button(position, new GUIContent(text), skin.button);
        public static bool Button(Rect position, GUIContent content) => Button(position, content, skin.button);
        public static bool Button(Rect position, Texture image) => Button(position, new GUIContent(image), skin.button);
        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, new GUIContent(text), style);
        public static bool Button(Rect position, Texture image, GUIStyle style) => Button(position, new GUIContent(image), style);
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            return Clicked(Record("Button", position, content.text, content.image, TakeName()), position);
        }

        public static bool Toggle(Rect position, bool value, string text) => Toggle(position, value, new GUIContent(text), skin.toggle);
        public static bool Toggle(Rect position, bool value, GUIContent content) => Toggle(position, value, content, skin.toggle);
        public static bool Toggle(Rect position, bool value, string text, GUIStyle style) => Toggle(position, value, new GUIContent(text), style);
        public static bool Toggle(Rect position, bool value, Texture image, GUIStyle style) => Toggle(position, value, new GUIContent(image), style);
        public static bool Toggle(Rect position, bool value, GUIContent content, GUIStyle style)
        {
            GuiRecorder.Item item = Record("Toggle", position, content.text, content.image, TakeName());
            item.On = value;
            return Clicked(item, position) ? !value : value;
        }

        public static string TextField(Rect position, string text) => TextField(position, text, -1, skin.textField);
        public static string TextField(Rect position, string text, int maxLength) => TextField(position, text, maxLength, skin.textField);
        public static string TextField(Rect position, string text, GUIStyle style) => TextField(position, text, -1, style);
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) => Field("TextField", position, text, '\0', maxLength);
        public static string TextArea(Rect position, string text) => Field("TextArea", position, text, '\0', -1);
        public static string TextArea(Rect position, string text, GUIStyle style) => Field("TextArea", position, text, '\0', -1);
        public static string PasswordField(Rect position, string password, char maskChar) => Field("PasswordField", position, password, maskChar, -1);
        public static string PasswordField(Rect position, string password, char maskChar, int maxLength) => Field("PasswordField", position, password, maskChar, maxLength);
        public static string PasswordField(Rect position, string password, char maskChar, GUIStyle style) => Field("PasswordField", position, password, maskChar, -1);
        public static string PasswordField(Rect position, string password, char maskChar, int maxLength, GUIStyle style) => Field("PasswordField", position, password, maskChar, maxLength);

        static string Field(string kind, Rect position, string text, char mask, int maxLength)
        {
            text = text ?? "";
            string name = TakeName();
            GuiRecorder.Item item = Record(kind, position, mask != '\0' ? new string(mask, text.Length) : text, null, name);
            item.Value = text;
            // Text changes only through typing queued via GuiRecorder; KeyDown events are never
            // applied to the string, unlike Unity, which edits the focused field character by
            // character from key events.
            if (GuiRecorder.TakeTyping(item, out string typed))
            {
                if (maxLength > 0 && typed.Length > maxLength) typed = typed.Substring(0, maxLength);
                s_focused = name ?? "";
                changed = true;
                item.Value = typed;
                item.Text = mask != '\0' ? new string(mask, typed.Length) : typed;
                return typed;
            }
            Event e = Event.current;
            if (e != null && e.type == EventType.MouseDown && Hit(position)) { s_focused = name ?? ""; e.Use(); }
            return text;
        }

        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill, true, 0f);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => DrawTexture(position, image, scaleMode, true, 0f);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) => DrawTexture(position, image, scaleMode, alphaBlend, 0f);
        /// <summary>
        /// The scale mode, alpha blending and aspect ratio are ignored here (and so are the color
        /// and border arguments of the longer overload), whereas Unity honours each of them when
        /// drawing.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect) { TakeName(); Record("Texture", position, image != null ? image.name : "", image); }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, float borderWidth, float borderRadius)
            => DrawTexture(position, image, scaleMode, alphaBlend, imageAspect);
        /// <summary>
        /// The texture coordinates are ignored and the whole image is recorded, unlike Unity, which
        /// draws only the part of the texture that texCoords selects.
        /// </summary>
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) => DrawTexture(position, image);
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) => DrawTexture(position, image);

        public static void BeginGroup(Rect position)
        {
            s_groups.Push((s_offset, s_clip));
            Rect r = ToScreen(position);
            s_clip = Intersect(s_clip, r);
            s_offset = r.position;
        }
        public static void EndGroup()
        {
            if (s_groups.Count > 0) (s_offset, s_clip) = s_groups.Pop();
        }
        static Rect Intersect(Rect a, Rect b)
        {
            float x = Math.Max(a.x, b.x), y = Math.Max(a.y, b.y);
            return new Rect(x, y, Math.Max(0f, Math.Min(a.xMax, b.xMax) - x), Math.Max(0f, Math.Min(a.yMax, b.yMax) - y));
        }

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) => BeginScrollView(position, scrollPosition, viewRect, false, false);
        /// <summary>
        /// No scrollbars are drawn or dragged, so the always-show flags have no effect; the only
        /// way to scroll is a vertical wheel, which Unity also supports alongside its visible
        /// scrollbars.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical)
        {
            Event e = Event.current;
            if (e != null && e.type == EventType.ScrollWheel && Hit(position))
            {
                scrollPosition.y = Mathf.Clamp(scrollPosition.y + e.delta.y * 20f, 0f, Math.Max(0f, viewRect.height - position.height));
                e.Use();
            }
            s_groups.Push((s_offset, s_clip));
            Rect r = ToScreen(position);
            s_clip = Intersect(s_clip, r);
            s_offset = r.position - scrollPosition - viewRect.position;
            return scrollPosition;
        }
        public static void EndScrollView() => EndGroup();
        public static void EndScrollView(bool handleScrollWheel) => EndGroup();

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text) => Window(id, clientRect, func, new GUIContent(text), skin.window);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style) => Window(id, clientRect, func, new GUIContent(text), style);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content) => Window(id, clientRect, func, content, skin.window);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content, GUIStyle style)
        {
            TakeName();
            Record("Window", clientRect, content.text, content.image);
            BeginGroup(clientRect);
            try { func(id); }
            finally { EndGroup(); }
            return clientRect;
        }
        /// <summary>
        /// This simply forwards to Window, so other controls stay interactive, unlike Unity, where
        /// a modal window blocks input to everything else while it is open.
        /// </summary>
        public static Rect ModalWindow(int id, Rect clientRect, WindowFunction func, string text) => Window(id, clientRect, func, text);
        /// <summary>
        /// Does nothing, unlike Unity, where it lets the user drag the window by the given area.
        /// </summary>
        public static void DragWindow() { }
        public static void DragWindow(Rect position) { }
        public static void BringWindowToFront(int windowID) { }
        public static void FocusWindow(int windowID) { }
    }

    public sealed class GUILayoutOption
    {
        internal readonly string m_kind;
        internal readonly float m_value;
        internal GUILayoutOption(string kind, float value) { m_kind = kind; m_value = value; }
    }

    public static class GUILayoutUtility
    {
        static Rect s_last;
        public static Rect GetLastRect() => s_last;
        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            return s_last = GUILayout.Place(size => (style ?? GUIStyle.none).CalcSize(content), style, options);
        }
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options)
        {
            return s_last = GUILayout.Place(size => new Vector2(width, height), null, options);
        }
        public static Rect GetRect(float width, float height, GUIStyle style, params GUILayoutOption[] options)
        {
            return s_last = GUILayout.Place(size => new Vector2(width, height), style, options);
        }
    }

    // Automatic layout: groups stack their controls downwards (or rightwards in a horizontal group).
    public static class GUILayout
    {
        class Group
        {
            public Rect rect;
            public bool horizontal, isArea, isScroll;
            public float cursor, extent;
        }
        static readonly Stack<Group> s_groups = new Stack<Group>();
        const float Spacing = 2f;

        internal static void Reset()
        {
            s_groups.Clear();
        }
        static Group Top
        {
            get
            {
                if (s_groups.Count == 0) s_groups.Push(new Group { rect = new Rect(0f, 0f, Screen.width, Screen.height) });
                return s_groups.Peek();
            }
        }

        static float Opt(GUILayoutOption[] options, string kind, float d)
        {
            if (options != null) foreach (GUILayoutOption o in options) if (o.m_kind == kind) return o.m_value;
            return d;
        }

        internal static Rect Place(Func<float, Vector2> measure, GUIStyle style, GUILayoutOption[] options)
        {
            Group g = Top;
            Vector2 natural = measure(0f);
            float w, h;
            bool expand = Opt(options, "ExpandWidth", style != null && style.stretchWidth && !g.horizontal ? 1f : 0f) > 0f;
            w = Opt(options, "Width", style != null && style.fixedWidth > 0f ? style.fixedWidth : expand && !g.horizontal ? g.rect.width : natural.x);
            w = Mathf.Clamp(w, Opt(options, "MinWidth", 0f), Opt(options, "MaxWidth", float.MaxValue));
            h = Opt(options, "Height", style != null && style.fixedHeight > 0f ? style.fixedHeight : natural.y);
            h = Mathf.Clamp(h, Opt(options, "MinHeight", 0f), Opt(options, "MaxHeight", float.MaxValue));
            return Advance(g, w, h);
        }

        static Rect Advance(Group g, float w, float h)
        {
            Rect r;
            if (g.horizontal)
            {
                r = new Rect(g.rect.x + g.cursor, g.rect.y, w, h);
                g.cursor += w + Spacing;
                g.extent = Math.Max(g.extent, h);
            }
            else
            {
                r = new Rect(g.rect.x, g.rect.y + g.cursor, w, h);
                g.cursor += h + Spacing;
                g.extent = Math.Max(g.extent, w);
            }
            return r;
        }

        public static GUILayoutOption Width(float width) => new GUILayoutOption("Width", width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption("Height", height);
        public static GUILayoutOption MinWidth(float minWidth) => new GUILayoutOption("MinWidth", minWidth);
        public static GUILayoutOption MaxWidth(float maxWidth) => new GUILayoutOption("MaxWidth", maxWidth);
        public static GUILayoutOption MinHeight(float minHeight) => new GUILayoutOption("MinHeight", minHeight);
        public static GUILayoutOption MaxHeight(float maxHeight) => new GUILayoutOption("MaxHeight", maxHeight);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption("ExpandWidth", expand ? 1f : 0f);
        /// <summary>
        /// Place never reads the ExpandHeight kind, so this option has no effect here, unlike
        /// Unity, where it stretches the control's height.
        /// </summary>
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption("ExpandHeight", expand ? 1f : 0f);

        public static void BeginArea(Rect screenRect)
        {
            GUI.BeginGroup(screenRect);
            s_groups.Push(new Group { rect = new Rect(0f, 0f, screenRect.width, screenRect.height), isArea = true });
        }
        /// <summary>
        /// The style is dropped and no background is drawn, unlike Unity, which draws the area with
        /// it.
        /// </summary>
        public static void BeginArea(Rect screenRect, GUIStyle style) => BeginArea(screenRect);
        public static void BeginArea(Rect screenRect, string text, GUIStyle style) { GUI.Box(screenRect, text, style); BeginArea(screenRect); }
        public static void EndArea()
        {
            while (s_groups.Count > 0 && !s_groups.Pop().isArea) { }
            GUI.EndGroup();
        }

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => BeginScrollView(scrollPosition, GUI.skin.scrollView, options);
        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle style, params GUILayoutOption[] options)
        {
            Group g = Top;
            Rect view = g.horizontal
                ? new Rect(g.rect.x + g.cursor, g.rect.y, Opt(options, "Width", g.rect.width - g.cursor), g.rect.height)
                : new Rect(g.rect.x, g.rect.y + g.cursor, g.rect.width, Opt(options, "Height", g.rect.height - g.cursor));
            Advance(g, view.width, view.height);
            Vector2 pos = GUI.BeginScrollView(view, scrollPosition, new Rect(0f, 0f, view.width, float.MaxValue / 4f));
            s_groups.Push(new Group { rect = new Rect(0f, 0f, view.width, float.MaxValue / 4f), isScroll = true });
            if (pos.y < 0f) pos.y = 0f;
            return pos;
        }
        public static void EndScrollView()
        {
            while (s_groups.Count > 0 && !s_groups.Pop().isScroll) { }
            GUI.EndScrollView();
        }

        static void BeginGroup(bool horizontal, GUILayoutOption[] options)
        {
            Group g = Top;
            Rect r = g.horizontal
                ? new Rect(g.rect.x + g.cursor, g.rect.y, Opt(options, "Width", g.rect.width - g.cursor), g.rect.height)
                : new Rect(g.rect.x, g.rect.y + g.cursor, Opt(options, "Width", g.rect.width), Opt(options, "Height", g.rect.height - g.cursor));
            s_groups.Push(new Group { rect = r, horizontal = horizontal });
        }
        static void EndGroup(bool horizontal)
        {
            if (s_groups.Count < 2) return;
            Group inner = s_groups.Pop();
            Group g = Top;
            float used = Math.Max(0f, inner.cursor - Spacing);
            if (horizontal) Advance(g, used, inner.extent);
            else Advance(g, inner.extent, used);
        }
        public static void BeginHorizontal(params GUILayoutOption[] options) => BeginGroup(true, options);
        /// <summary>
        /// The style is ignored, so no background is drawn for the group, unlike Unity, which draws
        /// the group with it.
        /// </summary>
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => BeginGroup(true, options);
        public static void EndHorizontal() => EndGroup(true);
        public static void BeginVertical(params GUILayoutOption[] options) => BeginGroup(false, options);
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => BeginGroup(false, options);
        public static void EndVertical() => EndGroup(false);

        public static void Space(float pixels) { Group g = Top; g.cursor += pixels; }
        /// <summary>
        /// Does nothing, whereas in Unity it takes up the leftover space in a group and pushes the
        /// neighbouring controls apart.
        /// </summary>
        public static void FlexibleSpace() { }

        static Rect Fit(GUIContent c, GUIStyle s, GUILayoutOption[] o) => GUILayoutUtility.GetRect(c, s, o);
        public static void Label(string text, params GUILayoutOption[] options) => Label(new GUIContent(text), GUI.skin.label, options);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Label(new GUIContent(text), style, options);
        public static void Label(Texture image, params GUILayoutOption[] options) => Label(new GUIContent(image), GUI.skin.label, options);
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.Label(Fit(content, style, options), content, style);
        public static void Box(string text, params GUILayoutOption[] options) => Box(text, GUI.skin.box, options);
        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options) { var c = new GUIContent(text); GUI.Box(Fit(c, style, options), c, style); }
        public static bool Button(string text, params GUILayoutOption[] options) => Button(new GUIContent(text), GUI.skin.button, options);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => Button(new GUIContent(text), style, options);
        public static bool Button(Texture image, GUIStyle style, params GUILayoutOption[] options) => Button(new GUIContent(image), style, options);
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.Button(Fit(content, style, options), content, style);
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => Toggle(value, text, GUI.skin.toggle, options);
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options)
        {
            var c = new GUIContent(text);
            return GUI.Toggle(Fit(c, style, options), value, c, style);
        }
        public static string TextField(string text, params GUILayoutOption[] options) => TextField(text, -1, GUI.skin.textField, options);
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) => TextField(text, -1, style, options);
        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options)
        {
            var c = new GUIContent(string.IsNullOrEmpty(text) ? " " : text);
            return GUI.TextField(Fit(c, style, options), text, maxLength, style);
        }
        public static string PasswordField(string password, char maskChar, params GUILayoutOption[] options)
        {
            return GUI.PasswordField(Fit(new GUIContent(" "), GUI.skin.textField, options), password, maskChar);
        }
        public static string PasswordField(string password, char maskChar, GUIStyle style, params GUILayoutOption[] options)
        {
            return GUI.PasswordField(Fit(new GUIContent(" "), style, options), password, maskChar, style);
        }
    }
}
