// Stand-in of the Unity engine API: KeyCode and Input, reading a state the host sets (Input.SetKey and friends).
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Holds key, mouse-button, axis and scroll state that the host sets between frames; BeginFrame
    /// turns pending presses, releases and scroll into that frame's down, up and scroll values, and
    /// EndFrame clears them.
    /// </summary>
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>(), s_down = new HashSet<KeyCode>(), s_up = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_pendingDown = new HashSet<KeyCode>(), s_pendingUp = new HashSet<KeyCode>();
        static readonly Dictionary<string, float> s_axes = new Dictionary<string, float>();
        static Vector2 s_scroll, s_pendingScroll;

        public static Vector3 mousePosition { get; set; }
        public static Vector2 mouseScrollDelta => s_scroll;
        public static bool anyKey => s_held.Count > 0;
        public static bool anyKeyDown => s_down.Count > 0 || s_pendingDown.Count > 0;
        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key) || s_pendingDown.Contains(key);
        public static bool GetKeyUp(KeyCode key) => s_up.Contains(key) || s_pendingUp.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
        /// <summary>
        /// An axis the host never set reads 0 here, where Unity throws for an axis missing from its
        /// input settings; GetAxisRaw below returns this same value rather than a separate raw
        /// reading.
        /// </summary>
        public static float GetAxis(string axisName) => s_axes.TryGetValue(axisName, out float v) ? v : 0f;
        public static float GetAxisRaw(string axisName) => GetAxis(axisName);

        // Host-facing: press (true) or release (false) a key; the down/up edge lasts through the next frame.
        // A key press also reaches the immediate-mode GUI as a KeyDown event in that frame.
        public static void SetKey(KeyCode key, bool pressed)
        {
            if (pressed && s_held.Add(key))
            {
                s_pendingDown.Add(key);
                if (key < KeyCode.Mouse0) GUI.QueueKey(key);
            }
            else if (!pressed && s_held.Remove(key)) s_pendingUp.Add(key);
        }
        public static void SetMouseButton(int button, bool pressed) => SetKey(KeyCode.Mouse0 + button, pressed);
        public static void SetAxis(string axisName, float value) => s_axes[axisName] = value;
        public static void SetScroll(Vector2 delta) => s_pendingScroll = delta;

        internal static void BeginFrame()
        {
            s_down.Clear(); s_down.UnionWith(s_pendingDown); s_pendingDown.Clear();
            s_up.Clear(); s_up.UnionWith(s_pendingUp); s_pendingUp.Clear();
            s_scroll = s_pendingScroll; s_pendingScroll = Vector2.zero;
        }
        internal static void EndFrame()
        {
            s_down.Clear();
            s_up.Clear();
            s_scroll = Vector2.zero;
        }
        internal static void Reset()
        {
            s_held.Clear(); s_down.Clear(); s_up.Clear(); s_pendingDown.Clear(); s_pendingUp.Clear(); s_axes.Clear();
            s_scroll = s_pendingScroll = Vector2.zero;
            mousePosition = Vector3.zero;
        }
    }
}
