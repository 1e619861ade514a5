// Stands in for Unity's Input System (UnityEngine.InputSystem): Keyboard.current and Mouse.current as views of UnityEngine.Input, and InputState.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Keyboard and mouse controls keep no state of their own: each button reads and writes the
    /// legacy Input key sets through a KeyCode (Keyboard.ToKeyCode maps each Key onto one), and the
    /// pointer's position, delta and scroll read Input's properties. As a result both APIs always
    /// agree, and a button write takes effect on the next frame, just like Input.Press. Unlike the
    /// Input System, Keyboard.current and Mouse.current are never null, and every device reports
    /// itself added and enabled.
    /// </summary>
    public abstract class InputControl
    {
        public string name { get; protected set; }
        public abstract object ReadValueAsObject();
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
        public override object ReadValueAsObject() => ReadValue();
        internal abstract void Write(TValue value);
    }

    // A button read from the key (or mouse button) state of UnityEngine.Input.
    public class ButtonControl : InputControl<float>
    {
        internal readonly KeyCode m_key;
        internal ButtonControl(string name, KeyCode key) { this.name = name; m_key = key; }
        public virtual bool isPressed => Input.GetKey(m_key);
        public virtual bool wasPressedThisFrame => Input.GetKeyDown(m_key);
        public virtual bool wasReleasedThisFrame => Input.GetKeyUp(m_key);
        public override float ReadValue() => isPressed ? 1f : 0f;
        internal override void Write(float value) { if (value > 0.5f) Input.Press(m_key); else Input.Release(m_key); }
    }

    public sealed class KeyControl : ButtonControl
    {
        internal KeyControl(string name, KeyCode key) : base(name, key) { }
        public Key keyCode { get; internal set; }
        public string displayName => name;
    }

    public sealed class Vector2Control : InputControl<Vector2>
    {
        readonly Func<Vector2> m_read;
        readonly Action<Vector2> m_write;
        internal Vector2Control(string name, Func<Vector2> read, Action<Vector2> write) { this.name = name; m_read = read; m_write = write; }
        public override Vector2 ReadValue() => m_read();
        internal override void Write(Vector2 value) => m_write(value);
    }

    public abstract class InputDevice : InputControl
    {
        public bool added => true;
        public bool enabled => true;
        public int deviceId { get; protected set; }
        public override object ReadValueAsObject() => null;
    }

    public class Pointer : InputDevice
    {
        public Vector2Control position { get; }
        public Vector2Control delta { get; }
        public ButtonControl press { get; }
        internal Pointer(ButtonControl press)
        {
            this.press = press;
            position = new Vector2Control("position", () => (Vector2)Input.mousePosition, v => Input.mousePosition = new Vector3(v.x, v.y, 0f));
            // A write to delta is ignored here, where InputState.Change in the Input System would
            // set the delta.
            delta = new Vector2Control("delta", () => Input.mousePositionDelta, v => { });
        }
    }

    public sealed class Mouse : Pointer
    {
        static readonly Mouse s_mouse = new Mouse();
        public static Mouse current => s_mouse;

        public ButtonControl leftButton { get; } = new ButtonControl("leftButton", KeyCode.Mouse0);
        public ButtonControl rightButton { get; } = new ButtonControl("rightButton", KeyCode.Mouse1);
        public ButtonControl middleButton { get; } = new ButtonControl("middleButton", KeyCode.Mouse2);
        public ButtonControl backButton { get; } = new ButtonControl("backButton", KeyCode.Mouse3);
        public ButtonControl forwardButton { get; } = new ButtonControl("forwardButton", KeyCode.Mouse4);
        public Vector2Control scroll { get; } = new Vector2Control("scroll", () => Input.mouseScrollDelta * 120f, v => Input.Scroll(v / 120f));

        Mouse() : base(new ButtonControl("press", KeyCode.Mouse0)) { name = "Mouse"; deviceId = 1; }

        public void WarpCursorPosition(Vector2 position) => Input.mousePosition = new Vector3(position.x, position.y, 0f);
    }

    public sealed class Keyboard : InputDevice
    {
        static readonly Keyboard s_keyboard = new Keyboard();
        public static Keyboard current => s_keyboard;

        readonly Dictionary<Key, KeyControl> m_keys = new Dictionary<Key, KeyControl>();
        Keyboard() { name = "Keyboard"; deviceId = 2; }

        public KeyControl this[Key key]
        {
            get
            {
                if (!m_keys.TryGetValue(key, out var k))
                    m_keys[key] = k = new KeyControl(key.ToString(), ToKeyCode(key)) { keyCode = key };
                return k;
            }
        }

        public ButtonControl anyKey { get; } = new AnyKeyControl();

        // Any keyboard key (not the mouse buttons).
        sealed class AnyKeyControl : ButtonControl
        {
            internal AnyKeyControl() : base("anyKey", KeyCode.None) { }
            static bool IsKey(KeyCode k) => k < KeyCode.Mouse0 || k > KeyCode.Mouse6;
            public override bool isPressed => Input.Held.Any(IsKey);
            public override bool wasPressedThisFrame => Input.DownKeys.Any(IsKey);
            public override bool wasReleasedThisFrame => Input.UpKeys.Any(IsKey);
        }
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl backspaceKey => this[Key.Backspace];
        public KeyControl deleteKey => this[Key.Delete];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl rightShiftKey => this[Key.RightShift];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl rightCtrlKey => this[Key.RightCtrl];
        public KeyControl leftAltKey => this[Key.LeftAlt];
        public KeyControl rightAltKey => this[Key.RightAlt];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public bool shiftKeyPressed => leftShiftKey.isPressed || rightShiftKey.isPressed;
        public bool ctrlKeyPressed => leftCtrlKey.isPressed || rightCtrlKey.isPressed;
        public bool altKeyPressed => leftAltKey.isPressed || rightAltKey.isPressed;

        // The Input System's key names mapped onto the legacy KeyCode the state is kept under.
        internal static KeyCode ToKeyCode(Key key)
        {
            if (key >= Key.A && key <= Key.Z) return KeyCode.A + (key - Key.A);
            if (key >= Key.Digit1 && key <= Key.Digit9) return KeyCode.Alpha1 + (key - Key.Digit1);
            if (key == Key.Digit0) return KeyCode.Alpha0;
            if (key >= Key.F1 && key <= Key.F12) return KeyCode.F1 + (key - Key.F1);
            if (key >= Key.Numpad0 && key <= Key.Numpad9) return KeyCode.Keypad0 + (key - Key.Numpad0);
            switch (key)
            {
                case Key.Space: return KeyCode.Space;
                case Key.Enter: return KeyCode.Return;
                case Key.Tab: return KeyCode.Tab;
                case Key.Backquote: return KeyCode.BackQuote;
                case Key.Quote: return KeyCode.Quote;
                case Key.Semicolon: return KeyCode.Semicolon;
                case Key.Comma: return KeyCode.Comma;
                case Key.Period: return KeyCode.Period;
                case Key.Slash: return KeyCode.Slash;
                case Key.Backslash: return KeyCode.Backslash;
                case Key.LeftBracket: return KeyCode.LeftBracket;
                case Key.RightBracket: return KeyCode.RightBracket;
                case Key.Minus: return KeyCode.Minus;
                case Key.Equals: return KeyCode.Equals;
                case Key.LeftShift: return KeyCode.LeftShift;
                case Key.RightShift: return KeyCode.RightShift;
                case Key.LeftAlt: return KeyCode.LeftAlt;
                case Key.RightAlt: return KeyCode.RightAlt;
                case Key.LeftCtrl: return KeyCode.LeftControl;
                case Key.RightCtrl: return KeyCode.RightControl;
                case Key.LeftMeta: return KeyCode.LeftCommand;
                case Key.RightMeta: return KeyCode.RightCommand;
                case Key.ContextMenu: return KeyCode.Menu;
                case Key.Escape: return KeyCode.Escape;
                case Key.LeftArrow: return KeyCode.LeftArrow;
                case Key.RightArrow: return KeyCode.RightArrow;
                case Key.UpArrow: return KeyCode.UpArrow;
                case Key.DownArrow: return KeyCode.DownArrow;
                case Key.Backspace: return KeyCode.Backspace;
                case Key.PageDown: return KeyCode.PageDown;
                case Key.PageUp: return KeyCode.PageUp;
                case Key.Home: return KeyCode.Home;
                case Key.End: return KeyCode.End;
                case Key.Insert: return KeyCode.Insert;
                case Key.Delete: return KeyCode.Delete;
                case Key.CapsLock: return KeyCode.CapsLock;
                case Key.NumLock: return KeyCode.Numlock;
                case Key.PrintScreen: return KeyCode.Print;
                case Key.ScrollLock: return KeyCode.ScrollLock;
                case Key.Pause: return KeyCode.Pause;
                case Key.NumpadEnter: return KeyCode.KeypadEnter;
                case Key.NumpadDivide: return KeyCode.KeypadDivide;
                case Key.NumpadMultiply: return KeyCode.KeypadMultiply;
                case Key.NumpadPlus: return KeyCode.KeypadPlus;
                case Key.NumpadMinus: return KeyCode.KeypadMinus;
                case Key.NumpadPeriod: return KeyCode.KeypadPeriod;
                case Key.NumpadEquals: return KeyCode.KeypadEquals;
                // Keys not listed above, such as OEM1 to OEM5 and IMESelected, map to
                // KeyCode.None, so their controls all share the state of KeyCode.None instead of
                // having a key of their own.
                default: return KeyCode.None;
            }
        }
    }

    public enum Key
    {
        None = 0, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        OEM1, OEM2, OEM3, OEM4, OEM5, IMESelected
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    public static class InputState
    {
        internal static uint s_updateCount;
        // Counts input updates: one per frame.
        public static uint updateCount => s_updateCount;

        // Writes a control's state straight away (a pointer moves at once; a button goes down or up next frame).
        public static void Change<TValue>(InputControl<TValue> control, TValue state) where TValue : struct => control.Write(state);
        public static void Change(InputControl control, object state)
        {
            switch (control)
            {
                case InputControl<Vector2> v when state is Vector2 p: v.Write(p); break;
                case InputControl<float> f when state is float x: f.Write(x); break;
            }
        }
    }
}
