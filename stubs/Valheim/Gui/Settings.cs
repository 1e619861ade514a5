// Stands in for Valheim's settings window (Settings with its TabHandler pages) and the keyboard/mouse and gamepad pages of Valheim.SettingsGui.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Valheim.SettingsGui;

/// <summary>
/// Builds the settings window in code. MakePrefab lays out five tab buttons and pages, and gives
/// the Controls and Gamepad pages their own components. TabHandler.Start wires each button to
/// SetActiveTab and opens the first tab, which shows that tab's page and disables its button.
/// Settings keeps the last awakened window as the static instance. Ok saves PlayerPrefs, while Back
/// or Esc close without calling PlayerPrefs.Save, and Close clears Closed before destroying the
/// window so the callback runs once. On the Controls page a key button disables all key buttons and
/// starts a ZInput bind, and Update re-enables them and refreshes the labels once EndBindKey
/// reports the bind finished.
/// </summary>
public class Settings : MonoBehaviour
{
    public static Settings instance;

    /// <summary>Told when the window closes (the menu shows its entries again).</summary>
    internal Action Closed;

    internal static GameObject MakePrefab()
    {
        GameObject go = GuiKit.Root("SettingsPrefab");
        go.SetActive(false);
        go.AddComponent<Image>();
        Transform panel = GuiKit.Node(go.transform, "Panel");
        panel.gameObject.AddComponent<Image>();
        GuiKit.Text(panel, "Title", "$settings_title");
        GuiKit.Image(panel, "HeaderLine");
        RectTransform tabs = GuiKit.Node(panel, "TabButtons");
        tabs.gameObject.AddComponent<HorizontalLayoutGroup>();
        RectTransform content = GuiKit.Node(panel, "TabContent");
        TabHandler handler = tabs.gameObject.AddComponent<TabHandler>();
        foreach (string name in new[] { "Gameplay", "Controls", "Gamepad", "Graphics", "Audio" })
        {
            Button b = GuiKit.Button(tabs, name, "$settings_" + name.ToLowerInvariant());
            b.transform.Find("Text").gameObject.AddComponent<Localize>();
            GuiKit.Image(b.transform, "Selected");
            RectTransform page = GuiKit.Node(content, name);
            if (name == "Controls") page.gameObject.AddComponent<KeyboardMouseSettings>();
            if (name == "Gamepad") page.gameObject.AddComponent<GamepadSettings>();
            handler.m_tabs.Add(new TabHandler.Tab { m_button = b, m_page = page });
        }
        GuiKit.Button(panel, "Ok", "$settings_ok");
        GuiKit.Button(panel, "Back", "$settings_back");
        go.AddComponent<Settings>();
        return go;
    }

    public void Awake()
    {
        instance = this;
        Transform panel = transform.Find("Panel");
        panel.Find("Ok").GetComponent<Button>().onClick.AddListener(OnOk);
        panel.Find("Back").GetComponent<Button>().onClick.AddListener(OnBack);
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void Update()
    {
        // While a key waits for its binding, Esc is the binding's: it cancels only the bind.
        if (ZInput.GetKeyDown(KeyCode.Escape) && !ZInput.instance.IsBinding()) OnBack();
    }

    public void OnOk()
    {
        PlayerPrefs.Save();
        Close();
    }

    public void OnBack() => Close();

    private void Close()
    {
        if (instance == this) instance = null;
        Action closed = Closed;
        Closed = null;
        UnityEngine.Object.Destroy(gameObject);
        closed?.Invoke();
    }
}

public class TabHandler : MonoBehaviour
{
    [Serializable]
    public class Tab
    {
        public Button m_button;
        public RectTransform m_page;
        public bool m_default;
    }

    public List<Tab> m_tabs = new List<Tab>();
    private int m_selected = -1;

    public void Start()
    {
        for (int i = 0; i < m_tabs.Count; i++)
        {
            int index = i;
            m_tabs[i].m_button.onClick.AddListener(() => SetActiveTab(index, false, true));
        }
        if (m_selected < 0 && m_tabs.Count > 0) SetActiveTab(0, false, false);
    }

    public void SetActiveTab(int index, bool forceSelect = false, bool playSfx = true)
    {
        if (index < 0 || index >= m_tabs.Count) return;
        m_selected = index;
        for (int i = 0; i < m_tabs.Count; i++)
        {
            Tab tab = m_tabs[i];
            bool on = i == index;
            if (tab.m_page != null) tab.m_page.gameObject.SetActive(on);
            tab.m_button.interactable = !on;
            Transform sel = tab.m_button.transform.Find("Selected");
            if (sel != null) sel.gameObject.SetActive(on);
        }
    }

    public int GetActiveTab() => m_selected;
}

// Stands in for Valheim's Localize component: a text that shows its key translated.
public class Localize : MonoBehaviour
{
    private string m_key;

    public void Awake()
    {
        TMP_Text t = GetComponent<TMP_Text>();
        if (t == null) return;
        m_key = t.text;
        t.text = Localization.instance.Localize(m_key);
    }

    public void RefreshLocalization()
    {
        TMP_Text t = GetComponent<TMP_Text>();
        if (t != null && m_key != null) t.text = Localization.instance.Localize(m_key);
    }
}

namespace Valheim.SettingsGui
{
    [Serializable]
    public class KeySetting
    {
        public string m_keyName;
        public Transform m_keyTransform;
    }

    public class KeyboardMouseSettings : MonoBehaviour
    {
        public List<KeySetting> m_keys = new List<KeySetting>();

        public void Awake()
        {
            foreach (string key in new[] { "Forward", "Backward", "Left", "Right", "Jump", "Crouch", "Run", "Use", "Inventory", "Map", "AutoRun", "Hide" })
            {
                RectTransform row = GuiKit.Node(transform, "Keys/" + key);
                GuiKit.Text(row, "Label", "$settings_" + key.ToLowerInvariant());
                Button b = GuiKit.Button(row, "Button", "");
                string name = key;
                b.onClick.AddListener(() => OpenBindDialog(name));
                m_keys.Add(new KeySetting { m_keyName = key, m_keyTransform = row });
            }
        }

        public void Start() => UpdateBindings();

        private void OpenBindDialog(string keyName)
        {
            EnableKeys(false);
            ZInput.instance.StartBindKey(keyName);
        }

        public void Update()
        {
            if (ZInput.instance == null || !ZInput.instance.IsBinding()) return;
            if (ZInput.instance.EndBindKey())
            {
                UpdateBindings();
                EnableKeys(true);
            }
        }

        private void EnableKeys(bool enable)
        {
            foreach (KeySetting k in m_keys)
            {
                Button b = k.m_keyTransform.GetComponentInChildren<Button>(true);
                if (b != null) b.interactable = enable;
            }
        }

        private void UpdateBindings()
        {
            foreach (KeySetting k in m_keys)
            {
                Button b = k.m_keyTransform.GetComponentInChildren<Button>(true);
                TMP_Text t = b != null ? b.GetComponentInChildren<TMP_Text>(true) : null;
                if (t != null) t.text = Localization.instance.GetBoundKeyString(k.m_keyName, true);
            }
        }

        private void OnDestroy()
        {
            foreach (KeySetting k in m_keys)
            {
                Button b = k.m_keyTransform != null ? k.m_keyTransform.GetComponentInChildren<Button>(true) : null;
                if (b != null) b.onClick.RemoveAllListeners();
            }
            m_keys.Clear();
        }
    }
}

// Stands in for Valheim's gamepad settings page.
public class GamepadSettings : MonoBehaviour
{
    public void Awake()
    {
        GuiKit.Image(transform, "GamepadMap");
        GuiKit.Toggle(transform, "InvertCamera");
    }
}
