// Stands in for Unity's UnityEngine.Input: keys, mouse buttons, pointer, scroll and typed text, set by a host or test and advanced by Host.Frame.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Key, mouse-button, wheel and text state lives in static sets and fields that change only
    /// when NextFrame runs. NextFrame turns the queued Press, Release, Scroll and Type calls into
    /// one frame's down, up and held sets, and it also advances InputState's update count.
    /// </summary>
    public enum IMECompositionMode { Auto = 0, On = 1, Off = 2 }

    public static class Input
    {
        static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_up = new HashSet<KeyCode>();
        static readonly List<(KeyCode key, bool press)> s_pending = new List<(KeyCode, bool)>();
        static readonly Dictionary<string, float> s_axes = new Dictionary<string, float>();
        static Vector2 s_pendingScroll;
        static string s_pendingText = "";
        static Vector3 s_lastMouse;

        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => s_up.Contains(key);
        public static bool GetKey(string name) => GetKey(KeyByName(name));
        public static bool GetKeyDown(string name) => GetKeyDown(KeyByName(name));
        public static bool GetKeyUp(string name) => GetKeyUp(KeyByName(name));
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
        public static bool anyKey => s_held.Count > 0;
        public static bool anyKeyDown => s_down.Count > 0;

        // The pointer in screen pixels from the bottom-left corner; a host or test sets it (stand-in setter).
        public static Vector3 mousePosition { get; set; }
        public static Vector2 mousePositionDelta { get; private set; }
        public static Vector2 mouseScrollDelta { get; private set; }
        public static string inputString { get; private set; } = "";
        public static string compositionString { get; set; } = "";
        public static IMECompositionMode imeCompositionMode { get; set; }
        public static Vector2 compositionCursorPos { get; set; }
        /// <summary>
        /// These values are fixed here (a mouse always present, no touch) and do not depend on the
        /// device, unlike in Unity.
        /// </summary>
        public static bool mousePresent => true;
        public static bool touchSupported => false;
        public static int touchCount => 0;
        public static bool multiTouchEnabled { get; set; }
        public static bool simulateMouseWithTouches { get; set; }

        // Named axes: set ones first, then the scroll wheel and the arrow/WASD keys.
        public static float GetAxis(string axisName)
        {
            if (s_axes.TryGetValue(axisName, out var v)) return v;
            switch (axisName)
            {
                case "Mouse ScrollWheel": return mouseScrollDelta.y * 0.1f;
                case "Mouse X": return mousePositionDelta.x * 0.1f;
                case "Mouse Y": return mousePositionDelta.y * 0.1f;
                // Horizontal and Vertical jump straight to -1, 0 or 1 here, without the gradual
                // gravity and sensitivity Unity applies.
                case "Horizontal": return (GetKey(KeyCode.RightArrow) || GetKey(KeyCode.D) ? 1f : 0f) - (GetKey(KeyCode.LeftArrow) || GetKey(KeyCode.A) ? 1f : 0f);
                case "Vertical": return (GetKey(KeyCode.UpArrow) || GetKey(KeyCode.W) ? 1f : 0f) - (GetKey(KeyCode.DownArrow) || GetKey(KeyCode.S) ? 1f : 0f);
                // An axis name that was never set and is not listed gives 0 here, where Unity
                // throws an ArgumentException.
                default: return 0f;
            }
        }
        /// <summary>
        /// Only the sign is kept here, so Mouse X gives -1, 0 or 1, where Unity's GetAxisRaw gives
        /// the unsmoothed delta.
        /// </summary>
        public static float GetAxisRaw(string axisName) => Math.Sign(GetAxis(axisName));
        public static bool GetButton(string buttonName) => GetAxis(buttonName) != 0f;
        public static void ResetInputAxes() { s_held.Clear(); s_down.Clear(); s_up.Clear(); s_axes.Clear(); }

        static KeyCode KeyByName(string name)
        {
            if (string.IsNullOrEmpty(name)) return KeyCode.None;
            string n = name.Replace(" ", "");
            if (n.Length == 1 && char.IsLetter(n[0])) return (KeyCode)char.ToLowerInvariant(n[0]);
            if (n.Length == 1 && char.IsDigit(n[0])) return KeyCode.Alpha0 + (n[0] - '0');
            switch (n.ToLowerInvariant())
            {
                case "leftshift": return KeyCode.LeftShift;
                case "rightshift": return KeyCode.RightShift;
                case "leftctrl": return KeyCode.LeftControl;
                case "rightctrl": return KeyCode.RightControl;
                case "leftalt": return KeyCode.LeftAlt;
                case "rightalt": return KeyCode.RightAlt;
                case "enter": return KeyCode.Return;
                case "esc": return KeyCode.Escape;
                case "up": return KeyCode.UpArrow;
                case "down": return KeyCode.DownArrow;
                case "left": return KeyCode.LeftArrow;
                case "right": return KeyCode.RightArrow;
            }
            // A name that matches no key gives KeyCode.None, so GetKey(string) answers false here,
            // where Unity throws an ArgumentException.
            return Enum.TryParse(n, true, out KeyCode k) ? k : KeyCode.None;
        }

        // ---- stand-in setters: each takes effect at the start of the next Host.Frame ----

        // The key (or mouse button, KeyCode.Mouse0..) goes down next frame: GetKeyDown for that frame, GetKey until released.
        public static void Press(KeyCode key) => s_pending.Add((key, true));
        // The key comes up next frame: GetKeyUp for that frame.
        public static void Release(KeyCode key) => s_pending.Add((key, false));
        // Down and up in the same next frame.
        public static void Tap(KeyCode key) { Press(key); Release(key); }
        public static void PressMouse(int button) => Press(KeyCode.Mouse0 + button);
        public static void ReleaseMouse(int button) => Release(KeyCode.Mouse0 + button);
        // The wheel turns by this much in the next frame only.
        public static void Scroll(Vector2 delta) => s_pendingScroll += delta;
        // Text typed in the next frame only (inputString).
        public static void Type(string text) => s_pendingText += text ?? "";
        // A named axis holds this value until set again (ClearAxis or Host.Reset clears it).
        public static void SetAxis(string axisName, float value) => s_axes[axisName] = value;
        public static void ClearAxis(string axisName) => s_axes.Remove(axisName);
        public static bool IsHeld(KeyCode key) => s_held.Contains(key);

        internal static void NextFrame()
        {
            s_down.Clear();
            s_up.Clear();
            foreach (var (key, press) in s_pending)
            {
                if (press) { if (s_held.Add(key)) s_down.Add(key); }
                else if (s_held.Remove(key) || s_down.Contains(key)) s_up.Add(key);
            }
            s_pending.Clear();
            mouseScrollDelta = s_pendingScroll;
            s_pendingScroll = Vector2.zero;
            inputString = s_pendingText;
            s_pendingText = "";
            var m = mousePosition;
            mousePositionDelta = new Vector2(m.x - s_lastMouse.x, m.y - s_lastMouse.y);
            s_lastMouse = m;
            InputSystem.LowLevel.InputState.s_updateCount++;
        }

        internal static void Reset()
        {
            s_held.Clear(); s_down.Clear(); s_up.Clear(); s_pending.Clear(); s_axes.Clear();
            s_pendingScroll = Vector2.zero; s_pendingText = "";
            mouseScrollDelta = Vector2.zero; mousePositionDelta = Vector2.zero;
            inputString = ""; compositionString = "";
            mousePosition = Vector3.zero; s_lastMouse = Vector3.zero;
            imeCompositionMode = IMECompositionMode.Auto;
            InputSystem.LowLevel.InputState.s_updateCount = 0;
        }

        internal static IEnumerable<KeyCode> Held => s_held.ToList();
        internal static IEnumerable<KeyCode> DownKeys => s_down.ToList();
        internal static IEnumerable<KeyCode> UpKeys => s_up.ToList();
    }
}
