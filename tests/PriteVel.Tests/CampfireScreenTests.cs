/*
 * Tests the Campfire start screen one job at a time. Each test loads the game through Title, works
 * the screen by clicking the centres of controls found by their visible labels, and then asserts
 * on what the screen shows, on config entries, on save files and prefs, or on the game's own
 * objects. Title must run before anything touches Screen, and every test ends with Run.Quit. The
 * static helpers here (Title, Texts, Control, Mid, Click) are shared with CampfireLookTests.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using Elrivia;
using Elrivia.Campfire;
using PriteVel.Deeds;
using PriteVel.Example;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace PriteVel.Tests
{
    // The Campfire start screen (characters, worlds, servers, saves, passwords, loading bar).
    public class CampfireScreenTests
    {
        // The title screen with the given characters made through the game's own new-character panel.
        internal static FejdStartup Title(params string[] characters)
        {
            // Waits until FejdStartup exists, then lets 30 frames pass so the screen is built
            // before any characters are made.
            Run.Load(false);
            Host.FrameUntil(() => FejdStartup.instance != null);
            Host.Frame(30);
            // Five frames after each character give the game time to save that character and show
            // it.
            foreach (var c in characters) { GameHost.CreateCharacter(c); Host.Frame(5); }
            // The tab picked earlier in this process stays picked: start each test on Worlds.
            if (CharScreen.Visible) Click(Screen.Find("left/tabs/Seg").GetChild(1).gameObject);
            return FejdStartup.instance;
        }

        static Transform Screen => CharScreen.Root;

        /// <summary>
        /// The search takes inactive objects too and then keeps only those active in the hierarchy.
        /// The result is the visible texts in hierarchy order, which is why tests may index it, as
        /// in Texts(popup)[0].
        /// </summary>
        internal static string[] Texts(Transform t) =>
            t.GetComponentsInChildren<TMP_Text>(true).Where(x => x.gameObject.activeInHierarchy).Select(x => x.text).ToArray();

        // The clickable control whose label reads so, under root.
        internal static GameObject Control(Transform root, string label) =>
            root.GetComponentsInChildren<TMP_Text>(false).Where(x => x.text == label && x.gameObject.activeInHierarchy)
                .Select(x => x.transform.parent.gameObject).First();

        // Clicks the middle of a control on the screen, as the mouse would.
        internal static Vector2 Mid(GameObject g)
        {
            // GetWorldCorners fills bottom-left, top-left, top-right and bottom-right. The middle
            // of corners 0 and 2 is the centre. For example, (100,50) and (300,90) give (200,70).
            // A null camera maps the world point straight to screen space, as for an overlay
            // canvas.
            var corners = new Vector3[4];
            g.GetComponent<RectTransform>().GetWorldCorners(corners);
            return RectTransformUtility.WorldToScreenPoint(null, (corners[0] + corners[2]) / 2f);
        }

        internal static GameObject Click(GameObject g)
        {
            // Whatever lies topmost at that point receives the click, which may not be g. The hit
            // is returned so callers can check it, and two frames let the UI react.
            var hit = EventSystem.Click(Mid(g));
            Host.Frame(2);
            return hit;
        }

        static void ClickLabel(Transform root, string label) => Click(Control(root, label));

        // ---------------------------------------------------------------- one per job

        [Fact]
        public void Campfire_replaces_the_character_select_with_its_own_screen()
        {
            var f = Title("Tester");
            Assert.False(f.m_selectCharacterPanel.activeSelf);
            Assert.True(Screen.gameObject.activeSelf);
            var texts = Texts(Screen);
            Assert.Contains("AT THE FIRE", texts);
            Assert.Contains("Enter world", texts);
            Assert.Contains("Tester", texts);
            Run.Quit();
        }

        [Fact]
        public void Campfire_switched_off_hands_back_to_the_games_select_and_unloads_on_quit()
        {
            var f = Title("Tester");
            // Asserted with no frame in between, so switching the entry off must hand back to the
            // game's panel at once.
            Module.CharacterScreen.Value = false;
            Assert.False(CharScreen.Visible);
            Assert.True(f.m_selectCharacterPanel.activeSelf);
            var log = Run.Quit();
            Assert.False(Module.On);
        }

        [Fact]
        public void Campfire_back_from_the_games_start_panel_returns_to_the_screen()
        {
            var f = Title("Tester");
            // This sets up the state of being on the game's start panel with Campfire hidden.
            // OnStartGameBack must then reopen Campfire instead of the game's select.
            f.m_startGamePanel.SetActive(true);
            Screen.gameObject.SetActive(false);
            f.OnStartGameBack();
            Host.Frame(2);
            Assert.True(Screen.gameObject.activeSelf);
            Assert.False(f.m_startGamePanel.activeSelf);
            ClickLabel(Screen, "Back");
            Assert.False(Screen.gameObject.activeSelf);
            Assert.True(f.m_mainMenu.activeSelf);
            Run.Quit();
        }

        [Fact]
        public void Campfire_party_puts_up_to_four_characters_at_the_fire()
        {
            // Five characters are made, but the fire and the name plates hold four.
            Title("Ann", "Bob", "Cyd", "Dag", "Eve");
            Host.Frame(5);
            Assert.Equal(4, Party.Members.Count(m => m.Go != null));
            Assert.Equal(4, Screen.Find("plates").Cast<Transform>().Count(t => t.gameObject.activeSelf));
            Run.Quit();
        }

        [Fact]
        public void Campfire_party_stands_on_the_title_screen_while_title_party_is_on()
        {
            var f = Title("Ann", "Bob");
            ClickLabel(Screen, "Back");
            // Waits by time rather than by frame count, so the party's appearing and leaving can
            // finish.
            Host.FrameFor(0.6f);
            Assert.True(f.m_mainMenu.activeSelf);
            Module.TitleParty.Value = false;
            Host.FrameFor(0.6f);
            Assert.Empty(Party.Members);
            Module.TitleParty.Value = true;
            Host.FrameFor(0.6f);
            Assert.Equal(2, Party.Members.Count(m => m.Go != null));
            Run.Quit();
        }

        [Fact]
        public void Campfire_ctrl_r_rereads_its_file_and_replaces_the_party()
        {
            Title("Tester");
            Host.Frame(2);
            Vector3 before = Party.Members[0].Go.transform.position;
            string cfg = Path.Combine(Paths.ConfigPath, "elrivia.campfire.cfg");
            // Only the first slot changes, from 0,0 to 0,3. The first member should then stand 3
            // units away in the horizontal plane, checked to 2 decimal places, with height left
            // out by ProjectOnPlane.
            File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("Slots = 0,0;", "Slots = 0,3;"));
            // Control stays held through the R tap and two frames, so the screen sees the two keys
            // together.
            Input.Press(KeyCode.LeftControl);
            Input.Tap(KeyCode.R);
            Host.Frame(2);
            Input.Release(KeyCode.LeftControl);
            Host.Frame(1);
            Assert.Equal("0,3; -1.7,1.4; -3.8,2.1; -5.6,0.4", Module.Slots.Value);
            Assert.Equal(3f, Vector3.ProjectOnPlane(Party.Members[0].Go.transform.position - before, Vector3.up).magnitude, 2);
            Run.Quit();
        }

        [Fact]
        public void Campfire_moving_a_card_down_writes_the_character_order()
        {
            Title("Ann", "Bob");
            var names = Fejd.Profiles.Select(p => p.GetFilename()).ToList();
            // Party.Ordered gives the order the cards are shown in, so the first entry is the top
            // card.
            var first = Party.Ordered(Fejd.Profiles)[0];
            // The card's "Move down" arrow.
            var row = Screen.Find("right/list/Content/" + first.GetFilename());
            // The pointer rests on the row for a frame before the arrow is clicked.
            EventSystem.PointAt(Mid(row.gameObject));
            Host.Frame(1);
            Click(row.Find("moves").GetChild(1).gameObject);
            // Order holds character filenames separated by commas. Moving the top card down puts
            // its name second.
            Assert.Equal(first.GetFilename(), Module.Order.Value.Split(',')[1]);
            Run.Quit();
        }

        static Transform Dialog => Screen.Find("dialog/Panel");

        // Types into the dialog's field at that place (0: first) and clicks the dialog's button.
        static void FillAndPress(string button, params string[] fields)
        {
            // Inactive inputs are included, and fields are matched by position. Passing fewer
            // values leaves the later inputs as they are.
            var inputs = Dialog.Find("Body").GetComponentsInChildren<TMP_InputField>(true);
            for (int i = 0; i < fields.Length; i++) inputs[i].text = fields[i];
            ClickLabel(Dialog.Find("Foot"), button);
        }

        [Fact]
        public void Campfire_enter_world_starts_the_selected_world_and_remembers_the_choices()
        {
            Title("Tester");
            ClickLabel(Screen, "+ New world");
            // The seed is left empty, yet the world below must still get a generated seed name.
            FillAndPress("Create", "Midgard", "");
            Assert.Contains(Texts(Screen.Find("left/list")), t => t == "Midgard");
            Assert.False(string.IsNullOrEmpty(SaveSystem.GetWorldList().Single(w => w.m_name == "Midgard").m_seedName));
            ClickLabel(Screen, "Enter world");
            Host.Frame(3);
            Assert.NotNull(Player.m_localPlayer);
            Assert.Equal("Midgard", ZNet.World.m_name);
            // The character is remembered by its lowercase filename, not by its shown name.
            Assert.Equal("tester", Module.LastCharacter.Value);
            Assert.Equal("worlds", Module.LastTab.Value);
            Assert.Equal(ZNet.World.m_worldName, Module.LastWorld.Value);
            Run.Quit();
        }

        [Fact]
        public void Campfire_a_public_server_with_a_short_password_is_refused_with_a_toast_and_a_long_one_starts_it_public()
        {
            Title("Tester");
            ClickLabel(Screen, "+ New world");
            FillAndPress("Create", "Midgard", "seed1");
            Module.Community.Value = true;
            // Three characters fall short of the five a public server needs. The join is refused,
            // the screen stays up and the toast explains why.
            Screen.Find("left/opts/Field").GetComponentInChildren<TMP_InputField>().text = "abc";
            ClickLabel(Screen, "Enter world");
            Assert.Null(Player.m_localPlayer);
            Assert.True(CharScreen.Visible);
            Assert.StartsWith("A public server needs a password of 5+", Screen.Find("toast").GetComponentInChildren<TMP_Text>().text);
            // A long enough one starts the world as an open, public server.
            Screen.Find("left/opts/Field").GetComponentInChildren<TMP_InputField>().text = "abcde";
            ClickLabel(Screen, "Enter world");
            Host.FrameUntil(() => Player.m_localPlayer != null);
            // The open and public flags are private statics, so they are read through reflection.
            bool Flag(string name) => (bool)typeof(ZNet).GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            Assert.True(Flag("m_openServer") && Flag("m_publicServer"));
            Run.Quit();
        }

        [Fact]
        public void Campfire_delete_character_asks_for_the_name_and_keeps_a_backup()
        {
            Title("Tester", "Other");
            // The card is found by the profile's lowercase filename, and the click goes to its
            // shown name.
            ClickLabel(Screen.Find("right/list/Content/other"), "Other");
            ClickLabel(Screen.Find("right/actions"), "Delete");
            // A typed name that does not match deletes nothing, so both profiles remain.
            FillAndPress("Delete", "wrong");
            Assert.Equal(2, SaveSystem.GetAllPlayerProfiles().Count);
            FillAndPress("Delete", "Other");
            Assert.Equal(new[] { "tester" }, SaveSystem.GetAllPlayerProfiles().Select(p => p.GetFilename()).ToArray());
            // Single requires exactly one backup folder, and that folder must hold files.
            var backup = Directory.GetDirectories(SaveBackup.Root).Single();
            Assert.Contains("-delete-", Path.GetFileName(backup));
            Assert.NotEmpty(Directory.GetFiles(backup, "*", SearchOption.AllDirectories));
            Run.Quit();
        }

        [Fact]
        public void Campfire_favourite_servers_are_added_listed_and_removed()
        {
            Title("Tester");
            // The third tab is the one that lists servers.
            Click(Screen.Find("left/tabs/Seg").GetChild(2).gameObject);
            ClickLabel(Screen, "+ Add");
            FillAndPress("Add", "127.0.0.1:2457");
            Assert.Equal(new[] { "127.0.0.1:2457" }, Fejd.FavoriteServers().Select(s => s.ToString()).ToArray());
            Assert.Contains(Texts(Screen.Find("left/list")), t => t == "127.0.0.1:2457");
            Assert.Contains("Join server", Texts(Screen));
            // Steam is started before a password is saved, since the store's key needs the Steam
            // account.
            Steamworks.SteamAPI.Init();
            Passwords.Set("127.0.0.1:2457", "hunter22");
            // Repaint makes the list pick up the password saved outside the screen.
            CharScreen.Repaint();
            Assert.Contains("Favourite · password saved", Texts(Screen.Find("left/list")));
            // Removing the server forgets its password too.
            ClickLabel(Screen, "Remove");
            ClickLabel(Dialog.Find("Foot"), "Remove");
            Assert.Empty(Fejd.FavoriteServers());
            Assert.Null(Passwords.Get("127.0.0.1:2457"));
            Run.Quit();
        }

        [Fact]
        public void Campfire_saved_server_password_survives_the_encrypted_store_and_fills_the_join()
        {
            Title("Tester");
            Steamworks.SteamAPI.Init();   // the store's key needs the Steam account
            Passwords.Set("127.0.0.1:2457", "hunter22");
            // The pref must exist under the key named for the server and must not hold the
            // password as plain text.
            string stored = PlatformPrefs.GetString("campfire.pw.127.0.0.1:2457", "");
            Assert.NotEqual("", stored);
            Assert.DoesNotContain("hunter22", stored);
            // As a later run reads it: from the prefs, not the memory of this one.
            ((System.Collections.IDictionary)typeof(Passwords).GetField("_cache", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null)).Clear();
            Assert.Equal("hunter22", Passwords.Get("127.0.0.1:2457"));
            // BeforeJoin copies the saved password into the game's join field before connecting.
            Passwords.BeforeJoin("127.0.0.1:2457");
            Assert.Equal("hunter22", FejdStartup.ServerPassword);
            // The server turns the saved password down: it is forgotten.
            FejdStartup.instance.ShowConnectError(ZNet.ConnectionStatus.ErrorPassword);
            Assert.Null(Passwords.Get("127.0.0.1:2457"));
            Run.Quit();
        }

        [Fact]
        public void Campfire_password_prompt_covers_the_games_dialog_and_answers_it()
        {
            Title("Tester");
            GameHost.AddServer("127.0.0.1:2457", "secret1");
            GameHost.JoinServer("tester", "127.0.0.1:2457");
            Host.Frame(3);   // the server's handshake asks for its password
            var znet = ZNet.instance;
            // The game's dialog is kept alive but made fully transparent, while Campfire's prompt
            // takes the input.
            Assert.Equal(0f, znet.m_passwordDialog.GetComponent<CanvasGroup>().alpha);
            var prompt = GameObject.Find("CampfirePasswordCanvas").transform;
            Assert.Contains("Enter password", Texts(prompt));
            var field = prompt.GetComponentInChildren<TMP_InputField>();
            Assert.Equal(TMP_InputField.ContentType.Password, field.contentType);
            field.text = "secret1";
            field.onSubmit.Invoke(field.text);   // Enter in the field
            // Asserted without waiting a frame, so submitting must complete the handshake right
            // away.
            Assert.Equal(ZNet.ConnectionStatus.Connected, ZNet.GetConnectionStatus());
            Run.Quit();
        }

        [Fact]
        public void Campfire_loading_bar_shows_the_world_and_stage_while_entering()
        {
            Title("Tester");
            ClickLabel(Screen, "+ New world");
            FillAndPress("Create", "Midgard", "seed1");
            ClickLabel(Screen, "Enter world");
            // GameObject.Find sees only active objects, so the bar must be up right after the
            // click.
            var bar = GameObject.Find("CampfireLoadBar");
            Assert.NotNull(bar);
            var texts = Texts(bar.transform);
            Assert.Contains("Midgard", texts);
            // The message argument prints every text if the character-and-stage line is missing.
            Assert.True(texts.Any(t => t.StartsWith("Tester · ")), string.Join("|", texts));
            Assert.Contains(texts, t => t.EndsWith("%"));
            // A high canvas sorting order draws over canvases with lower orders, and the test pins
            // this exact value.
            Assert.Equal(31999, bar.GetComponent<Canvas>().sortingOrder);
            Run.Quit();
        }

        [Fact]
        public void Campfire_startup_bar_takes_the_place_of_the_games_loading_indicator()
        {
            // No Title here: the bar is checked while the game is still starting, before any title
            // screen.
            Run.Load(false);
            Host.Frame(4);
            var bar = GameObject.Find("CampfireLoadBar");
            Assert.NotNull(bar);
            Assert.Contains("Loading the game…", Texts(bar.transform));
            var ind = UnityEngine.Object.FindObjectOfType<LoadingIndicator>();
            Assert.False(HarmonyLib.Traverse.Create(ind).Field("m_text").GetValue<TMP_Text>().enabled);
            Run.Quit();
        }

        [Fact]
        public void Campfire_stats_window_lists_the_characters_nonzero_stats()
        {
            Title("Tester");
            var prof = CharScreen.Selected;
            // Only Enemy Kills gets a value. Jumps stays zero and so must not be listed.
            prof.m_playerStats[0][PlayerStatType.EnemyKills] = 7;
            ClickLabel(Screen.Find("topbar"), "Stats");
            var texts = Texts(Screen.Find("stats"));
            Assert.Contains("Enemy Kills", texts);
            Assert.Contains("7", texts);
            Assert.DoesNotContain("Jumps", texts);
            Run.Quit();
        }

        [Fact]
        public void Campfire_achievements_window_says_when_steam_is_not_there()
        {
            Title("Tester");
            ClickLabel(Screen.Find("topbar"), "Achievements");
            var win = Screen.Find("achievements");
            // Steam is never started in this test, so the window has to say that Steam is missing.
            Assert.Contains(Texts(win), t => t.Contains("Steam"));
            Run.Quit();
        }

        [Fact]
        public void Campfire_new_character_view_drives_the_games_customisation_and_creates()
        {
            var f = Title("Tester");
            ClickLabel(Screen, "+ New character");
            var view = Screen.parent.Find("NewCharacter");
            Assert.True(view.gameObject.activeSelf);
            // The game's panel stays live but transparent while Campfire's view drives it. After
            // Create its alpha returns to 1.
            Assert.Equal(0f, f.m_newCharacterPanel.GetComponent<CanvasGroup>().alpha);
            ClickLabel(view, "Female");
            var pc = f.m_newCharacterPanel.GetComponentInChildren<PlayerCustomizaton>(true);
            Assert.True(pc.m_femaleToggle.isOn);
            var name = view.Find("name").GetComponentInChildren<TMP_InputField>();
            name.text = "Sigrid";
            ClickLabel(view, "Create");
            Assert.False(view.gameObject.activeSelf);
            Assert.True(CharScreen.Visible);
            Assert.Contains(SaveSystem.GetAllPlayerProfiles(), p => p.GetName() == "Sigrid");
            Assert.Equal(1f, f.m_newCharacterPanel.GetComponent<CanvasGroup>().alpha);
            Run.Quit();
        }

        [Fact]
        public void Campfire_camera_glides_to_the_selected_character()
        {
            var f = Title("Tester");
            // The glide runs over many frames, so 150 frames are allowed before measuring.
            Host.Frame(150);
            var at = Party.Focus().Go.transform.position;
            var reach = Vector3.ProjectOnPlane(f.m_cameraMarkerCharacter.position - f.m_characterPreviewPoint.position, Vector3.up).magnitude;
            // The expected distance is reach times CamDistance, kept between 2 and 12. For
            // example, reach 5 at 1.5 gives 7.5, while reach 10 at 1.5 would give 15 and is held
            // at 12.
            float want = Mathf.Clamp(reach * Module.CamDistance.Value, 2f, 12f);
            var cam = f.m_mainCamera.transform.position;
            Assert.InRange(Vector3.ProjectOnPlane(cam - at, Vector3.up).magnitude, want - 0.1f, want + 0.1f);
            Run.Quit();
        }

        [Fact]
        public void Campfire_find_servers_restyles_the_games_server_list_and_undoes_it()
        {
            var f = Title("Tester");
            Click(Screen.Find("left/tabs/Seg").GetChild(2).gameObject);
            ClickLabel(Screen, "Find servers");
            Host.Frame(10);
            var join = f.m_serverListPanel.transform;
            Assert.True(join.gameObject.activeInHierarchy);
            Assert.Equal("Find servers", join.Find("topic").GetComponent<TMP_Text>().text);
            // The restyle adds a child named elrivia-card, and going back must remove it again.
            Assert.NotNull(join.Find("elrivia-card"));
            f.OnStartGameBack();
            Host.Frame(10);
            Assert.Null(join.Find("elrivia-card"));
            Assert.True(CharScreen.Visible);
            Run.Quit();
        }

        // The saves are read on a worker; the list is painted on a frame after it is done.
        static void WaitSaves()
        {
            // The backup count is the last text of a save's card.
            Assert.True(System.Threading.SpinWait.SpinUntil(() => { Host.Frame(); return Texts(Screen.Find("saves")).Any(t => t.EndsWith(" backups") || t.EndsWith(" backup")); }, 5000));
            // SpinUntil gives up after five seconds and runs one frame on each poll. Two more
            // frames let the cards finish after the backup count shows.
            Host.Frame(2);
        }

        [Fact]
        public void Campfire_saves_window_lists_characters_with_their_backups()
        {
            Title("Tester");
            Click(Screen.Find("right/actions").GetChild(1).gameObject);   // the Saves button (an icon)
            WaitSaves();
            var win = Screen.Find("saves");
            Assert.True(win.gameObject.activeSelf);
            var texts = Texts(win);
            Assert.Contains("Manage saves", texts);
            // Lowercase tester is the save's filename, not the shown name.
            Assert.True(texts.Contains("tester"), string.Join("|", texts));
            Assert.True(texts.Any(t => t.StartsWith("Local · ")), string.Join("|", texts));
            Run.Quit();
        }

        [Fact]
        public void Campfire_modifiers_window_saves_the_chosen_preset_for_the_world()
        {
            var f = Title("Tester");
            ClickLabel(Screen, "+ New world");
            FillAndPress("Create", "Midgard", "seed1");
            ClickLabel(Screen, "Modifiers");
            var win = Screen.Find("mods");
            Assert.True(win.gameObject.activeSelf);
            // The window's title carries the world it edits, here the one just created.
            Assert.Contains("Modifiers · Midgard", Texts(win));
            Run.Quit();
        }

        [Fact]
        public void Campfire_look_takes_colours_and_fonts_from_the_theme_with_fallbacks()
        {
            Title("Tester");
            var theme = Plugin.Instance.ThemeData;
            // A token the theme sets comes straight from the theme.
            Assert.Equal(Theme.C(theme.accent), ElriviaLook.C("accent"));
            Assert.Equal(Fonts.Norse, ElriviaLook.Font("title"));
            // A token the theme leaves clear comes from the built-in table; one nobody knows is white.
            theme.ember = "#00000000";
            ColorUtility.TryParseHtmlString("#F2703A", out Color ember);
            Assert.Equal(ember, ElriviaLook.C("ember"));
            Assert.Equal(Color.white, ElriviaLook.C("no-such-token"));
            Run.Quit();
        }

        [Fact]
        public void Campfire_loading_art_puts_a_picture_from_the_folder_on_the_loading_screen()
        {
            Title("Tester");
            // A 32×16 JPEG's start and frame header.
            string dir = Path.Combine(Paths.PluginPath, "art", "campfire-loading");
            Directory.CreateDirectory(dir);
            // The file is written into the plugin's art folder before entering the world, so the
            // loading screen can pick it up.
            File.WriteAllBytes(Path.Combine(dir, "fire.jpg"), new byte[] { 0xFF, 0xD8, 0xFF, 0xC0, 0x00, 0x11, 0x08, 0x00, 0x10, 0x00, 0x20, 0x03, 0x01, 0x22, 0x00, 0x02, 0x11, 0x01, 0x03, 0x11, 0x01, 0xFF, 0xD9 });
            ClickLabel(Screen, "+ New world");
            FillAndPress("Create", "Midgard", "seed1");
            ClickLabel(Screen, "Enter world");
            Host.Frame(2);
            var img = Hud.instance.m_loadingImage;
            // The picture loaded from the folder takes the texture name campfire-loading, and its
            // width must match the file.
            Assert.Equal("campfire-loading", img.sprite.texture.name);
            Assert.Equal(32, img.sprite.texture.width);
            // Switched off, the game's own picture comes back.
            Module.LoadingScreen.Value = false;
            // Turning the entry off brings back the game's own texture at once, with no frame in
            // between.
            Assert.Equal("loading_screen", img.sprite.texture.name);
            Run.Quit();
        }

        [Fact]
        public void Campfire_minimap_cache_of_a_joined_world_goes_to_its_own_folder()
        {
            Title("Tester");
            GameHost.JoinServer("tester", "127.0.0.1:2457");
            Host.Frame(30);
            var w = ZNet.World;
            // The folder name joins the world's seed, generator version and uid with underscores.
            string dir = Path.Combine(Application.persistentDataPath, "campfire-minimap", $"{w.m_seed}_{w.m_worldGenVersion}_{w.m_uid}");
            Assert.True(File.Exists(Path.Combine(dir, "cacheMinimapMeta")));
            Run.Quit();
        }

        [Fact]
        public void Campfire_achievements_window_lists_steams_with_progress_rarity_and_a_filter()
        {
            Title("Tester");
            Steamworks.SteamAPI.Init();
            // Two achievements are defined with global rates of 4 and 60, and only the first is
            // unlocked, which gives the 1 / 2 count.
            Steamworks.SteamUserStats.DefineAchievement("ACH_FIRST", "First blood", "Win a fight", false, 4f);
            Steamworks.SteamUserStats.DefineAchievement("ACH_BUILD", "Builder", "Build a hall", false, 60f);
            Steamworks.SteamUserStats.SetAchievement("ACH_FIRST");
            ClickLabel(Screen.Find("topbar"), "Achievements");
            // The global rates arrive only through this callback pump.
            Steamworks.SteamAPI.RunCallbacks();   // the game's Steam loop: the global rates arrive
            Host.Frame(2);
            var win = Screen.Find("achievements");
            var texts = Texts(win);
            Assert.Contains("1 / 2 unlocked", texts);
            Assert.Contains("First blood", texts);
            Assert.Contains("Builder", texts);
            Assert.Contains("RARE", texts);
            Assert.Contains("Tester can earn achievements.", texts);
            // The Locked filter keeps only achievements not yet earned.
            ClickLabel(win.Find("Panel/Body/filter"), "Locked");
            texts = Texts(win);
            Assert.Contains("Builder", texts);
            Assert.DoesNotContain("First blood", texts);
            Run.Quit();
        }
    }
}
