// Stands in for Valheim's FejdStartup: the title screen (main menu, character select and creation, world list, server list, start and join).
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using TMPro;

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;

    /// <summary>The game version the title screen shows.</summary>
    internal const string GameVersion = "0.220.5";

    /// <summary>What the next world scene is to be: a local server (with the world below) or a client of a server.</summary>
    internal static bool s_startAsServer = true;
    internal static ServerJoinData s_joinTarget = ServerJoinData.None;

    /// <summary>The password the next join sends when the server asks for one, instead of asking the player (none: null).</summary>
    public static string ServerPassword { get; set; }

    public GameObject m_mainMenu;
    public GameObject m_characterSelectScreen;
    public GameObject m_selectCharacterPanel;
    public GameObject m_newCharacterPanel;
    public GameObject m_startGamePanel;
    public GameObject m_createWorldPanel;
    public GameObject m_serverListPanel;
    public GameObject m_creditsPanel;
    public GameObject m_removeCharacterDialog;
    public GameObject m_removeWorldDialog;
    public GameObject m_newCharacterError;
    public TMP_InputField m_csNewCharacterName;
    public TMP_Text m_csName;
    public RectTransform m_worldListRoot;
    public GameObject m_worldListElement;
    public TMP_InputField m_newWorldName;
    public TMP_InputField m_newWorldSeed;
    public Toggle m_openServerToggle;
    public Toggle m_publicServerToggle;
    public Toggle m_crossplayServerToggle;
    public TMP_InputField m_serverPassword;
    public int m_minimumPasswordLength = 5;
    public ServerOptionsGUI m_serverOptions;
    public GameObject m_mainCamera;
    public Transform m_cameraMarkerMain;
    public Transform m_cameraMarkerCharacter;
    public Transform m_cameraMarkerStartGame;
    public Transform m_characterPreviewPoint;
    public GameObject m_playerPrefab;
    public float m_cameraMoveSpeed = 1.5f;

    private List<PlayerProfile> m_profiles;
    private int m_profileIndex;
    private World m_world;
    private List<World> m_worlds;
    internal GameObject m_playerInstance;
    private string m_tempRemoveCharacterName = "";
    private FileHelpers.FileSource m_tempRemoveCharacterSource;
    private int m_tempRemoveCharacterIndex = -1;
    private bool m_startingWorld;
    private ServerJoinData m_joinServer = ServerJoinData.None;
    private GameObject m_loading;
    private Transform m_cameraTarget;

    public void Awake()
    {
        instance = this;
        Build();
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Build()
    {
        Transform t = transform;
        m_mainCamera = new GameObject("Main Camera");
        m_mainCamera.transform.SetParent(t, false);
        m_mainCamera.AddComponent<Camera>();
        m_cameraMarkerMain = new GameObject("CameraMarkerMain").transform;
        m_cameraMarkerMain.SetParent(t, false);
        m_cameraMarkerMain.position = new Vector3(0f, 2f, -8f);
        m_cameraMarkerCharacter = new GameObject("CameraMarkerCharacter").transform;
        m_cameraMarkerCharacter.SetParent(t, false);
        m_cameraMarkerCharacter.position = new Vector3(0f, 1.6f, -3f);
        m_cameraMarkerStartGame = new GameObject("CameraMarkerStartGame").transform;
        m_cameraMarkerStartGame.SetParent(t, false);
        m_cameraMarkerStartGame.position = new Vector3(2f, 2f, -6f);
        m_characterPreviewPoint = new GameObject("CharacterPreviewPoint").transform;
        m_characterPreviewPoint.SetParent(t, false);
        m_characterPreviewPoint.position = Vector3.zero;   // the spot by the fire
        m_cameraTarget = m_cameraMarkerMain;
        m_mainCamera.transform.position = m_cameraMarkerMain.position;

        Transform gui = GuiKit.Node(t, "GuiRoot");
        gui.gameObject.AddComponent<Canvas>();
        // The title's canvas takes the pointer for its panels.
        gui.gameObject.AddComponent<GraphicRaycaster>();

        m_mainMenu = GuiKit.Go(gui, "Menu");
        Transform menu = m_mainMenu.transform;
        Image logo = GuiKit.Image(menu, "Logo");
        // The logo's sprite is cut from a new blank texture, so the stub shows an empty image
        // where Valheim shows its logo art.
        var atlas = new Texture2D(256, 128, TextureFormat.RGBA32, false) { name = "Valheim_Logo_Atlas" };
        logo.sprite = Sprite.Create(atlas, new Rect(0f, 32f, 256f, 96f), new Vector2(0.5f, 0.5f), 100f);
        logo.sprite.name = "Valheim_DeepNorth_Logo";
        Transform list = GuiKit.Node(menu, "MenuList");
        GuiKit.Image(list, "darken");
        Transform entries = GuiKit.Node(list, "MenuEntries");
        entries.gameObject.AddComponent<VerticalLayoutGroup>();
        foreach ((string name, string label) in new[] { ("StartGame", "$menu_start"), ("Settings", "$menu_settings"), ("Credits", "$menu_credits"), ("Exit", "$menu_exit") })
        {
            Button b = GuiKit.Button(entries, name, label);
            GuiKit.Image(b.transform, "LeftKnot");
            GuiKit.Image(b.transform, "RightKnot");
        }
        // Only Start, Credits and Exit get listeners, so Settings does nothing in this stub,
        // unlike Valheim, where it opens the settings menu.
        entries.Find("StartGame").GetComponent<Button>().onClick.AddListener(OnStartGame);
        entries.Find("Credits").GetComponent<Button>().onClick.AddListener(OnCredits);
        entries.Find("Exit").GetComponent<Button>().onClick.AddListener(OnAbort);
        Transform links = GuiKit.Node(menu, "BottomLeftButtons");
        GuiKit.Button(links, "Changelog", "$menu_changelog");
        GuiKit.Button(links, "Feedback", "$menu_feedback");
        GuiKit.Text(menu, "modded_text", "$menu_modded");
        GuiKit.Text(menu, "version_text", "Version " + GameVersion);

        m_creditsPanel = GuiKit.Go(gui, "Credits");
        GuiKit.Button(m_creditsPanel.transform, "Back", "$menu_back").onClick.AddListener(OnCreditsBack);
        m_creditsPanel.SetActive(false);

        m_characterSelectScreen = GuiKit.Go(gui, "CharacterSelection");
        Transform cs = m_characterSelectScreen.transform;
        m_selectCharacterPanel = GuiKit.Go(cs, "SelectCharacter");
        Transform sel = m_selectCharacterPanel.transform;
        m_csName = GuiKit.Text(sel, "CharacterName");
        GuiKit.Button(sel, "Left", "<").onClick.AddListener(OnCharacterLeft);
        GuiKit.Button(sel, "Right", ">").onClick.AddListener(OnCharacterRight);
        GuiKit.Button(sel, "Start", "$menu_start").onClick.AddListener(OnCharacterStart);
        GuiKit.Button(sel, "New", "$menu_newcharacter").onClick.AddListener(OnCharacterNew);
        GuiKit.Button(sel, "Remove", "$menu_removecharacter").onClick.AddListener(OnCharacterRemove);
        GuiKit.Button(sel, "Back", "$menu_back").onClick.AddListener(OnSelelectCharacterBack);
        m_newCharacterPanel = GuiKit.Go(cs, "NewCharacterPanel");
        Transform nc = m_newCharacterPanel.transform;
        m_csNewCharacterName = GuiKit.Add<TMP_InputField>(nc, "Name");
        m_csNewCharacterName.textComponent = GuiKit.Text(m_csNewCharacterName.transform, "Text Area/Text");
        m_newCharacterError = GuiKit.Go(nc, "NameError");
        GuiKit.Text(m_newCharacterError.transform, "Text", "$menu_charactername_taken");
        m_newCharacterError.SetActive(false);
        GameObject custom = GuiKit.Go(nc, "Customization");
        custom.AddComponent<PlayerCustomizaton>();
        GuiKit.Button(nc, "Done", "$menu_done").onClick.AddListener(() => OnNewCharacterDone(false));
        GuiKit.Button(nc, "Cancel", "$menu_cancel").onClick.AddListener(OnNewCharacterCancel);
        m_newCharacterPanel.SetActive(false);
        m_removeCharacterDialog = GuiKit.Go(cs, "RemoveCharacterDialog");
        GuiKit.Button(m_removeCharacterDialog.transform, "Yes", "$menu_yes").onClick.AddListener(OnButtonRemoveCharacterYes);
        GuiKit.Button(m_removeCharacterDialog.transform, "No", "$menu_no").onClick.AddListener(() => m_removeCharacterDialog.SetActive(false));
        m_removeCharacterDialog.SetActive(false);
        m_characterSelectScreen.SetActive(false);

        m_startGamePanel = GuiKit.Go(gui, "StartGame");
        Transform panel = GuiKit.Node(m_startGamePanel.transform, "Panel");
        GuiKit.Button(panel, "Host", "$menu_host").onClick.AddListener(OnWorldListTab);
        GuiKit.Button(panel, "Join", "$menu_join").onClick.AddListener(OnServerListTab);
        Transform worlds = GuiKit.Node(panel, "WorldPanel");
        GuiKit.Text(worlds, "topic", "$menu_selectworld");
        m_worldListRoot = GuiKit.Node(worlds, "WorldList/Viewport/Content");
        m_worldListElement = GuiKit.Go(worlds, "WorldElement");
        m_worldListElement.AddComponent<Image>();
        m_worldListElement.AddComponent<Button>();
        GuiKit.Text(m_worldListElement.transform, "name");
        GuiKit.Text(m_worldListElement.transform, "seed");
        GuiKit.Image(m_worldListElement.transform, "selected");
        m_worldListElement.SetActive(false);
        m_openServerToggle = GuiKit.Toggle(worlds, "OpenServer");
        m_publicServerToggle = GuiKit.Toggle(worlds, "PublicServer");
        m_crossplayServerToggle = GuiKit.Toggle(worlds, "Crossplay");
        m_serverPassword = GuiKit.Add<TMP_InputField>(worlds, "Password");
        m_serverPassword.textComponent = GuiKit.Text(m_serverPassword.transform, "Text Area/Text");
        GuiKit.Button(worlds, "Start", "$menu_start").onClick.AddListener(OnWorldStart);
        GuiKit.Button(worlds, "New", "$menu_newworld").onClick.AddListener(OnNewWorld);
        GuiKit.Button(worlds, "Remove", "$menu_removeworld").onClick.AddListener(OnWorldRemove);
        GuiKit.Button(worlds, "ServerOptions", "$menu_serveroptions").onClick.AddListener(OnServerOptions);
        GuiKit.Button(worlds, "Back", "$menu_back").onClick.AddListener(OnStartGameBack);

        m_serverListPanel = GuiKit.Go(panel, "JoinPanel");
        Transform join = m_serverListPanel.transform;
        GuiKit.Text(join, "topic", "$menu_joingame");
        GuiKit.Text(join, "serverCount");
        GuiKit.Image(join, "ServerList");
        Transform scroll = GuiKit.Node(join, "ServerListScroll");
        scroll.gameObject.AddComponent<Scrollbar>();
        GuiKit.Image(scroll, "Sliding Area/Handle");
        TMP_InputField filter = GuiKit.Add<TMP_InputField>(join, "FilterField");
        GuiKit.Image(join, "FilterField");
        filter.textComponent = GuiKit.Text(filter.transform, "Text Area/Text");
        filter.placeholder = GuiKit.Text(filter.transform, "Text Area/Placeholder", "$menu_filter");
        // The search's texts fill its box, no more, so they lie over none of the list's rows.
        foreach (string part in new[] { "Text Area", "Text Area/Text", "Text Area/Placeholder" })
            GuiKit.Place((RectTransform)filter.transform.Find(part), 0f, 0f, 1f, 1f);
        GuiKit.Button(join, "Refresh", "Refresh");
        foreach (string b in new[] { "Friends", "Community", "Favorites", "Recent" }) GuiKit.Button(join, "ServerListTab" + b, b);
        GuiKit.Button(join, "Add server", "$menu_addserver");
        GuiKit.Button(join, "Back", "$menu_back").onClick.AddListener(OnStartGameBack);
        GuiKit.Button(join, "Join", "$menu_join").onClick.AddListener(OnJoinStart);
        GuiKit.Button(join, "Server help", "?");
        // Each part of the panel has a place of its own: the title over the tabs, the search, the list, and the buttons below.
        ((RectTransform)join).sizeDelta = new Vector2(800f, 560f);
        foreach ((string part, float x, float y, float w, float h) in new[]
        {
            ("topic", 0f, 250f, 400f, 40f), ("serverCount", 360f, 250f, 60f, 30f),
            ("ServerListTabFriends", -285f, 200f, 180f, 36f), ("ServerListTabCommunity", -95f, 200f, 180f, 36f),
            ("ServerListTabFavorites", 95f, 200f, 180f, 36f), ("ServerListTabRecent", 285f, 200f, 180f, 36f),
            ("FilterField", -30f, 150f, 700f, 36f), ("Refresh", 360f, 150f, 40f, 36f),
            ("ServerList", -10f, -20f, 760f, 280f), ("ServerListScroll", 385f, -20f, 12f, 280f),
            ("Back", -300f, -240f, 160f, 44f), ("Add server", -110f, -240f, 160f, 44f),
            ("Server help", 90f, -240f, 44f, 44f), ("Join", 290f, -240f, 200f, 44f),
        })
        {
            var rt = (RectTransform)join.Find(part);
            rt.anchoredPosition = new Vector2(x, y);
            rt.sizeDelta = new Vector2(w, h);
        }
        join.gameObject.AddComponent<ServerListGui>();
        m_serverListPanel.SetActive(false);

        m_createWorldPanel = GuiKit.Go(gui, "CreateWorld");
        m_newWorldName = GuiKit.Add<TMP_InputField>(m_createWorldPanel.transform, "Name");
        m_newWorldName.textComponent = GuiKit.Text(m_newWorldName.transform, "Text Area/Text");
        m_newWorldSeed = GuiKit.Add<TMP_InputField>(m_createWorldPanel.transform, "Seed");
        m_newWorldSeed.textComponent = GuiKit.Text(m_newWorldSeed.transform, "Text Area/Text");
        GuiKit.Button(m_createWorldPanel.transform, "Done", "$menu_done").onClick.AddListener(() => OnNewWorldDone(false));
        GuiKit.Button(m_createWorldPanel.transform, "Back", "$menu_back").onClick.AddListener(OnNewWorldBack);
        m_createWorldPanel.SetActive(false);
        m_removeWorldDialog = GuiKit.Go(gui, "RemoveWorldDialog");
        GuiKit.Button(m_removeWorldDialog.transform, "Yes", "$menu_yes").onClick.AddListener(OnButtonRemoveWorldYes);
        GuiKit.Button(m_removeWorldDialog.transform, "No", "$menu_no").onClick.AddListener(() => m_removeWorldDialog.SetActive(false));
        m_removeWorldDialog.SetActive(false);

        GameObject options = GuiKit.Go(gui, "ServerOptions");
        m_serverOptions = options.AddComponent<ServerOptionsGUI>();
        options.SetActive(false);
        m_startGamePanel.SetActive(false);

        m_loading = GuiKit.Go(gui, "Loading");
        GuiKit.Text(m_loading.transform, "Text", "$menu_loading");
        m_loading.AddComponent<LoadingIndicator>();
        m_loading.SetActive(false);

        // The player prefab the preview is made from, under an inactive holder so that it never wakes itself.
        var prefabs = new GameObject("Prefabs");
        prefabs.SetActive(false);
        prefabs.transform.SetParent(t, false);
        m_playerPrefab = Player.CreatePrefab(prefabs.transform);
    }

    public void Start()
    {
        m_mainMenu.SetActive(true);
        m_startingWorld = false;
        Game.m_worldLevel = 0;
        if (m_profiles == null) m_profiles = SaveSystem.GetAllPlayerProfiles();
        string last = PlayerPrefs.GetString("profile", "");
        int index = m_profiles.FindIndex(p => p.GetFilename() == last);
        m_profileIndex = index >= 0 ? index : 0;
        ShowConnectError();
    }

    public void Update()
    {
        UpdateCamera(Time.deltaTime);
        if (ZInput.GetKeyDown(KeyCode.Escape))
        {
            if (m_newCharacterPanel.activeSelf) OnNewCharacterCancel();
            else if (m_createWorldPanel.activeSelf) OnNewWorldBack();
            else if (m_startGamePanel.activeSelf) OnStartGameBack();
            else if (m_selectCharacterPanel.activeInHierarchy) OnSelelectCharacterBack();
            else if (m_creditsPanel.activeSelf) OnCreditsBack();
        }
    }

    private void UpdateCamera(float dt)
    {
        if (m_mainCamera == null || m_cameraTarget == null) return;
        Transform cam = m_mainCamera.transform;
        cam.position = Vector3.Lerp(cam.position, m_cameraTarget.position, Mathf.Clamp01(dt * m_cameraMoveSpeed));
    }

    // ---------- main menu ----------

    public void OnStartGame()
    {
        m_mainMenu.SetActive(false);
        ShowCharacterSelection();
    }

    public void OnCredits()
    {
        m_mainMenu.SetActive(false);
        m_creditsPanel.SetActive(true);
    }

    public void OnCreditsBack()
    {
        m_creditsPanel.SetActive(false);
        m_mainMenu.SetActive(true);
    }

    public void OnAbort()
    {
        Application.Quit();
    }

    // ---------- characters ----------

    private void ShowCharacterSelection()
    {
        m_characterSelectScreen.SetActive(true);
        m_selectCharacterPanel.SetActive(true);
        m_newCharacterPanel.SetActive(false);
        m_cameraTarget = m_cameraMarkerCharacter;
        if (m_profiles == null) m_profiles = SaveSystem.GetAllPlayerProfiles();
        if (m_profiles.Count == 0)
        {
            OnCharacterNew();
            return;
        }
        m_profileIndex = Mathf.Clamp(m_profileIndex, 0, m_profiles.Count - 1);
        UpdateCharacterList();
    }

    private void UpdateCharacterList()
    {
        if (m_profiles == null) m_profiles = SaveSystem.GetAllPlayerProfiles();
        PlayerProfile p = m_profiles.Count > 0 ? m_profiles[Mathf.Clamp(m_profileIndex, 0, m_profiles.Count - 1)] : null;
        m_csName.text = p != null ? p.GetName() : "";
        // The selected character is the one the game goes on with.
        if (p != null)
        {
            PlayerPrefs.SetString("profile", p.GetFilename());
            Game.SetProfile(p.GetFilename(), p.m_fileSource);
        }
        SetupCharacterPreview(p);
    }

    private void SetupCharacterPreview(PlayerProfile profile)
    {
        if (m_playerInstance != null) Object.Destroy(m_playerInstance);
        m_playerInstance = null;
        // A body from the player prefab, outside any game (its view gets no ZDO), dressed from the profile (a new one by the new-character panel).
        ZNetView.m_forceDisableInit = true;
        try { m_playerInstance = Object.Instantiate(m_playerPrefab, m_characterPreviewPoint.position, m_characterPreviewPoint.rotation); }
        finally { ZNetView.m_forceDisableInit = false; }
        m_playerInstance.transform.SetParent(m_characterPreviewPoint, true);
        Object.Destroy(m_playerInstance.GetComponent<Rigidbody>());
        profile?.LoadPlayerData(m_playerInstance.GetComponent<Player>());
    }

    private void SelectCharacter(string filename, FileHelpers.FileSource fileSource)
    {
        if (m_profiles == null) m_profiles = SaveSystem.GetAllPlayerProfiles();
        int index = m_profiles.FindIndex(p => p.GetFilename() == filename && p.m_fileSource == fileSource);
        if (index < 0) index = m_profiles.FindIndex(p => p.GetFilename() == filename);
        if (index < 0) return;
        m_profileIndex = index;
        UpdateCharacterList();
    }

    public void OnCharacterLeft()
    {
        if (m_profiles == null || m_profiles.Count == 0) return;
        m_profileIndex = (m_profileIndex - 1 + m_profiles.Count) % m_profiles.Count;
        UpdateCharacterList();
    }

    public void OnCharacterRight()
    {
        if (m_profiles == null || m_profiles.Count == 0) return;
        m_profileIndex = (m_profileIndex + 1) % m_profiles.Count;
        UpdateCharacterList();
    }

    public void OnCharacterNew()
    {
        m_newCharacterPanel.SetActive(true);
        m_selectCharacterPanel.SetActive(false);
        m_newCharacterError.SetActive(false);
        m_csNewCharacterName.text = "";
        SetupCharacterPreview(null);
    }

    public void OnNewCharacterDone(bool forceLocal)
    {
        string name = m_csNewCharacterName.text.Trim();
        string filename = name.ToLowerInvariant();
        if (name.Length < 3 || PlayerProfile.HaveProfile(filename))
        {
            m_newCharacterError.SetActive(true);
            return;
        }
        m_newCharacterError.SetActive(false);
        var profile = new PlayerProfile(filename, FileHelpers.FileSource.Local);
        profile.SetName(name);
        profile.SavePlayerData(m_playerInstance.GetComponent<Player>());
        profile.Save();
        m_newCharacterPanel.SetActive(false);
        m_profiles = SaveSystem.GetAllPlayerProfiles();
        m_profileIndex = Mathf.Max(0, m_profiles.FindIndex(p => p.GetFilename() == filename));
        // Back to the character list with the new one picked: the select panel comes straight back up.
        m_characterSelectScreen.SetActive(true);
        m_selectCharacterPanel.SetActive(true);
        m_cameraTarget = m_cameraMarkerCharacter;
        UpdateCharacterList();
    }

    public void OnNewCharacterCancel()
    {
        m_newCharacterPanel.SetActive(false);
        if (m_profiles != null && m_profiles.Count > 0) ShowCharacterSelection();
        else OnSelelectCharacterBack();
    }

    public void OnCharacterRemove()
    {
        if (m_profiles == null || m_profileIndex < 0 || m_profileIndex >= m_profiles.Count) return;
        PlayerProfile p = m_profiles[m_profileIndex];
        m_tempRemoveCharacterName = p.GetFilename();
        m_tempRemoveCharacterSource = p.m_fileSource;
        m_tempRemoveCharacterIndex = m_profileIndex;
        m_removeCharacterDialog.SetActive(true);
    }

    public void OnButtonRemoveCharacterYes()
    {
        m_removeCharacterDialog.SetActive(false);
        if (SaveSystem.TryGetSaveByName(m_tempRemoveCharacterName, SaveDataType.Character, out SaveWithBackups save) && !save.IsDeleted)
            SaveSystem.Delete(save.PrimaryFile);
        m_profiles = SaveSystem.GetAllPlayerProfiles();
        m_profileIndex = Mathf.Clamp(m_tempRemoveCharacterIndex, 0, Mathf.Max(0, m_profiles.Count - 1));
        m_tempRemoveCharacterIndex = -1;
        UpdateCharacterList();
    }

    public void OnSelelectCharacterBack()
    {
        m_characterSelectScreen.SetActive(false);
        m_mainMenu.SetActive(true);
        m_cameraTarget = m_cameraMarkerMain;
        Object.Destroy(m_playerInstance);
    }

    public void OnCharacterStart()
    {
        if (m_profiles == null || m_profiles.Count == 0) return;
        PlayerProfile p = m_profiles[Mathf.Clamp(m_profileIndex, 0, m_profiles.Count - 1)];
        PlayerPrefs.SetString("profile", p.GetFilename());
        Game.SetProfile(p.GetFilename(), p.m_fileSource);
        m_characterSelectScreen.SetActive(false);
        ShowStartGame();
    }

    // ---------- worlds and servers ----------

    private void ShowStartGame()
    {
        m_mainMenu.SetActive(false);
        m_startGamePanel.SetActive(true);
        m_createWorldPanel.SetActive(false);
        m_serverListPanel.SetActive(false);
        m_cameraTarget = m_cameraMarkerStartGame;
        OnWorldListTab();
    }

    public void OnWorldListTab()
    {
        m_serverListPanel.SetActive(false);
        UpdateWorldList(true);
    }

    public void OnServerListTab()
    {
        m_serverListPanel.SetActive(true);
    }

    public void OnStartGameBack()
    {
        m_startGamePanel.SetActive(false);
        ShowCharacterSelection();
    }

    private void UpdateWorldList(bool centerSelection)
    {
        m_worlds = SaveSystem.GetWorldList() ?? new List<World>();
        foreach (Transform c in m_worldListRoot) Object.Destroy(c.gameObject);
        if (m_world == null)
        {
            string last = PlayerPrefs.GetString("world", "");
            m_world = m_worlds.Find(w => w.m_worldName == last) ?? (m_worlds.Count > 0 ? m_worlds[0] : null);
        }
        for (int i = 0; i < m_worlds.Count; i++)
        {
            World w = m_worlds[i];
            GameObject row = Object.Instantiate(m_worldListElement, m_worldListRoot);
            row.name = "World " + w.m_name;
            row.SetActive(true);
            ((RectTransform)row.transform).anchoredPosition = new Vector2(0f, -i * 40f);
            row.transform.Find("name").GetComponent<TMP_Text>().text = w.m_name;
            row.transform.Find("seed").GetComponent<TMP_Text>().text = "Seed: " + w.m_seedName;
            row.transform.Find("selected").gameObject.SetActive(m_world != null && w.m_worldName == m_world.m_worldName);
            row.GetComponent<Button>().onClick.AddListener(() => { m_world = w; UpdateWorldList(false); });
        }
    }

    public void OnNewWorld()
    {
        m_createWorldPanel.SetActive(true);
        m_newWorldName.text = "";
        m_newWorldSeed.text = World.GenerateSeed();
    }

    public void OnNewWorldBack()
    {
        m_createWorldPanel.SetActive(false);
        UpdateWorldList(true);
    }

    public void OnNewWorldDone(bool forceLocal)
    {
        string name = m_newWorldName.text.Trim();
        if (name.Length < 3) return;
        string seed = m_newWorldSeed.text.Trim();
        if (seed.Length == 0) seed = World.GenerateSeed();
        m_world = new World(name, seed);
        m_world.SaveWorldMetaData();
        SaveSystem.ClearWorldListCache(true);
        m_createWorldPanel.SetActive(false);
        UpdateWorldList(true);
    }

    public void OnWorldRemove()
    {
        if (m_world == null) return;
        m_removeWorldDialog.SetActive(true);
    }

    public void OnButtonRemoveWorldYes()
    {
        m_removeWorldDialog.SetActive(false);
        if (m_world != null && SaveSystem.TryGetSaveByName(m_world.m_worldName, SaveDataType.World, out SaveWithBackups save) && !save.IsDeleted)
            SaveSystem.Delete(save.PrimaryFile);
        SaveSystem.ClearWorldListCache(true);
        m_world = null;
        UpdateWorldList(true);
    }

    public void OnServerOptions()
    {
        if (m_world == null) return;
        m_serverOptions.gameObject.SetActive(true);
        m_serverOptions.ReadKeys(m_world);
    }

    public void OnServerOptionsDone()
    {
        if (m_world != null)
        {
            m_serverOptions.SetKeys(m_world);
            m_world.SaveWorldMetaData();
        }
        m_serverOptions.gameObject.SetActive(false);
    }

    public void OnManageSaves(int index)
    {
        SaveSystem.ForceRefreshCache();
        if (index == 0) UpdateWorldList(true);
        else UpdateCharacterList();
    }

    private bool NeedPassword() => m_publicServerToggle.isOn || m_openServerToggle.isOn && m_crossplayServerToggle.isOn;

    private bool IsPublicPasswordValid(string password, World world)
    {
        if (password.Length < m_minimumPasswordLength) return false;
        string lower = password.ToLowerInvariant();
        return !world.m_name.ToLowerInvariant().Contains(lower) && !world.m_seedName.ToLowerInvariant().Contains(lower);
    }

    /// <summary>Starts the chosen world: this process hosts it (open to others if the toggle says so) and the world scene loads.</summary>
    public void OnWorldStart()
    {
        if (m_world == null || m_startingWorld) return;
        string password = m_serverPassword.text;
        if (NeedPassword() && !IsPublicPasswordValid(password, m_world)) return;
        PlayerPrefs.SetString("world", m_world.m_worldName);
        ZNet.SetServer(true, m_openServerToggle.isOn, m_publicServerToggle.isOn, m_world.m_name, password, m_world);
        s_startAsServer = true;
        s_joinTarget = ServerJoinData.None;
        m_startingWorld = true;
        TransitionToMainScene();
    }

    public void SetServerToJoin(ServerJoinData server)
    {
        m_joinServer = server;
    }

    public void OnJoinStart()
    {
        if (!m_joinServer.IsValid) return;
        JoinServer();
    }

    /// <summary>Joins the chosen server: this process is its client and the world scene loads.</summary>
    public void JoinServer()
    {
        if (!m_joinServer.IsValid || m_startingWorld) return;
        LocalServerList.AddRecent(m_joinServer);
        ZNet.SetServer(false, false, false, m_joinServer.ToString(), "", null);
        s_startAsServer = false;
        s_joinTarget = m_joinServer;
        m_startingWorld = true;
        TransitionToMainScene();
    }

    private void TransitionToMainScene()
    {
        m_loading.SetActive(true);
        m_loading.GetComponent<LoadingIndicator>().SetProgress(0f);
        SceneManager.LoadScene("main");
    }

    public void ShowConnectError(ZNet.ConnectionStatus statusOverride = ZNet.ConnectionStatus.None)
    {
        ZNet.ConnectionStatus status = statusOverride == ZNet.ConnectionStatus.None ? ZNet.GetConnectionStatus() : statusOverride;
        if (status == ZNet.ConnectionStatus.Connected || status == ZNet.ConnectionStatus.None) return;
        UnifiedPopup.Push(Localization.instance.Localize("$menu_connectionfailed"), Localization.instance.Localize("$error_" + status.ToString().ToLowerInvariant()));
    }
}

// Stands in for Valheim's PlayerCustomizaton: the new character's body, hair and colour choices.
public class PlayerCustomizaton : MonoBehaviour
{
    public Toggle m_maleToggle;
    public Toggle m_femaleToggle;
    public TMP_Text m_selectedHair;
    public TMP_Text m_selectedBeard;
    public RectTransform m_beardPanel;
    public Slider m_skinHue;
    public Slider m_hairTone;
    public Slider m_hairLevel;
    private int m_model;
    private int m_hair;
    private int m_beard;
    private static readonly string[] s_hairs = { "$hair_none", "$hair_braided1", "$hair_long1", "$hair_short1", "$hair_ponytail1" };
    private static readonly string[] s_beards = { "$beard_none", "$beard_long1", "$beard_short1", "$beard_braided1" };

    public void Awake()
    {
        m_maleToggle = GuiKit.Toggle(transform, "Male");
        m_femaleToggle = GuiKit.Toggle(transform, "Female");
        m_maleToggle.isOn = true;
        m_maleToggle.onValueChanged.AddListener(on => { if (on) SetPlayerModel(0); });
        m_femaleToggle.onValueChanged.AddListener(on => { if (on) SetPlayerModel(1); });
        m_selectedHair = GuiKit.Text(transform, "Hair/Selected", s_hairs[1]);
        GuiKit.Button(transform, "Hair/Left", "<").onClick.AddListener(OnHairLeft);
        GuiKit.Button(transform, "Hair/Right", ">").onClick.AddListener(OnHairRight);
        m_beardPanel = GuiKit.Node(transform, "Beard");
        m_selectedBeard = GuiKit.Text(m_beardPanel, "Selected", s_beards[0]);
        GuiKit.Button(m_beardPanel, "Left", "<").onClick.AddListener(OnBeardLeft);
        GuiKit.Button(m_beardPanel, "Right", ">").onClick.AddListener(OnBeardRight);
        m_skinHue = GuiKit.Add<Slider>(transform, "SkinHue");
        m_hairTone = GuiKit.Add<Slider>(transform, "HairTone");
        m_hairLevel = GuiKit.Add<Slider>(transform, "HairLevel");
        m_hair = 1;
    }

    /// <summary>The new character's body wears what the panel shows.</summary>
    public void Update()
    {
        GameObject body = FejdStartup.instance != null ? FejdStartup.instance.m_playerInstance : null;
        if (body == null) return;
        VisEquipment vis = body.GetComponent<VisEquipment>();
        vis.SetModel(m_model);
        vis.m_hairItem = m_hair == 0 ? "" : "Hair" + m_hair;
        vis.m_beardItem = m_model == 0 && m_beard > 0 ? "Beard" + m_beard : "";
        vis.SetSkinColor(Vector3.Lerp(new Vector3(1f, 0.85f, 0.7f), new Vector3(0.45f, 0.3f, 0.2f), m_skinHue.value));
        vis.SetHairColor(Vector3.Lerp(new Vector3(0.9f, 0.7f, 0.4f), new Vector3(0.3f, 0.15f, 0.05f), m_hairTone.value) * Mathf.Lerp(0.3f, 1f, m_hairLevel.value));
    }

    public void SetPlayerModel(int index)
    {
        m_model = index;
        m_beardPanel.gameObject.SetActive(index == 0);
    }

    public void OnHairLeft() => SetHair(m_hair - 1);

    public void OnHairRight() => SetHair(m_hair + 1);

    public void OnBeardLeft() => SetBeard(m_beard - 1);

    public void OnBeardRight() => SetBeard(m_beard + 1);

    private void SetHair(int index)
    {
        m_hair = (index + s_hairs.Length) % s_hairs.Length;
        m_selectedHair.text = Localization.instance.Localize(s_hairs[m_hair]);
    }

    private void SetBeard(int index)
    {
        m_beard = (index + s_beards.Length) % s_beards.Length;
        m_selectedBeard.text = Localization.instance.Localize(s_beards[m_beard]);
    }
}
