/*
 * Checks the Jewel support, which only runs beside the Jewelcrafting plugin. Enter loads the
 * session with that plugin, enters the world, and clears the update wizard and the what's-new
 * window so they cover nothing. Give places items in the bag. AtGemcutter opens the crafting
 * window at a spawned station. Chips reads the filter chip labels. Tests change the plugin's and
 * Jewelcrafting's config, set private statics by reflection, or point the session at a temporary
 * root. All of them end with Run.Quit; the last one also resets Run.Root in a finally block.
 */
using System.Linq;
using ItemDataManager;
using Jewelcrafting;
using PriteVel.Example;
using PriteVel.Jewel;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace PriteVel.Tests
{
    // Jewel: PriteVel's support for the Jewelcrafting mod (its stand-in loaded beside it).
    public class JewelTests
    {
        static Player Enter()
        {
            // Jewelcrafting is loaded next to the plugin, which is what switches Jewel support on.
            Run.Load(false, "Jewelcrafting");
            Player p = Run.EnterWorld(out _);
            UpdateWizard.Close();
            WhatsNew.Dismiss();
            // Waits up to 120 frames for the what's-new window to close; the result is not
            // checked.
            Host.FrameUntil(() => !WhatsNew.Open, 120);
            return p;
        }

        static ItemDrop.ItemData Give(Player p, string prefab, int stack = 1) =>
            p.GetInventory().AddItem(prefab, stack, 1, 0, 0L, "");

        // The player uses the gemcutter, and the crafting window opens at it.
        static void AtGemcutter(Player p)
        {
            // The table is spawned one unit ahead and must accept the interaction; the inventory
            // is then opened and ten frames pass before the crafting window is read.
            var cutter = WorldSession.Spawn("op_transmution_table", p.transform.position + Vector3.forward).GetComponent<CraftingStation>();
            Assert.True(cutter.Interact(p, false, false));
            GameHost.OpenInventory();
            Host.Frame(10);
        }

        /// <summary>
        /// Only direct children of the crafting window count, in sibling order, and only those
        /// active themselves, so a chip hidden with SetActive(false) is left out.
        /// </summary>
        static string[] Chips(RectTransform crafting) =>
            crafting.Cast<Transform>().Where(t => t.name == "elrivia-chip" && t.gameObject.activeSelf).Select(t => t.GetComponent<TMP_Text>().text).ToArray();

        // ---------------------------------------------------------------- one per job

        [Fact]
        public void Jewel_support_switches_on_only_beside_jewelcrafting()
        {
            // Without Jewelcrafting, support stays off even after a few frames; after Run.Quit it
            // must drop back to off, so the flag does not outlive the session.
            Run.Load(false);
            Host.Frame(3);
            Assert.False(JewelSupport.Ready);
            Run.Quit();
            Enter();
            Assert.True(JewelSupport.Ready);
            Run.Quit();
            Assert.False(JewelSupport.Ready);
        }

        [Fact]
        public void Jewel_socket_tab_is_reskinned_beside_upgrade_and_handed_back_when_off()
        {
            Enter();
            GameHost.OpenInventory(); Host.Frame(5);
            var gui = InventoryGui.instance;
            var tab = (RectTransform)GemStones.AddSocketAddingTab.tab;
            var upgrade = (RectTransform)gui.m_tabUpgrade.transform;
            var face = tab.Find("JCT_Face");
            Assert.NotNull(face);
            // The expected position puts the socket tab 4 units right of the upgrade tab's right
            // edge, taking both pivots into account. For an upgrade tab at x 100 with pivot 0.5
            // and width 80, and a tab 60 wide: 100 + 40 + 4 + 30 = 174, which leaves its left edge
            // at 144.
            float x = upgrade.anchoredPosition.x + (1f - upgrade.pivot.x) * upgrade.sizeDelta.x + 4f + upgrade.pivot.x * tab.sizeDelta.x;
            // The position is compared to two decimal places.
            Assert.Equal(x, tab.anchoredPosition.x, 2);
            Assert.Equal(upgrade.sizeDelta.y, tab.sizeDelta.y);
            // Jewelcrafting's "leave the socket tab" listener stays only on the tabs, in every world
            // entered (each has its crafting window, and Jewelcrafting its listener).
            GameHost.LeaveWorld(); Host.Frame(10);
            GameHost.EnterWorld("Tester", "Example"); Host.Frame(10);
            GameHost.OpenInventory(); Host.Frame(5);
            gui = InventoryGui.instance;
            tab = (RectTransform)GemStones.AddSocketAddingTab.tab;
            // The first Button among the crafting window's children that is none of the craft,
            // upgrade or socket tabs.
            var other = gui.m_crafting.Cast<Transform>().Select(t => t.GetComponent<Button>())
                .First(b => b != null && b != gui.m_tabCraft && b != gui.m_tabUpgrade && b.transform != tab);
            var tb = tab.GetComponent<Button>();
            tb.onClick.Invoke();
            // Clicking the socket tab opens it, which leaves it non-interactable.
            Assert.False(tb.interactable);     // the socket tab is open
            other.onClick.Invoke();            // the repair button
            // Clicking a button that is not a tab must not count as leaving the socket tab.
            Assert.False(tb.interactable);
            // Switching JewelSocketButtons off hands the tab back: within two frames the JCT_Face
            // child is gone.
            Extras.JewelSocketButtons.Value = false;
            Host.Frame(2);
            Assert.Null(tab.Find("JCT_Face"));
            Run.Quit();
        }

        [Fact]
        public void Jewel_gemcutter_shows_the_gem_tier_row()
        {
            var p = Enter();
            AtGemcutter(p);
            var crafting = InventoryGui.instance.m_crafting;
            // The tier row fills the first five chips, in this order.
            Assert.Equal(new[] { "All", "Shards", "Simple", "Advanced", "Perfect" }, Chips(crafting).Take(5).ToArray());
            Run.Quit();
        }

        [Fact]
        public void Jewel_worn_necklace_leaves_the_bag_but_stays_equipped_and_weighed()
        {
            var p = Enter();
            var necklace = Give(p, "JC_Necklace_Red");
            // The weight is taken before equipping, and after equipping it must be equal to three
            // decimals, so the worn necklace still counts though it has left the bag.
            float before = p.GetInventory().GetTotalWeight();
            Assert.True(p.EquipItem(necklace));
            Host.Frame(2);
            Assert.DoesNotContain(necklace, p.GetInventory().GetAllItems());
            Assert.Contains(necklace, p.GetInventory().GetEquippedItems());
            Assert.Equal(before, p.GetInventory().GetTotalWeight(), 3);
            p.UnequipItem(necklace);
            Host.Frame(2);
            Assert.Contains(necklace, p.GetInventory().GetAllItems());
            Run.Quit();
        }

        [Fact]
        public void Jewel_synergies_button_joins_the_inventory_header()
        {
            Enter();
            GameHost.OpenInventory(); Host.Frame(10);
            // Inactive children are searched as well, so a button that exists but is hidden fails
            // the active check below instead of reading as missing.
            var button = InventoryGui.instance.m_player.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "JJP_Synergies");
            Assert.NotNull(button);
            Assert.True(button.gameObject.activeInHierarchy);
            // StartsWith allows more text after the label.
            Assert.StartsWith("Synergies", button.Find("T").GetComponent<TMP_Text>().text);
            Run.Quit();
        }

        [Fact]
        public void Jewel_bag_window_takes_everything_out_of_the_bag()
        {
            var p = Enter();
            var bag = Give(p, "JC_Necklace_Blue");
            // Adding ItemBag data to the necklace makes it open as a container window.
            bag.Data().Add<ItemBag>();
            GameHost.OpenInventory(); Host.Frame(2);
            // Open must succeed before openInventory refers to this bag, into which five wood are
            // then put.
            Assert.True(GemStones.AddFakeSocketsContainer.Open(bag));
            GemStones.AddFakeSocketsContainer.openInventory.AddItem("Wood", 5, 1, 0, 0L, "");
            Host.Frame(10);
            var gui = InventoryGui.instance;
            var tools = gui.m_container.Find("elrivia-chest/JJP_BagTools");
            // The wood count is taken before Take all, so the check needs only the five more,
            // whatever the bag held at the start.
            int wood = p.GetInventory().CountItems("$item_wood");
            var take = tools.Find("Take all").GetComponent<Button>();
            take.onClick.Invoke();
            Host.Frame(2);
            Assert.Equal(wood + 5, p.GetInventory().CountItems("$item_wood"));
            Assert.Empty(GemStones.AddFakeSocketsContainer.openInventory.GetAllItems());
            Run.Quit();
        }

        [Fact]
        public void Jewel_gems_chip_at_the_gemcutter_without_the_tier_row_narrows_to_gems()
        {
            var p = Enter();
            // With the tier row off before the station opens, a single Gems chip takes its place.
            Extras.JewelGemTiers.Value = false;
            AtGemcutter(p);
            var crafting = InventoryGui.instance.m_crafting;
            Assert.Contains("Gems", Chips(crafting));
            // Away from the gemcutter the chip goes.
            GameHost.CloseInventory(); p.SetCraftingStation(null); Host.Frame(2);
            GameHost.OpenInventory(); Host.Frame(10);
            Assert.DoesNotContain("Gems", Chips(crafting));
            Run.Quit();
        }

        [Fact]
        public void Jewel_crafting_window_clicks_sound_once_per_frame_and_not_again_too_soon()
        {
            Enter();
            // One clock per game process: what a session before this one heard is forgotten.
            var flags = System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic;
            // Minus ten seconds lies far enough back that the first click is not held back by an
            // earlier sound.
            typeof(TabSound).GetField("lastPlayed", flags).SetValue(null, -10f);
            GameHost.OpenInventory(); Host.Frame(5);
            var craft = InventoryGui.instance.m_tabCraft;
            // A ButtonSfx is added when the tab has none, and one frame lets it start before its
            // private m_played counter is read through reflection.
            var sfx = craft.GetComponent<ButtonSfx>() ?? craft.gameObject.AddComponent<ButtonSfx>();
            Host.Frame(1);
            var played = typeof(ButtonSfx).GetField("m_played", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            int before = (int)played.GetValue(sfx);
            craft.onClick.Invoke();
            // Two clicks in the same frame add one to the count.
            craft.onClick.Invoke();
            Assert.Equal(before + 1, (int)played.GetValue(sfx));
            Host.Frame(3);   // 0.05 s later
            craft.onClick.Invoke();
            Assert.Equal(before + 1, (int)played.GetValue(sfx));
            // After a further 0.2 s a click sounds again, so the gap the test needs is more than
            // the 0.05 s above and no more than about 0.25 s.
            Host.FrameFor(0.2f);
            craft.onClick.Invoke();
            Assert.Equal(before + 2, (int)played.GetValue(sfx));
            Run.Quit();
        }

        [Fact]
        public void Jewel_socketed_gems_show_in_the_item_card()
        {
            var p = Enter();
            var ring = Give(p, "JC_Ring_Green");
            // Two sockets are set, only the first gets a red gem, and Save stores the sockets on
            // the ring before the card reads them.
            var sockets = ring.Data().Add<Sockets>();
            sockets.SetCount(2);
            sockets.socketedGems[0] = new SocketItem("JC_Gem_Red_1");
            sockets.Save();
            GameHost.OpenInventory(); Host.Frame(5);
            var grid = InventoryGui.instance.m_playerGrid;
            // The grid element whose Position matches the ring's cell is found, and the pointer is
            // then held over its middle.
            var slot = grid.GetComponentsInChildren<InventoryElement>(true).First(e => e.Position == ring.m_gridPos).gameObject;
            UnityEngine.EventSystems.EventSystem.PointAt(CampfireScreenTests.Mid(slot));
            Host.Frame(10);
            // The socket section is searched under the whole root canvas, inactive objects
            // included, and must also be active.
            var section = Root.Canvas.transform.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "JCT_Sockets");
            Assert.NotNull(section);
            Assert.True(section.gameObject.activeInHierarchy);
            var texts = CampfireScreenTests.Texts(section);
            // The filled socket shows the gem's name, and the unfilled one shows Empty socket.
            Assert.Contains("Simple red gem", texts);
            Assert.Contains("Empty socket", texts);
            Run.Quit();
        }

        [Fact]
        public void Jewel_worn_jewellery_goes_into_the_grave()
        {
            var p = Enter();
            var necklace = Give(p, "JC_Necklace_Red");
            Assert.True(p.EquipItem(necklace));
            Host.Frame(2);
            Assert.DoesNotContain(necklace, p.GetInventory().GetAllItems());
            // Zero health kills the player and leaves exactly one tombstone, which Single
            // requires.
            p.SetHealth(0); Host.Frame(2);
            var grave = UnityEngine.Object.FindObjectsOfType<TombStone>().Single().GetComponent<Container>().GetInventory();
            // The match goes by shared name, so any item in the grave with the necklace's name
            // counts.
            Assert.Contains(grave.GetAllItems(), i => i.m_shared.m_name == necklace.m_shared.m_name);
            Run.Quit();
        }

        [Fact]
        public void Jewel_with_jewelcraftings_necklace_slot_off_the_necklace_stays_in_the_bag()
        {
            var p = Enter();
            // With Jewelcrafting's own necklace slot off, EquipItem's result is not checked; only
            // the necklace staying in the bag is.
            global::Jewelcrafting.Jewelcrafting.necklaceSlot.Value = global::Jewelcrafting.Jewelcrafting.Toggle.Off;
            var necklace = Give(p, "JC_Necklace_Red");
            p.EquipItem(necklace);
            Host.Frame(2);
            Assert.Contains(necklace, p.GetInventory().GetAllItems());
            Run.Quit();
        }

        [Fact]
        public void Jewel_with_the_necklace_and_ring_slots_off_a_worn_necklace_and_ring_stay_in_the_bag_worn_after_a_relog()
        {
            // A fresh temporary root is used so the config file written next is the one read when
            // the plugin loads; the finally block resets Root for later tests.
            Run.Root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "pritevel-" + System.Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(Run.Root, "BepInEx", "config"));
            // The setting is written before Enter, so it is already in force when the plugin
            // loads.
            System.IO.File.WriteAllText(System.IO.Path.Combine(Run.Root, "BepInEx", "config", "elrivia.ui.cfg"),
                "[Jewelcrafting]\nNecklaceAndRingSlots = false\n");
            try
            {
                var p = Enter();
                var jewels = new[] { Give(p, "JC_Necklace_Red"), Give(p, "JC_Ring_Blue") };
                // Heavy enough for the weight shown to tell them apart.
                foreach (var jewel in jewels) jewel.m_shared.m_weight = 2f;
                // The cells are remembered, because after the relog the items are looked up by
                // position.
                var worn = jewels.Select(j => j.m_gridPos).ToArray();
                GameHost.OpenInventory(); Host.Frame(10);
                // Each is put on with a right click on its cell in the bag.
                foreach (var at in worn)
                    UnityEngine.EventSystems.EventSystem.Click(AchievementsToEquipmentTests.At(AchievementsToEquipmentTests.BagCell(at.x, at.y)), UnityEngine.EventSystems.PointerEventData.InputButton.Right);
                Host.Frame(5);
                // Logged out and in again, both are in their cells, shown worn, and the weight shown counts what is seen.
                GameHost.LeaveWorld(); Host.Frame(10);
                p = GameHost.EnterWorld("Tester", "Example"); Host.Frame(10);
                GameHost.OpenInventory(); Host.Frame(10);
                foreach (var at in worn)
                {
                    var cell = AchievementsToEquipmentTests.BagCell(at.x, at.y).GetComponent<InventoryElement>();
                    // Each cell must show both the item icon and the equipped marker.
                    Assert.True(cell.m_icon.enabled && cell.m_equiped.enabled);
                }
                // The shown weight text is the sum of the bag items' weights and the maximum carry
                // weight, each rounded with Mathf.RoundToInt, which rounds a .5 to the even
                // number: a 4.5 sum with 300 maximum reads "4/300".
                float seen = p.GetInventory().GetAllItems().Sum(i => i.GetWeight());
                Assert.Contains(Mathf.RoundToInt(seen) + "/" + Mathf.RoundToInt(p.GetMaxCarryWeight()), CampfireScreenTests.Texts(InventoryGui.instance.m_player));
                Run.Quit();
            }
            finally { Run.Root = null; }
        }
    }
}
