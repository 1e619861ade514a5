// Stands in for Valheim's Terminal, Chat and Console: the chat window (messages, pings) and the command console.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class Terminal : MonoBehaviour
{
    public static bool m_cheat;

    public RectTransform m_chatWindow;
    public TMP_Text m_output;
    public TMP_InputField m_input;
    public int m_maxVisibleBufferLength = 30;

    protected readonly List<string> m_chatBuffer = new List<string>();
    protected bool m_focused;

    public virtual void Awake()
    {
        m_chatWindow = GuiKit.Node(transform, "ChatWindow");
    }

    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        while (m_chatBuffer.Count > 300) m_chatBuffer.RemoveAt(0);
        UpdateChat();
    }

    public void AddString(string user, string text, bool shout)
    {
        AddString(user + ": " + (shout ? text.ToUpperInvariant() : text));
    }

    protected void UpdateChat()
    {
        int from = Mathf.Max(0, m_chatBuffer.Count - m_maxVisibleBufferLength);
        m_output.text = string.Join("\n", m_chatBuffer.GetRange(from, m_chatBuffer.Count - from));
    }

    /// <summary>Runs what was typed: "/"-commands the chat knows, else says it.</summary>
    protected virtual void InputText()
    {
        string text = m_input.text;
        if (text.Length == 0) return;
        AddString(text);
    }

    protected void SendInput()
    {
        InputText();
        m_input.text = "";
    }
}

public class Chat : Terminal
{
    public static Chat instance;
    public float m_hideDelay = 10f;
    private float m_hideTimer = 9999f;

    public override void Awake()
    {
        base.Awake();
        instance = this;
        Transform root = GuiKit.Node(m_chatWindow, "root");
        GuiKit.Image(root, "bkg");
        m_output = GuiKit.Text(root, "Text");
        m_input = GuiKit.Add<TMP_InputField>(root, "ChatInput");
        m_input.gameObject.AddComponent<Image>();
        m_input.textComponent = GuiKit.Text(m_input.transform, "Text Area/Text");
        GuiKit.Text(m_input.transform, "Text Area/Placeholder");
        m_input.gameObject.SetActive(false);
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool HasFocus() => m_chatWindow != null && m_chatWindow.gameObject.activeInHierarchy && m_input.gameObject.activeSelf;

    public void Update()
    {
        m_hideTimer += Time.deltaTime;
        bool typing = m_input.gameObject.activeSelf;
        if (!typing && ZInput.GetButtonDown("Chat") && !Console.IsVisible() && !TextInput.IsVisible() && !Menu.IsVisible() && !InventoryGui.IsVisible())
        {
            m_input.gameObject.SetActive(true);
            m_input.ActivateInputField();
            m_hideTimer = 0f;
        }
        else if (typing && (ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetKeyDown(KeyCode.Return)))
        {
            if (ZInput.GetKeyDown(KeyCode.Return)) SendInput();
            m_input.gameObject.SetActive(false);
            m_hideTimer = 0f;
        }
        m_chatWindow.gameObject.SetActive(m_hideTimer < m_hideDelay || m_input.gameObject.activeSelf);
    }

    protected override void InputText()
    {
        string text = m_input.text;
        if (text.Length == 0) return;
        bool shout = text.StartsWith("/s ") || text.StartsWith("/shout ");
        SendText(shout, shout ? text.Substring(text.IndexOf(' ') + 1) : text);
    }

    /// <summary>
    /// Only appends the line to this client's own chat buffer, unlike Valheim's Chat, which sends
    /// the message over the network to the other players.
    /// </summary>
    public void SendText(bool shout, string text)
    {
        Player p = Player.m_localPlayer;
        AddString(p != null ? p.GetPlayerName() : "", text, shout);
        m_hideTimer = 0f;
    }

    /// <summary>
    /// In Valheim a ping is sent to all players; here it only reaches the local chat and the local
    /// minimap.
    /// </summary>
    public void SendPing(Vector3 position)
    {
        Player p = Player.m_localPlayer;
        if (p == null) return;
        AddString(p.GetPlayerName(), "$msg_ping " + (int)position.x + "," + (int)position.z, false);
        if (Minimap.instance != null) Minimap.instance.ShowPointOnMap(position, p.GetPlayerName());
        m_hideTimer = 0f;
    }
}

public class Console : Terminal
{
    public static Console instance;

    public override void Awake()
    {
        base.Awake();
        instance = this;
        m_chatWindow.gameObject.AddComponent<Image>();
        m_output = GuiKit.Text(m_chatWindow, "Output");
        m_input = GuiKit.Add<TMP_InputField>(m_chatWindow, "ConsoleInput");
        m_input.gameObject.AddComponent<Image>();
        m_input.textComponent = GuiKit.Text(m_input.transform, "Text Area/Text");
        m_chatWindow.gameObject.SetActive(false);
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_chatWindow.gameObject.activeInHierarchy;

    public void Update()
    {
        if (ZInput.GetKeyDown(KeyCode.F5))
        {
            bool show = !m_chatWindow.gameObject.activeSelf;
            m_chatWindow.gameObject.SetActive(show);
            if (show) m_input.ActivateInputField();
            return;
        }
        if (!m_chatWindow.gameObject.activeSelf) return;
        // The open console keeps its input for the next command.
        if (!m_input.isFocused) m_input.ActivateInputField();
        if (ZInput.GetKeyDown(KeyCode.Escape)) m_chatWindow.gameObject.SetActive(false);
        else if (ZInput.GetKeyDown(KeyCode.Return)) SendInput();
    }

    protected override void InputText()
    {
        string text = m_input.text.Trim();
        if (text.Length == 0) return;
        AddString("> " + text);
        if (text == "devcommands")
        {
            m_cheat = !m_cheat;
            AddString("Dev commands: " + m_cheat);
        }
        // The cheats, once dev commands are on.
        Player p = Player.m_localPlayer;
        if (!m_cheat || p == null) return;
        // Only these four cheats are known, far fewer than Valheim's console has; any other text
        // is echoed and does nothing else.
        switch (text)
        {
            case "god": p.SetGodMode(!p.InGodMode()); AddString("God mode: " + p.InGodMode()); break;
            case "ghost": p.SetGhostMode(!p.InGhostMode()); AddString("Ghost mode: " + p.InGhostMode()); break;
            case "fly": p.ToggleDebugFly(); AddString("Fly: " + p.IsDebugFlying()); break;
            case "nocost": p.ToggleNoPlacementCost(); AddString("No placement cost: " + p.NoCostCheat()); break;
        }
    }
}
