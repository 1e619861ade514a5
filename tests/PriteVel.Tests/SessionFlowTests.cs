/*
 * Drives the running game through its own flows and checks what the Elrivia layer adds on top of
 * them: pickup and biome notices, hit numbers, the save and connection badge, the server browser,
 * the dock gauge, cheat flags, relogs and grave pickup. Each test gets into a world or the title
 * screen, advances time with the Host frame helpers, asserts on objects found by name and ends
 * with Run.Quit. Shared helpers such as Enter, Give, Count and Click come from
 * AchievementsToEquipmentTests through the static using. The other helpers come from sibling test
 * classes.
 */
using System.Linq;
using Elrivia.Campfire;
using PriteVel;
using PriteVel.Example;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;
using static PriteVel.Tests.AchievementsToEquipmentTests;

namespace PriteVel.Tests
{
    /// <summary>The jobs that start from the game's own flows: its notices, the HUD's gauges, console cheats, relogs and graves.</summary>
    public class SessionFlowTests
    {
        /// <summary>
        /// Reads the badge under the object named "elrivia-save" and returns its "T" label, or null
        /// when the object is missing or faded to alpha 0. A hidden badge therefore fails any
        /// assertion that expects a string.
        /// </summary>
        static string Badge()
        {
            var b = GameObject.Find("elrivia-save");
            return b != null && b.GetComponent<CanvasGroup>().alpha > 0f ? b.transform.Find("T").GetComponent<TMP_Text>().text : null;
        }

        // ----------------------------------------------------------------- notices ---

        [Fact]
        public void Picking_up_a_new_item_shows_its_card_and_the_recipe_it_opens()
        {
            Player p = Enter(out _);
            // A Resin material and a Torch are registered, plus a recipe whose only requirement is
            // Resin. Picking Resin up should then reveal that recipe, so the torch's name must
            // appear among the unlock cards.
            WorldSession.AddItemPrefab("Resin", "$item_resin", ItemDrop.ItemData.ItemType.Material, 50, 0.3f);
            var torch = WorldSession.AddItemPrefab("Torch", "$item_torch", ItemDrop.ItemData.ItemType.Torch).GetComponent<ItemDrop>();
            var r = ScriptableObject.CreateInstance<Recipe>();
            r.m_item = torch;
            r.m_resources = new[] { new Piece.Requirement { m_resItem = ZNetScene.instance.GetPrefab("Resin").GetComponent<ItemDrop>() } };
            ObjectDB.instance.m_recipes.Add(r);
            Localization.instance.AddWord("item_resin", "Resin");
            Localization.instance.AddWord("item_torch", "Torch");
            // Resin is spawned at the player's feet and given 1.5 seconds to be picked up and to
            // show its cards.
            WorldSession.Spawn("Resin", p.transform.position);
            Host.FrameFor(1.5f);
            // Every text under every "elrivia-unlock" child of the canvas is gathered, so the item
            // card and the recipe card may be separate objects.
            var cards = Root.Canvas.transform.Cast<Transform>().Where(t => t.name == "elrivia-unlock").SelectMany(CampfireScreenTests.Texts).ToList();
            Assert.Contains("Resin", cards);
            Assert.Contains("Torch", cards);
            Run.Quit();
        }

        [Fact]
        public void Entering_a_new_biome_shows_its_banner()
        {
            Player p = Enter(out _);
            // Points are sampled every 200 units along x, from 200 up to 20000, and the first one
            // outside Meadows is taken. First throws if all hundred samples are Meadows.
            Vector3 far = Enumerable.Range(1, 100).Select(i => new Vector3(i * 200f, 0f, 0f))
                .First(v => WorldGenerator.instance.GetBiome(v) != Heightmap.Biome.Meadows);
            // Builds the expected banner text from the biome's token. For example, BlackForest
            // becomes "$biome_blackforest", which is localized and then upper-cased.
            string name = Localization.instance.Localize("$biome_" + WorldGenerator.instance.GetBiome(far).ToString().ToLowerInvariant()).ToUpperInvariant();
            p.TeleportTo(far, Quaternion.identity, true);
            // The null-conditional lets the wait keep polling while the banner object does not
            // exist yet.
            Assert.True(Host.FrameUntil(() => GameObject.Find("elrivia-biome")?.transform.Find("Name").GetComponent<TMP_Text>().text == name));
            Run.Quit();
        }

        [Fact]
        public void A_hit_taken_shows_a_red_number()
        {
            Player p = Enter(out _);
            var hit = new HitData { m_point = p.GetCenterPoint() };
            // A plain 7 slash hit is expected to show as the text "7". First throws if no label
            // with that text exists.
            hit.m_damage.m_slash = 7f;
            p.Damage(hit);
            var label = DamageText.instance.GetComponentsInChildren<TMP_Text>().First(t => t.text == "7");
            Assert.Same(Fonts.Norse, label.font);
            Color health = Theme.C(Plugin.Instance.ThemeData.health);
            // Only red, green and blue are compared, so a fading alpha on the label cannot fail
            // the check.
            Assert.Equal(new Vector3(health.r, health.g, health.b), new Vector3(label.color.r, label.color.g, label.color.b));
            Run.Quit();
        }

        [Fact]
        public void Saving_from_the_menu_shows_the_badge_while_writing_then_world_saved()
        {
            Enter(out _);
            // Five frames let the pause menu open before its save button is clicked.
            GameHost.OpenMenu(); Host.Frame(5);
            Click(Menu.instance.m_saveButton.transform);
            // Three frames in, the badge should still report the write in progress. After a
            // further 1.2 seconds it should report the finished save.
            Host.Frame(3);
            Assert.Equal("Saving world…", Badge());
            Host.FrameFor(1.2f);
            Assert.Equal("World saved", Badge());
            // the game's own line is swallowed
            Assert.DoesNotContain(Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None), t => t.gameObject.activeInHierarchy && t.text.Contains(Localization.instance.Localize("$msg_worldsaved")));
            Run.Quit();
        }

        [Fact]
        public void A_slow_server_shows_a_connection_problem()
        {
            Run.Load(false);
            Host.FrameUntil(() => FejdStartup.instance != null);
            // A server is joined from the start screen and given 30 frames to connect. A ping of 2
            // is then forced, and the badge should switch to the connection warning.
            GameHost.JoinServer("tester", "127.0.0.1:2457");
            Host.Frame(30);
            ZNet.instance.SetServerPing(2f);
            Host.Frame(20);
            Assert.Equal("Connection problem", Badge());
            Run.Quit();
        }

        [Fact]
        public void Two_servers_each_show_their_own_map_from_the_cache()
        {
            Run.Load(false);
            Host.FrameUntil(() => FejdStartup.instance != null);
            GameHost.AddServer("127.0.0.1:2457", "");
            GameHost.AddServer("127.0.0.1:2458", "");
            // Leaves any world that is already open before joining, then returns the minimap's
            // pixels for that server.
            Color32[] Join(string address)
            {
                if (Player.m_localPlayer != null) { GameHost.LeaveWorld(); Host.Frame(30); }
                GameHost.JoinServer("tester", address);
                Host.Frame(30);
                return Minimap.instance.m_mapTexture.GetPixels32();
            }
            // Joining a, then b, then a again shows that the two servers' maps differ and that
            // rejoining a restores identical pixels. The log line confirms the second load of a
            // came from the cache.
            Color32[] a = Join("127.0.0.1:2457");
            Assert.NotEqual(a, Join("127.0.0.1:2458"));
            Assert.Equal(a, Join("127.0.0.1:2457"));
            Assert.True(EsToPinsTests.Logged("minimap loaded from cache"));
            Run.Quit();
        }

        [Fact]
        public void The_server_browsers_tabs_light_under_the_pointer_its_search_takes_typing_and_back_returns_to_the_title()
        {
            FejdStartup f = CampfireScreenTests.Title("Tester");
            // The third segment of the title's tab strip is opened before its "Find servers"
            // control is clicked.
            CampfireScreenTests.Click(CharScreen.Root.Find("left/tabs/Seg").GetChild(2).gameObject);
            CampfireScreenTests.Click(CampfireScreenTests.Control(CharScreen.Root, "Find servers"));
            Host.Frame(10);
            Transform join = f.m_serverListPanel.transform;
            EventSystem.PointAt(CampfireScreenTests.Mid(join.Find("ServerListTabCommunity").gameObject));
            Host.Frame(2);
            // Color multiplication scales all four channels, so the hovered tab's alpha is raised
            // by 1.25 too. The Friends tab keeping the plain colour shows that only the tab under
            // the pointer lights.
            Assert.Equal(CampfireUi.C("raised") * 1.25f, join.Find("ServerListTabCommunity").GetComponent<UnityEngine.UI.Image>().color);
            Assert.Equal(CampfireUi.C("raised"), join.Find("ServerListTabFriends").GetComponent<UnityEngine.UI.Image>().color);
            CampfireScreenTests.Click(join.Find("FilterField").gameObject);
            Input.Type("valhalla"); Host.Frame(2);
            Assert.Equal("valhalla", join.Find("FilterField").GetComponent<TMP_InputField>().text);
            CampfireScreenTests.Click(join.Find("Back").gameObject);
            // Back must close the server list and bring the character screen back.
            Assert.False(join.gameObject.activeInHierarchy);
            Assert.True(CharScreen.Visible);
            Run.Quit();
        }

        // ------------------------------------------------------------------ gauges ---

        [Fact]
        public void The_dock_shows_the_adrenaline_gauge_only_with_a_trinket_worn()
        {
            Player p = Enter(out _);
            // GetComponentsInChildren skips inactive objects by default, so a hidden gauge counts
            // as zero.
            int Gauges() => Root.Canvas.GetComponentsInChildren<RectTransform>().Count(t => t.name == "Gauge");
            Host.Frame(5);
            Assert.Equal(0, Gauges());
            var trinket = Give(p.GetInventory(), "TrinketBronze", 1, 3, 1, 1, 1f, ItemDrop.ItemData.ItemType.Trinket);
            p.UseItem(p.GetInventory(), trinket, true);
            Host.Frame(5);
            Assert.Equal(1, Gauges());
            Run.Quit();
        }

        // ------------------------------------------------------------------ cheats ---

        [Fact]
        public void Cheats_typed_in_the_console_raise_their_flags()
        {
            Enter(out _);
            // F5 opens the console before the commands are typed. Each command is typed, then
            // submitted with Return one frame later.
            Input.Tap(KeyCode.F5); Host.Frame(2);
            foreach (string command in new[] { "devcommands", "god", "ghost", "fly", "nocost" })
            {
                Input.Type(command); Host.Frame(1);
                Input.Tap(KeyCode.Return); Host.Frame(1);
            }
            Host.FrameFor(0.3f);
            // Inactive objects are included so the flag "God" is found even while hidden. Its
            // parent is taken as the strip that holds all the flags.
            var strip = Object.FindObjectsByType<RectTransform>(FindObjectsInactive.Include, FindObjectsSortMode.None).First(t => t.name == "Flag-God").parent;
            // Flag names are display labels, so the command "nocost" maps to "No cost".
            foreach (string flag in new[] { "God", "Ghost", "Fly", "No cost", "Devcommands" })
                Assert.True(strip.Find("Flag-" + flag).gameObject.activeInHierarchy);
            Run.Quit();
        }

        // ---------------------------------------------------------------- sessions ---

        [Fact]
        public void What_a_character_carries_comes_back_in_a_later_world()
        {
            Enter(out _);
            GameHost.LeaveWorld(); Host.Frame(30);
            Player p = GameHost.EnterWorld("Tester", "Other"); Host.Frame(30);
            // The 20 Wood carried after Enter must still be in the inventory in the world "Other".
            Assert.Equal(20, Count(p.GetInventory(), "Wood"));
            Run.Quit();
        }

        [Fact]
        public void Each_character_logging_in_after_a_logout_from_the_menu_gets_the_HUD_and_Esc_still_hides_it()
        {
            Enter(out _);
            // The first character's grid size is changed in the unified window.
            Transform window = SettingsScreensTests.Unified(), content = window.Find("View/Content");
            EventSystem.Scroll(At(content.parent), new Vector2(0, -0.05f)); Host.Frame(2);   // the grid rows into view
            var c = new Vector3[4];
            ((RectTransform)content.Find("Grid sizeSlider")).GetWorldCorners(c);
            // The slider spans 56 steps from 8 to 64. Clicking 24/56 of the way across, at
            // mid-height, lands on 8 + 24 = 32.
            EventSystem.Click(new Vector2(c[0].x + (c[2].x - c[0].x) * 24 / 56, (c[0].y + c[2].y) / 2)); Host.Frame(2);   // 32 on the 8 to 64 slider
            Click(window.Find("Close"));
            // The HUD is captured before the loop, so the first pass compares the new HUD against
            // the first character's.
            Transform hud = Root.Canvas.transform.Find("Hud");
            // Esc > Logout > Yes, then a second character (a new one, through the wizard), then the first again.
            foreach (string character in new[] { "Second", "Tester" })
            {
                Input.Tap(KeyCode.Escape); Host.Frame(5);
                Click(MenuEntry("Logout"));
                Click(MenuEntry("LogoutConfirm").Find("dialog/Button_yes"));
                Host.Frame(30);
                GameHost.EnterWorld(character, "Example"); Host.Frame(60);
                // A new character may be shown the update wizard. It is minimized so it does not
                // cover the HUD.
                if (UpdateWizard.Visible) Click(GameObject.Find("elrivia-update-wizard").transform.Find("Card/Btn-min"));
                Host.Frame(10);
                Assert.False(EsToPinsTests.Logged("failed"));
                // The left argument is read before the assignment runs, so it holds the previous
                // HUD while hud moves on to the current one.
                Assert.NotSame(hud, hud = Root.Canvas.transform.Find("Hud"));   // built again for this character
                Assert.True(hud.gameObject.activeSelf);
                // Esc must toggle both the HUD's active state and the game HUD's root alpha, and a
                // second Esc must restore both.
                Input.Tap(KeyCode.Escape); Host.Frame(5);
                Assert.False(hud.gameObject.activeSelf);
                Assert.Equal(0f, Hud.instance.m_rootObject.GetComponent<CanvasGroup>().alpha);
                Input.Tap(KeyCode.Escape); Host.Frame(5);
                Assert.True(hud.gameObject.activeSelf);
                Assert.Equal(1f, Hud.instance.m_rootObject.GetComponent<CanvasGroup>().alpha);
            }
            Run.Quit();
        }

        [Fact]
        public void Walking_into_the_grave_after_respawning_takes_it_all_back_and_rewears_the_gear()
        {
            Player p = Enter(out _);
            // Grave touch is enabled so that walking into the grave collects it.
            Cfg.GraveTouch.Value = true;
            var helmet = Give(p.GetInventory(), "HelmetLeather", 1, 0, 1, 1, 1f, ItemDrop.ItemData.ItemType.Helmet);
            p.UseItem(p.GetInventory(), helmet, true);
            // Seven stacks of 5 Stone, in columns 1 to 7 of row 2, make the 35 Stone checked after
            // respawn.
            for (int x = 1; x < 8; x++) Give(p.GetInventory(), "Stone", 5, x, 2);
            var hit = new HitData { m_point = p.GetCenterPoint() };
            // A 1000 blunt hit kills the character and moves everything it carried into the grave.
            hit.m_damage.m_blunt = 1000f;
            p.Damage(hit);
            Assert.Equal(0, p.GetInventory().NrOfItems());   // all of it in the grave
            // The game brings the character back where it started, by its grave.
            Assert.True(Host.FrameUntil(() => Player.m_localPlayer != null && Player.m_localPlayer != p, 900));
            p = Player.m_localPlayer;
            // One second lets the respawned character reach the grave and take its contents.
            Host.FrameFor(1f);
            Assert.Equal(20, Count(p.GetInventory(), "Wood"));
            Assert.Equal(35, Count(p.GetInventory(), "Stone"));
            // The helmet is looked up by its token to confirm it is worn again, not just back in
            // the bag.
            Assert.True(p.IsItemEquiped(p.GetInventory().GetItem("$item_helmetleather")));
            Run.Quit();
        }
    }
}
