// Stands in for Valheim's Menu: the in-game pause menu with its entries, the quit and logout confirms, the settings window and the current players panel.
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Builds the pause menu's tree in Awake (the entry buttons, a quit and a logout confirm, and the
/// settings and players prefabs), hides it, and holds itself as the static instance until
/// destroyed. Update does nothing without a running game. While the menu is hidden, Escape or the
/// joystick menu button shows it only when no inventory, map, store, text input, console, focused
/// chat, placement or piece selection is open. While it is shown, the back buttons close the open
/// confirm or players panel, or else hide the menu, and are ignored while settings is open.
/// IsVisible still gives true for the rest of the frame in which Hide ran.
/// </summary>
public class Menu : MonoBehaviour
{
    public static Menu instance;

    public Transform m_root;
    public Transform m_menuDialog;
    public Transform m_quitDialog;
    public Transform m_logoutDialog;
    public GameObject m_settingsPrefab;
    public GameObject m_currentPlayersPrefab;
    public Button m_saveButton;

    private UIGroupHandler m_rootGroup;
    private GameObject m_settingsInstance;
    private GameObject m_currentPlayersInstance;
    private bool m_visible;
    private int m_hiddenFrame = -1;

    public void Awake()
    {
        instance = this;
        m_root = GuiKit.Node(transform, "Menu_root");
        m_rootGroup = m_root.gameObject.AddComponent<UIGroupHandler>();
        m_menuDialog = GuiKit.Node(m_root, "Menu");
        GuiKit.Image(m_menuDialog, "darken");
        GuiKit.Image(m_menuDialog, "ornament");
        RectTransform entries = GuiKit.Node(m_menuDialog, "MenuEntries");
        entries.gameObject.AddComponent<VerticalLayoutGroup>();
        GuiKit.Button(entries, "Continue", "$menu_continue").onClick.AddListener(OnClose);
        m_saveButton = GuiKit.Button(entries, "Save", "$menu_save");
        m_saveButton.onClick.AddListener(OnManualSave);
        GuiKit.Button(entries, "Settings", "$menu_settings").onClick.AddListener(OnSettings);
        GuiKit.Button(entries, "CurrentPlayers", "$menu_players").onClick.AddListener(OnCurrentPlayers);
        GuiKit.Button(entries, "Logout", "$menu_logout").onClick.AddListener(OnLogout);
        GuiKit.Button(entries, "Exit", "$menu_exit").onClick.AddListener(OnQuit);
        // Each entry is as big as its label lays it out, and the list as big as its entries.
        foreach (Transform entry in entries) entry.gameObject.AddComponent<HorizontalLayoutGroup>();
        var fit = entries.gameObject.AddComponent<ContentSizeFitter>();
        fit.horizontalFit = fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        m_quitDialog = Confirm("ExitConfirm", "Quit", OnQuitYes, OnQuitNo);
        m_logoutDialog = Confirm("LogoutConfirm", "Exit", OnLogoutYes, OnLogoutNo);
        m_settingsPrefab = Settings.MakePrefab();
        m_currentPlayersPrefab = Valheim.UI.SessionPlayerList.MakePrefab();
        m_root.gameObject.SetActive(false);
    }

    private Transform Confirm(string name, string textName, UnityEngine.Events.UnityAction yes, UnityEngine.Events.UnityAction no)
    {
        RectTransform conf = GuiKit.Node(m_root, name);
        RectTransform dialog = GuiKit.Node(conf, "dialog");
        GuiKit.Image(dialog, "border (1)");
        GuiKit.Image(dialog, "Image");
        GuiKit.Text(dialog, textName, name == "ExitConfirm" ? "$menu_quitconfirm" : "$menu_logoutconfirm");
        GuiKit.Button(dialog, "Button_yes", "$menu_yes").onClick.AddListener(yes);
        GuiKit.Button(dialog, "Button_no", "$menu_no").onClick.AddListener(no);
        conf.gameObject.SetActive(false);
        return conf;
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && (instance.m_visible || instance.m_hiddenFrame == Time.frameCount);

    public void Show()
    {
        m_visible = true;
        m_root.gameObject.SetActive(true);
        m_menuDialog.gameObject.SetActive(true);
    }

    public void Hide()
    {
        m_visible = false;
        m_hiddenFrame = Time.frameCount;
        m_root.gameObject.SetActive(false);
        m_quitDialog.gameObject.SetActive(false);
        m_logoutDialog.gameObject.SetActive(false);
        if (m_currentPlayersInstance != null) Object.Destroy(m_currentPlayersInstance);
        m_currentPlayersInstance = null;
        m_rootGroup.SetActive(true);
    }

    public void Update()
    {
        if (Game.instance == null || Game.instance.IsShuttingDown()) return;
        if (m_visible)
        {
            if (m_settingsInstance != null) return;
            // The players panel hidden from outside counts as closed: the entries come back.
            if (m_currentPlayersInstance != null && !m_currentPlayersInstance.activeSelf) OnCloseCurrentPlayers();
            if (ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyMenu") || ZInput.GetButtonDown("JoyButtonB"))
            {
                if (m_quitDialog.gameObject.activeSelf) OnQuitNo();
                else if (m_logoutDialog.gameObject.activeSelf) OnLogoutNo();
                else if (m_currentPlayersInstance != null) OnCloseCurrentPlayers();
                else Hide();
            }
            return;
        }
        if ((ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyMenu"))
            && !InventoryGui.IsVisible() && !Minimap.IsOpen() && !StoreGui.IsVisible() && !TextInput.IsVisible()
            && !Console.IsVisible() && (Chat.instance == null || !Chat.instance.HasFocus())
            && (InventoryGui.instance == null || !InventoryGui.instance.WasHiddenThisFrame())
            && (Player.m_localPlayer == null || !Player.m_localPlayer.InPlaceMode()) && !Hud.IsPieceSelectionVisible())
        {
            Show();
        }
    }

    public void OnClose() => Hide();

    public void OnSettings()
    {
        if (m_settingsInstance != null) return;
        m_settingsInstance = Object.Instantiate(m_settingsPrefab, transform);
        m_settingsInstance.name = "Settings";
        m_settingsInstance.SetActive(true);
        m_menuDialog.gameObject.SetActive(false);
        m_rootGroup.SetActive(false);
        Settings s = m_settingsInstance.GetComponent<Settings>();
        s.Closed = OnSettingsClosed;
    }

    private void OnSettingsClosed()
    {
        m_settingsInstance = null;
        m_rootGroup.SetActive(true);
        if (m_visible) m_menuDialog.gameObject.SetActive(true);
    }

    public void OnCurrentPlayers()
    {
        if (m_currentPlayersInstance != null) return;
        m_currentPlayersInstance = Object.Instantiate(m_currentPlayersPrefab, transform);
        m_currentPlayersInstance.SetActive(true);
        m_menuDialog.gameObject.SetActive(false);
        m_rootGroup.SetActive(false);
        m_currentPlayersInstance.GetComponentInChildren<Valheim.UI.SessionPlayerList>(true).Refresh();
    }

    public void OnCloseCurrentPlayers()
    {
        if (m_currentPlayersInstance != null) Object.Destroy(m_currentPlayersInstance);
        m_currentPlayersInstance = null;
        m_rootGroup.SetActive(true);
        if (m_visible) m_menuDialog.gameObject.SetActive(true);
    }

    public void OnManualSave()
    {
        if (Game.instance != null) Game.instance.SavePlayerProfile(false);
        if (ZNet.instance != null) ZNet.instance.Save(false);
    }

    public void OnQuit()
    {
        m_quitDialog.gameObject.SetActive(true);
        m_menuDialog.gameObject.SetActive(false);
    }

    public void OnQuitYes()
    {
        Hide();
        if (Game.instance != null) Game.instance.Logout(true, false);
        Application.Quit();
    }

    public void OnQuitNo()
    {
        m_quitDialog.gameObject.SetActive(false);
        m_menuDialog.gameObject.SetActive(true);
    }

    public void OnLogout()
    {
        m_logoutDialog.gameObject.SetActive(true);
        m_menuDialog.gameObject.SetActive(false);
    }

    public void OnLogoutYes()
    {
        Hide();
        if (Game.instance != null) Game.instance.Logout();
    }

    public void OnLogoutNo()
    {
        m_logoutDialog.gameObject.SetActive(false);
        m_menuDialog.gameObject.SetActive(true);
    }
}
