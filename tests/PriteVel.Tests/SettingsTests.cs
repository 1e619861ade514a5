/*
 * Tests that settings changed during a running session take effect at once where their work is
 * done: the interface as a whole, the compass, map pin grouping, chest hover cards, storage
 * buttons and their keys, key hints, and the build page's remembered tab. Each test enters a
 * world, checks the default behaviour, flips one config value, waits a few frames, and checks that
 * the screen or inventories follow. Small helpers find the HUD under the PriteVel canvas and the
 * icons in the inventory header.
 */
using System.Linq;
using BepInEx.Configuration;
using PriteVel.Example;
using TMPro;
using UnityEngine;
using Xunit;
using static PriteVel.Tests.AchievementsToEquipmentTests;

namespace PriteVel.Tests
{
    /// <summary>Settings a user changes in a running session, each read where its work is done.</summary>
    public class SettingsTests
    {
        static Transform Hud() => GameObject.Find("PriteVel").transform.Find("Hud");

        /// <summary>
        /// The header is looked for under the inventory's player panel, inactive parts included, by
        /// its name elrivia-header.
        /// </summary>
        static Transform Header() => InventoryGui.instance.m_player.GetComponentsInChildren<RectTransform>(true).First(r => r.name == "elrivia-header");

        /// <summary>
        /// Header icons are named "Icon-" plus the icon's name, for example Icon-to-chest.
        /// </summary>
        static bool HasIcon(string icon) => Header().GetComponentsInChildren<RectTransform>(true).Any(r => r.name == "Icon-" + icon);

        [Fact]
        public void Enabled_off_gives_the_games_interface_back_and_the_toggle_key_brings_ours_again()
        {
            Enter(out _);
            var canvas = GameObject.Find("PriteVel");
            // While the interface is on, the game's health panel is hidden by a CanvasGroup at
            // alpha 0.
            Assert.Equal(0f, global::Hud.instance.m_healthPanel.GetComponent<CanvasGroup>().alpha);
            Extras.Enabled.Value = false;
            Host.Frame(3);
            Assert.False(canvas.activeSelf);
            // Compared with == rather than Assert.Null, because a destroyed Unity object compares
            // equal to null only through Unity's own operator.
            Assert.True(global::Hud.instance.m_healthPanel.GetComponent<CanvasGroup>() == null);
            GameHost.OpenInventory(); Host.Frame(5);
            Assert.True(InventoryGui.instance.m_player.Find("elrivia-frame") == null);
            GameHost.CloseInventory(); Host.Frame(3);

            // The toggle key is set to F7 before the tap, so the test does not depend on whatever
            // key was bound before.
            Extras.ToggleKey.Value = new KeyboardShortcut(KeyCode.F7);
            Input.Tap(KeyCode.F7); Host.Frame(3);
            Assert.True(Extras.Enabled.Value);
            Assert.True(canvas.activeSelf);
            Assert.Equal(0f, global::Hud.instance.m_healthPanel.GetComponent<CanvasGroup>().alpha);
            GameHost.OpenInventory(); Host.Frame(5);
            Assert.NotNull(InventoryGui.instance.m_player.Find("elrivia-frame"));
            Run.Quit();
        }

        [Fact]
        public void Compass_show_off_keeps_the_compass_hidden()
        {
            Enter(out _);
            var compass = EsToPinsTests.Named(Hud(), "Compass");
            Assert.True(compass.gameObject.activeSelf);
            Extras.ShowCompass.Value = false;
            Host.Frame(3);
            Assert.False(compass.gameObject.activeSelf);
            Run.Quit();
        }

        [Fact]
        public void Group_pins_off_shows_every_pin_on_its_own_zoomed_out()
        {
            Player p = Enter(out _);
            var at = p.transform.position;
            // Three pins 1 unit apart, 30 to 32 units from the player; at the map's largest zoom
            // they must fall into a single group.
            var pins = new[] { 30f, 31f, 32f }.Select(x => Minimap.instance.AddPin(at + new Vector3(x, 0f, 0f), Minimap.PinType.Icon0, "", true, false)).ToList();
            GameHost.OpenMap(); Host.Frame(5);
            Minimap.instance.LargeZoom = Minimap.instance.m_maxZoom;
            Host.Frame(5);
            Assert.Single(MapClusters.Groups);
            Extras.GroupPins.Value = false;
            Host.Frame(5);
            Assert.Empty(MapClusters.Groups);
            // With grouping off, no groups are left and each pin's own marker is active.
            Assert.All(pins, pin => Assert.True(pin.m_uiElement.gameObject.activeSelf));
            Run.Quit();
        }

        [Fact]
        public void Chest_peek_off_shows_the_plain_hover_card_at_a_chest()
        {
            Player p = Enter(out Container chest);
            // The 30 frames let the hover card fade in fully before its alpha is read.
            p.SetHover(chest.gameObject); Host.Frame(30);
            var peek = GameObject.Find("elrivia-peek");
            Assert.Equal(1f, peek.GetComponent<CanvasGroup>().alpha);
            Extras.ShowChestPeek.Value = false;
            Host.Frame(30);
            // With the peek off, its card fades to 0 and the plain hover card shows instead, with
            // a non-empty Name.
            Assert.Equal(0f, peek.GetComponent<CanvasGroup>().alpha);
            var hover = GameObject.Find("elrivia-hover");
            Assert.Equal(1f, hover.GetComponent<CanvasGroup>().alpha);
            Assert.Contains(hover.GetComponentsInChildren<TextMeshProUGUI>(), t => t.name == "Name" && t.text.Length > 0);
            Run.Quit();
        }

        [Fact]
        public void To_chests_off_takes_the_button_and_the_key_away()
        {
            Player p = Enter(out Container chest);
            Give(chest.GetInventory(), "Wood", 1, 0, 0);
            GameHost.OpenInventory(); Host.Frame(5);
            Assert.True(HasIcon("to-chest"));
            Extras.ToChestsButton.Value = false;
            Host.Frame(3);
            Assert.False(HasIcon("to-chest"));
            Assert.True(HasIcon("from-chest"));
            // P is the key for moving items to chests; once the setting is off it moves nothing,
            // so the chest keeps 1 Wood and the player keeps 20.
            Input.Tap(KeyCode.P); Host.Frame(3);
            Assert.Equal(1, Count(chest.GetInventory(), "Wood"));
            Assert.Equal(20, Count(p.GetInventory(), "Wood"));
            Run.Quit();
        }

        [Fact]
        public void With_Dverger_Automation_its_setting_leaves_out_the_storage_buttons_and_their_keys()
        {
            // The private static field installed is cleared before and after the test, so one
            // test's setting of it does not carry into the others.
            var installed = typeof(DvergrAutomation).GetField("installed", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            installed.SetValue(null, null);
            try
            {
                Player p = Enter(out Container chest, "DvergerAutomation");
                Give(chest.GetInventory(), "Wood", 1, 0, 0);
                GameHost.OpenInventory(); Host.Frame(5);
                // With that mod present, the to-chest, from-chest and merge icons are left out,
                // while sort stays.
                Assert.False(HasIcon("to-chest") || HasIcon("from-chest") || HasIcon("merge"));
                Assert.True(HasIcon("sort"));
                Input.Tap(KeyCode.P); Host.Frame(3);
                Assert.Equal(1, Count(chest.GetInventory(), "Wood"));
                // Switched off, its keys work again at once.
                Extras.DvergrHideStorageButtons.Value = false;
                Input.Tap(KeyCode.P); Host.Frame(3);
                // Once the setting is off, the same key moves the player's Wood into the chest: 1
                // + 20 = 21.
                Assert.Equal(21, Count(chest.GetInventory(), "Wood"));
                Run.Quit();
            }
            finally { installed.SetValue(null, null); }
        }

        [Fact]
        public void Key_hints_off_hides_the_hint_corners_and_the_key_strip()
        {
            Enter(out _);
            // All three hint places are shown first, so that hiding them afterwards can be put
            // down to the hints setting alone.
            foreach (var id in new[] { "hints-left", "hints-right", "key-bar" }) Layout.SetOpt(id, "show", 1f);
            GameHost.OpenInventory(); Host.Frame(5);
            var strip = Hud().Find("elrivia-place-InventoryKeys").GetChild(0);
            Assert.True(strip.gameObject.activeSelf);
            // Turning hints off hides the key strip while the inventory is still open; the two
            // hint corners are checked after it closes.
            Cfg.Hints.Value = false;
            Host.Frame(3);
            Assert.False(strip.gameObject.activeSelf);
            GameHost.CloseInventory(); Host.Frame(5);
            Assert.False(Hud().Find("elrivia-place-HintsLeft").GetChild(0).gameObject.activeSelf);
            Assert.False(Hud().Find("elrivia-place-HintsRight").GetChild(0).gameObject.activeSelf);
            Run.Quit();
        }

        [Fact]
        public void Remember_last_view_off_opens_the_build_page_on_its_first_tab()
        {
            Player p = Enter(out _);
            // The hammer gets a piece table with two categories, Misc and BuildingWorkbench, and
            // one buildable in each, so the build page has tabs to move between.
            var hammerGo = WorldSession.AddItemPrefab("Hammer", "$item_hammer", ItemDrop.ItemData.ItemType.Tool, 1, 2f);
            var table = hammerGo.AddComponent<PieceTable>();
            table.m_categories.AddRange(new[] { Piece.PieceCategory.Misc, Piece.PieceCategory.BuildingWorkbench });
            table.m_categoryLabels.AddRange(new[] { "Misc", "Building" });
            hammerGo.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;
            Buildable(table, "wood_wall", Piece.PieceCategory.BuildingWorkbench, "Wood", 2);
            Buildable(table, "wood_stool", Piece.PieceCategory.Misc, "Wood", 1);
            p.EquipItem(p.GetInventory().AddItem("Hammer", 1, 1, 0, 0L, "", new Vector2i(1, 0)));
            // UpdateAvailable fills the table's available pieces for this player before the build
            // page is opened.
            table.UpdateAvailable(null, p, false, true);
            // A tab's colour is read from the Image on the parent of its label text; the lit tab
            // uses the theme's accent colour.
            Color Tab(string name) => GameObject.Find("elrivia-build").GetComponentsInChildren<TextMeshProUGUI>()
                .First(t => t.text == name).transform.parent.GetComponent<UnityEngine.UI.Image>().color;
            Color lit = Theme.C(Plugin.Instance.ThemeData.accent);
            OpenBuildPage();
            Click(GameObject.Find("elrivia-build").GetComponentsInChildren<TextMeshProUGUI>().First(t => t.text == "Misc").transform.parent);
            // After these two calls the page shows again, and with remembering on Misc is still
            // the lit tab.
            OpenBuildPage(); OpenBuildPage();
            Assert.Equal(lit, Tab("Misc"));
            Extras.RememberBuildView.Value = false;
            // With remembering off, the same two calls open the page on Favourites, its first tab,
            // and Misc is no longer lit.
            OpenBuildPage(); OpenBuildPage();
            Assert.Equal(lit, Tab("Favourites"));
            Assert.NotEqual(lit, Tab("Misc"));
            Run.Quit();
        }
    }
}
