// Stands in for Valheim's ZInput: named game buttons bound to keys, read from Unity's Input, plus mouse and gamepad state.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZInput
{
    public class ButtonDef
    {
        public string m_name;
        public KeyCode m_key;
        public bool m_gamepad;

        public ButtonDef(string name, KeyCode key, bool gamepad)
        {
            m_name = name;
            m_key = key;
            m_gamepad = gamepad;
        }

        public string GetActionPath(bool keyboardMouse) => m_gamepad ? "<Gamepad>/" + m_name : KeyCodeToPath(m_key, false);
    }

    private static ZInput m_instance;

    public static ZInput instance
    {
        get
        {
            if (m_instance == null) Initialize();
            return m_instance;
        }
    }

    private readonly Dictionary<string, ButtonDef> m_buttons = new Dictionary<string, ButtonDef>();
    private string m_bindingButton;
    private static bool s_gamepadActive;

    internal static void ResetInput()
    {
        m_instance = null;
        s_gamepadActive = false;
    }

    public static void Initialize()
    {
        if (m_instance != null) return;
        m_instance = new ZInput();
        m_instance.Reset();
    }

    /// <summary>The default bindings.</summary>
    public void Reset()
    {
        m_buttons.Clear();
        Add("Attack", KeyCode.Mouse0);
        Add("SecondaryAttack", KeyCode.Mouse2);
        Add("Block", KeyCode.Mouse1);
        Add("BuildMenu", KeyCode.Mouse1);
        Add("Remove", KeyCode.Mouse2);
        Add("Forward", KeyCode.W);
        Add("Backward", KeyCode.S);
        Add("Left", KeyCode.A);
        Add("Right", KeyCode.D);
        Add("Jump", KeyCode.Space);
        Add("Crouch", KeyCode.LeftControl);
        Add("Run", KeyCode.LeftShift);
        Add("Use", KeyCode.E);
        Add("AltPlace", KeyCode.LeftShift);
        Add("Hide", KeyCode.R);
        Add("AutoRun", KeyCode.Q);
        Add("Sit", KeyCode.X);
        Add("GP", KeyCode.F);
        Add("Inventory", KeyCode.Tab);
        Add("Map", KeyCode.M);
        Add("MapZoomIn", KeyCode.Equals);
        Add("MapZoomOut", KeyCode.Minus);
        Add("Chat", KeyCode.Return);
        Add("Console", KeyCode.F5);
        Add("Escape", KeyCode.Escape);
        for (int i = 1; i <= 8; i++) Add("Hotbar" + i, KeyCode.Alpha0 + i);
        foreach (string joy in new[] { "JoyButtonA", "JoyButtonB", "JoyButtonX", "JoyButtonY", "JoyMenu", "JoyBack", "JoyLBumper", "JoyRBumper", "JoyUse", "JoyMap", "JoyHide", "JoySit", "JoyGP" })
            m_buttons[joy] = new ButtonDef(joy, KeyCode.None, true);
    }

    private void Add(string name, KeyCode key) => m_buttons[name] = new ButtonDef(name, key, false);

    public void Setbutton(string name, KeyCode key)
    {
        if (m_buttons.TryGetValue(name, out ButtonDef def)) def.m_key = key;
        else Add(name, key);
    }

    /// <summary>The name of the key bound to the button ("Space", "J", "1"); empty or the button's own name when it has none.</summary>
    public string GetBoundKeyString(string name, bool emptyStringOnMissing = false)
    {
        if (!m_buttons.TryGetValue(name, out ButtonDef def) || def.m_gamepad || def.m_key == KeyCode.None) return emptyStringOnMissing ? "" : name;
        return def.m_key >= KeyCode.Alpha0 && def.m_key <= KeyCode.Alpha9 ? (def.m_key - KeyCode.Alpha0).ToString() : def.m_key.ToString();
    }

    /// <summary>Waits for the next key press to become the button's key (the settings page's rebinding).</summary>
    public void StartBindKey(string name) => m_bindingButton = name;

    public bool IsBinding() => m_bindingButton != null;

    public bool EndBindKey()
    {
        if (m_bindingButton == null) return false;
        foreach (KeyCode key in Enum.GetValues(typeof(KeyCode)))
        {
            if (key == KeyCode.None || !Input.GetKeyDown(key)) continue;
            if (key != KeyCode.Escape) Setbutton(m_bindingButton, key);
            m_bindingButton = null;
            return true;
        }
        return false;
    }

    private static string KeyCodeToPath(KeyCode key, bool mouseOnly)
    {
        if (key == KeyCode.None) return "";
        if (key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6)
        {
            int b = key - KeyCode.Mouse0;
            return "<Mouse>/" + (b == 0 ? "leftButton" : b == 1 ? "rightButton" : b == 2 ? "middleButton" : b == 3 ? "backButton" : "forwardButton");
        }
        if (mouseOnly) return "";
        if (key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9) return "<Keyboard>/" + (key - KeyCode.Alpha0);
        if (key >= KeyCode.A && key <= KeyCode.Z) return "<Keyboard>/" + key.ToString().ToLowerInvariant();
        string name = key.ToString();
        return "<Keyboard>/" + char.ToLowerInvariant(name[0]) + name.Substring(1);
    }

    /// <summary>
    /// Reads Unity's legacy Input class by KeyCode, while Valheim's ZInput reads Unity's Input
    /// System through action paths; GetActionPath only builds such a path string here.
    /// </summary>
    private static bool TryGetButtonState(string name, Func<KeyCode, bool> state)
    {
        ZInput zi = instance;
        // Gamepad buttons have no key, so in this stub they always read as not pressed, while in
        // Valheim they follow the controller.
        if (!zi.m_buttons.TryGetValue(name, out ButtonDef def) || def.m_gamepad || def.m_key == KeyCode.None) return false;
        return state(def.m_key);
    }

    public static bool GetButton(string name) => TryGetButtonState(name, Input.GetKey);

    public static bool GetButtonDown(string name) => TryGetButtonState(name, Input.GetKeyDown);

    public static bool GetButtonUp(string name) => TryGetButtonState(name, Input.GetKeyUp);

    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);

    public static bool GetKeyUp(KeyCode key, bool logWarning = true) => Input.GetKeyUp(key);

    public static bool GetMouseButton(int button) => Input.GetMouseButton(button);

    public static bool GetMouseButtonDown(int button) => Input.GetMouseButtonDown(button);

    public static bool GetMouseButtonUp(int button) => Input.GetMouseButtonUp(button);

    public static float GetMouseScrollWheel() => Input.mouseScrollDelta.y;

    public static Vector3 mousePosition => Input.mousePosition;

    public static Vector2 pointerPosition => Input.mousePosition;

    public static bool IsGamepadActive() => s_gamepadActive;

    public static bool IsMouseActive() => !s_gamepadActive;

    /// <summary>Stand-in only: switches between gamepad and keyboard-and-mouse input, as the last device used would.</summary>
    public static void SetGamepadActive(bool active) => s_gamepadActive = active;
}
