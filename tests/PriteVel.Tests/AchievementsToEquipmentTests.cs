/*
 * Drives the mod's features end to end through a simulated game host. Each test resets static
 * caches and loads a world through Enter, seeds inventories with Give, and then presses keys or
 * clicks UI objects found by name, turning each object's rect centre into a screen point. It then
 * reads back toasts, labels, overlays and inventory counts. All the tests run in one process, so
 * the world tests end with Run.Quit, and tests that change a static setting mostly put it back,
 * often in a finally block.
 */
using System.Linq;
using PriteVel;
using PriteVel.Example;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace PriteVel.Tests
{
    /// <summary>The jobs of AchievementsPage .. Equipment, driven as a user drives them.</summary>
    public class AchievementsToEquipmentTests
    {
        // ---------------------------------------------------------------- session ---

        /// <summary>A fresh session in a world, past the first-run wizard and the release notes.</summary>
        /// <summary>
        /// A game process keeps one clock and one set of plugins; sessions here share a process and
        /// each starts its clock again, so the caches that lean on that (which mods are there, when
        /// Sort was last clicked, when the chests nearby were last looked for) start fresh.
        /// </summary>
        internal static void Fresh()
        {
            // Every field named below is a private static, so it is reached by reflection rather
            // than through any API.
            var flags = System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic;
            // GetField returns null for a name that no longer exists, so a renamed field makes
            // this throw at SetValue instead of being skipped quietly.
            void Set(System.Type t, string field, object v) => t.GetField(field, flags).SetValue(null, v);
            // Sessions restart the clock near zero, so a _lastSort left over from an earlier
            // session could look like a click under two seconds ago. At -9 the first Sort click
            // always reads as a fresh click and sorts by name.
            Set(typeof(ChestPanel), "_lastSort", -9f);
            // Clearing these cached answers makes the next session ask again which plugins are
            // loaded, instead of reusing the previous session's mod list.
            Set(typeof(AreaPickup), "_plantEasily", null);
            Set(typeof(Stock), "_other", null);
            Set(typeof(Azu), "_on", null);
            Set(typeof(Epic), "_on", null);
            Set(typeof(Es), "_on", null);
            Set(typeof(Pov), "_present", null);
            // The -1 here and the null name list mark this cache as not yet computed. This differs
            // from the nulls above because this field holds a number.
            Set(typeof(AdvPacks), "_on", -1);
            Set(typeof(AdvPacks), "_names", null);
            Set(typeof(DeadMods), "_byAsm", null);
            // A scan time far in the past and frame markers of -1 force the nearby-chest lookup to
            // run again on the first frame of the new session.
            Set(typeof(Stock), "_scanAt", -99f);
            Set(typeof(Stock), "_nearFrame", -1);
            Set(typeof(Stock), "_nearbyFrame", -1);
        }

        /// <summary>
        /// Most tests take the Minimal path through the first-run wizard. The overload below lets a
        /// test choose another path.
        /// </summary>
        internal static Player Enter(out Container chest, params string[] mods) => Enter(UpdateWizard.Path.Minimal, out chest, mods);

        internal static Player Enter(UpdateWizard.Path look, out Container chest, params string[] mods)
        {
            // Fresh must run before Run.Load, so the session starts without the cached state of
            // the previous test.
            Fresh();
            // The mod names are passed straight to the load, so a test can pretend a plugin such
            // as PlantEasily is installed.
            Run.Load(false, mods);
            Player p = Run.EnterWorld(out chest);
            // The wizard and the release notes are closed in turn before any assertion, so neither
            // overlay sits over the UI the test clicks.
            UpdateWizard.Choose(look);
            WhatsNew.Dismiss();
            // Twenty frames let the HUD and panels build before the caller's first step.
            Host.Frame(20);
            return p;
        }

        internal static ItemDrop.ItemData Give(Inventory inv, string prefab, int stack, int x, int y, int max = 50, float weight = 1f,
            ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Material)
        {
            // The item prefab is registered only once. A later Give of the same name reuses it and
            // ignores the max, weight and type given here.
            if (ZNetScene.instance.GetPrefab(prefab) == null)
                WorldSession.AddItemPrefab(prefab, "$item_" + prefab.ToLowerInvariant(), type, max, weight);
            // The item goes to an exact grid slot, and the last argument sets its column and row.
            // Row 0 is the action bar in the tests that care about it.
            var it = inv.AddItem(prefab, stack, 1, 0, 0L, "", new Vector2i(x, y));
            // Raising the change callback by hand lets panels that listen for inventory changes
            // refresh after a direct AddItem.
            inv.m_onChanged?.Invoke();
            return it;
        }

        internal static Vector2 At(Transform t)
        {
            // GetWorldCorners fills four corners in the order bottom-left, top-left, top-right,
            // bottom-right. Indices 0 and 2 are therefore opposite corners.
            var c = new Vector3[4];
            ((RectTransform)t).GetWorldCorners(c);
            // The midpoint of opposite corners is the rect's centre. For corners (100,40) and
            // (140,80), the click lands at (120,60).
            return new Vector2((c[0].x + c[2].x) / 2, (c[0].y + c[2].y) / 2);
        }

        internal static GameObject Click(Transform t)
        {
            // The click returns the object that actually received it, so a caller can check that
            // nothing else covers the target.
            GameObject hit = EventSystem.Click(At(t));
            Host.Frame(2);
            return hit;
        }

        internal static string Toast()
        {
            var t = GameObject.Find("elrivia-toast");
            // Returns null when no toast object exists, so a test can tell "no message" apart from
            // an empty text.
            return t != null ? t.transform.Find("T").GetComponent<TextMeshProUGUI>().text : null;
        }

        internal static string Centre()
        {
            var t = GameObject.Find("elrivia-centremsg");
            return t != null ? t.transform.Find("T").GetComponent<TextMeshProUGUI>().text : null;
        }

        /// <summary>
        /// Tool buttons are looked up by their label under the chest panel's Tools child, so a
        /// missing panel or label throws here.
        /// </summary>
        internal static Transform Tool(string name) => GameObject.Find("elrivia-chest").transform.Find("Tools/" + name);

        /// <summary>
        /// Counts by the shared name token that Give builds, so "Wood" is counted as "$item_wood"
        /// whatever prefab the stacks came from.
        /// </summary>
        internal static int Count(Inventory inv, string prefab) => inv.CountItems("$item_" + prefab.ToLowerInvariant());

        // ------------------------------------------------------------ chest panel ---

        [Fact]
        public void Chest_panel_puts_the_bag_away_and_takes_it_back()
        {
            Player p = Enter(out Container chest);
            GameHost.OpenContainer(chest); Host.Frame(10);
            // Comparing the clicked object with the button proves the click reached Put all and
            // was not caught by an overlay.
            Assert.Equal(Tool("Put all").gameObject, Click(Tool("Put all")));
            // The player starts with 20 wood in one stack, and all of it moves to the chest.
            Assert.Equal(20, Count(chest.GetInventory(), "Wood"));
            Assert.Equal(0, Count(p.GetInventory(), "Wood"));
            // The toast counts stacks, not items: one stack of 20 reads as "1 stack".
            Assert.Equal("Put 1 stack in the chest", Toast());
            Click(Tool("Take all"));
            Assert.Equal(20, Count(p.GetInventory(), "Wood"));
            Assert.Equal("Took 1 stack", Toast());
            Run.Quit();
        }

        [Fact]
        public void Put_all_leaves_the_action_bar_and_says_so_when_nothing_is_left()
        {
            Player p = Enter(out Container chest);
            // Slot (0,0) is on the action bar row, which Put all is expected to skip.
            var bar = Give(p.GetInventory(), "Stone", 5, 0, 0);
            GameHost.OpenContainer(chest); Host.Frame(10);
            Click(Tool("Put all"));
            // The stone is still carried after the first Put all, because action bar slots are
            // left alone.
            Assert.True(p.GetInventory().ContainsItem(bar));
            Click(Tool("Put all"));
            // With only action bar items left, the second click finds nothing to move and reports
            // that instead of a count of zero.
            Assert.Equal("Nothing to put away", Toast());
            Run.Quit();
        }

        [Fact]
        public void Take_all_leaves_a_stack_in_the_chest_when_the_main_rows_are_full()
        {
            Player p = Enter(out Container chest);
            var bag = p.GetInventory();
            // Fills every empty slot in rows 1 up to SpecialRows.Start with full stacks of stone.
            // Slots already taken, such as the starting wood, are skipped, which leaves only row 0
            // free.
            for (int y = 1; y < SpecialRows.Start; y++)
                for (int x = 0; x < bag.GetWidth(); x++)
                    if (bag.GetItemAt(x, y) == null) Give(bag, "Stone", 50, x, y);
            var honey = Give(chest.GetInventory(), "Honey", 5, 0, 0, 50, 0.1f, ItemDrop.ItemData.ItemType.Consumable);
            GameHost.OpenContainer(chest); Host.Frame(10);
            Click(Tool("Take all"));
            Assert.True(chest.GetInventory().ContainsItem(honey));
            // Take all must not spill into the action bar row even though it is empty, so the
            // honey stays behind and the toast reports a full inventory.
            Assert.Empty(bag.GetAllItems().Where(i => i.m_gridPos.y == 0));
            Assert.Equal("Inventory is full", Toast());
            Run.Quit();
        }

        [Fact]
        public void Top_up_fills_carried_stacks_and_leaves_the_rest_in_the_chest()
        {
            Player p = Enter(out Container chest);
            // The counts below assume this first item is the 20 wood. At 35 it has room for 15
            // more, since the assertions expect a stack to top out at 50.
            p.GetInventory().GetAllItems().First().m_stack = 35;
            Give(chest.GetInventory(), "Wood", 20, 0, 0);
            Give(chest.GetInventory(), "Stone", 5, 1, 0);
            GameHost.OpenContainer(chest); Host.Frame(10);
            // Top up only adds to kinds the player already carries: 15 of the chest's 20 wood fill
            // the 35 stack to 50, 5 wood remain, and the stone is untouched.
            Click(Tool("Top up"));
            Assert.Equal(50, Count(p.GetInventory(), "Wood"));
            Assert.Equal(5, Count(chest.GetInventory(), "Wood"));
            Assert.Equal(5, Count(chest.GetInventory(), "Stone"));
            // The toast reports items moved (15), not stacks.
            Assert.Equal("Topped up your stacks with 15 items", Toast());
            Click(Tool("Top up"));
            Assert.Equal("No stacks of yours to top up", Toast());
            Run.Quit();
        }

        [Fact]
        public void Ctrl_Q_stacks_only_what_the_chest_already_holds_and_Ctrl_E_takes_all()
        {
            Player p = Enter(out Container chest);
            Give(p.GetInventory(), "Stone", 5, 3, 1);
            Give(chest.GetInventory(), "Wood", 1, 0, 0);
            GameHost.OpenContainer(chest); Host.Frame(10);
            // Ctrl is held while Q is tapped, matching the "Ctrl Q" shortcut in the test name.
            Input.Press(KeyCode.LeftControl); Input.Tap(KeyCode.Q); Host.Frame(2);
            // The chest held 1 wood, so the player's 20 wood are stacked in (1 + 20 = 21), while
            // the stone stays because the chest had none.
            Assert.Equal(21, Count(chest.GetInventory(), "Wood"));
            Assert.Equal(5, Count(p.GetInventory(), "Stone"));
            Assert.Equal(0, Count(chest.GetInventory(), "Stone"));
            // Two frames pass with Ctrl still held before E is tapped, so the second shortcut
            // arrives as a separate key press.
            Host.Frame(2);
            Input.Tap(KeyCode.E); Host.Frame(2);
            Input.Release(KeyCode.LeftControl); Host.Frame(1);
            // Ctrl E takes everything, which empties the chest and brings all 21 wood to the
            // player.
            Assert.Equal(0, chest.GetInventory().NrOfItems());
            Assert.Equal(21, Count(p.GetInventory(), "Wood"));
            Run.Quit();
        }

        [Fact]
        public void Sort_merges_stacks_orders_by_name_and_a_second_click_orders_by_weight()
        {
            Enter(out Container chest);
            // Sort cycles through orders, so it is set to 0 here to make the first click sort by
            // name.
            ChestPanel.Sort = 0;
            var inv = chest.GetInventory();
            // Three wood stacks of 30 total 90, which the assertions expect to fit in two stacks
            // (50 + 40). That is why the header reports one stack a merge would save.
            Give(inv, "Wood", 30, 0, 0);
            Give(inv, "Wood", 30, 1, 0);
            Give(inv, "Stone", 10, 2, 0, 50, 2f);
            Give(inv, "Wood", 30, 0, 1);
            GameHost.OpenContainer(chest); Host.Frame(10);
            // the header counts the one stack a merge would save
            var sub = GameObject.Find("elrivia-chest").transform.Find("Sub").GetComponent<TextMeshProUGUI>();
            // "4 of 6 slots": four stacks sit in a chest of six slots. The grid lookups elsewhere
            // in this file pass a width of 3.
            Assert.Equal("4 of 6 slots · 1 stack merge", sub.text);
            Click(Tool("Sort"));
            Assert.Equal("Sorted by name", Toast());
            Assert.Equal(3, inv.NrOfItems());
            Assert.Equal("$item_stone", inv.GetItemAt(0, 0).m_shared.m_name);
            // The two wood slots together still hold 90 after the merge, so no item was lost.
            Assert.Equal(90, inv.GetItemAt(1, 0).m_stack + inv.GetItemAt(2, 0).m_stack);
            Assert.Equal("$item_wood", inv.GetItemAt(2, 0).m_shared.m_name);
            Assert.Equal("3 of 6 slots", sub.text);
            // a second click within two seconds moves on to the next order
            Click(Tool("Sort"));
            // A click within two seconds of the last one moves to the next order, weight, instead
            // of sorting by name again.
            Assert.Equal("Sorted by weight", Toast());
            Assert.Equal("$item_wood", inv.GetItemAt(0, 0).m_shared.m_name);
            Assert.Equal(50, inv.GetItemAt(0, 0).m_stack);
            Assert.Equal("$item_stone", inv.GetItemAt(2, 0).m_shared.m_name);
            // Resetting the order afterwards keeps the next test's first Sort on name.
            ChestPanel.Sort = 0;
            Run.Quit();
        }

        [Fact]
        public void Alt_click_locks_a_chest_slot_that_sort_and_take_all_leave_alone()
        {
            Player p = Enter(out Container chest);
            ChestPanel.Sort = 0;
            var inv = chest.GetInventory();
            // The locked item sits at (2,1), away from where a sort would put it.
            var kept = Give(inv, "Wood", 5, 2, 1);
            Give(inv, "Stone", 5, 1, 1);
            GameHost.OpenContainer(chest); Host.Frame(10);
            // The cell is found by grid column and row. The chest's width is passed so the lookup
            // can work out the element's index.
            var cell = InventoryGui.instance.m_containerGrid.GetElement(2, 1, inv.GetWidth()).transform;
            // Alt is pressed and a frame passes before the click, so the panel sees the modifier
            // as held when the click arrives.
            Input.Press(KeyCode.LeftAlt); Host.Frame(1);
            Click(cell);
            Input.Release(KeyCode.LeftAlt); Host.Frame(2);
            Assert.Equal("Slot locked: sorting and Take leave it alone", Toast());
            Assert.True(ChestPanel.IsLockedIn(chest, 2, 1));
            Assert.True(cell.Find("elrivia-lock").GetComponent<UnityEngine.UI.Image>().enabled);
            Click(Tool("Sort"));
            // Sorting left the locked stack in its slot while the unlocked stone moved to (0,0).
            Assert.Equal(new Vector2i(2, 1), kept.m_gridPos);
            Assert.Equal("$item_stone", inv.GetItemAt(0, 0).m_shared.m_name);
            Click(Tool("Take all"));
            // Take all removed the stone but left the locked wood, which is now the chest's only
            // item.
            Assert.Equal(new[] { kept }, inv.GetAllItems());
            Click(Tool("Take all"));
            // A locked item does not count as something to take, so the second Take all reports
            // nothing rather than trying again.
            Assert.Equal("Nothing to take", Toast());
            Run.Quit();
        }

        [Fact]
        public void The_crafting_switch_keeps_stations_out_of_a_chest()
        {
            Enter(out Container chest);
            GameHost.OpenContainer(chest); Host.Frame(10);
            var sw = GameObject.Find("elrivia-chest").transform.Find("Crafting");
            var knob = sw.Find("Switch/Knob") as RectTransform;
            // The knob's x position while the switch is on is recorded, so the test can check the
            // knob moves left once the switch is off.
            float on = knob.anchoredPosition.x;
            Assert.False(ChestPanel.NoCraft(chest));
            Click(sw.Find("Hit"));
            Assert.True(ChestPanel.NoCraft(chest));
            // Turning the switch off moves the knob to a smaller x.
            Assert.True(knob.anchoredPosition.x < on);
            Click(sw.Find("Hit"));
            Assert.False(ChestPanel.NoCraft(chest));
            Run.Quit();
        }

        [Fact]
        public void Chest_search_dims_the_cells_that_do_not_match()
        {
            Enter(out Container chest);
            var inv = chest.GetInventory();
            Give(inv, "Wood", 5, 0, 0);
            Give(inv, "Stone", 5, 1, 0);
            GameHost.OpenContainer(chest); Host.Frame(10);
            var box = GameObject.Find("elrivia-chest").transform.Find("elrivia-search").GetComponent<TMP_InputField>();
            // Setting the text directly is enough; two frames later the grid overlays reflect the
            // partial match "ston".
            box.text = "ston";
            Host.Frame(2);
            var grid = InventoryGui.instance.m_containerGrid;
            // Column 0 holds wood and column 1 holds stone. The 3 is the chest's width.
            var wood = grid.GetElement(0, 0, 3).transform;
            var stone = grid.GetElement(1, 0, 3).transform;
            Assert.True(wood.Find("elrivia-miss").GetComponent<UnityEngine.UI.Image>().enabled);
            Assert.False(stone.Find("elrivia-miss").GetComponent<UnityEngine.UI.Image>().enabled);
            // A match shows the hit overlay as well as hiding the miss overlay, so both are
            // checked.
            Assert.True(stone.Find("elrivia-hit").GetComponent<UnityEngine.UI.Image>().enabled);
            Run.Quit();
        }
    
        // ------------------------------------------------------------ coin weight ---

        [Fact]
        public void Coins_weigh_what_the_setting_says_and_the_load_is_recounted_on_change()
        {
            Player p = Enter(out _);
            WorldSession.AddItemPrefab("Coins", "$item_coins", ItemDrop.ItemData.ItemType.Material, 999, 0.1f);
            var inv = p.GetInventory();
            inv.AddItem("Coins", 200, 1, 0, 0L, "", new Vector2i(1, 1));
            // Each of the starting 20 wood weighs 2, so the carried load without coins is 40.
            float wood = 20 * 2f;
            // With the setting's default, 200 coins add 2, which is 0.01 each.
            Assert.Equal(wood + 2f, inv.GetTotalWeight(), 3);
            CoinWeight.Each.Value = 0f;
            Assert.Equal(wood, inv.GetTotalWeight(), 3);
            // out of range is held to Valheim's own weight
            CoinWeight.Each.BoxedValue = 0.5f;
            // 200 coins at 0.1 each, the prefab's own weight, add 20.
            Assert.Equal(wood + 20f, inv.GetTotalWeight(), 3);
            CoinWeight.Each.Value = 0.01f;
            // Switching the feature off returns coins to their prefab weight of 0.1 each, whatever
            // the per-coin value says.
            CoinWeight.On.Value = false;
            Assert.Equal(wood + 20f, inv.GetTotalWeight(), 3);
            // Only coins change. The wood's stack weight stays at 20 × 2 throughout.
            Assert.Equal(20f * 2f, inv.GetItem("$item_wood").GetWeight(), 3);
            CoinWeight.On.Value = true;
            // Switching the feature back on brings back the 0.01 set two lines earlier, now
            // checked on a single coin.
            Assert.Equal(0.01f, inv.GetItem("$item_coins").GetNonStackedWeight(), 4);
            Run.Quit();
        }

        // ------------------------------------------------------------ area pickup ---

        internal static Pickable Bush(string kind, Vector3 at)
        {
            // A bush kind is registered only once. Later calls with the same kind just spawn
            // another copy.
            if (ZNetScene.instance.GetPrefab(kind) == null)
            {
                // The berry's token is built from the bush kind ("$item_raspberry"), not from the
                // berry prefab name.
                var berry = WorldSession.AddItemPrefab(kind + "Berry", "$item_" + kind.ToLowerInvariant(), ItemDrop.ItemData.ItemType.Consumable, 50, 0.1f);
                var prefab = new GameObject(kind);
                prefab.transform.SetParent(WorldSession.PrefabRoot, false);
                prefab.AddComponent<ZNetView>();
                prefab.AddComponent<SphereCollider>();
                // The bush drops the berry item made above, so picking it gives that item.
                prefab.AddComponent<Pickable>().m_itemPrefab = berry;
                WorldSession.AddPrefab(prefab);
            }
            // The spawned bush is returned so the test can ask whether it can still be picked.
            return WorldSession.Spawn(kind, at).GetComponent<Pickable>();
        }

        internal static void Use(Player p, GameObject target, bool area)
        {
            p.SetHover(target);
            // For an area use, Alt is held for a frame before E is tapped, so the pickup sees the
            // modifier held on the tap's frame.
            if (area) Input.Press(KeyCode.LeftAlt);
            Host.Frame(1);
            Input.Tap(KeyCode.E);
            Host.Frame(2);
            // Alt is released only after the use has had two frames to run.
            if (area) Input.Release(KeyCode.LeftAlt);
            Host.Frame(1);
        }

        [Fact]
        public void Alt_use_on_a_bush_picks_everything_ripe_around_it()
        {
            Player p = Enter(out _);
            // Each pickup test works in its own patch of ground 10 m off the player, so leftover
            // bushes from the other test in the same process do not fall inside the area.
            Vector3 c = p.transform.position + new Vector3(10, 0, 10);
            var target = Bush("Raspberry", c);
            var near = Bush("Raspberry", c + new Vector3(2, 0, 0));
            var other = Bush("Blueberry", c + new Vector3(0, 0, -2));
            // Bushes at 2 m are expected to be picked and this one at 6 m to be left, so the pick
            // area ends somewhere between those distances.
            var far = Bush("Raspberry", c + new Vector3(6, 0, 0));
            Assert.Contains("Pick all around", target.GetHoverText());
            Use(p, target.gameObject, true);
            Assert.False(target.CanBePicked());
            Assert.False(near.CanBePicked());
            Assert.False(other.CanBePicked());
            // The other-kind bush was also picked, because SameOnly is off by default.
            Assert.True(far.CanBePicked());
            // a picked bush has no hover text to add the hint to
            Assert.DoesNotContain("Pick all around", near.GetHoverText());
            Run.Quit();
        }

        [Fact]
        public void Area_pickup_keeps_to_one_kind_when_asked_and_a_plain_use_picks_one()
        {
            Player p = Enter(out _);
            Vector3 c = p.transform.position + new Vector3(-10, 0, 10);
            var a = Bush("Raspberry", c);
            var same = Bush("Raspberry", c + new Vector3(1, 0, 1));
            var other = Bush("Blueberry", c + new Vector3(-1, 0, 1));
            // With SameOnly on, only bushes of the targeted kind are picked. The finally block
            // turns it back off even if an assertion fails.
            AreaPickup.SameOnly.Value = true;
            try
            {
                Use(p, a.gameObject, true);
                Assert.False(same.CanBePicked());
                Assert.True(other.CanBePicked());
            }
            finally { AreaPickup.SameOnly.Value = false; }
            var b = Bush("Raspberry", c + new Vector3(0, 0, -1));
            var beside = Bush("Raspberry", c + new Vector3(0, 0, -2));
            // Thirty frames pass before the next use, starting it clear of the area use above.
            Host.Frame(30);
            Use(p, b.gameObject, false);
            Assert.False(b.CanBePicked());
            Assert.True(beside.CanBePicked());
            Run.Quit();
        }

        [Fact]
        public void Area_pickup_stands_aside_for_Plant_Easily()
        {
            // Passing "PlantEasily" loads the session as if that plugin were installed. The area
            // hint then disappears, and an Alt use picks only the bush aimed at.
            Player p = Enter(out _, "PlantEasily");
            Vector3 c = p.transform.position + new Vector3(10, 0, -10);
            var a = Bush("Raspberry", c);
            var near = Bush("Raspberry", c + new Vector3(1, 0, 0));
            Assert.DoesNotContain("Pick all around", a.GetHoverText());
            Use(p, a.gameObject, true);
            Assert.False(a.CanBePicked());
            Assert.True(near.CanBePicked());
            Run.Quit();
            // Fresh runs again after Quit, so the cached "PlantEasily is present" answer does not
            // leak into the next test.
            Fresh();
        }

        // ---------------------------------------------------------------- compass ---

        [Fact]
        public void Compass_shows_near_pins_ahead_with_distance_and_merges_close_ones()
        {
            Player p = Enter(out _);
            var map = Minimap.instance;
            // Each pin type gets a small placeholder sprite, so every pin has an icon the compass
            // can draw.
            foreach (var s in map.m_icons) s.m_icon = Sprite.Create(new Texture2D(8, 8), new Rect(0, 0, 8, 8), Vector2.zero);
            Vector3 at = p.transform.position;
            map.AddPin(at + new Vector3(0, 0, 123), Minimap.PinType.Icon0, "Camp", true, false);
            map.AddPin(at + new Vector3(3, 0, 150), Minimap.PinType.Icon1, "Ore", true, false);
            map.AddPin(at + new Vector3(0, 0, -80), Minimap.PinType.Icon0, "Behind", true, false);
            map.AddPin(at + new Vector3(100, 0, 600), Minimap.PinType.Icon0, "Far", true, false);
            // Of these five pins, only two are expected on the strip. The one 80 m behind and the
            // one about 608 m ahead are left out, while the death pin shows at about 948.7 m.
            map.AddPin(at + new Vector3(-300, 0, 900), Minimap.PinType.Death, "", true, false);
            GameCamera.instance.transform.rotation = Quaternion.identity;
            Host.Frame(3);
            var compass = Object.FindObjectsByType<RectTransform>(FindObjectsSortMode.None).First(t => t.name == "Compass");
            // The compass has twelve pin slots, Pin0 to Pin11. The inactive ones are filtered out.
            var shown = Enumerable.Range(0, 12).Select(i => compass.Find("Pin" + i)).Where(t => t.gameObject.activeSelf).ToList();
            // Camp (123 m) and Ore (about 150 m, 3 m to the side) share one slot, so two slots are
            // active: the grave and the merged pin.
            Assert.Equal(2, shown.Count);
            // the grave comes first at any range; the two pins ahead merge into the nearer one
            string grave = shown[0].Find("Dist").GetComponent<TextMeshProUGUI>().text;
            // The expected texts fit rounding to the nearest 5 m: about 948.7 shows as "950 m",
            // and 123 shows as "125 m" below.
            Assert.Equal("950 m", grave);
            string camp = shown[1].Find("Dist").GetComponent<TextMeshProUGUI>().text;
            // The merged pin shows the nearer distance, and "+1" counts the pin folded into it.
            Assert.StartsWith("125 m", camp);
            Assert.Contains("+1", camp);
            float w = ((RectTransform)compass).sizeDelta.x;
            // With the camera facing down +z, the pin straight ahead is expected at half the
            // strip's width minus 20.
            Assert.Equal(w / 2 - 20, ((RectTransform)shown[1]).anchoredPosition.x, 1);
            Run.Quit();
        }

        // ---------------------------------------------------------- crafting filter ---

        internal static Recipe Recipe(Player p, string prefab, ItemDrop.ItemData.ItemType type, Skills.SkillType skill, string needs, int amount)
        {
            // Each recipe's result gets a new item prefab with a max stack of 1 and a weight of 2.
            // The skill type set next is what the sub-type chips group by.
            var go = WorldSession.AddItemPrefab(prefab, "$item_" + prefab.ToLowerInvariant(), type, 1, 2f);
            var drop = go.GetComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_skillType = skill;
            var r = ScriptableObject.CreateInstance<Recipe>();
            r.name = "Recipe_" + prefab;
            r.m_item = drop;
            // Each recipe needs a single resource. With the player's 20 wood and no iron, only the
            // iron sword cannot be crafted.
            r.m_resources = new[] { new Piece.Requirement { m_resItem = ZNetScene.instance.GetPrefab(needs).GetComponent<ItemDrop>(), m_amount = amount } };
            ObjectDB.instance.m_recipes.Add(r);
            // The recipe is added to the game's list and to the player's known recipes, so it
            // appears in the crafting list.
            p.AddKnownRecipe(r);
            return r;
        }

        internal static string[] Listed()
        {
            Host.Frame(2);
            // Names are read from each row's "name" label and sorted, so the assertions don't
            // depend on the list's own order.
            return InventoryGui.instance.m_recipeListRoot.Cast<Transform>()
                .Select(t => t.Find("name").GetComponent<TMP_Text>().text).OrderBy(n => n).ToArray();
        }

        /// <summary>
        /// Finds a filter chip by its visible label, looking at inactive chips as well.
        /// </summary>
        internal static Transform Chip(string label) => InventoryGui.instance.m_crafting.GetComponentsInChildren<TextMeshProUGUI>(true)
            .First(t => t.name == "elrivia-chip" && t.text == label).transform;

        [Fact]
        public void Crafting_filter_narrows_the_recipe_list_by_search_category_sub_type_and_readiness()
        {
            Player p = Enter(UpdateWizard.Path.Keep, out _);
            WorldSession.AddItemPrefab("Iron", "$item_iron", ItemDrop.ItemData.ItemType.Material, 50, 1f);
            Recipe(p, "SwordIron", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Swords, "Iron", 2);
            Recipe(p, "AxeStone", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Axes, "Wood", 5);
            Recipe(p, "HelmetLeather", ItemDrop.ItemData.ItemType.Helmet, Skills.SkillType.None, "Wood", 2);
            // The filter state is static, so it is cleared before the test and again in the
            // finally block, keeping earlier or later tests from seeing a narrowed list.
            CraftFilter.Cat = 0; CraftFilter.Sub = null; CraftFilter.ReadyOnly = false; CraftFilter.Query = "";
            try
            {
                GameHost.OpenInventory(); Host.Frame(10);
                Assert.Equal(3, Listed().Length);
                var search = InventoryGui.instance.m_crafting.Find("elrivia-search").GetComponent<TMP_InputField>();
                search.text = "axe";
                // Names show as the raw token in brackets, so the search "axe" matches only the
                // stone axe.
                Assert.Equal(new[] { "[item_axestone]" }, Listed());
                search.text = "";
                Click(Chip("Weapons"));
                Assert.Equal(new[] { "[item_axestone]", "[item_swordiron]" }, Listed());
                // two kinds of weapon give a row of sub-type chips
                var subs = InventoryGui.instance.m_crafting.Find("elrivia-subchips");
                // The sub-type chip is reached by its background object, named after the skill
                // type set in Recipe.
                Click(subs.Find("bg-Swords"));
                Assert.Equal(new[] { "[item_swordiron]" }, Listed());
                Click(Chip("All"));
                Assert.Null(CraftFilter.Sub);
                Click(Chip("Can craft"));
                // Can craft leaves the axe (5 wood) and the helmet (2 wood), both covered by the
                // 20 wood carried, and drops the sword, which needs iron.
                Assert.Equal(new[] { "[item_axestone]", "[item_helmetleather]" }, Listed());
                Click(Chip("Can craft"));
                Assert.Equal(3, Listed().Length);
            }
            finally { CraftFilter.Cat = 0; CraftFilter.Sub = null; CraftFilter.ReadyOnly = false; CraftFilter.Query = ""; }
            Run.Quit();
        }

        // ------------------------------------------------------------ config page ---

        internal static Transform MenuEntry(string name) => Menu.instance.GetComponentsInChildren<Transform>(true).First(t => t.name == name);

        [Fact]
        public void The_menu_opens_the_config_page_where_a_switch_sets_the_entry_and_Esc_backs_out()
        {
            Enter(out _);
            GameHost.OpenMenu(); Host.Frame(5);
            // The mod's entry is a child of the game menu named "elrivia-PriteVel", found even
            // while inactive.
            Click(MenuEntry("elrivia-PriteVel"));
            Host.Frame(2);
            Assert.NotNull(ConfigPage.Open);
            var page = GameObject.Find("ElriviaPage").transform;
            var search = page.GetComponentsInChildren<TMP_InputField>(true).First();
            search.text = "lighter";
            Host.Frame(2);
            var content = page.Find("View/Content");
            var label = content.Cast<Transform>().First(t => t.name == "Label" && t.GetComponent<TextMeshProUGUI>().text == "Lighter Coins");
            Transform sw = null;
            // Scans forward from the label to the first sibling named Switch. The loop has no
            // bound, so it relies on a switch coming after the label.
            for (int i = label.GetSiblingIndex() + 1; sw == null; i++)
                if (content.GetChild(i).name == "Switch") sw = content.GetChild(i);
            Click(sw);
            // Clicking the switch writes straight to the config entry, turning Lighter Coins off.
            Assert.False(CoinWeight.On.Value);
            // Esc clears the search first, then closes the page, and the game menu stays
            Input.Tap(KeyCode.Escape); Host.Frame(2);
            // The first Esc only clears the search, so the page stays open.
            Assert.NotNull(ConfigPage.Open);
            Assert.Equal("", search.text);
            Input.Tap(KeyCode.Escape); Host.Frame(2);
            Assert.Null(ConfigPage.Open);
            Assert.True(Menu.IsVisible());
            // The entry is switched back on, because later tests expect lighter coins.
            CoinWeight.On.Value = true;
            Run.Quit();
        }
    
        // -------------------------------------------------------- one-item chests ---

        internal static Transform BagCell(int x, int y) =>
            InventoryGui.instance.m_playerGrid.GetElement(x, y, Player.m_localPlayer.GetInventory().GetWidth()).transform;

        [Fact]
        public void A_chest_assigned_to_one_item_takes_only_that_item()
        {
            Player p = Enter(out Container chest);
            // The stone is placed at (2,1). Later the test picks up from that same cell to try
            // dropping the stone in the chest.
            var stone = Give(p.GetInventory(), "Stone", 5, 2, 1);
            var wood = p.GetInventory().GetItem("$item_wood");
            GameHost.OpenContainer(chest); Host.Frame(10);
            // pick the wood up and drop it on the "Only" tile
            Click(BagCell(wood.m_gridPos.x, wood.m_gridPos.y));
            // "Only" is a tile on the chest panel. Dropping a carried item on it assigns the chest
            // to that item's prefab.
            var only = GameObject.Find("elrivia-chest").transform.Find("Only");
            Click(only);
            // The assignment is stored by prefab name ("Wood"), while the centre message shows the
            // item token.
            Assert.Equal("Wood", ChestAssign.Of(chest));
            Assert.Equal("This chest now only takes [item_wood]", Centre());
            // the wood is still carried; put it back where it was
            Click(BagCell(wood.m_gridPos.x, wood.m_gridPos.y));
            // With the wood back in its cell, Put all moves the wood but leaves the stone, because
            // the chest takes nothing else.
            Click(Tool("Put all"));
            Assert.Equal(20, Count(chest.GetInventory(), "Wood"));
            Assert.True(p.GetInventory().ContainsItem(stone));
            // carrying the stone onto a chest cell is refused
            Click(BagCell(2, 1));
            // Dropping the carried stone on chest cell (2,1) is refused, so no stone reaches the
            // chest and a centre message explains why.
            Click(InventoryGui.instance.m_containerGrid.GetElement(2, 1, 3).transform);
            Assert.Equal(0, Count(chest.GetInventory(), "Stone"));
            // The stone is still carried at this point. The next click returns it to the bag.
            Assert.Equal("This chest only takes [item_wood]", Centre());
            Click(BagCell(2, 1));
            // a right click on the tile frees the chest again
            EventSystem.Click(At(only), PointerEventData.InputButton.Right); Host.Frame(2);
            // After a right click, the assignment reads as an empty string, and Put all then moves
            // the stone.
            Assert.Equal("", ChestAssign.Of(chest));
            Click(Tool("Put all"));
            Assert.Equal(5, Count(chest.GetInventory(), "Stone"));
            Run.Quit();
        }

        // ----------------------------------------------------------- action toast ---

        [Fact]
        public void Eating_from_the_bag_shows_what_was_eaten_and_how_many_are_left()
        {
            Player p = Enter(out _);
            // The berries sit at (4,1) and the toast below expects 3 to start.
            var berries = Give(p.GetInventory(), "Raspberry", 3, 4, 1, 50, 0.1f, ItemDrop.ItemData.ItemType.Consumable);
            // A food value is set so the berries count as something to eat.
            berries.m_shared.m_food = 7;
            GameHost.OpenInventory(); Host.Frame(5);
            // A right click on a bag cell uses the item. Here that eats one berry, leaving 2.
            EventSystem.Click(At(BagCell(4, 1)), PointerEventData.InputButton.Right); Host.Frame(2);
            // The toast names the item token and the count left after eating.
            Assert.Equal("Ate [item_raspberry] · 2 left", Toast());
            Run.Quit();
        }

        // -------------------------------------------------------------- build page ---

        internal static Piece Buildable(PieceTable table, string name, Piece.PieceCategory cat, string needs, int amount)
        {
            // Builds a minimal piece prefab: a network view, a Piece with name, category, icon and
            // cost, and registration both with the scene and with the given table.
            var go = new GameObject(name);
            go.transform.SetParent(WorldSession.PrefabRoot, false);
            go.AddComponent<ZNetView>();
            var piece = go.AddComponent<Piece>();
            piece.m_name = "$piece_" + name;
            piece.m_category = cat;
            // Each piece gets its own new sprite, so TileOf can tell tiles apart by comparing
            // sprite references.
            piece.m_icon = Sprite.Create(new Texture2D(8, 8), new Rect(0, 0, 8, 8), Vector2.zero);
            piece.m_resources = new[] { new Piece.Requirement { m_resItem = ZNetScene.instance.GetPrefab(needs).GetComponent<ItemDrop>(), m_amount = amount } };
            WorldSession.AddPrefab(go);
            // Adding the prefab to the table's list is what offers the piece to build.
            table.m_pieces.Add(go);
            return piece;
        }

        // the grid tile showing a piece: the one with its icon and a favourite star
        internal static Transform TileOf(Piece piece) => GameObject.Find("elrivia-build").GetComponentsInChildren<UnityEngine.UI.Image>()
            .First(i => i.name == "I" && i.sprite == piece.m_icon && i.transform.parent.Find("Fav") != null).transform.parent;

        internal static void OpenBuildPage()
        {
            // About 0.3 s passes before the right click that opens the build page.
            Host.FrameFor(0.3f);
            // Mouse1 is the right mouse button. With the hammer equipped, this opens the piece
            // selection, which the mod replaces with its own page.
            Input.Tap(KeyCode.Mouse1); Host.Frame(3);
        }

        [Fact]
        public void The_build_page_replaces_the_piece_window_and_a_click_selects_and_favourites()
        {
            Player p = Enter(out _);
            // Stone is registered with weight 1 here, unless an earlier Give in the same process
            // has already registered it.
            WorldSession.AddItemPrefab("Stone", "$item_stone", ItemDrop.ItemData.ItemType.Material, 50, 1f);
            var hammerGo = WorldSession.AddItemPrefab("Hammer", "$item_hammer", ItemDrop.ItemData.ItemType.Tool, 1, 2f);
            var table = hammerGo.AddComponent<PieceTable>();
            table.m_categories.AddRange(new[] { Piece.PieceCategory.Misc, Piece.PieceCategory.BuildingWorkbench });
            table.m_categoryLabels.AddRange(new[] { "Misc", "Building" });
            // Linking the table to the hammer's shared data makes the hammer a build tool offering
            // these pieces.
            hammerGo.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;
            var wall = Buildable(table, "wood_wall", Piece.PieceCategory.BuildingWorkbench, "Wood", 2);
            var tower = Buildable(table, "stone_tower", Piece.PieceCategory.Misc, "Stone", 10);
            var hammer = p.GetInventory().AddItem("Hammer", 1, 1, 0, 0L, "", new Vector2i(1, 0));
            p.EquipItem(hammer);
            // UpdateAvailable refreshes which of the table's pieces are offered before the page
            // opens.
            table.UpdateAvailable(null, p, false, true);
            OpenBuildPage();
            var page = GameObject.Find("elrivia-build");
            Assert.NotNull(page);
            // The game's own piece window is hidden by zero alpha rather than by being
            // deactivated.
            Assert.Equal(0f, Hud.instance.m_pieceSelectionWindow.GetComponent<CanvasGroup>().alpha);
            // star the tower: it is kept on the character
            var towerTile = TileOf(tower);
            EventSystem.PointAt(At(towerTile)); Host.Frame(1);
            Click(towerTile.Find("Fav"));
            // The favourite is stored in the character's custom data by the piece's prefab name.
            Assert.Equal("stone_tower", p.m_customData[BuildMenu.FavKey]);
            // The Everything tab is clicked through the parent of its label, so the tile grid
            // shows pieces from both categories.
            Click(page.GetComponentsInChildren<TextMeshProUGUI>().First(t => t.text == "Everything").transform.parent);
            Click(TileOf(wall));
            // Clicking a tile selects that piece as the player's build piece.
            Assert.Same(wall, p.GetSelectedPiece());
            Assert.False(Hud.IsPieceSelectionVisible());
            Host.Frame(2);
            // Two frames after the selection the page is gone and the game's window is back at
            // full alpha.
            Assert.Null(GameObject.Find("elrivia-build"));
            Assert.Equal(1f, Hud.instance.m_pieceSelectionWindow.GetComponent<CanvasGroup>().alpha);
            Run.Quit();
        }
    
        // -------------------------------------------------------------- chest peek ---

        internal static string PeekText(string name) => GameObject.Find("elrivia-peek").GetComponentsInChildren<TextMeshProUGUI>()
            .First(t => t.name == name).text;

        [Fact]
        public void Aiming_at_a_chest_peeks_at_its_contents_unless_it_is_private()
        {
            Player p = Enter(out Container chest);
            // built by the player: a world chest would stay "Unknown" until opened
            var zdo = chest.GetComponent<ZNetView>().GetZDO();
            // Setting the creator to the player's ID makes this a player-built chest, so the peek
            // shows its contents.
            zdo.Set(ZDOVars.s_creator, p.GetPlayerID());
            Give(chest.GetInventory(), "Wood", 7, 0, 0);
            Give(chest.GetInventory(), "Stone", 1, 2, 1);
            p.SetHover(chest.gameObject); Host.Frame(3);
            var peek = GameObject.Find("elrivia-peek");
            // Two of the six slots are used.
            Assert.Equal("2 / 6", PeekText("Used"));
            Assert.Equal("Used for crafting", PeekText("Craft"));
            Assert.Contains(peek.GetComponentsInChildren<TextMeshProUGUI>(), t => t.name == "N" && t.text == "7");
            // someone else's private chest shows no contents
            chest.m_privacy = Container.PrivacySetting.Private;
            // An ID other than the player's, together with Private, makes the chest someone else's
            // private chest.
            zdo.Set(ZDOVars.s_creator, 999L);
            // Raising the change callback makes the peek redraw with the new owner and privacy.
            chest.GetInventory().m_onChanged?.Invoke();
            Host.Frame(2);
            Assert.Equal("Private", PeekText("Used"));
            Assert.DoesNotContain(peek.GetComponentsInChildren<Transform>(), t => t.name == "Cell");
            // looking away fades the card
            p.SetHover(null); Host.Frame(30);
            // Thirty frames after looking away, the card has faded to zero alpha.
            Assert.Equal(0f, peek.GetComponent<CanvasGroup>().alpha);
            Run.Quit();
        }

        // ------------------------------------------------------------- cheat flags ---

        [Fact]
        public void The_cheat_strip_names_each_cheat_that_is_on()
        {
            Player p = Enter(out _);
            // Layout mode may hold the strip in a holder of its own
            var strip = Object.FindObjectsByType<RectTransform>(FindObjectsInactive.Include, FindObjectsSortMode.None).First(t => t.name == "Flag-God").parent.parent;
            // The strip is found through the God flag's grandparent, searching inactive objects
            // too, because it starts hidden while no cheat is on.
            Assert.False(strip.gameObject.activeSelf);
            p.SetGodMode(true);
            // Setting m_cheat stands for devcommands being on, which the test expects to show as
            // the Devcommands flag.
            Terminal.m_cheat = true;
            Host.FrameFor(0.3f);
            Assert.True(strip.gameObject.activeSelf);
            Assert.True(strip.Find("Clip/Flag-God").gameObject.activeSelf);
            Assert.True(strip.Find("Clip/Flag-Devcommands").gameObject.activeSelf);
            Assert.False(strip.Find("Clip/Flag-Ghost").gameObject.activeSelf);
            // Shown is above zero while flags are visible, and returns to exactly 0 once every
            // cheat is off.
            Assert.True(CheatFlags.Shown > 0);
            p.SetGodMode(false);
            Terminal.m_cheat = false;
            Host.FrameFor(0.3f);
            Assert.False(strip.gameObject.activeSelf);
            // After 0.3 s with both cheats off, Shown is back to zero and the strip is hidden.
            Assert.Equal(0f, CheatFlags.Shown);
            Run.Quit();
        }

        // ------------------------------------------------------------ alert flash ---

        [Fact]
        public void Low_health_pulses_a_red_vignette_that_menus_hide()
        {
            Player p = Enter(out _);
            var alert = GameObject.Find("elrivia-alert").GetComponent<UnityEngine.UI.Image>();
            // At full health the vignette is fully transparent.
            Assert.Equal(0f, alert.color.a);
            // Ten percent of max health is low enough for the pulse. Fifty percent, further down,
            // is not.
            p.SetHealth(p.GetMaxHealth() * 0.1f);
            Host.Frame(2);
            // At 10% health the pulse runs between 0.062 and 0.312, wherever the clock stands.
            Assert.True(alert.color.a > 0.06f);
            GameHost.OpenInventory(); Host.Frame(2);
            // With the inventory open, the alpha drops to zero even though health is still low.
            Assert.Equal(0f, alert.color.a);
            GameHost.CloseInventory();
            p.SetHealth(p.GetMaxHealth() * 0.5f);
            Host.Frame(5);
            // At half health, after closing the inventory, the vignette stays at zero.
            Assert.Equal(0f, alert.color.a);
            Run.Quit();
        }

        // ---------------------------------------------------------------- settings ---

        [Fact]
        public void An_existing_settings_file_without_a_look_line_means_an_update()
        {
            var flags = System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic;
            var detected = typeof(Cfg).GetField("_detected", flags);
            var updated = typeof(Cfg).GetProperty("Updated", flags | System.Reflection.BindingFlags.Public);
            // The detection state is static and shared with the rest of the process, so its
            // current values are saved and restored in the finally block.
            object wasDetected = detected.GetValue(null), wasUpdated = updated.GetValue(null);
            string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "pritevel-cfg-" + System.Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(dir);
            try
            {
                bool Detect(params string[] lines)
                {
                    string path = System.IO.Path.Combine(dir, System.Guid.NewGuid().ToString("N") + ".cfg");
                    // When lines is null no file is written, which stands for a first install with
                    // no settings file yet.
                    if (lines != null) System.IO.File.WriteAllLines(path, lines);
                    // Clearing _detected before each call makes Cfg.Detect look at the new file
                    // again instead of keeping an earlier answer.
                    detected.SetValue(null, false);
                    Cfg.Detect(new BepInEx.Configuration.ConfigFile(path, false));
                    return Cfg.Updated;
                }
                // No file means a fresh install, not an update.
                Assert.False(Detect(null));
                // A file with settings but no Look line is read as an update from a build that did
                // not write one.
                Assert.True(Detect("[HUD]", "CursorSize = 64"));
                // A Look line shows the file already knows the look setting, so this is not an
                // update.
                Assert.False(Detect("[General]", "Look = Classic", "[HUD]", "CursorSize = 64"));
                // A file with only a comment and an empty section holds no settings, so it is not
                // treated as an update.
                Assert.False(Detect("## a comment", "[HUD]"));
            }
            finally
            {
                // Restored even when an assertion fails, so later tests see the detection state as
                // it was before this test.
                detected.SetValue(null, wasDetected);
                updated.SetValue(null, wasUpdated);
                System.IO.Directory.Delete(dir, true);
            }
        }
    
        [Fact]
        public void A_grave_keeps_its_order_and_take_all_empties_it_the_games_way()
        {
            Player p = Enter(out _);
            var prefab = new GameObject("Player_tombstone");
            prefab.transform.SetParent(WorldSession.PrefabRoot, false);
            prefab.AddComponent<ZNetView>();
            prefab.AddComponent<Container>().m_name = "$piece_tombstone";
            prefab.AddComponent<TombStone>();
            WorldSession.AddPrefab(prefab);
            // The grave is spawned 2 m to the player's left from a prefab that combines Container
            // and TombStone.
            var grave = WorldSession.Spawn("Player_tombstone", p.transform.position + Vector3.left * 2).GetComponent<Container>();
            var sword = Give(grave.GetInventory(), "SwordIron", 1, 2, 1, 1, 2f, ItemDrop.ItemData.ItemType.OneHandedWeapon);
            Give(grave.GetInventory(), "Stone", 5, 0, 0);
            GameHost.OpenContainer(grave); Host.Frame(10);
            // Sort refuses a grave and explains why, so the sword stays at (2,1).
            Click(Tool("Sort"));
            Assert.Equal("A grave keeps its order (take everything to get your gear back on)", Toast());
            Assert.Equal(new Vector2i(2, 1), sword.m_gridPos);
            Click(Tool("Take all"));
            // Take all on a grave closes the inventory window at once. The items move over the
            // next frames.
            Assert.False(InventoryGui.IsVisible());
            Host.Frame(2);
            // After two frames the grave is empty and the sword is back with the player.
            Assert.Equal(0, grave.GetInventory().NrOfItems());
            Assert.Equal(1, p.GetInventory().CountItems("$item_swordiron"));
            Run.Quit();
        }
    
        [Fact]
        public void Running_out_of_eitr_flashes_once()
        {
            Player p = Enter(out _);
            var alert = GameObject.Find("elrivia-alert").GetComponent<UnityEngine.UI.Image>();
            // Soup is given eitr and a long burn time below, so eating it creates an eitr pool
            // that starts empty.
            var soup = Give(p.GetInventory(), "MushroomSoup", 1, 4, 1, 10, 0.5f, ItemDrop.ItemData.ItemType.Consumable);
            soup.m_shared.m_foodEitr = 40;
            soup.m_shared.m_foodBurnTime = 600;
            // an eitr pool with nothing in it: out of eitr from the first frame
            Assert.True(p.ConsumeItem(p.GetInventory(), soup));
            Host.Frame(2);
            // Above 0.25 alpha is a flash, brighter than anything the low-health pulse reaches.
            Assert.True(alert.color.a > 0.25f);
            Host.FrameFor(0.5f);
            // Half a second later the flash is gone.
            Assert.Equal(0f, alert.color.a);
            Host.FrameFor(0.3f);
            // Still zero 0.3 s later: an empty pool flashes once rather than pulsing.
            Assert.Equal(0f, alert.color.a);
            Run.Quit();
        }
    }
}
