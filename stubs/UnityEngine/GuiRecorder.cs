// Stand-in of the Unity engine API, host side of the immediate-mode GUI: what the last frame drew, and the clicks,
// typing and events the host queues for the next frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public static class GuiRecorder
    {
        public sealed class Item
        {
            public string Kind;          // Label, Box, Button, Toggle, TextField, TextArea, PasswordField, Texture, Window
            public string Text;          // shown text without rich-text tags (a password field shows its mask)
            public string RawText;       // as passed, tags included
            public Rect Rect;            // screen rect in GUI coordinates (origin top-left)
            public string ControlName;   // set by GUI.SetNextControlName
            public string Value;         // a field's text
            public bool On;              // a toggle's value
            public Texture Image;
            public bool Enabled;
            public override string ToString() => $"{Kind} '{Text}' {Rect}" + (ControlName != null ? $" [{ControlName}]" : "");
        }

        class Pending
        {
            public bool byName;
            public string key, value;
            public int occurrence;
            public bool done;
        }

        static List<Item> s_items = new List<Item>(), s_pass = new List<Item>();
        static readonly List<Pending> s_clicks = new List<Pending>(), s_typing = new List<Pending>();
        static List<Pending> s_activeClicks = new List<Pending>(), s_activeTyping = new List<Pending>();
        static readonly Dictionary<string, int> s_seen = new Dictionary<string, int>();

        // What the last frame drew, in drawing order.
        public static IReadOnlyList<Item> Items => s_items;

        // The texts of the labels, boxes, buttons, toggles and windows the last frame drew.
        public static List<string> Texts() => s_items.Where(i => i.Kind != "Texture" && !IsField(i) && !string.IsNullOrEmpty(i.Text)).Select(i => i.Text).ToList();

        // True if some text the last frame drew contains the given text.
        public static bool Shows(string text) => s_items.Any(i => i.Text != null && i.Text.Contains(text));

        // On the next frame, the first button or toggle whose text equals (else contains) text is clicked; false if the last frame drew none.
        public static bool Click(string text)
        {
            var clickable = s_items.Where(IsClickable).ToList();
            Item hit = clickable.FirstOrDefault(i => i.Text == text) ?? clickable.FirstOrDefault(i => i.Text.Contains(text));
            if (hit == null) return false;
            s_clicks.Add(new Pending { key = hit.Text, occurrence = clickable.Where(i => i.Text == hit.Text).ToList().IndexOf(hit) });
            return true;
        }

        // On the next frame, the text field or password field named controlNameOrCurrentText (else showing that text)
        // returns value and takes the keyboard focus; false if the last frame drew no such field.
        public static bool Type(string controlNameOrCurrentText, string value)
        {
            var fields = s_items.Where(IsField).ToList();
            if (fields.Any(i => i.ControlName == controlNameOrCurrentText))
            {
                s_typing.Add(new Pending { byName = true, key = controlNameOrCurrentText, value = value });
                return true;
            }
            Item hit = fields.FirstOrDefault(i => i.Value == controlNameOrCurrentText);
            if (hit == null) return false;
            s_typing.Add(new Pending { key = hit.Value, value = value, occurrence = fields.Where(i => i.Value == hit.Value).ToList().IndexOf(hit) });
            return true;
        }

        // Mouse press and release at a point in GUI coordinates (origin top-left) on the next frame; the pointer moves there.
        public static void ClickAt(Vector2 guiPoint, int button = 0)
        {
            MoveMouse(guiPoint);
            GUI.Enqueue(new Event { type = EventType.MouseDown, button = button, clickCount = 1, m_screenMouse = guiPoint });
            GUI.Enqueue(new Event { type = EventType.MouseUp, button = button, clickCount = 1, m_screenMouse = guiPoint });
        }

        // A drag by delta pixels with the given button held, at a point in GUI coordinates.
        public static void Drag(Vector2 guiPoint, Vector2 delta, int button = 0)
        {
            MoveMouse(guiPoint);
            GUI.Enqueue(new Event { type = EventType.MouseDrag, button = button, delta = delta, m_screenMouse = guiPoint });
        }

        // A mouse-wheel turn (positive deltaY scrolls down) at a point in GUI coordinates.
        public static void Scroll(Vector2 guiPoint, float deltaY)
        {
            MoveMouse(guiPoint);
            GUI.Enqueue(new Event { type = EventType.ScrollWheel, delta = new Vector2(0f, deltaY), m_screenMouse = guiPoint });
        }

        // A KeyDown event for the GUI on the next frame (Input.SetKey also sends one).
        public static void Key(KeyCode key) => GUI.QueueKey(key);

        static void MoveMouse(Vector2 p) => Input.mousePosition = new Vector3(p.x, Screen.height - p.y, 0f);

        static bool IsClickable(Item i) => i.Kind == "Button" || i.Kind == "Toggle";
        static bool IsField(Item i) => i.Kind == "TextField" || i.Kind == "PasswordField" || i.Kind == "TextArea";

        public static string Plain(string text) => string.IsNullOrEmpty(text) ? "" : Regex.Replace(text, "</?(b|i|color|size|material|quad)(=[^>]*)?>", "");

        internal static Item Add(string kind, Rect rect, string text, Texture image, string controlName, bool enabled)
        {
            var item = new Item { Kind = kind, RawText = text ?? "", Text = Plain(text), Rect = rect, Image = image, ControlName = controlName, Enabled = enabled };
            s_pass.Add(item);
            return item;
        }

        static int Occurrence(string kind, string key)
        {
            string k = kind + "\n" + key;
            s_seen.TryGetValue(k, out int n);
            s_seen[k] = n + 1;
            return n;
        }

        internal static bool TakeClick(Item item)
        {
            if (!IsClickable(item) || s_activeClicks.Count == 0) return false;
            int n = Occurrence("click", item.Text);
            Pending p = s_activeClicks.FirstOrDefault(c => !c.done && c.key == item.Text && c.occurrence == n);
            if (p == null || !item.Enabled) return false;
            p.done = true;
            return true;
        }

        internal static bool TakeTyping(Item item, out string value)
        {
            value = null;
            if (s_activeTyping.Count == 0) return false;
            int n = Occurrence("field", item.Value);
            Pending p = s_activeTyping.FirstOrDefault(t => !t.done && (t.byName ? t.key == item.ControlName : t.key == item.Value && t.occurrence == n));
            if (p == null || !item.Enabled) return false;
            p.done = true;
            value = p.value;
            return true;
        }

        internal static void BeginFrame()
        {
            s_activeClicks = s_clicks.ToList();
            s_activeTyping = s_typing.ToList();
            s_clicks.Clear();
            s_typing.Clear();
        }
        internal static void BeginPass()
        {
            s_pass = new List<Item>();
            s_seen.Clear();
        }
        internal static void EndPass(bool repaint)
        {
            if (repaint) s_items = s_pass;
        }
        internal static void EndFrame()
        {
            s_activeClicks.Clear();
            s_activeTyping.Clear();
        }
        internal static void Reset()
        {
            s_items = new List<Item>();
            s_pass = new List<Item>();
            s_clicks.Clear();
            s_typing.Clear();
            s_activeClicks.Clear();
            s_activeTyping.Clear();
        }
    }
}
