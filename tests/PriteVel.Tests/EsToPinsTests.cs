/*
 * Tests that each drive one feature the way a user reaches it in the client, then assert on the
 * client's state and quit with Run.Quit. Play, Give, Texts, MapPins, Logged, Field and Named are
 * internal helpers that EsToPinsMoreTests also imports. Most tests enter through Play, which
 * closes the first-run cards and lets 40 frames pass; the grid, save and grave tests call Run.Load
 * and Run.EnterWorld directly. Waits for timed passes use Host.FrameUntil, since a clock from an
 * earlier session in the same process may have run ahead. Tests that need a per-process static
 * value reset it by reflection first.
 */
using System.Linq;
using BepInEx.Logging;
using PriteVel.Example;
using TMPro;
using UnityEngine;
using Xunit;

namespace PriteVel.Tests
{
    /// <summary>The jobs of Es .. Pins, one each, driven as a user reaches them in the client.</summary>
    public class EsToPinsTests
    {
        /// <summary>Something in the world that says what it is when looked at.</summary>
        class Sign : MonoBehaviour, Hoverable
        {
            /// <summary>
            /// Returned unchanged as the hover text; the hover name is always sign.
            /// </summary>
            public string Text;
            public string GetHoverText() => Text;
            public string GetHoverName() => "sign";
        }

        /// <summary>
        /// Registers the item prefab with the given name, type, max stack and a weight of 1 only
        /// when the object database lacks it. It then adds stack items at cell x,y and returns the
        /// added item. A prefab already registered keeps its first max, whatever max later calls
        /// pass.
        /// </summary>
        internal static ItemDrop.ItemData Give(Player p, string prefab, string name, ItemDrop.ItemData.ItemType type, int x, int y, int stack = 1, int max = 1)
        {
            if (ObjectDB.instance.GetItemPrefab(prefab) == null) WorldSession.AddItemPrefab(prefab, name, type, max, 1f);
            return p.GetInventory().AddItem(prefab, stack, 1, 0, 0L, "", new Vector2i(x, y), false, false, true);
        }

        /// <summary>Into a world, past the first-run cards a user closes before playing.</summary>
        internal static Player Play(out Container chest)
        {
            // Loads the client and enters a world with a chest, closes the update wizard and the
            // what's-new card, and gives the UI 40 frames to settle before returning the local
            // player.
            Run.Load(false);
            Player p = Run.EnterWorld(out chest);
            UpdateWizard.Close();
            WhatsNew.Dismiss();
            Host.Frame(40);
            return p;
        }

        /// <summary>
        /// Joins every text under go, inactive ones included, with a bar, so one Contains checks a
        /// whole card.
        /// </summary>
        internal static string Texts(GameObject go) => string.Join("|", go.GetComponentsInChildren<TMP_Text>(true).Select(t => t.text));

        /// <summary>
        /// Reads the minimap's private pin list by reflection. The list object itself is returned,
        /// so a caller sees pins added or removed after the call.
        /// </summary>
        internal static System.Collections.Generic.List<Minimap.PinData> MapPins() =>
            (System.Collections.Generic.List<Minimap.PinData>)typeof(Minimap).GetField("m_pins", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(Minimap.instance);

        /// <summary>
        /// Locks the shared log line list while scanning it, as the status bar test does when it
        /// counts lines.
        /// </summary>
        internal static bool Logged(string part) { lock (ManualLogSource.Lines) return ManualLogSource.Lines.Any(l => l.Contains(part)); }

        [Fact]
        public void Extra_rows_grow_the_bag_and_a_setting_change_moves_the_rows_below_with_their_items()
        {
            Run.Load(false);
            Player p = Run.EnterWorld(out _);
            var inv = p.GetInventory();
            // Four rows, two extra rows and four more make a height of ten at the start.
            Assert.Equal(4 + 2 + 4, inv.GetHeight());
            // The stone sits in row 5, inside the extra rows, and the flint in row 7, below them.
            var inExtra = Give(p, "Stone", "$item_stone", ItemDrop.ItemData.ItemType.Material, 3, 5, 5, 50);
            var below = Give(p, "Flint", "$item_flint", ItemDrop.ItemData.ItemType.Material, 2, 7, 5, 50);

            // Three extra rows give a height of 11. The stone in row 5 stays put, and the flint
            // moves down one row, from 7 to 8.
            ExtraRows.Extra.Value = 3;
            Assert.Equal(11, inv.GetHeight());
            Assert.Equal(new Vector2i(3, 5), inExtra.m_gridPos);
            Assert.Equal(new Vector2i(2, 8), below.m_gridPos);

            // Back to one extra row: the stone in the removed row finds a free cell above.
            ExtraRows.Extra.Value = 1;
            // One extra row gives a height of 9. The flint moves up two rows with the rows below,
            // from 8 to 6.
            Assert.Equal(9, inv.GetHeight());
            Assert.True(inExtra.m_gridPos.y < 5);
            Assert.Equal(new Vector2i(2, 6), below.m_gridPos);
            Run.Quit();
        }

        [Fact]
        public void Extra_rows_refuse_a_removal_that_cannot_seat_every_item()
        {
            Run.Load(false);
            Player p = Run.EnterWorld(out _);
            var inv = p.GetInventory();
            // The bag is emptied first so the filled cells can be counted exactly.
            inv.RemoveAll();
            // Fills rows 0 to 4 across the full width, then places one stone at 0,5 in the extra
            // rows.
            for (int y = 0; y < 5; y++) for (int x = 0; x < inv.GetWidth(); x++) Give(p, "Stone", "$item_stone", ItemDrop.ItemData.ItemType.Material, x, y, 1, 1);
            var stranded = Give(p, "Stone", "$item_stone", ItemDrop.ItemData.ItemType.Material, 0, 5, 1, 1);

            // Asking for one extra row would drop row 5 while no cell above is free. The value
            // springs back to 2, the height stays 10, the stone keeps its cell, and the refusal is
            // logged.
            ExtraRows.Extra.Value = 1;
            Assert.Equal(2, ExtraRows.Extra.Value);
            Assert.Equal(10, inv.GetHeight());
            Assert.Equal(new Vector2i(0, 5), stranded.m_gridPos);
            Assert.True(Logged("have no free cell; keeping 2 extra rows"));
            Run.Quit();
        }

        [Fact]
        public void A_save_parks_extra_row_items_in_the_vanilla_rows_and_puts_them_back()
        {
            Run.Load(false);
            Player p = Run.EnterWorld(out _);
            // Three stones at 4,5, inside the extra rows.
            var stone = Give(p, "Stone", "$item_stone", ItemDrop.ItemData.ItemType.Material, 4, 5, 3, 50);
            var pkg = new ZPackage();
            p.Save(pkg);
            // After Save the live item is back at its own cell and carries no tag, so the parking
            // only touches what is written.
            Assert.Equal(new Vector2i(4, 5), stone.m_gridPos);
            Assert.False(stone.m_customData.ContainsKey(ExtraRows.Tag));
            // What was written holds the stone inside the four vanilla rows, its own cell beside it.
            var read = new ZPackage(pkg.GetArray());
            // The reads step past the values Save writes ahead of the inventory, in that order and
            // of those types, so Load starts on the inventory. If Save wrote a different head,
            // these reads would no longer line up.
            read.ReadInt(); read.ReadSingle(); read.ReadSingle(); read.ReadSingle(); read.ReadBool(); read.ReadSingle(); read.ReadString(); read.ReadSingle();
            // Eight by ten, large enough to hold any saved cell.
            var saved = new Inventory("saved", null, 8, 10);
            saved.Load(read);
            var parked = saved.GetAllItems().Single(i => i.m_shared.m_name == "$item_stone");
            // In the saved copy the stone sits inside rows 0 to 3, and its tag holds its real cell
            // as x,y, here 4,5.
            Assert.True(parked.m_gridPos.y < 4);
            Assert.Equal("4,5", parked.m_customData[ExtraRows.Tag]);
            Assert.True(Logged("save: 1 item(s) from the extra rows saved inside the vanilla rows"));
            Run.Quit();
        }

        [Fact]
        public void Gear_worn_at_death_goes_back_on_when_the_grave_is_emptied()
        {
            Run.Load(false);
            Player p = Run.EnterWorld(out _);
            // Armour only: worn armour goes back on, worn weapons do not.
            Cfg.GraveReequipWhat.Value = Cfg.Regear.ArmourOnly;
            var helmet = Give(p, "HelmetLeather", "$item_helmet_leather", ItemDrop.ItemData.ItemType.Helmet, 0, 2);
            var axe = Give(p, "AxeStone", "$item_axe_stone", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, 2);
            p.EquipItem(helmet, false);
            p.EquipItem(axe, false);
            // Death empties the bag into a grave. The test then requests a respawn and waits for a
            // new local player object before using it.
            p.SetHealth(0f);
            Assert.Equal(0, p.GetInventory().NrOfItems());
            var grave = Object.FindObjectsOfType<TombStone>().Single();
            Game.instance.RequestRespawn(0f, true);
            Host.FrameUntil(() => Player.m_localPlayer != null && Player.m_localPlayer != p);
            p = Player.m_localPlayer;
            Host.Frame(5);

            // The grave is emptied as the new player; afterwards the helmet no longer carries the
            // grave mark.
            grave.Interact(p, false, false);
            Host.Frame(5);
            helmet = p.GetInventory().GetAllItems().Single(i => i.m_shared.m_name == "$item_helmet_leather");
            axe = p.GetInventory().GetAllItems().Single(i => i.m_shared.m_name == "$item_axe_stone");
            // Armour only: the helmet is worn again, the axe waits in the bag.
            Assert.True(p.IsItemEquiped(helmet));
            Assert.False(p.IsItemEquiped(axe));
            Assert.True(p.GetInventory().ContainsItem(axe));
            Assert.False(helmet.m_customData.ContainsKey(Graves.Mark));
            Run.Quit();
        }

        [Fact]
        public void Armour_goes_on_at_once_with_InstantEquip_and_is_queued_without_it()
        {
            Run.Load(false);
            Player p = Run.EnterWorld(out _);
            var helmet = Give(p, "HelmetLeather", "$item_helmet_leather", ItemDrop.ItemData.ItemType.Helmet, 0, 2);
            // With InstantEquip on, using the helmet equips it at once, and using it again takes
            // it off.
            p.UseItem(p.GetInventory(), helmet, true);
            Assert.True(p.IsItemEquiped(helmet));
            p.UseItem(p.GetInventory(), helmet, true);
            Assert.False(p.IsItemEquiped(helmet));

            // With InstantEquip off, the same use only queues the equip.
            Cfg.InstantEquip.Value = false;
            p.UseItem(p.GetInventory(), helmet, true);
            Assert.False(p.IsItemEquiped(helmet));
            Assert.True(p.IsEquipActionQueued(helmet));
            Run.Quit();
        }

        [Fact]
        public void The_quick_stack_key_puts_what_a_nearby_chest_holds_into_it()
        {
            Player p = Play(out Container chest);
            // One wood is put in the chest so wood counts as something the chest holds; stone has
            // no match there.
            chest.GetInventory().AddItem("Wood", 1, 1, 0, 0L, "");
            Give(p, "Stone", "$item_stone", ItemDrop.ItemData.ItemType.Material, 5, 2, 4, 50);
            // Traced: tapping P moves all 20 of the player's wood into the chest, making 21, while
            // the four stones stay in the bag.
            Input.Press(KeyCode.P); Host.Frame(1); Input.Release(KeyCode.P); Host.Frame(1);
            Assert.Equal(0, p.GetInventory().CountItems("$item_wood"));
            Assert.Equal(21, chest.GetInventory().CountItems("$item_wood"));
            Assert.Equal(4, p.GetInventory().CountItems("$item_stone"));
            Run.Quit();
        }

        [Fact]
        public void Ore_passed_by_gets_a_kinded_pin_that_is_kept_on_the_character()
        {
            Run.Load(false);
            Player p = Run.EnterWorld(out _);
            // Ore detection is switched on before the rock appears.
            OreScout.On.Value = true;
            var ore = WorldSession.AddItemPrefab("CopperOre", "$item_copperore", ItemDrop.ItemData.ItemType.Material, 50, 10f);
            var go = new GameObject("rock_copper");
            go.transform.position = p.transform.position + new Vector3(10f, 0f, 5f);
            // A mine rock 10 m along x and 5 m along z from the player that drops the copper ore.
            go.AddComponent<MineRock5>().m_dropItems.m_drops.Add(new DropTable.DropData { m_item = ore });
            // Scans run every 1.5 s (on a clock an earlier session in this process may have set ahead).
            Host.FrameUntil(() => MapPins().Any(x => x.m_type == Minimap.PinType.Icon3), 1500);

            // The single Icon3 pin names the ore and has kind 1. The character keeps it twice: in
            // the pin kinds record, ending in :1, and in the ore record as the rock's rounded x:z.
            var pin = MapPins().Single(x => x.m_type == Minimap.PinType.Icon3);
            Assert.Equal(Minimap.PinType.Icon3, pin.m_type);
            Assert.Contains("item_copperore", pin.m_name);
            Assert.Equal(1, PinKinds.Of(pin));
            Assert.Contains(":1", p.m_customData["elrivia.pins"]);
            Assert.Equal($"{Mathf.RoundToInt(go.transform.position.x)}:{Mathf.RoundToInt(go.transform.position.z)}", p.m_customData["elrivia.ores"]);
            Run.Quit();
        }

        [Fact]
        public void A_pickup_drifts_up_as_a_float_instead_of_the_corner_message()
        {
            Run.Load(false);
            Player p = Run.EnterWorld(out _);
            // Resin is registered so it can be spawned at the player's feet as a stack of 7.
            WorldSession.AddItemPrefab("Resin", "$item_resin", ItemDrop.ItemData.ItemType.Material, 50, 0.3f);
            var drop = WorldSession.Spawn("Resin", p.transform.position);
            drop.GetComponent<ItemDrop>().m_itemData.m_stack = 7;
            Assert.True(p.Pickup(drop));
            Host.Frame(3);
            var f = GameObject.Find("elrivia-pickup");
            Assert.NotNull(f);
            // The float's child N reads +7, and the corner message does not show a resin pickup.
            Assert.Equal("+7", f.transform.Find("N").GetComponent<TMP_Text>().text);
            Assert.False(MessageHud.instance.m_messageText.gameObject.activeSelf && MessageHud.instance.m_messageText.text.Contains("resin"));
            Run.Quit();
        }

        [Fact]
        public void The_hover_line_becomes_a_card_with_its_title_notes_and_keys()
        {
            Play(out _);
            var hive = new GameObject("Beehive").AddComponent<Sign>();
            // Hover text in markup: a coloured title line, a note line and a key line.
            hive.Text = "<color=#FFAA00>Beehive</color>\nEmpty\n[<color=yellow><b>E</b></color>] Check";
            Player.m_localPlayer.SetHover(hive.gameObject);
            // Twenty frames let the card fade in to full alpha.
            Host.Frame(20);
            var card = GameObject.Find("elrivia-hover");
            Assert.Equal(1f, card.GetComponent<CanvasGroup>().alpha);
            string all = Texts(card);
            Assert.Contains("Beehive", all);
            Assert.Contains("Empty", all);
            Assert.Contains("Check", all);
            // Gone under the inventory.
            GameHost.OpenInventory(); Host.Frame(20);
            // With the inventory open the card has faded to zero alpha.
            Assert.Equal(0f, card.GetComponent<CanvasGroup>().alpha);
            Run.Quit();
        }

        [Fact]
        public void The_pause_menu_gets_Mods_and_PriteVel_entries_and_a_world_card()
        {
            Play(out _);
            // Thirty frames let the menu add its entries and the world card.
            GameHost.OpenMenu(); Host.Frame(30);
            var entries = Menu.instance.m_root.Find("Menu/MenuEntries");
            var names = Enumerable.Range(0, entries.childCount).Select(i => entries.GetChild(i).name).ToList();
            // The two added entries follow Settings directly, Mods first and PriteVel second.
            Assert.Equal(names.IndexOf("Settings") + 1, names.IndexOf("elrivia-Mods"));
            Assert.Equal(names.IndexOf("elrivia-Mods") + 1, names.IndexOf("elrivia-PriteVel"));
            var card = GameObject.Find("elrivia-worldcard");
            // The card refreshes twice a second (on a clock an earlier session in this process may have set ahead).
            Host.FrameUntil(() => card.transform.Find("Name").GetComponent<TMP_Text>().text.Length > 0);
            // Once its first refresh has run, the card shows the world's name, Example.
            Assert.Equal("Example", card.transform.Find("Name").GetComponent<TMP_Text>().text);

            // The PriteVel entry opens the config page.
            AchievementsToEquipmentTests.Click(entries.Find("elrivia-PriteVel"));
            Host.Frame(5);
            Assert.NotNull(ConfigPage.Open);
            Run.Quit();
        }

        [Fact]
        public void The_world_map_lists_pins_nearest_first_and_a_chip_hides_their_kind()
        {
            Player p = Play(out _);
            var at = p.transform.position;
            // Two pins 300 m and 40 m away, with the far one added first, so list order cannot
            // come from insertion order.
            Minimap.instance.AddPin(at + new Vector3(300f, 0f, 0f), Minimap.PinType.Icon0, "Far camp", true, false);
            Minimap.instance.AddPin(at + new Vector3(40f, 0f, 0f), Minimap.PinType.Icon0, "Near camp", true, false);
            GameHost.OpenMap(); Host.Frame(10);
            var window = GameObject.Find("elrivia-window");
            Assert.Equal("World map", window.transform.Find("Title").GetComponent<TMP_Text>().text);
            var list = window.transform.Find("PinList/Content");
            // Names of the active rows that have an N text, joined with commas.
            string Rows() => string.Join(",", Enumerable.Range(0, list.childCount).Select(i => list.GetChild(i))
                .Where(r => r.gameObject.activeSelf && r.Find("N") != null).Select(r => r.Find("N").GetComponent<TMP_Text>().text));
            // The list refreshes twice a second (on a clock an earlier session in this process may have set ahead).
            Host.FrameUntil(() => Rows().Length > 0);
            Assert.Equal("Near camp,Far camp", Rows());

            // The Fire chip is expected to cover both Icon0 pins: after its click and 40 frames no
            // camp row is left.
            var chip = window.transform.Find("Chip Fire");
            Assert.True(chip.gameObject.activeSelf);
            chip.GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            Host.Frame(40);
            Assert.DoesNotContain("camp", Rows());
            Run.Quit();
        }

        [Fact]
        public void The_bag_header_shows_weight_and_slots_and_its_merge_button_joins_stacks()
        {
            Player p = Play(out _);
            // Two stone stacks of 10 and 15 in separate cells, each with a max of 50.
            Give(p, "Stone", "$item_stone", ItemDrop.ItemData.ItemType.Material, 2, 2, 10, 50);
            Give(p, "Stone", "$item_stone", ItemDrop.ItemData.ItemType.Material, 5, 3, 15, 50);
            GameHost.OpenInventory(); Host.Frame(10);
            var root = InventoryGui.instance.m_player.gameObject;
            var head = root.GetComponentsInChildren<RectTransform>(true).First(r => r.name == "elrivia-header");
            Assert.Equal("Bag", head.Find("Title").GetComponent<TMP_Text>().text);
            // The weight value reads 65/300, and the note counts 3 used slots at this point.
            Assert.Equal("65/300", head.Find("Weight/Value").GetComponent<TMP_Text>().text);
            var note = root.GetComponentsInChildren<TMP_Text>(true).First(t => t.name == "elrivia-label-note");
            Assert.Contains("USED 3", note.text);

            // The merge button is the parent of the icon named Icon-merge. After it runs, the two
            // stacks become one of 25, so the used count drops by one, to 2.
            head.GetComponentsInChildren<RectTransform>(true).First(r => r.name == "Icon-merge").parent.GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            Host.Frame(5);
            Assert.Single(p.GetInventory().GetAllItems(), i => i.m_shared.m_name == "$item_stone");
            Assert.Contains("USED 2", note.text);
            Run.Quit();
        }

        [Fact]
        public void Layout_mode_moves_the_chosen_piece_by_arrow_keys_and_keeps_it_on_the_character()
        {
            Player p = Play(out _);
            // Entering layout mode creates the elrivia-layout overlay.
            LayoutMode.Enter();
            Host.Frame(3);
            Assert.NotNull(GameObject.Find("elrivia-layout"));
            var piece = Layout.Pieces.First(x => x.Id == "buffs");
            var before = Layout.Design(piece.Rt);
            LayoutMode.Select("buffs");
            // Right is tapped with Shift held, which moves the chosen piece 10 design units along
            // x.
            Input.Press(KeyCode.LeftShift); Input.Tap(KeyCode.RightArrow); Host.Frame(1); Input.Release(KeyCode.LeftShift); Host.Frame(1);
            Assert.Equal(before.x + 10f, Layout.Design(piece.Rt).x, 1);

            // Escape leaves layout mode and removes the overlay. The layout is written onto the
            // character under LayoutStore.Key, where the buffs piece is read back.
            Input.Tap(KeyCode.Escape); Host.Frame(2);
            Assert.False(LayoutMode.On);
            Assert.Null(GameObject.Find("elrivia-layout"));
            var saved = LayoutData.Read(p.m_customData[LayoutStore.Key]);
            Assert.Contains(saved.pieces, s => s.id == "buffs");
            Run.Quit();
        }

        [Fact]
        public void A_mods_status_bar_shows_in_the_vitals_and_a_failing_one_is_dropped_with_one_warning()
        {
            Play(out _);
            // A bar with a fixed value and max. Both bars' labels come out in capitals in the
            // vitals.
            Look.AddStatusBar("wet", "Wetness", Color.blue, () => 30f, () => 60f, 1);
            bool fail = false;
            // This callback throws once fail is set, which happens only after both bars have been
            // drawn.
            Look.AddStatusBar("odd", "Odd", Color.red, () => fail ? throw new System.Exception("gone") : 1f, () => 2f, 2);
            Host.Frame(5);
            string all = Texts(GameObject.Find("PriteVel"));
            Assert.Contains("WETNESS", all);
            Assert.Contains("ODD", all);

            fail = true;
            Host.Frame(5);
            // The failing bar is removed and logged exactly once over the five frames, while the
            // other bar remains.
            Assert.DoesNotContain(Look.Bars, b => b.Id == "odd");
            Assert.Contains(Look.Bars, b => b.Id == "wet");
            lock (ManualLogSource.Lines) Assert.Single(ManualLogSource.Lines, l => l.Contains("mod callback 'odd' failed"));
            Look.RemoveStatusBar("wet");
            Run.Quit();
        }

        /// <summary>
        /// Finds path under the named root object and returns it as a RectTransform.
        /// </summary>
        static RectTransform Under(string root, string path) => (RectTransform)GameObject.Find(root).transform.Find(path);

        [Fact]
        public void The_dock_shows_the_hotbar_item_and_a_right_click_on_its_slot_uses_it()
        {
            Player p = Play(out _);
            // An 8 by 8 icon on the axe prefab, so the dock slot can be matched to it.
            var icon = Sprite.Create(new Texture2D(8, 8), new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f));
            WorldSession.AddItemPrefab("AxeStone", "$item_axe_stone", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, 2f, icon);
            // The axe goes to cell 0,0, the first hotbar cell.
            var axe = p.GetInventory().AddItem("AxeStone", 1, 1, 0, 0L, "", new Vector2i(0, 0), false, false, true);
            Host.Frame(5);
            // Slot1 of the dock bar shows the axe icon, while Slot2 has no item and stays
            // inactive.
            var slot = Under("PriteVel", "Hud/Bottom/elrivia-place-Bar-hotbar/Bar-hotbar/Slot1");
            Assert.True(slot.gameObject.activeInHierarchy);
            Assert.Same(icon, slot.Find("Icon").GetComponent<UnityEngine.UI.Image>().sprite);
            Assert.False(slot.parent.Find("Slot2").gameObject.activeSelf);

            GameHost.OpenInventory(); Host.Frame(5);
            var c = new Vector3[4];
            slot.GetWorldCorners(c);
            // GetWorldCorners gives bottom-left first and top-right third, so half their sum is
            // the slot's centre, where the right click lands.
            UnityEngine.EventSystems.EventSystem.Click((c[0] + c[2]) / 2f, UnityEngine.EventSystems.PointerEventData.InputButton.Right);
            Host.Frame(2);
            Assert.True(p.IsItemEquiped(axe));
            Run.Quit();
        }

        [Fact]
        public void The_minimap_card_reads_the_biome_and_follows_its_size_option()
        {
            Play(out _);
            var card = GameObject.Find("PriteVel").GetComponentsInChildren<RectTransform>(true).First(r => r.name == "Minimap");
            // The card reads the biome key in brackets and a day line starting Day 1, with a map
            // area 168 wide by default.
            Assert.Equal("[biome_meadows]", card.Find("Biome").GetComponent<TMP_Text>().text);
            Assert.StartsWith("Day 1", card.Find("Day").GetComponent<TMP_Text>().text);
            Assert.Equal(168f, card.Find("MapArea").GetComponent<RectTransform>().sizeDelta.x);

            // Setting the size option to 240 resizes the map area after 40 frames. The card is
            // looked up again before the check, not reused.
            Layout.SetOpt("minimap", "size", 240f);
            Host.Frame(40);
            card = GameObject.Find("PriteVel").GetComponentsInChildren<RectTransform>(true).First(r => r.name == "Minimap");
            Assert.Equal(240f, card.Find("MapArea").GetComponent<RectTransform>().sizeDelta.x);
            Run.Quit();
        }

        [Fact]
        public void The_key_hint_switches_hide_the_hint_blocks()
        {
            Play(out _);
            // Shown through their pieces' own switches first, as the Options window does.
            Layout.SetOpt("hints-left", "show", 1f);
            Layout.SetOpt("hints-right", "show", 1f);
            Host.Frame(40);
            var left = Under("PriteVel", "Hud/elrivia-place-HintsLeft").GetChild(0);
            var right = Under("PriteVel", "Hud/elrivia-place-HintsRight").GetChild(0);
            Assert.True(left.gameObject.activeSelf && right.gameObject.activeSelf);
            // Each switch hides only its own side.
            Extras.ShowLeftHints.Value = false;
            Host.Frame(3);
            Assert.False(left.gameObject.activeSelf);
            Assert.True(right.gameObject.activeSelf);
            Extras.ShowRightHints.Value = false;
            Host.Frame(3);
            Assert.False(right.gameObject.activeSelf);
            Run.Quit();
        }

        [Fact]
        public void The_window_opacity_setting_rescales_the_drawn_theme()
        {
            Play(out _);
            // Alphas read before the change; glass is expected to follow the opacity, and line2 to
            // keep its value.
            float before = Theme.C(Plugin.Instance.ThemeData.glass).a;
            float line = Theme.C(Plugin.Instance.ThemeData.line2).a;
            // Halving the opacity halves the glass alpha, checked to two places, and leaves the
            // line2 alpha as it was, checked to three.
            Extras.WindowOpacity.Value = Extras.WindowOpacity.Value / 2f;
            Assert.Equal(before / 2f, Theme.C(Plugin.Instance.ThemeData.glass).a, 2);
            Assert.Equal(line, Theme.C(Plugin.Instance.ThemeData.line2).a, 3);
            Run.Quit();
        }

        /// <summary>
        /// Reads a private instance field by name and casts it to T.
        /// </summary>
        internal static T Field<T>(object o, string name) =>
            (T)o.GetType().GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(o);

        [Fact]
        public void Pointing_at_a_bag_slot_shows_the_item_card_in_place_of_the_stock_tooltip()
        {
            Player p = Play(out _);
            GameHost.OpenInventory(); Host.Frame(5);
            var wood = p.GetInventory().GetAllItems().Single(i => i.m_shared.m_name == "$item_wood");
            var grid = InventoryGui.instance.m_playerGrid;
            var el = grid.GetElement(wood.m_gridPos.x, wood.m_gridPos.y, p.GetInventory().GetWidth());
            var c = new Vector3[4];
            ((RectTransform)el.transform).GetWorldCorners(c);
            // Points at the centre of the wood slot without clicking; 40 frames then let the item
            // card fade in.
            UnityEngine.EventSystems.EventSystem.PointAt((c[0] + c[2]) / 2f);
            Host.Frame(40);
            var card = GameObject.Find("elrivia-itemtip");
            Assert.NotNull(card);
            // The card reaches full alpha, checked to one decimal, and its texts include the wood
            // name key in brackets.
            Assert.Equal(1f, card.GetComponent<CanvasGroup>().alpha, 1);
            Assert.Contains("[item_wood]", Texts(card));
            Run.Quit();
        }

        [Fact]
        public void Food_in_the_bag_gets_a_dot_coloured_by_its_top_stat_or_balanced()
        {
            Player p = Play(out _);
            // Registers a consumable with the given health, stamina and eitr, and puts one in row
            // 2 at column x.
            ItemDrop.ItemData Food(string prefab, float hp, float st, float eitr, int x)
            {
                var go = WorldSession.AddItemPrefab(prefab, "$item_" + prefab, ItemDrop.ItemData.ItemType.Consumable, 10, 0.1f);
                var sh = go.GetComponent<ItemDrop>().m_itemData.m_shared;
                sh.m_food = hp; sh.m_foodStamina = st; sh.m_foodEitr = eitr;
                return p.GetInventory().AddItem(prefab, 1, 1, 0, 0L, "", new Vector2i(x, 2), false, false, true);
            }
            // Traced by top stat: Honey's 35 stamina, Sausages' 55 health and Jam's 40 eitr pick
            // their colours. Stew, with 30 health against 28 stamina, is expected to count as
            // balanced. The stone in column 4 is no food and gets no dot.
            Food("Honey", 8f, 35f, 0f, 0);
            Food("Sausages", 55f, 18f, 0f, 1);
            Food("Stew", 30f, 28f, 0f, 2);
            Food("Jam", 10f, 5f, 40f, 3);
            Give(p, "Stone", "$item_stone", ItemDrop.ItemData.ItemType.Material, 4, 2, 3, 50);
            GameHost.OpenInventory(); Host.Frame(5);
            var grid = InventoryGui.instance.m_playerGrid;
            Transform Dot(int x) => grid.GetElement(x, 2, p.GetInventory().GetWidth()).m_icon.transform.Find("Elrivia_FoodDot");
            Assert.Equal(Extras.StaminaDotColor.Value, Dot(0).GetComponent<UnityEngine.UI.Image>().color);
            Assert.Equal(Extras.HealthDotColor.Value, Dot(1).GetComponent<UnityEngine.UI.Image>().color);
            Assert.Equal(Extras.BalancedDotColor.Value, Dot(2).GetComponent<UnityEngine.UI.Image>().color);
            Assert.Equal(Extras.EitrDotColor.Value, Dot(3).GetComponent<UnityEngine.UI.Image>().color);
            Assert.Null(Dot(4));

            // With the switch off, a change to the bag redraws the grid, and the first food's dot
            // is then inactive.
            Extras.FoodDots.Value = false;
            p.GetInventory().AddItem("Stone", 1, 1, 0, 0L, ""); // any change redraws the grid
            Host.Frame(3);
            Assert.False(Dot(0).gameObject.activeSelf);
            Run.Quit();
        }

        [Fact]
        public void The_knotwork_switch_takes_the_corner_knots_off_and_back()
        {
            Play(out _);
            GameHost.OpenMap(); Host.Frame(10);
            // Every elrivia-corners object under the map window's root, inactive ones included.
            var knots = GameObject.Find("elrivia-window").transform.root.GetComponentsInChildren<Transform>(true)
                .Where(t => t.name == "elrivia-corners").ToList();
            Assert.NotEmpty(knots);
            Assert.All(knots, k => Assert.True(k.gameObject.activeSelf));
            // The asserts follow each change with no frame in between, so the switch acts on the
            // knots at once.
            Cfg.Knotwork.Value = false;
            Assert.All(knots, k => Assert.False(k.gameObject.activeSelf));
            Cfg.Knotwork.Value = true;
            Assert.All(knots, k => Assert.True(k.gameObject.activeSelf));
            Run.Quit();
        }

        [Fact]
        public void The_fonts_are_written_to_the_cache_and_built_with_a_mono_fallback()
        {
            Run.Load(false);
            // Both font files are written under the elrivia.ui folder of the cache path.
            string dir = System.IO.Path.Combine(BepInEx.Paths.CachePath, "elrivia.ui");
            Assert.True(System.IO.File.Exists(System.IO.Path.Combine(dir, "SpaceGrotesk-Medium.ttf")));
            Assert.True(System.IO.File.Exists(System.IO.Path.Combine(dir, "JetBrainsMono-Medium.ttf")));
            // The bold font asset carries the Elrivia prefix in its name, and the medium font has
            // exactly one fallback, the mono font.
            Assert.Equal("Elrivia SpaceGrotesk-Bold", Fonts.Bold.name);
            Assert.Same(Fonts.Mono, Fonts.Medium.fallbackFontAssetTable.Single());
            Run.Quit();
        }

        internal static Transform Named(Transform root, string name) =>
            root.GetComponentsInChildren<Transform>(true).First(t => t.name == name);

        [Fact]
        public void An_info_tab_opens_its_page_over_the_crafting_side_and_the_crafting_tab_closes_it()
        {
            Play(out _);
            GameHost.OpenInventory(); Host.Frame(5);
            var inv = InventoryGui.instance.transform;
            // The index tab opens its page with the host as the last sibling, so the page draws
            // over the crafting side.
            Named(inv, "Index-tab").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            Host.Frame(3);
            Assert.Equal("index", Pages.Open);
            Assert.True(Pages.Host.gameObject.activeSelf);
            Assert.Equal(Pages.Host.parent.childCount - 1, Pages.Host.GetSiblingIndex());

            // The crafting tab closes the page and hides the host.
            Named(inv, "Crafting-tab").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            Host.Frame(3);
            Assert.Null(Pages.Open);
            Assert.False(Pages.Host.gameObject.activeSelf);
            Run.Quit();
        }

        [Fact]
        public void The_Fate_Woven_edge_tab_opens_its_panel_and_the_crafting_stage_makes_way()
        {
            // The bridge binds once per process, as the game runs one; this process ran others.
            typeof(FateWoven).GetField("_on", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
            // Loads with the extra name given, then enters the world and closes the first-run
            // cards as Play does.
            Run.Load(false, "FateWoven");
            Run.EnterWorld(out _);
            UpdateWizard.Close(); WhatsNew.Dismiss(); Host.Frame(40);
            GameHost.OpenInventory(); Host.Frame(5);
            var tab = Named(InventoryGui.instance.transform, "elrivia-fatewoven-tab");
            tab.GetComponentInChildren<UnityEngine.UI.Button>().onClick.Invoke();
            Host.Frame(5);
            Assert.True(FateWoven.Open);
            // The active children of the crafting panel, other than the added panel and topic.
            var stage = InventoryGui.instance.m_crafting.Cast<Transform>().Where(c => c.name != "elrivia-panel" && c.name != "topic" && c.gameObject.activeSelf).ToList();
            Assert.NotEmpty(stage);
            // While the panel is open, each of them is scaled to zero. After the tab is clicked
            // again, at least one is back to a non-zero scale.
            Assert.Empty(stage.Where(c => c.localScale != Vector3.zero).Select(c => c.name));
            tab.GetComponentInChildren<UnityEngine.UI.Button>().onClick.Invoke();
            Host.Frame(5);
            Assert.False(FateWoven.Open);
            Assert.Contains(stage, c => c.localScale != Vector3.zero);
            Run.Quit();
        }

        [Fact]
        public void A_ship_in_explored_land_gets_a_map_mark_while_it_exists()
        {
            Player p = Play(out _);
            // A ship prefab with a network view, a piece with a name key, and a Ship component. It
            // is registered, then spawned 12 m from the player.
            var prefab = new GameObject("Karve");
            prefab.transform.SetParent(WorldSession.PrefabRoot, false);
            prefab.AddComponent<ZNetView>();
            prefab.AddComponent<Piece>().m_name = "$ship_karve";
            prefab.AddComponent<Ship>();
            WorldSession.AddPrefab(prefab);
            var ship = WorldSession.Spawn("Karve", p.transform.position + new Vector3(12f, 0f, 0f));
            // Passes run two seconds apart (on a clock an earlier session in this process may have set ahead).
            Host.FrameUntil(() => MapPins().Any(x => x.m_type == MapMarks.Vehicle), 1500);
            var mark = MapPins().Single(x => x.m_type == MapMarks.Vehicle);
            // The vehicle mark takes the ship's name key in brackets and is not saved with the
            // map.
            Assert.Equal("[ship_karve]", mark.m_name);
            Assert.False(mark.m_save);

            // Gone from the world, gone from the map after the next pass.
            ZNetScene.instance.Destroy(ship);
            // The mark leaves the pin list on a pass after the ship is destroyed.
            Host.FrameUntil(() => !MapPins().Any(x => x.m_type == MapMarks.Vehicle), 600);
            Assert.DoesNotContain(MapPins(), x => x.m_type == MapMarks.Vehicle);
            Run.Quit();
        }

        /// <summary>
        /// Clicks the centre of the player's grid slot at x,y with the given button, left by
        /// default.
        /// </summary>
        static void ClickSlot(Player p, int x, int y, UnityEngine.EventSystems.PointerEventData.InputButton button = UnityEngine.EventSystems.PointerEventData.InputButton.Left)
        {
            var el = InventoryGui.instance.m_playerGrid.GetElement(x, y, p.GetInventory().GetWidth());
            var c = new Vector3[4];
            ((RectTransform)el.transform).GetWorldCorners(c);
            UnityEngine.EventSystems.EventSystem.Click((c[0] + c[2]) / 2f, button);
        }

        [Fact]
        public void Alt_click_locks_a_slot_that_sorting_and_pickups_then_leave_alone()
        {
            Player p = Play(out _);
            var inv = p.GetInventory();
            // The bag is emptied so the lock and sort positions are exact.
            inv.RemoveAll();
            GameHost.OpenInventory(); Host.Frame(5);
            // Alt is held during the click on cell 0,1, which locks that cell.
            Input.Press(KeyCode.LeftAlt); Host.Frame(1);
            ClickSlot(p, 0, 1);
            Input.Release(KeyCode.LeftAlt); Host.Frame(2);
            Assert.True(InvActions.Locked(0, 1));
            // The lock is kept on the character as x.y, here 0.1, and the bag note counts one
            // locked slot.
            Assert.Equal("0.1", p.m_customData[InvActions.LockKey]);
            Assert.Contains("LOCKED 1", InventoryGui.instance.transform.GetComponentsInChildren<TMP_Text>(true).First(t => t.name == "elrivia-label-note").text);

            // Sorting by weight lays the heaviest first, around the locked slot; the hotbar stays.
            var axe = Give(p, "AxeStone", "$item_axe_stone", ItemDrop.ItemData.ItemType.OneHandedWeapon, 3, 0);
            var light = Give(p, "Resin", "$item_resin", ItemDrop.ItemData.ItemType.Material, 5, 2, 1, 50);
            var heavy = Give(p, "Iron", "$item_iron", ItemDrop.ItemData.ItemType.Material, 6, 3, 1, 50);
            heavy.m_shared.m_weight = 5f;
            light.m_shared.m_weight = 0.1f;
            // Sort mode 2 is used for this one sort and set back to 0 right after.
            InvActions.SortMode = 2;
            InvActions.Sort(p);
            InvActions.SortMode = 0;
            // Traced: row 0 stays as it is, with the axe still at 3,0. Filling from row 1 skips
            // the locked 0,1, so the iron, at 5 weight, goes to 1,1 before the resin, at 0.1, at
            // 2,1.
            Assert.Equal(new Vector2i(1, 1), heavy.m_gridPos);
            Assert.Equal(new Vector2i(2, 1), light.m_gridPos);
            Assert.Equal(new Vector2i(3, 0), axe.m_gridPos);

            // A pickup never lands in the locked cell.
            Assert.Null(inv.GetItemAt(0, 1));
            // A new wood pickup goes elsewhere, and 0,1 stays empty.
            var stone = inv.AddItem("Wood", 1, 1, 0, 0L, "");
            Assert.NotEqual(new Vector2i(0, 1), stone.m_gridPos);

            // A second Alt+click unlocks.
            Input.Press(KeyCode.LeftAlt); Host.Frame(1);
            // A second Alt-click on the same cell clears the lock.
            ClickSlot(p, 0, 1);
            Input.Release(KeyCode.LeftAlt); Host.Frame(1);
            Assert.False(InvActions.Locked(0, 1));
            Run.Quit();
        }

        [Fact]
        public void Merge_joins_only_like_stacks_and_leaves_locked_slots()
        {
            Player p = Play(out _);
            var inv = p.GetInventory();
            inv.RemoveAll();
            // Two stacks of 30 stone, a quality 2 stack of 5 and a locked stack of 5, all with a
            // max of 50.
            var a = Give(p, "Stone", "$item_stone", ItemDrop.ItemData.ItemType.Material, 0, 1, 30, 50);
            var b = Give(p, "Stone", "$item_stone", ItemDrop.ItemData.ItemType.Material, 1, 1, 30, 50);
            var c = Give(p, "Stone", "$item_stone", ItemDrop.ItemData.ItemType.Material, 2, 1, 5, 50);
            c.m_quality = 2;
            var locked = Give(p, "Stone", "$item_stone", ItemDrop.ItemData.ItemType.Material, 3, 1, 5, 50);
            InvActions.ToggleLock(3, 1);
            // Traced: a and b join to 50 and 10, in either order. c differs in quality and the
            // locked stack is skipped, so both keep 5. A second Merge has nothing left to join and
            // returns false.
            Assert.True(InvActions.Merge(p));
            Assert.Equal(new[] { 10, 50 }, new[] { a.m_stack, b.m_stack }.OrderBy(n => n));
            Assert.Equal(5, c.m_stack);
            Assert.Equal(5, locked.m_stack);
            Assert.False(InvActions.Merge(p));
            Run.Quit();
        }

        [Fact]
        public void Pin_kinds_survive_a_new_player_object_and_are_forgotten_with_their_pin()
        {
            Player p = Play(out _);
            // A pin at -1234.4, -56.6 is given kind 3, which also turns its type to Icon3.
            var pin = Minimap.instance.AddPin(new Vector3(-1234.4f, 0f, -56.6f), Minimap.PinType.Icon0, "cave", true, false);
            PinKinds.Set(pin, 3);
            Assert.Equal(Minimap.PinType.Icon3, pin.m_type);
            // Kept as rounded x, rounded z and kind: -1234.4 rounds to -1234 and -56.6 to -57.
            Assert.Equal("-1234:-57:3", p.m_customData["elrivia.pins"]);

            // Read back from the character's data by a new player object.
            var saved = p.m_customData["elrivia.pins"];
            // Leaving and entering again gives a new player object. The saved string is put back
            // on it before the new pins are added.
            GameHost.LeaveWorld(); Host.Frame(10);
            p = GameHost.EnterWorld("Tester", "Example");
            Host.Frame(10);
            p.m_customData["elrivia.pins"] = saved;
            var again = Minimap.instance.AddPin(new Vector3(-1234f, 0f, -57f), Minimap.PinType.Icon3, "cave", true, false);
            // An Icon3 pin at the rounded spot reads kind 3, while an Icon2 pin at the same spot
            // reads 0.
            Assert.Equal(3, PinKinds.Of(again));
            Assert.Equal(0, PinKinds.Of(Minimap.instance.AddPin(new Vector3(-1234f, 0f, -57f), Minimap.PinType.Icon2, "", true, false)));

            // Removing the pin removes its entry, leaving an empty string.
            Minimap.instance.RemovePin(again);
            Assert.Equal("", p.m_customData["elrivia.pins"]);
            Run.Quit();
        }

        [Fact]
        public void With_ExtraSlots_installed_its_slots_are_read_and_the_own_extra_rows_stand_aside()
        {
            // Es caches its answer once per process, as the game runs one; this process ran others.
            typeof(Es).GetField("_on", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
            // Loads with the other mod's name given. Seventy frames pass before the log line and
            // grid are checked.
            Run.Load(false, "ExtraSlots");
            Player p = Run.EnterWorld(out _);
            Host.Frame(70);
            Assert.True(Es.Drives);
            Assert.True(Logged("ExtraSlots found: its slot rows own the inventory grid, Elrivia's rows stand aside; API bound, slots bound"));
            Assert.True(SlotHost.Other);
            // The grid height no longer equals four plus the extra rows plus four.
            Assert.NotEqual(4 + ExtraRows.Extra.Value + 4, p.GetInventory().GetHeight());
            // The first slot whose quick index is 0. At is expected to return that slot at its own
            // cell, and nothing at 0,0.
            var quick = Es.Slots.First(x => Es.Quick(x.Id) == 0);
            Assert.True(Es.At(quick.Cell.x, quick.Cell.y, out var at));
            Assert.Equal(quick.Id, at.Id);
            Assert.False(Es.At(0, 0, out _));
            Run.Quit();
            // Reset again after quitting, so later tests in the process work out their own value.
            typeof(Es).GetField("_on", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
        }

        [Fact]
        public void A_mods_header_button_sits_in_the_bag_header_and_a_failing_one_is_dropped()
        {
            Play(out _);
            int clicks = 0;
            // Two header buttons: one counts its clicks, the other throws when clicked.
            Look.AddHeaderButton("demo.pack", null, "Pack", "Opens the pack", () => clicks++, 1, null);
            Look.AddHeaderButton("demo.bad", null, "Bad", "", () => throw new System.InvalidOperationException("no"), 2, null);
            GameHost.OpenInventory(); Host.Frame(5);
            var inv = InventoryGui.instance.transform;
            Named(inv, "elrivia-mod-demo.pack").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            Assert.Equal(1, clicks);
            // After its click the throwing button is removed, and the log names its id, the
            // exception type and the message.
            Named(inv, "elrivia-mod-demo.bad").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            Host.Frame(3);
            Assert.DoesNotContain(Look.Buttons, b => b.Id == "demo.bad");
            Assert.True(Logged("mod callback 'demo.bad' failed and was switched off: InvalidOperationException: no"));
            // The working button is removed before quitting.
            Look.RemoveHeaderButton("demo.pack");
            Run.Quit();
        }

        [Fact]
        public void A_palette_change_restyles_the_open_menu_without_doubling_its_entries()
        {
            Play(out _);
            GameHost.OpenMenu(); Host.Frame(10);
            // Changing the accent colour restyles the open menu; the Mods entry and the world card
            // each stay single.
            Plugin.Instance.SetColour("accent", "#3366CCFF");
            Host.Frame(10);
            var entries = Menu.instance.m_root.Find("Menu/MenuEntries");
            Assert.Single(entries.Cast<Transform>(), t => t.name == "elrivia-Mods");
            Assert.Single(Menu.instance.m_root.Cast<Transform>(), t => t.name == "elrivia-worldcard");
            Run.Quit();
        }

        [Fact]
        public void The_settings_page_link_tiles_open_their_pages()
        {
            Play(out _);
            GameHost.OpenMenu(); Host.Frame(5);
            AchievementsToEquipmentTests.Click(AchievementsToEquipmentTests.MenuEntry("elrivia-PriteVel"));
            Host.Frame(5);
            // The opened list is cleared first, so only the two clicks below are recorded, in
            // click order.
            Application.OpenedUrls.Clear();
            var root = GameObject.Find("PriteVel").transform;
            Named(root, "elrivia-link-discord-logo").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            Named(root, "elrivia-link-coffee").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            Assert.Equal(new[] { Links.Discord, Links.Coffee }, Application.OpenedUrls);
            Run.Quit();
        }

        [Fact]
        public void The_codex_knows_what_the_player_knows_and_what_a_known_recipe_reveals()
        {
            Player p = Play(out _);
            var icon = Sprite.Create(new Texture2D(4, 4), new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
            var resin = WorldSession.AddItemPrefab("Resin", "$item_resin", ItemDrop.ItemData.ItemType.Material, 50, 0.3f, icon);
            var torch = WorldSession.AddItemPrefab("Torch", "$item_torch", ItemDrop.ItemData.ItemType.Torch, 1, 1f, icon);
            WorldSession.AddItemPrefab("Bread", "$item_bread", ItemDrop.ItemData.ItemType.Consumable, 10, 0.5f, icon);
            Localization.instance.AddWord("item_resin", "Resin");
            Localization.instance.AddWord("item_torch", "Torch");
            Localization.instance.AddWord("item_bread", "Bread");
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.m_item = torch.GetComponent<ItemDrop>();
            recipe.m_resources = new[] { new Piece.Requirement { m_resItem = resin.GetComponent<ItemDrop>(), m_amount = 1 } };
            ObjectDB.instance.m_recipes.Add(recipe);
            // Resin is marked as a known material through the player's private set.
            Field<System.Collections.Generic.HashSet<string>>(p, "m_knownMaterial").Add("$item_resin");

            var lore = Lore.Make();
            // The first update finds new knowledge and returns true. Resin is known, Torch too
            // through its recipe, and Bread is not.
            Assert.True(lore.UpdateKnown());
            Assert.True(lore.ById["Resin"].Known);
            Assert.True(lore.ById["Torch"].Known);   // its only ingredient is known
            Assert.False(lore.ById["Bread"].Known);
            // Torch's item type gives the kind Tool. The hints count Resin's recipes and name
            // Torch's ingredient.
            Assert.Equal("Tool", lore.ById["Torch"].Kind);
            Assert.Equal("Used in 1 recipe", Lore.HintOf(lore.ById["Resin"], true));
            Assert.Equal("From Resin", Lore.HintOf(lore.ById["Torch"], true));
            Assert.False(lore.UpdateKnown()); // nothing new since
            Run.Quit();
        }

        [Fact]
        public void A_build_piece_named_only_in_markup_is_left_out_and_the_codex_still_loads()
        {
            Play(out _);
            var icon = Sprite.Create(new Texture2D(4, 4), new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
            WorldSession.AddItemPrefab("Resin", "$item_resin", ItemDrop.ItemData.ItemType.Material, 50, 0.3f, icon);
            var hammer = WorldSession.AddItemPrefab("Hammer", "$item_hammer", ItemDrop.ItemData.ItemType.Tool, 1, 2f, icon);
            var table = hammer.AddComponent<PieceTable>();
            hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;
            // Two buildable pieces on the hammer's table, both made from Resin.
            AchievementsToEquipmentTests.Buildable(table, "blank_sign", Piece.PieceCategory.Misc, "Resin", 1);
            AchievementsToEquipmentTests.Buildable(table, "resin_torch", Piece.PieceCategory.Misc, "Resin", 2);
            Localization.instance.AddWord("item_resin", "Resin");
            Localization.instance.AddWord("item_hammer", "Hammer");
            // The blank sign's name is only bold tags, with no text between them.
            Localization.instance.AddWord("piece_blank_sign", "<b></b>");
            Localization.instance.AddWord("piece_resin_torch", "Resin torch");

            var lore = Lore.Make();
            Assert.NotNull(lore);
            // The markup-only piece is left out while the codex still builds. The torch's hint
            // names the hammer, and Resin is used by one entry only, the torch.
            Assert.False(lore.ById.ContainsKey("blank_sign"));
            Assert.Equal("Built with the Hammer", Lore.HintOf(lore.ById["resin_torch"], false));
            Assert.Single(lore.ById["Resin"].Used);
            Run.Quit();
        }

        [Fact]
        public void The_gear_row_setting_moves_the_equipment_slots_under_the_bag()
        {
            Play(out _);
            // Set before the bag opens, so the gear row and its label are built under the player
            // panel.
            Extras.GearBelow.Value = true;
            GameHost.OpenInventory(); Host.Frame(10);
            var row = InventoryGui.instance.m_player.Find("Elrivia_GearRow");
            Assert.NotNull(row);
            Assert.NotEqual(0, row.childCount);
            Assert.Contains(row.GetComponentsInChildren<TMP_Text>(true), t => t.name == "Elrivia_GearLabel");

            // Switching the setting off removes the row.
            Extras.GearBelow.Value = false;
            Host.Frame(5);
            Assert.True(InventoryGui.instance.m_player.Find("Elrivia_GearRow") == null);
            Run.Quit();
        }

        [Fact]
        public void Rescue_seats_an_item_outside_the_grid_in_the_bag_rows_hotbar_last()
        {
            Player p = Play(out _);
            var inv = p.GetInventory();
            inv.RemoveAll();
            // A stone pushed to 3,40, far outside the grid.
            var lost = Give(p, "Stone", "$item_stone", ItemDrop.ItemData.ItemType.Material, 0, 1, 1, 50);
            lost.m_gridPos = new Vector2i(3, 40);
            // Rescue returns how many items it seated, here 1, and puts the stone in the first
            // free cell below the hotbar, 0,1.
            Assert.Equal(1, ExtraRows.Rescue(inv));
            Assert.Equal(new Vector2i(0, 1), lost.m_gridPos); // the first free cell under the hotbar
            // With the bag rows full the hotbar row takes it.
            for (int y = 1; y < SpecialRows.Start; y++) for (int x = 0; x < inv.GetWidth(); x++)
                if (inv.GetItemAt(x, y) == null) Give(p, "Wood", "$item_wood", ItemDrop.ItemData.ItemType.Material, x, y, 1, 50);
            // A flint moved to -1,2. With rows 1 up to SpecialRows.Start full, the only free cells
            // are in row 0.
            var second = Give(p, "Flint", "$item_flint", ItemDrop.ItemData.ItemType.Material, 0, 0, 1, 50);
            second.m_gridPos = new Vector2i(-1, 2);
            Assert.Equal(1, ExtraRows.Rescue(inv));
            Assert.Equal(0, second.m_gridPos.y);
            Run.Quit();
        }

        [Fact]
        public void A_notice_gets_the_icon_of_the_item_or_the_kind_of_message_it_names()
        {
            Play(out _);
            // Forget is called at the start of the test and again at the end.
            NoticeIcons.Forget();
            var icon = Sprite.Create(new Texture2D(4, 4), new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
            WorldSession.AddItemPrefab("Thistle", "$item_thistle", ItemDrop.ItemData.ItemType.Material, 50, 0.1f, icon);
            // An added-item message finds the icon of the item it names.
            Assert.Same(icon, NoticeIcons.For("$msg_added $item_thistle x3"));
            Assert.NotNull(Kit.Icon("hammer"));
            // Message keys map to kit icons: the no-build-zone key to hammer, and the
            // full-inventory key to box even with text after it. An unknown key and an empty
            // string give null.
            Assert.Same(Kit.Icon("hammer"), NoticeIcons.For("$msg_nobuildzone"));
            Assert.Same(Kit.Icon("box"), NoticeIcons.For("$inventory_full and more"));
            Assert.Null(NoticeIcons.For("$msg_unknown"));
            Assert.Null(NoticeIcons.For(""));
            NoticeIcons.Forget();
            Run.Quit();
        }
    }
}
