/*
 * Checks the inventory screen through real key taps, clicks and respawns. Helpers find parts by
 * name and decide visibility. Seen counts a part as shown only when it is active and no
 * CanvasGroup between it and the canvas has alpha zero. Part searches the player panel, inactive
 * children included. Cell maps a grid position to its slot transform. Each test enters a world,
 * acts, steps frames so the UI settles, asserts, and quits. The last test destroys the plugin and
 * checks that the game's own grid looks as it did before.
 */
using System.Linq;
using PriteVel;
using PriteVel.Example;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace PriteVel.Tests
{
    /// <summary>The inventory screen: the Character key, E at a workbench and a chest after a respawn, Jewelcrafting's tiles on the doll, and the game's grid after unload.</summary>
    public class InventoryTests
    {
        // Shown: active, and no fade on the way up to the canvas hides it.
        static bool Seen(Transform t)
        {
            // A null transform counts as unseen, so a missing part read through FirstOrDefault
            // fails a visibility check rather than throwing.
            if (t == null || !t.gameObject.activeInHierarchy) return false;
            // Every ancestor is checked, because a CanvasGroup at alpha zero hides its whole
            // subtree even while the objects stay active.
            for (; t != null; t = t.parent)
            {
                var g = t.GetComponent<CanvasGroup>();
                if (g != null && g.alpha <= 0f) return false;
            }
            return true;
        }

        /// <summary>
        /// Inactive children are searched too, so hidden parts are still found and Seen decides
        /// their visibility; First throws if the name is absent.
        /// </summary>
        static Transform Part(string name) => InventoryGui.instance.m_player.GetComponentsInChildren<Transform>(true).First(t => t.name == name);

        static Transform Cell(Vector2i at)
        {
            var grid = InventoryGui.instance.m_playerGrid;
            // GetElement needs the grid width to turn the x, y position into its element.
            return grid.GetElement(at.x, at.y, grid.GetWidth()).transform;
        }

        [Fact]
        public void Character_key_shows_the_character_window_alone_and_tab_adds_the_bag_and_crafting()
        {
            AchievementsToEquipmentTests.Enter(out _);
            var crafting = InventoryGui.instance.m_crafting;
            Input.Tap(KeyCode.K); Host.Frame(10);
            Assert.True(InventoryGui.IsVisible());
            Assert.True(Seen(Part("elrivia-character-window")));
            Assert.False(Seen(Part("elrivia-bag")));
            Assert.False(Seen(crafting));
            Input.Tap(KeyCode.Tab); Host.Frame(10);
            Assert.True(InventoryGui.IsVisible());
            Assert.True(Seen(Part("elrivia-bag")));
            Assert.True(Seen(crafting));
            // K closes the whole window even after Tab has added the bag and crafting.
            Input.Tap(KeyCode.K); Host.Frame(10);
            Assert.False(InventoryGui.IsVisible());
            // Opened by the key again, Tab brings the bag in and then closes.
            Input.Tap(KeyCode.K); Host.Frame(10);
            Input.Tap(KeyCode.Tab); Host.Frame(10);
            Assert.True(Seen(Part("elrivia-bag")));
            // A second Tab while the bag is open closes the inventory rather than just removing
            // the bag.
            Input.Tap(KeyCode.Tab); Host.Frame(10);
            Assert.False(InventoryGui.IsVisible());
            Run.Quit();
        }

        [Fact]
        public void After_a_respawn_E_shuts_the_crafting_window_at_a_workbench_and_the_chest_and_they_stay_shut()
        {
            // This Enter overload also hands back the chest the session provides, which the loop
            // below uses.
            Player p = AchievementsToEquipmentTests.Enter(UpdateWizard.Path.Keep, out Container chest);
            var bench = new GameObject("piece_workbench");
            bench.transform.SetParent(WorldSession.PrefabRoot, false);
            bench.AddComponent<ZNetView>();
            bench.AddComponent<CraftingStation>().m_name = "$piece_workbench";
            WorldSession.AddPrefab(bench);
            // A 1000 blunt hit kills the player; the game then spawns a new Player, and FrameUntil
            // waits up to 900 frames for m_localPlayer to be that new instance.
            var hit = new HitData { m_point = p.GetCenterPoint() };
            hit.m_damage.m_blunt = 1000f;
            p.Damage(hit);
            Assert.True(Host.FrameUntil(() => Player.m_localPlayer != null && Player.m_localPlayer != p, 900));
            // The old player is gone after the respawn, so every later use must go through the new
            // one.
            p = Player.m_localPlayer;
            Host.Frame(10);
            // A fresh workbench is spawned one unit ahead and checked alongside the chest: the
            // first use opens the inventory, the second shuts it.
            foreach (var at in new[] { WorldSession.Spawn("piece_workbench", p.transform.position + Vector3.forward), chest.gameObject })
            {
                AchievementsToEquipmentTests.Use(p, at, false);
                Assert.True(InventoryGui.IsVisible());
                // Only the chest shows the container panel, and only the bench shows the
                // "elrivia-station" part; FirstOrDefault yields null when that part is absent, and
                // Seen reports false for it.
                Assert.Equal(at == chest.gameObject, Seen(InventoryGui.instance.m_container));
                Assert.Equal(at != chest.gameObject, Seen(InventoryGui.instance.m_crafting.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "elrivia-station")));
                AchievementsToEquipmentTests.Use(p, at, false);
                // Ten more frames pass before the check, so a window that reopened a moment after
                // closing would still fail it.
                Host.Frame(10);
                Assert.False(InventoryGui.IsVisible());
            }
            Run.Quit();
        }

        [Fact]
        public void Jewelcrafting_necklace_is_worn_from_its_tile_and_taken_off_into_the_bag()
        {
            Player p = AchievementsToEquipmentTests.Enter(out _, "Jewelcrafting");
            var inv = p.GetInventory();
            // AddItem creates one necklace and places it in the first free cell it finds,
            // returning the placed item whose m_gridPos is clicked next.
            var neck = inv.AddItem("JC_Necklace_Red", 1, 1, 0, 0L, "");
            Input.Tap(KeyCode.K); Host.Frame(5);
            Input.Tap(KeyCode.Tab); Host.Frame(10);
            var doll = Part("elrivia-equipment").Find("Doll");
            Assert.NotNull(doll.Find("Ring"));
            var tile = doll.Find("Necklace");
            // Clicking the cell picks the necklace up, and clicking the Necklace tile while
            // holding it puts it on.
            AchievementsToEquipmentTests.Click(Cell(neck.m_gridPos));
            AchievementsToEquipmentTests.Click(tile);
            Assert.False(inv.ContainsItem(neck));
            var icon = tile.Find("Icon").GetComponent<Image>();
            Assert.True(icon.enabled);
            Assert.Equal(neck.GetIcon(), icon.sprite);
            // Taken off, it is back in the bag and on the cursor; put on again, then with the bag full it stays on.
            AchievementsToEquipmentTests.Click(tile);
            Assert.True(inv.ContainsItem(neck));
            Assert.False(icon.enabled);
            AchievementsToEquipmentTests.Click(tile);
            Assert.False(inv.ContainsItem(neck));
            // Single stones (max 1 per stack) fill each empty slot until none is left, so taking
            // the necklace off has nowhere to go.
            for (var at = inv.FindEmptySlot(false); inv.HaveEmptySlot(); at = inv.FindEmptySlot(false)) AchievementsToEquipmentTests.Give(inv, "Stone", 1, at.x, at.y, max: 1);
            AchievementsToEquipmentTests.Click(tile);
            Assert.False(inv.ContainsItem(neck));
            Assert.Equal(neck.GetIcon(), icon.sprite);
            // Centre reads the centre-screen message, which must be the localized inventory-full
            // text shown when taking it off failed.
            Assert.Equal(Localization.instance.Localize("$inventory_full"), AchievementsToEquipmentTests.Centre());
            Run.Quit();
        }

        [Fact]
        public void Jewelcrafting_worn_necklace_and_ring_and_gems_in_the_bag_come_back_after_a_relog_here_and_in_another_world()
        {
            Player p = AchievementsToEquipmentTests.Enter(out _, "Jewelcrafting");
            var inv = p.GetInventory();
            // These are kept in alphabetical order, because the check after the relog compares
            // them with a name-sorted list.
            string[] gems = { "JC_Gem_Blue_2", "JC_Gem_Green_3", "JC_Gem_Red_1" };
            var worn = new[] { ("JC_Necklace_Red", "Necklace"), ("JC_Ring_Blue", "Ring") };
            foreach (string gem in gems) inv.AddItem(gem, 1, 1, 0, 0L, "");
            Input.Tap(KeyCode.K); Host.Frame(5);
            Input.Tap(KeyCode.Tab); Host.Frame(10);
            // Each piece is clicked in the bag and then on its tile, and worn there.
            foreach (var (prefab, tile) in worn)
            {
                // The piece is added, its cell is clicked to pick it up, then its tile on the doll
                // is clicked to wear it.
                AchievementsToEquipmentTests.Click(Cell(inv.AddItem(prefab, 1, 1, 0, 0L, "").m_gridPos));
                AchievementsToEquipmentTests.Click(Part("Doll").Find(tile));
            }
            // Logged out and in again, here and in another world: the gems are in the bag, each piece on its tile.
            foreach (string world in new[] { "Example", "Other" })
            {
                // The same character, Tester, comes back each time, and the second pass enters a
                // different world, so the gems and worn pieces must be stored with the character
                // rather than the world.
                GameHost.LeaveWorld(); Host.Frame(10);
                inv = GameHost.EnterWorld("Tester", world).GetInventory(); Host.Frame(10);
                Input.Tap(KeyCode.K); Host.Frame(5);
                // Only JC_Gem drop prefabs are compared, so other starting items in the bag do not
                // disturb the check.
                Assert.Equal(gems, inv.GetAllItems().Select(i => i.m_dropPrefab.name).Where(n => n.StartsWith("JC_Gem")).OrderBy(n => n));
                foreach (var (prefab, tile) in worn)
                {
                    var icon = Part("Doll").Find(tile).Find("Icon").GetComponent<Image>();
                    Assert.True(icon.enabled);
                    // Single requires exactly one equipped item of each prefab, and the tile's
                    // icon must be that item's icon.
                    Assert.Equal(inv.GetEquippedItems().Single(i => i.m_dropPrefab.name == prefab).GetIcon(), icon.sprite);
                }
            }
            Run.Quit();
        }

        [Fact]
        public void Unloading_gives_the_games_grid_its_own_cells_back()
        {
            // Opening and closing once makes the plugin dress the grid cells, and the
            // "elrivia-fill" child checked below proves that happened before the unload.
            AchievementsToEquipmentTests.Enter(out _);
            GameHost.OpenInventory(); Host.Frame(10);
            GameHost.CloseInventory(); Host.Frame(10);
            var grid = InventoryGui.instance.m_playerGrid;
            // The cells are captured before the plugin goes, so the same transforms are checked
            // after.
            var cells = grid.m_gridRoot.Cast<Transform>().ToList();
            Assert.Contains(cells, c => c.Find("elrivia-fill") != null);
            // DestroyImmediate removes the plugin within this call, so the asserts run with no
            // frame stepped.
            Object.DestroyImmediate(Plugin.Instance);
            Assert.DoesNotContain(grid.GetComponentsInChildren<Transform>(true), t => t.name.StartsWith("elrivia-"));
            var own = grid.m_elementPrefab.GetComponent<Image>();
            foreach (var c in cells)
            {
                var img = c.GetComponent<Image>();
                // Each cell's sprite, colour and size must match the grid's own element prefab.
                Assert.Equal((own.sprite, own.color), (img.sprite, img.color));
                Assert.Equal(((RectTransform)own.transform).sizeDelta, ((RectTransform)c).sizeDelta);
            }
            Run.Quit();
        }
    }
}
