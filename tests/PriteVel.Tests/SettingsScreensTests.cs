/*
 * Tests for the settings windows and pages, driven through the pause menu the way a player would
 * use them. Each test enters a world or joins a server, clicks and taps its way to a screen, then
 * checks the labels, transforms or config values the screen should now show. Shared helpers here
 * reach the Controls tab, the unified layout window and the PriteVel config page. Two helpers
 * simulate server sync: one records what a host answers a player asking for its settings, and the
 * other replays that answer from a local server object. Every test ends with Run.Quit so the next
 * one starts over.
 */
using System.Linq;
using PriteVel.Example;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace PriteVel.Tests
{
    // The settings screens and windows: key rows, hover lift, Esc in key capture, grid switches, players page, server lock, trader tooltips.
    public class SettingsScreensTests
    {
        /// <summary>
        /// Wraps the shared click helper and returns the same transform, so a call can be clicked
        /// and kept in one step, as the config row test does with its Key row.
        /// </summary>
        static Transform Click(Transform t) { AchievementsToEquipmentTests.Click(t); return t; }

        // The game's settings window from the pause menu, on its Controls tab.
        static Transform Controls()
        {
            // The world must be entered first, because the pause menu and its Settings entry exist
            // only in game; the waits after each click let the menu and the window build before
            // the next lookup.
            AchievementsToEquipmentTests.Enter(out _);
            GameHost.OpenMenu(); Host.Frame(5);
            Click(AchievementsToEquipmentTests.MenuEntry("Settings"));
            Host.Frame(3);
            // The Controls tab has to be clicked before its content is looked up, and the returned
            // transform is the page under TabContent, not the tab button.
            Click(Settings.instance.transform.Find("Panel/TabButtons/Controls"));
            return Settings.instance.transform.Find("Panel/TabContent/Controls");
        }

        // The key button of the row whose label names the key.
        static Button KeyOf(Transform page, string key) => page.GetComponentsInChildren<Transform>(true)
            .First(r => r.name == "Row Button" && r.Find("Label").GetComponent<TMP_Text>().text.Contains(key)).GetComponentInChildren<Button>(true);

        /// <summary>
        /// Reads the first text under the button, including inactive ones, which is where the bound
        /// key's name is drawn.
        /// </summary>
        static string Shown(Button b) => b.GetComponentInChildren<TMP_Text>(true).text;

        /// <summary>
        /// Clicking a key button starts a bind that waits for the next key; while it waits, every
        /// other key button is made non-interactable, and one tap both sets the key and brings the
        /// others back.
        /// </summary>
        [Fact]
        public void Key_rows_show_their_keys_and_grey_the_others_while_a_bind_waits()
        {
            Transform page = Controls();
            Button jump = KeyOf(page, "jump"), run = KeyOf(page, "run");
            Assert.Equal("Space", Shown(jump));
            Assert.Equal("LeftShift", Shown(run));
            Click(jump.transform);
            Assert.False(run.interactable);
            Input.Tap(KeyCode.J); Host.Frame(2);
            Assert.Equal("J", Shown(jump));
            Assert.True(run.interactable);
            Run.Quit();
        }

        /// <summary>
        /// Esc is the key that cancels a waiting bind, so it must neither be taken as the new key
        /// nor close the window: Settings.instance stays set, jump keeps Space and run can be
        /// clicked again.
        /// </summary>
        [Fact]
        public void Esc_during_a_key_bind_cancels_the_bind_and_the_window_stays()
        {
            Transform page = Controls();
            Button jump = KeyOf(page, "jump");
            Click(jump.transform);
            Input.Tap(KeyCode.Escape); Host.Frame(2);
            Assert.NotNull(Settings.instance);
            Assert.Equal("Space", Shown(jump));
            Assert.True(KeyOf(page, "run").interactable);
            Run.Quit();
        }

        /// <summary>
        /// The mods page is reached from its own pause-menu entry; the extra name passed to Enter
        /// goes with that.
        /// </summary>
        [Fact]
        public void A_hovered_mod_tab_lifts_from_its_own_place_and_a_click_there_opens_that_mod()
        {
            AchievementsToEquipmentTests.Enter(out _, "Jewelcrafting");
            GameHost.OpenMenu(); Host.Frame(5);
            Click(AchievementsToEquipmentTests.MenuEntry("elrivia-Mods"));
            Host.Frame(2);
            Transform page = GameObject.Find("ModsPage").transform;
            var tab = (RectTransform)page.Find("NavView/Nav/PriteVel");
            // The click point is taken while the tab is at rest, so the later click lands where
            // the tab was, not where it lifted to.
            Vector2 rest = tab.anchoredPosition, at = AchievementsToEquipmentTests.At(tab);
            // FrameFor(0.3f) gives the hover movement time to finish; the tab should then sit 6
            // units to the right of its rest position.
            EventSystem.PointAt(at); Host.FrameFor(0.3f);
            Assert.Equal(rest + new Vector2(6, 0), tab.anchoredPosition);
            // Pointing at the screen origin moves off the tab, and after the same wait it must be
            // back exactly at rest.
            EventSystem.PointAt(Vector2.zero); Host.FrameFor(0.3f);
            Assert.Equal(rest, tab.anchoredPosition);
            EventSystem.Click(at); Host.Frame(2);
            Assert.Contains("Automation", CampfireScreenTests.Texts(page.Find("View/Content")));
            Run.Quit();
        }

        /// <summary>
        /// Like the Controls tab, a config row waiting for a key must treat Esc as a cancel: the
        /// page stays open, the typed search is kept, and the bound key is still F in both the
        /// setting and the row.
        /// </summary>
        [Fact]
        public void Esc_while_a_config_row_waits_for_a_key_cancels_and_keeps_the_key_and_the_search()
        {
            AchievementsToEquipmentTests.Enter(out _);
            GameHost.OpenMenu(); Host.Frame(5);
            Click(AchievementsToEquipmentTests.MenuEntry("elrivia-PriteVel"));
            Host.Frame(2);
            Transform page = GameObject.Find("ElriviaPage").transform;
            // The first input field on the page is the search box; typing the setting name filters
            // the content so that a single Key row is left under View/Content.
            var search = page.GetComponentsInChildren<TMP_InputField>(true).First();
            search.text = "pinkey"; Host.Frame(2);
            Transform key = Click(page.Find("View/Content/Key"));
            Assert.Equal("Press a key…", key.GetComponentInChildren<TMP_Text>().text);
            Input.Tap(KeyCode.Escape); Host.Frame(2);
            Assert.NotNull(ConfigPage.Open);
            Assert.Equal("pinkey", search.text);
            Assert.Equal(KeyCode.F, Extras.PinKey.Value.MainKey);
            Assert.Equal("F", page.Find("View/Content/Key").GetComponentInChildren<TMP_Text>().text);
            Run.Quit();
        }

        // The unified settings window, as the config page's "All other settings" opens it from the pause menu.
        internal static Transform Unified()
        {
            GameHost.OpenMenu(); Host.Frame(5);
            Click(AchievementsToEquipmentTests.MenuEntry("elrivia-PriteVel"));
            Host.Frame(2);
            Transform nav = GameObject.Find("ElriviaPage").transform.Find("NavView");
            EventSystem.Scroll(AchievementsToEquipmentTests.At(nav), new Vector2(0, -1)); Host.Frame(2);   // down to the end of the tabs
            Click(nav.Find("Nav/LayoutMode"));
            return GameObject.Find("elrivia-layout-options").transform;
        }

        // The control drawn just before the row label that reads so.
        static Transform Before(Transform content, string label) =>
            content.GetChild(content.Cast<Transform>().First(t => t.GetComponent<TMP_Text>()?.text == label).GetSiblingIndex() - 1);

        [Fact]
        public void The_grid_and_snapping_chosen_in_the_unified_window_come_back_with_the_character_in_layout_mode_too()
        {
            AchievementsToEquipmentTests.Enter(out _);
            Transform window = Unified(), content = window.Find("View/Content");
            // A small downward scroll, just enough to bring the grid rows into view so their
            // controls can take clicks.
            EventSystem.Scroll(AchievementsToEquipmentTests.At(content.parent), new Vector2(0, -0.05f)); Host.Frame(2);   // the grid rows into view
            // The grid switch toggles whatever the character already has, so the value is read
            // first and the expected result is its negation.
            bool grid = LayoutStore.Data.grid;
            Click(Before(content, "Show the grid"));
            var track = (RectTransform)content.Find("Grid sizeSlider");
            var c = new Vector3[4];
            track.GetWorldCorners(c);
            // GetWorldCorners fills bottom-left first and top-right third, so this clicks across
            // the track at its vertical middle. For a slider from 8 to 64 the span is 56, so 24/56
            // of the width lands on 8 + 24 = 32.
            EventSystem.Click(new Vector2(c[0].x + (c[2].x - c[0].x) * 24 / 56, (c[0].y + c[2].y) / 2)); Host.Frame(2);   // 32 on the 8 to 64 slider
            Click(Before(content, "Snap to other pieces and the screen's centre"));
            Click(window.Find("Close"));

            // Logged out and in again, the window's choices are the character's, and Layout mode shows them.
            GameHost.LeaveWorld(); Host.Frame(30);
            GameHost.EnterWorld("Tester", "Example"); Host.Frame(60);
            // All three are compared as one tuple: the grid toggled, a size of 32 from the slider
            // click, and piece snapping off after its switch was clicked.
            Assert.Equal((!grid, 32, false), (LayoutStore.Data.grid, LayoutStore.Data.gridSize, LayoutStore.Data.snapPieces));
            // Unified is called again because the window was closed; its LayoutMode button opens
            // the layout bar, whose texts must show the same three choices.
            Click(Unified().Find("LayoutMode")); Host.Frame(3);
            string[] bar = CampfireScreenTests.Texts(GameObject.Find("elrivia-layout-bar").transform);
            Assert.Contains(!grid ? "Grid: on" : "Grid: off", bar);
            Assert.Contains("32", bar);
            Assert.Contains("No snapping", bar);
            Run.Quit();
        }

        /// <summary>
        /// Back and Esc must both close the players page and give control back to the pause menu,
        /// with its dialog active and its root CanvasGroup interactable again.
        /// </summary>
        [Fact]
        public void Back_or_Esc_on_the_players_page_returns_to_the_pause_menu_entries()
        {
            AchievementsToEquipmentTests.Enter(out _);
            GameHost.OpenMenu(); Host.Frame(5);
            Transform players = AchievementsToEquipmentTests.MenuEntry("CurrentPlayers");
            // FrameFor(0.6f) gives the players page time to open before its Back button is looked
            // up under the root canvas.
            Click(players); Host.FrameFor(0.6f);
            Click(Root.Canvas.transform.Find("elrivia-players/List/Back"));
            Assert.True(Menu.instance.m_menuDialog.gameObject.activeInHierarchy);
            Assert.True(Menu.instance.m_root.GetComponent<CanvasGroup>().interactable);
            Click(players); Host.FrameFor(0.6f);
            Assert.True(PlayersPage.Open);
            Input.Tap(KeyCode.Escape); Host.Frame(2);
            Assert.False(PlayersPage.Open);
            Assert.True(Menu.instance.m_menuDialog.gameObject.activeInHierarchy);
            Assert.True(Menu.instance.m_root.GetComponent<CanvasGroup>().interactable);
            Run.Quit();
        }

        // A new player joins a server from the title screen; the server answers the player's request for its settings with the state given.
        static ZRoutedRpc Join(System.Func<ZPackage> state)
        {
            // Starts from the title screen, with no world entered: it waits until FejdStartup
            // exists, makes a character and joins a server through the game's own join path.
            AchievementsToEquipmentTests.Fresh();
            Run.Load(false);
            Host.FrameUntil(() => FejdStartup.instance != null); Host.Frame(30);
            GameHost.CreateCharacter("Tester"); Host.Frame(10);
            GameHost.JoinServer("tester", "127.0.0.1:2457");
            // The client is the RPC instance the join created. A second ZRoutedRpc is built here
            // as the server side, and the static instance is then set back to the client so the
            // game keeps sending through it.
            ZRoutedRpc client = ZRoutedRpc.instance, server = new ZRoutedRpc(true, 99L);
            ZRoutedRpc.instance = client;
            // The handler calls state() on each request and sends the result to whoever asked, so
            // a caller can pass a package it only gets later.
            server.Register<ZPackage>("elrivia.ui ConfigSync", (from, _) => server.InvokeRoutedRPC(from, "elrivia.ui ConfigSync", state()));
            Host.Frame(60);
            // The update wizard and the what's-new panel are dismissed after joining so neither
            // covers the pause menu the tests open next.
            UpdateWizard.Choose(UpdateWizard.Path.Minimal);
            WhatsNew.Dismiss();
            Host.Frame(20);
            // The caller must Close the returned server once done.
            return server;
        }

        [Fact]
        public void On_a_locked_server_the_unified_window_shows_the_shared_settings_as_the_servers()
        {
            // The server's settings, locked.
            ZRoutedRpc server = Join(() =>
            {
                var state = new ZPackage();
                // The reply is written field by field in a fixed order (a byte, a version string,
                // a string, a bool and an int), and the reader takes them back in that same order.
                state.Write((byte)2); state.Write("0.5.1"); state.Write(""); state.Write(true); state.Write(0);
                return state;
            });
            Transform window = Unified();
            // Among the window's children named Kind, the one whose texts include Other is clicked
            // to switch to that group of settings.
            Click(window.Cast<Transform>().First(k => k.name == "Kind" && CampfireScreenTests.Texts(k).Contains("Other")));
            Transform content = window.Find("View/Content");
            Transform label = content.Cast<Transform>().First(t => t.GetComponent<TMP_Text>()?.text == "Smelters");
            // The child just after the Smelters label is named Server, where an unlocked row would
            // have its own control.
            Assert.Equal("Server", content.GetChild(label.GetSiblingIndex() + 1).name);
            Assert.Contains("Set by the server while you're on it", string.Join("|", CampfireScreenTests.Texts(content)));
            server.Close();
            Run.Quit();
        }

        // What a world whose .cfg holds these lines answers a player who joins and asks for its settings: hosted by a player, or
        // on a dedicated server (Plugin.Headless is read once per process, so that PriteVel is a copy of its own, loaded from memory).
        static ZPackage Answer(string cfg, bool dedicated)
        {
            // Each call gets a new folder under the temp path, named by a fresh Guid, with only
            // this elrivia.ui.cfg in its BepInEx config folder.
            AchievementsToEquipmentTests.Fresh();
            Run.Root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "pritevel-" + System.Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(Run.Root, "BepInEx", "config"));
            System.IO.File.WriteAllText(System.IO.Path.Combine(Run.Root, "BepInEx", "config", "elrivia.ui.cfg"), cfg);
            ZPackage state = null;
            // Run.Root and Run.Script are reset in finally, so a failed load does not leave the
            // next test pointing at this folder.
            Run.Script = dedicated;
            try
            {
                Run.Load(dedicated);
                if (dedicated) { GameHost.StartDedicated("Example"); Host.Frame(10); }
                else Run.EnterWorld(out _);
                // A second ZRoutedRpc plays the joining player; the static instance is set back to
                // the host's so the host answers as in game.
                ZRoutedRpc host = ZRoutedRpc.instance, joined = new ZRoutedRpc(false, 777L);
                ZRoutedRpc.instance = host;
                // The joining side's handler keeps the last package it gets, and that package is
                // what the method returns.
                joined.Register<ZPackage>("elrivia.ui ConfigSync", (_, pkg) => state = pkg);
                var ask = new ZPackage();
                // The request carries a byte and the version string "0.5.1".
                ask.Write((byte)1); ask.Write("0.5.1");
                joined.InvokeRoutedRPC(host.GetUID(), "elrivia.ui ConfigSync", ask);
                joined.Close();
                Run.Quit();
            }
            finally { Run.Root = null; Run.Script = false; }
            // Stays null if no answer reached the handler before the joining side was closed.
            return state;
        }

        // The PriteVel page's To chests and pin icon rows read "Set by the server", Off, with no switch.
        static void ServerHoldsBothOff()
        {
            // For each setting, the search box is filled with its key so that only that row shows;
            // the row must carry the server notice and a Server text reading Off, and have no
            // Switch child.
            GameHost.OpenMenu(); Host.Frame(5);
            Click(AchievementsToEquipmentTests.MenuEntry("elrivia-PriteVel")); Host.Frame(2);
            Transform page = GameObject.Find("ElriviaPage").transform;
            foreach (string key in new[] { "tochestsbutton", "sharepinicons" })
            {
                page.GetComponentsInChildren<TMP_InputField>(true).First().text = key; Host.Frame(2);
                Transform content = page.Find("View/Content");
                Assert.Contains(CampfireScreenTests.Texts(content), t => t.Contains("Set by the server while you're on it"));
                Assert.Equal("Off", content.Find("Server").GetComponent<TMP_Text>().text);
                Assert.Null(content.Find("Switch"));
            }
        }

        [Fact]
        public void A_hosts_shared_chest_and_map_settings_hold_for_a_player_who_joins_until_they_leave()
        {
            // The host's .cfg turns To chests and shared pin icons off; LockConfiguration stays on.
            ZPackage state = Answer("[Chests]\nToChestsButton = false\n[Map]\nSharePinIcons = false\n", false);

            // The joining player's own game, with its own defaults, on a server that answers as that host did.
            ZRoutedRpc server = Join(() => state);
            ServerHoldsBothOff();
            // While on the server, the values read in code are the host's as well, not just the
            // labels.
            Assert.False(Extras.ToChestsButton.Value || Extras.SharePinIcons.Value);

            // Back in a world of their own, the player's own values.
            server.Close();
            GameHost.LeaveWorld(); Host.Frame(30);
            GameHost.EnterWorld("Tester", "Example"); Host.Frame(60);
            Assert.True(Extras.ToChestsButton.Value && Extras.SharePinIcons.Value);
            Run.Quit();
        }

        [Fact]
        public void A_dedicated_servers_locked_chest_and_map_settings_hold_for_a_player_who_joins_until_they_leave()
        {
            // The server's .cfg turns To chests and shared pin icons off and locks them.
            ZPackage state = Answer("[Chests]\nToChestsButton = false\n[Map]\nSharePinIcons = false\n[Server]\nLockConfiguration = true\n", true);

            // The player's own game, both on in its .cfg, on a server that answers as that one did.
            bool ToChests() => InventoryGui.instance.m_player.GetComponentsInChildren<RectTransform>(true).Any(r => r.name == "Icon-to-chest");
            ZRoutedRpc server = Join(() => state);
            // Tab opens the inventory to check the icon, and the second tap closes it again before
            // the pause menu is opened.
            Input.Tap(KeyCode.Tab); Host.Frame(10);
            Assert.False(ToChests());
            Input.Tap(KeyCode.Tab); Host.Frame(10);
            ServerHoldsBothOff();

            // Back in a world of their own, the player's own values.
            server.Close();
            GameHost.LeaveWorld(); Host.Frame(30);
            GameHost.EnterWorld("Tester", "Example"); Host.Frame(60);
            Input.Tap(KeyCode.Tab); Host.Frame(10);
            // Back in their own world, the icon returns and the shared pin icons setting reads on
            // again.
            Assert.True(ToChests() && Extras.SharePinIcons.Value);
            Run.Quit();
        }

        /// <summary>
        /// The club and the sword get one damage type each, 12 blunt and 35 slash, and the club is
        /// equipped, so the card for the sword has a weapon in hand to compare with.
        /// </summary>
        [Fact]
        public void Pointing_at_a_ware_in_the_trader_window_shows_its_item_card_compared_with_the_weapon_in_hand()
        {
            Player p = AchievementsToEquipmentTests.Enter(out _);
            var club = WorldSession.AddItemPrefab("Club", "$item_club", ItemDrop.ItemData.ItemType.OneHandedWeapon).GetComponent<ItemDrop>();
            var sword = WorldSession.AddItemPrefab("SwordBronze", "$item_swordbronze", ItemDrop.ItemData.ItemType.OneHandedWeapon).GetComponent<ItemDrop>();
            club.m_itemData.m_shared.m_damages.m_blunt = 12;
            sword.m_itemData.m_shared.m_damages.m_slash = 35;
            p.EquipItem(p.GetInventory().AddItem("Club", 1, 1, 0, 0L, ""));
            // The trader object is a bare GameObject under the prefab root, with a ZNetView and a
            // Trader whose only ware is the sword at a price of 30.
            var pf = new GameObject("Haldor");
            pf.transform.SetParent(WorldSession.PrefabRoot, false);
            pf.AddComponent<ZNetView>();
            pf.AddComponent<Trader>().m_items.Add(new Trader.TradeItem { m_prefab = sword, m_price = 30 });
            WorldSession.AddPrefab(pf);
            // Using the trader spawned 3 units ahead of the player opens the store window, and the
            // first Tile under it is the sword.
            AchievementsToEquipmentTests.Use(p, WorldSession.Spawn("Haldor", p.transform.position + Vector3.forward * 3f), false);
            Transform tile = Root.Canvas.transform.Find("elrivia-store").GetComponentsInChildren<Transform>().First(t => t.name == "Tile");
            EventSystem.PointAt(AchievementsToEquipmentTests.At(tile)); Host.Frame(10);
            // The texts of the item card are joined with '|' so one Contains check can search them
            // all.
            string card = string.Join("|", CampfireScreenTests.Texts(GameObject.Find("elrivia-itemtip").transform));
            Assert.Contains("[item_swordbronze]", card);
            Assert.Contains("Compared with your [item_club]", card);
            // The card must also come up without the one-time failure message in the log.
            Assert.False(EsToPinsTests.Logged("failed (reported once)"));
            Run.Quit();
        }
    }
}
