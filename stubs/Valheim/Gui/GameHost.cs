// Stand-in-only API (not part of the game): builds the game's scenes (boot, title "start", world "main") as their prefabs would,
// and drives a session through the game classes' own methods, for a host program and tests. Frames are run by the caller
// with UnityEngine.Host.Frame().
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class GameHost
{
    /// <summary>The scene the game starts in: a SceneLoader that loads the title scene after a few frames.</summary>
    public const string BootScene = "boot";
    public const string StartScene = "start";
    public const string MainScene = "main";

    private static bool s_dedicated;
    private static string s_dedicatedWorld = "Dedicated";
    private static string s_dedicatedSeed = "";
    private static readonly Dictionary<string, (string password, string world, string seed)> s_servers = new Dictionary<string, (string, string, string)>();

    /// <summary>The root of the world scene's GUI (Hud, InventoryGui, Minimap, Menu, ...), null outside a world.</summary>
    public static GameObject IngameGui { get; private set; }

    /// <summary>The title scene's root (FejdStartup and its GUI), null outside the title screen.</summary>
    public static GameObject StartGui { get; private set; }

    [ModuleInitializer]
    internal static void Init()
    {
        Hook();
        Host.Resetting += Hook;
        Host.Resetting += s_servers.Clear;
    }

    private static void Hook()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (scene.name == StartScene) BuildStartScene();
        else if (scene.name == MainScene) BuildMainScene();
    }

    // ---------- scenes ----------

    /// <summary>The game's first scene: the SceneLoader with its loading indicator; after a few frames it loads the title scene.</summary>
    public static SceneLoader Boot()
    {
        s_dedicated = false;
        SceneManager.LoadScene(BootScene);
        var go = new GameObject("SceneLoader", typeof(RectTransform));
        go.AddComponent<Canvas>();
        return go.AddComponent<SceneLoader>();
    }

    /// <summary>Loads the title scene now; its FejdStartup shows the main menu once the caller runs a frame.</summary>
    public static FejdStartup StartTitle()
    {
        s_dedicated = false;
        SceneManager.LoadScene(StartScene);
        return FejdStartup.instance;
    }

    private static GameObject GuiRoot(string name)
    {
        var root = new GameObject(name, typeof(RectTransform));
        root.AddComponent<Canvas>();
        root.AddComponent<CanvasScaler>();
        root.AddComponent<GraphicRaycaster>();
        return root;
    }

    private static void EnsureEventSystem()
    {
        if (EventSystem.current != null) return;
        var es = new GameObject("EventSystem");
        es.AddComponent<EventSystem>();
        es.AddComponent<StandaloneInputModule>();
    }

    private static void BuildStartScene()
    {
        EnsureEventSystem();
        StartGui = GuiRoot("GUI");
        var fejd = new GameObject("FejdStartup", typeof(RectTransform));
        fejd.transform.SetParent(StartGui.transform, false);
        fejd.AddComponent<FejdStartup>();
        GuiKit.Go(StartGui.transform, "UnifiedPopup").AddComponent<UnifiedPopup>();
        EnsureConsole();
    }

    /// <summary>The console lives across scenes, as the game keeps it.</summary>
    private static void EnsureConsole()
    {
        if (Console.instance != null) return;
        var console = GuiRoot("Console");
        Object.DontDestroyOnLoad(console);
        console.AddComponent<Console>();
    }

    /// <summary>The world scene: the session (network, world, game, local player unless dedicated) and the in-game GUI.</summary>
    private static void BuildMainScene()
    {
        EnsureEventSystem();
        if (s_dedicated)
        {
            World world = SaveSystem.GetWorldList()?.Find(w => w.m_name == s_dedicatedWorld);
            if (world == null)
            {
                world = new World(s_dedicatedWorld, s_dedicatedSeed.Length > 0 ? s_dedicatedSeed : World.GenerateSeed());
                world.SaveWorldMetaData();
            }
            WorldSession.Start("", world, true, true);
        }
        else
        {
            string name = GameProfileFile();
            // A client reaches the server it joins: the world that runs there, with its seed, and the password it asks for.
            string address = FejdStartup.s_joinTarget.ToString();
            s_servers.TryGetValue(address, out var server);
            World world = FejdStartup.s_startAsServer ? ZNet.World : new World(server.world ?? "World", server.seed ?? address);
            Player player = WorldSession.Start(name, world, FejdStartup.s_startAsServer, false, joinPassword: server.password);
            if (player != null && player.GetComponent<PlayerController>() == null) player.gameObject.AddComponent<PlayerController>();
            // The game's camera, which looks out from the local player.
            var camera = new GameObject("Main Camera");
            camera.AddComponent<Camera>();
            camera.AddComponent<GameCamera>();
        }
        BuildIngameGui();
    }

    /// <summary>The profile FejdStartup chose (its file name), or "Player".</summary>
    private static string GameProfileFile()
    {
        string last = PlayerPrefs.GetString("profile", "");
        return last.Length > 0 ? last : "Player";
    }

    private static void BuildIngameGui()
    {
        IngameGui = GuiRoot("IngameGui");
        Transform t = IngameGui.transform;
        GuiKit.Go(t, "Hud").AddComponent<Hud>();
        GuiKit.Go(t, "Minimap").AddComponent<Minimap>();
        GuiKit.Go(t, "EnemyHud").AddComponent<EnemyHud>();
        GuiKit.Go(t, "DamageText").AddComponent<DamageText>();
        GuiKit.Go(t, "Inventory_screen").AddComponent<InventoryGui>();
        GuiKit.Go(t, "Store_Screen").AddComponent<StoreGui>();
        GuiKit.Go(t, "TextInput").AddComponent<TextInput>();
        GuiKit.Go(t, "Chat").AddComponent<Chat>();
        GuiKit.Go(t, "MessageHud").AddComponent<MessageHud>();
        GuiKit.Go(t, "Menu").AddComponent<Menu>();
        GuiKit.Go(t, "UnifiedPopup").AddComponent<UnifiedPopup>();
        // ZNet's password dialog, hidden until a server asks for a password.
        if (ZNet.instance != null)
        {
            ZNet.instance.m_passwordDialog = GuiKit.Node(t, "PasswordDialog");
            ZNet.instance.m_passwordDialog.gameObject.SetActive(false);
        }
        EnsureConsole();
    }

    // ---------- title screen ----------

    /// <summary>Makes a character from the title screen (main menu, character selection, new character), as a player would.</summary>
    public static void CreateCharacter(string name)
    {
        FejdStartup f = FejdStartup.instance;
        if (f.m_mainMenu.activeSelf) f.OnStartGame();
        if (!f.m_newCharacterPanel.activeSelf) f.OnCharacterNew();
        f.m_csNewCharacterName.text = name;
        f.OnNewCharacterDone(false);
    }

    /// <summary>Picks a character on the character selection (its file name) and goes on to the world list.</summary>
    public static void ChooseCharacter(string filename)
    {
        FejdStartup f = FejdStartup.instance;
        if (f.m_mainMenu.activeSelf) f.OnStartGame();
        List<PlayerProfile> profiles = SaveSystem.GetAllPlayerProfiles();
        for (int i = 0; i < profiles.Count && !f.m_csName.text.Equals(Name(profiles, filename), System.StringComparison.OrdinalIgnoreCase); i++)
            f.OnCharacterRight();
        f.OnCharacterStart();
    }

    private static string Name(List<PlayerProfile> profiles, string filename)
    {
        PlayerProfile p = profiles.Find(x => x.GetFilename() == filename);
        return p != null ? p.GetName() : filename;
    }

    /// <summary>Makes a world from the world list (name, seed; a random seed when empty).</summary>
    public static World CreateWorld(string name, string seed = "")
    {
        FejdStartup f = FejdStartup.instance;
        f.OnNewWorld();
        f.m_newWorldName.text = name;
        if (!string.IsNullOrEmpty(seed)) f.m_newWorldSeed.text = seed;
        f.OnNewWorldDone(false);
        return SaveSystem.GetWorldList()?.Find(w => w.m_name == name);
    }

    /// <summary>
    /// Enters a world from the title screen as its host: the character (file name) and the world (made when missing) are
    /// chosen, then FejdStartup.OnWorldStart loads the world scene. Returns the local player.
    /// </summary>
    public static Player EnterWorld(string character, string worldName, string seed = "")
    {
        FejdStartup f = FejdStartup.instance ?? StartTitle();
        if (!PlayerProfile.HaveProfile(character.ToLowerInvariant())) CreateCharacter(character);
        ChooseCharacter(character.ToLowerInvariant());
        World world = SaveSystem.GetWorldList()?.Find(w => w.m_name == worldName) ?? CreateWorld(worldName, seed);
        PickWorld(f, world);
        f.OnWorldStart();
        return Player.m_localPlayer;
    }

    /// <summary>Puts a server on the network at the address ("host:port"), running the named world (with a seed of its own) and asking the password (empty: none); a join reaches it. An address never put up is an open server in a world named "World", seeded by its address.</summary>
    public static void AddServer(string address, string password, string worldName = "World") => s_servers[address] = (password ?? "", worldName, World.GenerateSeed());

    /// <summary>Joins a server ("host:port") from the title screen as its client; the player enters once the server lets it in, frames later.</summary>
    public static void JoinServer(string character, string address)
    {
        FejdStartup f = FejdStartup.instance ?? StartTitle();
        if (!PlayerProfile.HaveProfile(character.ToLowerInvariant())) CreateCharacter(character);
        ChooseCharacter(character.ToLowerInvariant());
        f.OnServerListTab();
        f.SetServerToJoin(new ServerJoinData(new ServerJoinDataDedicated(address)));
        f.JoinServer();
    }

    /// <summary>Clicks the world's row in the world list.</summary>
    private static void PickWorld(FejdStartup f, World world)
    {
        if (world == null) return;
        Transform row = f.m_worldListRoot.Find("World " + world.m_name);
        if (row != null) row.GetComponent<Button>().onClick.Invoke();
    }

    /// <summary>Leaves the world the way the pause menu does (log out), and the title scene loads again.</summary>
    public static FejdStartup LeaveWorld()
    {
        if (Menu.instance != null)
        {
            if (!Menu.IsVisible()) Menu.instance.Show();
            Menu.instance.OnLogout();
            Menu.instance.OnLogoutYes();
        }
        else if (Game.instance != null) Game.instance.Logout();
        WorldSession.Stop(false);
        IngameGui = null;
        // Logging out has brought the title screen back.
        return FejdStartup.instance ?? StartTitle();
    }

    /// <summary>Starts a dedicated server in the named world (loaded when it exists, else made with the seed): no local player, ZNet as a dedicated server.</summary>
    public static void StartDedicated(string worldName = "Dedicated", string seed = "")
    {
        s_dedicated = true;
        s_dedicatedWorld = worldName;
        s_dedicatedSeed = seed ?? "";
        SceneManager.LoadScene(MainScene);
    }

    // ---------- in the world ----------

    public static void OpenInventory() => InventoryGui.instance.Show(null);

    public static void CloseInventory() => InventoryGui.instance.Hide();

    /// <summary>Opens a container the way the player does, by using it (the container then opens the inventory on it).</summary>
    public static void OpenContainer(Container container) => container.Interact(Player.m_localPlayer, false, false);

    public static void CloseContainer() => InventoryGui.instance.Hide();

    public static void OpenMap() => Minimap.instance.SetMapMode(Minimap.MapMode.Large);

    public static void CloseMap() => Minimap.instance.SetMapMode(Minimap.MapMode.Small);

    public static void CloseStore() => StoreGui.instance.Hide();

    public static void OpenMenu() => Menu.instance.Show();

    public static void CloseMenu() => Menu.instance.Hide();

    /// <summary>Asks for a text for the receiver (a sign, a portal, a tame) in the text dialog.</summary>
    public static void OpenTextInput(TextReceiver receiver, string topic = "$piece_sign_input", int charLimit = 50) => TextInput.instance.RequestText(receiver, topic, charLimit);

    /// <summary>Types the text into the open text dialog and confirms it (the receiver gets it).</summary>
    public static void EnterText(string text)
    {
        TextInput.instance.m_inputField.text = text;
        TextInput.instance.OnEnter();
    }

    public static void CloseTextInput() => TextInput.instance.OnCancel();
}
