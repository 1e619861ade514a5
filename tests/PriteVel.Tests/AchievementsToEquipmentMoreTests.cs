/*
 * Drives the PriteVel plugin through whole play sessions to check its crafting queue, mod-owned
 * slots, character column, pages, HUD pieces, settings and its bridges to other mods. Each test
 * starts a session with Enter, which comes from AchievementsToEquipmentTests through the static
 * using and can be given extra mods to load. It then builds the items, recipes or prefabs it needs
 * and advances the game with Host.Frame or Host.FrameFor. After pressing, clicking and pointing
 * through the Input and EventSystem helpers, it asserts on the built UI objects and the game
 * state. Every test ends its session with Run.Quit, and those that load other mods also call
 * Fresh.
 */
using System.Linq;
using PriteVel;
using PriteVel.Example;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;
using static PriteVel.Tests.AchievementsToEquipmentTests;

namespace PriteVel.Tests
{
    /// <summary>More jobs of AchievementsPage .. Equipment: crafting queue, slots, the character column, pages and the HUD's pieces.</summary>
    public class AchievementsToEquipmentMoreTests
    {
        // ------------------------------------------------------------- craft queue ---

        [Fact]
        public void Queued_recipes_are_crafted_in_turn_at_the_stepper_count()
        {
            // Recipe registers an AxeStone recipe costing 5 Wood. CraftQueue.Clear empties the
            // shared queue so that entries from an earlier test cannot add crafts here.
            Player p = Enter(UpdateWizard.Path.Keep, out _);
            var axe = Recipe(p, "AxeStone", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Axes, "Wood", 5);
            CraftQueue.Clear();
            GameHost.OpenInventory(); Host.Frame(10);
            // The stepper and the Queue button are found as siblings under the parent of the
            // elrivia-queue node in the crafting panel.
            var desc = InventoryGui.instance.m_crafting.GetComponentsInChildren<RectTransform>().First(t => t.name == "elrivia-queue").parent;
            Click(desc.Find("elrivia-stepper/+"));
            // One press on + reads 2, the count the Queue button then uses.
            Assert.Equal("2", desc.Find("elrivia-stepper/N").GetComponent<TextMeshProUGUI>().text);
            Click(desc.Find("elrivia-queue/Queue"));
            // The name shows as [item_axestone] because no translation is registered for it, and
            // ×2 echoes the stepper.
            Assert.Equal("Queued [item_axestone] ×2", Toast());
            // Both queued crafts are done within one craft duration plus 0.3 s. The 10 wood left
            // after 2 crafts × 5 wood shows each craft spent its materials.
            Host.FrameFor(InventoryGui.instance.m_craftDuration + 0.3f);
            Assert.Equal(2, p.GetInventory().CountItems("$item_axestone"));
            Assert.Equal(10, Count(p.GetInventory(), "Wood"));
            // closing the inventory drops what is still queued
            CraftQueue.Add(axe, 1);
            GameHost.CloseInventory(); Host.Frame(2);
            Assert.Empty(CraftQueue.Items);
            Run.Quit();
        }

        // --------------------------------------------------- outdated-mod detector ---

        [Fact]
        public void A_missing_method_error_names_the_mod_whose_code_threw()
        {
            // PlantEasily is loaded as an extra mod so that a stack frame in its Update can be
            // matched to a known plugin. The top frame of the logged trace is in HarmonyLib, so
            // naming PlantEasily shows that frame is passed over.
            Enter(out _, "PlantEasily");
            Debug.LogError("MissingMethodException: Method not found: 'Void Player.OldCall()'\n"
                + "  at HarmonyLib.Something.Run ()\n  at PlantEasily.PlantEasily.Update () [0x0001]\n");
            Host.Frame(3);
            // Run.Quit hands back the logged lines. Fresh is called before the assert, so even a
            // failing check does not leave PlantEasily loaded for the next test. The 1.0.0 is the
            // version the loaded mod reports.
            var log = Run.Quit();
            Fresh();
            Assert.Contains(log, l => l.Contains("PlantEasily 1.0.0 is failing on this Valheim version"));
        }
    
        // ---------------------------------------------------------- mod-owned slots ---

        [Fact]
        public void Equipping_a_wishbone_puts_it_in_its_own_slot_which_the_save_keeps()
        {
            Player p = Enter(out _);
            // Give puts one Wishbone, a Utility item, at bag cell (5,1), the cell the right-click
            // below aims at.
            var bone = Give(p.GetInventory(), "Wishbone", 1, 5, 1, 1, 0.5f, ItemDrop.ItemData.ItemType.Utility);
            GameHost.OpenInventory(); Host.Frame(5);
            // A right-click on the bag cell equips the wishbone, and the plugin moves it out of
            // the bag into mod slot (0,0).
            EventSystem.Click(At(BagCell(5, 1)), PointerEventData.InputButton.Right); Host.Frame(2);
            Assert.Equal("$item_wishbone", ModSlots.At(p, 0, 0)?.m_shared.m_name);
            Assert.False(p.GetInventory().ContainsItem(bone));
            // Saving the profile must write the slots under the elrivia.store key of the player's
            // custom data.
            Game.instance.SavePlayerProfile(false);
            Assert.True(p.m_customData.ContainsKey("elrivia.store"));
            Run.Quit();
        }

        [Fact]
        public void On_a_world_that_keeps_equipment_on_death_a_slot_item_stays_in_its_slot()
        {
            Player p = Enter(out _);
            var bone = Give(p.GetInventory(), "Wishbone", 1, 5, 1, 1, 0.5f, ItemDrop.ItemData.ItemType.Utility);
            // The wishbone is equipped and given two frames to reach its slot before the hit.
            p.EquipItem(bone); Host.Frame(2);
            // With DeathKeepEquip set, the 1000 blunt hit must leave the wishbone in slot (0,0)
            // and keep it out of the bag.
            ZoneSystem.instance.SetGlobalKey(GlobalKeys.DeathKeepEquip);
            var hit = new HitData { m_point = p.GetCenterPoint() };
            hit.m_damage.m_blunt = 1000f;
            p.Damage(hit);
            Assert.Equal("$item_wishbone", ModSlots.At(p, 0, 0)?.m_shared.m_name);
            Assert.False(p.GetInventory().ContainsItem(bone));
            Run.Quit();
        }

        [Fact]
        public void Only_the_last_utility_put_on_acts_unless_utilities_are_worn_together()
        {
            Player p = Enter(out _);
            var bone = Give(p.GetInventory(), "Wishbone", 1, 5, 1, 1, 0.5f, ItemDrop.ItemData.ItemType.Utility);
            var wisp = Give(p.GetInventory(), "Demister", 1, 6, 1, 1, 0.5f, ItemDrop.ItemData.ItemType.Utility);
            // The demister's shared name is set so that slot (1,0) can be told apart from slot
            // (0,0) by name.
            wisp.m_shared.m_name = "$item_demister";
            // With utilities not worn together, equipping the wishbone and then the demister fills
            // slots 0 and 1. Only slot 1, the last one put on, is active.
            Cfg.UtilityTogether.Value = false;
            p.EquipItem(bone); p.EquipItem(wisp); Host.Frame(2);
            Assert.Equal("$item_wishbone", ModSlots.At(p, 0, 0)?.m_shared.m_name);
            Assert.Equal("$item_demister", ModSlots.At(p, 1, 0)?.m_shared.m_name);
            Assert.False(ModSlots.Active(0));
            Assert.True(ModSlots.Active(1));
            // Turning the setting on reaches the slots within two frames, and then both are
            // active.
            Cfg.UtilityTogether.Value = true; Host.Frame(2);
            Assert.True(ModSlots.Active(0));
            Assert.True(ModSlots.Active(1));
            Run.Quit();
        }

        [Fact]
        public void A_picked_up_key_goes_to_the_key_pouch()
        {
            Player p = Enter(out _);
            // CryptKey is a plain Misc item. The crypt door prefab, registered with WorldSession,
            // names it as its m_keyItem, which is the only link set up between the item and a
            // door.
            var key = WorldSession.AddItemPrefab("CryptKey", "$item_cryptkey", ItemDrop.ItemData.ItemType.Misc, 1, 1f);
            var door = new GameObject("crypt_door");
            door.transform.SetParent(WorldSession.PrefabRoot, false);
            door.AddComponent<Door>().m_keyItem = key.GetComponent<ItemDrop>();
            WorldSession.AddPrefab(door);
            // walking over it picks it up
            WorldSession.Spawn("CryptKey", p.transform.position + Vector3.right);
            // Ten frames give the pickup time. The key must end up in the pouch returned by
            // ModSlots.For, not in the bag, on a row from 1 to 3.
            Host.Frame(10);
            Assert.Equal(0, p.GetInventory().CountItems("$item_cryptkey"));
            Assert.Equal(1, ModSlots.For(p).CountItems("$item_cryptkey"));
            var cell = ModSlots.For(p).GetItem("$item_cryptkey").m_gridPos;
            Assert.InRange(cell.y, 1, 3);
            Run.Quit();
        }

        // ---------------------------------------------------------- equipment row ---

        [Fact]
        public void Worn_gear_is_parked_in_its_column_of_the_equipment_row_and_leaves_it_when_taken_off()
        {
            Player p = Enter(out _);
            // The helmet starts at bag cell (3,2) and the legs at (4,2). Once worn, they move to
            // the row SpecialRows.EqRow, the helmet to column 0 and the legs to column 2.
            var helmet = Give(p.GetInventory(), "HelmetLeather", 1, 3, 2, 1, 1f, ItemDrop.ItemData.ItemType.Helmet);
            var legs = Give(p.GetInventory(), "ArmorLegs", 1, 4, 2, 1, 1f, ItemDrop.ItemData.ItemType.Legs);
            p.EquipItem(helmet); p.EquipItem(legs); Host.Frame(2);
            Assert.Equal(new Vector2i(0, SpecialRows.EqRow), helmet.m_gridPos);
            Assert.Equal(new Vector2i(2, SpecialRows.EqRow), legs.m_gridPos);
            // After unequipping, 0.6 s of frames pass before the helmet is checked to be back on a
            // bag row above SpecialRows.Start. The legs, still worn, keep column 2.
            p.UnequipItem(helmet); Host.FrameFor(0.6f);
            Assert.True(helmet.m_gridPos.y < SpecialRows.Start);
            Assert.Equal(new Vector2i(2, SpecialRows.EqRow), legs.m_gridPos);
            Run.Quit();
        }
    
        // ---------------------------------------------------------- damage numbers ---

        [Fact]
        public void Damage_numbers_take_the_norse_face_sized_and_coloured_by_hit_and_fade_sooner()
        {
            Enter(out _);
            // Two numbers are shown at the same spot 3 m ahead of the player: a Normal 10 and a
            // Weak 42. Each label is found again by its text.
            var dt = DamageText.instance;
            Vector3 at = Player.m_localPlayer.transform.position + Vector3.forward * 3;
            dt.ShowText(DamageText.TextType.Normal, at, "10");
            dt.ShowText(DamageText.TextType.Weak, at, "42");
            TMP_Text Label(string text) => dt.GetComponentsInChildren<TMP_Text>().First(t => t.text == text);
            var normal = Label("10");
            var weak = Label("42");
            Assert.Same(Fonts.Norse, normal.font);
            // The Weak size divided by the Normal size must be 40/30, about 1.333, to 3 decimal
            // places. The Weak colour must match the theme's stamina colour in red, green and blue
            // only, so a fading alpha cannot fail the check.
            Assert.Equal(40f / 30f, weak.fontSize / normal.fontSize, 3);
            Color stamina = Theme.C(Plugin.Instance.ThemeData.stamina);
            Assert.Equal(new Vector3(stamina.r, stamina.g, stamina.b), new Vector3(weak.color.r, weak.color.g, weak.color.b));
            // the game keeps a number 1.5 s; these go after 0.8 s
            Host.FrameFor(1f);
            Assert.DoesNotContain(dt.GetComponentsInChildren<TMP_Text>(), t => t.text == "10");
            Run.Quit();
        }

        // ------------------------------------------------------------ split dialog ---

        [Fact]
        public void The_split_dialog_is_drawn_as_a_card_above_the_inventory()
        {
            Player p = Enter(out _);
            // The starting wood stack is found by its name, and its grid cell gives the bag cell
            // to click.
            var wood = p.GetInventory().GetItem("$item_wood");
            GameHost.OpenInventory(); Host.Frame(5);
            // Holding Left Shift while clicking the stack opens the game's split dialog instead of
            // picking the stack up.
            Input.Press(KeyCode.LeftShift); Host.Frame(1);
            Click(BagCell(wood.m_gridPos.x, wood.m_gridPos.y));
            Input.Release(KeyCode.LeftShift); Host.Frame(2);
            var dialog = InventoryGui.instance.m_splitDialog;
            Assert.True(dialog.gameObject.activeInHierarchy);
            Assert.NotNull(dialog.GetComponentsInChildren<RectTransform>().FirstOrDefault(t => t.name == "elrivia-card"));
            var canvas = dialog.GetComponent<Canvas>();
            // The dialog's own Canvas overrides sorting, which lets it draw above the inventory.
            // Its win_bkg is resized to 400 × 236.
            Assert.True(canvas.overrideSorting);
            Assert.Equal(new Vector2(400, 236), ((RectTransform)dialog.Find("win_bkg")).sizeDelta);
            Run.Quit();
        }
    
        // -------------------------------------------------------------- automation ---

        // a smelter as the game defines it: coal for fuel, copper ore in, copper out
        internal static void Smelter()
        {
            // Item registers a Material prefab with a stack of 50 and weight 1, named $item_ plus
            // the lower-case prefab name, and returns its ItemDrop.
            ItemDrop Item(string name) => WorldSession.AddItemPrefab(name, "$item_" + name.ToLowerInvariant(), ItemDrop.ItemData.ItemType.Material, 50, 1f).GetComponent<ItemDrop>();
            var coal = Item("Coal");
            var ore = Item("CopperOre");
            var copper = Item("Copper");
            var go = new GameObject("smelter");
            go.transform.SetParent(WorldSession.PrefabRoot, false);
            go.AddComponent<ZNetView>();
            go.AddComponent<Piece>().m_name = "$piece_smelter";
            var smelter = go.AddComponent<Smelter>();
            smelter.m_fuelItem = coal;
            smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = ore, m_to = copper });
            // Coal is both the fuel and a conversion source. The automation test still expects it
            // only once, first and marked as fuel, ahead of CopperOre.
            smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = coal, m_to = copper });
            // The station is only registered as a prefab; nothing is placed until a test spawns
            // it.
            WorldSession.AddPrefab(go);
        }

        [Fact]
        public void A_station_feeds_on_its_fuel_then_its_inputs_and_each_type_starts_paused()
        {
            Enter(out _);
            Smelter();
            // Automation.Inputs looks the station up by the prefab name "smelter", so Smelter must
            // have run first.
            var inputs = Automation.Inputs("smelter");
            Assert.Equal(new[] { "Coal", "CopperOre" }, inputs.Select(i => i.Name));
            Assert.True(inputs[0].Fuel);
            Assert.False(inputs[1].Fuel);
            // The category is the untranslated piece name in brackets, and a new category starts
            // paused.
            string cat = Automation.Cat("smelter");
            Assert.Equal("[piece_smelter]", cat);
            Assert.True(Automation.CatPaused(cat));
            Automation.PauseCat(cat, false);
            Assert.False(Automation.CatPaused(cat));
            Automation.PauseCat(cat, true);
            Assert.True(Automation.CatPaused(cat));
            // Pausing it again, back to how it started, leaves no elrivia.autopause entry in the
            // player's custom data.
            Assert.False(Player.m_localPlayer.m_customData.ContainsKey("elrivia.autopause"));
            Run.Quit();
        }

        // ------------------------------------------------------------------ cursor ---

        [Fact]
        public void The_themed_cursor_turns_to_its_hover_form_over_a_button_and_goes_when_switched_off()
        {
            // Enter hands back a chest. Opening it brings up the container view whose Sort tool is
            // hovered below.
            Enter(out Container chest);
            GameHost.OpenContainer(chest); Host.Frame(10);
            // Pointing at screen point (5,5), away from the Sort tool, gives the plain themed
            // texture. Four frames let the cursor update.
            EventSystem.PointAt(new Vector2(5, 5)); Host.Frame(4);
            var plain = Cursor.CurrentTexture;
            Assert.NotNull(plain);
            EventSystem.PointAt(At(Tool("Sort"))); Host.Frame(4);
            Assert.NotNull(Cursor.CurrentTexture);
            Assert.NotSame(plain, Cursor.CurrentTexture);
            // Switching ElriviaCursor off clears the texture to null after one frame. The setting
            // is turned back on before quitting.
            Cfg.ElriviaCursor.Value = false; Host.Frame(1);
            Assert.Null(Cursor.CurrentTexture);
            Cfg.ElriviaCursor.Value = true;
            Run.Quit();
        }
    
        // ------------------------------------------------------------ achievements ---

        [Fact]
        public void The_achievements_tab_lists_deeds_by_category_and_tracks_one_on_the_hud()
        {
            Enter(UpdateWizard.Path.Keep, out _);
            // the game's achievement content, as a world load finds it
            var list = ScriptableObject.CreateInstance<AchievementList>();
            foreach (var (id, name) in new[] { ("kill_boar", "Hunter"), ("build_house", "Builder") })
            {
                var a = ScriptableObject.CreateInstance<Achievement>();
                a.m_id = id; a.m_name = name;
                a.m_pickableTriggers.Add(new Achievement.DictStatRequirement { m_stat = "Raspberry", m_amount = 5 });
                list.m_achievements.Add(a);
            }
            Achievements.m_instance.m_achievementLists.Add(list);
            // The plugin's private _deedsFor field is set to null by reflection before the page
            // opens, so no value made before the list was added is reused.
            typeof(Plugin).GetField("_deedsFor", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(Plugin.Instance, null);
            GameHost.OpenInventory(); Host.Frame(5);
            Click(InventoryGui.instance.m_info.Find("Achievements"));
            Assert.Equal("ach", Pages.Open);
            var page = Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsSortMode.None);
            Assert.Contains(page, t => t.name == "T" && t.text == "Creatures");
            Assert.Contains(page, t => t.name == "T" && t.text == "Building");
            // Clicking the parent of the Creatures header opens that category. Two frames later it
            // holds exactly one Track control, for kill_boar.
            Click(page.First(t => t.name == "T" && t.text == "Creatures").transform.parent);
            Host.Frame(2);
            var track = Object.FindObjectsByType<RectTransform>(FindObjectsSortMode.None).Single(t => t.name == "Track");
            Click(track);
            Assert.Equal(new[] { "kill_boar" }, PriteVel.Deeds.Model.Tracked);
            // The Track control is looked up again before the second click, which removes
            // kill_boar from the tracked list.
            Click(Object.FindObjectsByType<RectTransform>(FindObjectsSortMode.None).Single(t => t.name == "Track"));
            Assert.Empty(PriteVel.Deeds.Model.Tracked);
            Run.Quit();
        }
    
        // ----------------------------------------------------------- colour picker ---

        [Fact]
        public void A_colour_picked_on_the_colours_tab_is_applied_and_reset_brings_the_default_back()
        {
            Enter(out _);
            // The starting accent colour is kept so that Reset can be checked against it.
            string was = Plugin.Instance.ThemeData.accent;
            GameHost.OpenMenu(); Host.Frame(5);
            // The plugin's entry in the game menu opens ElriviaPage, and its Colours tab fills
            // View/Content.
            Click(MenuEntry("elrivia-PriteVel"));
            Host.Frame(2);
            var page = GameObject.Find("ElriviaPage").transform;
            Click(page.Find("NavView/Nav/Colours"));
            var content = page.Find("View/Content");
            // the accent row's wheel opens the picker
            Click(content.Cast<Transform>().First(t => t.name == "Custom"));
            Assert.NotNull(ColourPicker.Open);
            var picker = GameObject.Find("elrivia-colourpicker").transform;
            var hex = picker.GetComponentsInChildren<TMP_InputField>().First(f => f.name == "F#");
            // Setting text does not raise onEndEdit, so onEndEdit is invoked by hand to commit
            // 123456 in the picker.
            hex.text = "123456";
            hex.onEndEdit.Invoke(hex.text);
            Click(picker.GetComponentsInChildren<RectTransform>().First(t => t.name == "Apply"));
            Assert.Null(ColourPicker.Open);
            // The accent is compared upper-cased, so the stored hex may be in either case.
            Assert.Equal("#123456", Plugin.Instance.ThemeData.accent.ToUpperInvariant());
            Host.Frame(2);
            content = GameObject.Find("ElriviaPage").transform.Find("View/Content");
            Click(content.Cast<Transform>().First(t => t.name == "Reset"));
            Assert.Equal(was, Plugin.Instance.ThemeData.accent);
            Run.Quit();
        }
    
        // --------------------------------------------------------- character column ---

        [Fact]
        public void A_helmet_dropped_on_the_head_cell_is_worn_and_a_right_click_takes_it_off()
        {
            Player p = Enter(UpdateWizard.Path.Keep, out _);
            // The character window is switched on so that the Doll and its Head cell exist. The
            // Head whose parent is Doll is the one taken.
            Cfg.CharacterWindow.Value = true;
            var helmet = Give(p.GetInventory(), "HelmetLeather", 1, 3, 2, 1, 1f, ItemDrop.ItemData.ItemType.Helmet);
            var wood = p.GetInventory().GetItem("$item_wood");
            GameHost.OpenInventory(); Host.Frame(5);
            var head = Object.FindObjectsByType<RectTransform>(FindObjectsSortMode.None).First(t => t.name == "Head" && t.parent.name == "Doll");
            // wood does not go on a head
            Click(BagCell(wood.m_gridPos.x, wood.m_gridPos.y));
            Click(head);
            Assert.False(wood.m_equipped);
            // Centre() is still not null after the refused drop. The wood's cell is clicked again
            // before the helmet at (3,2) is picked up and put on the head.
            Assert.NotNull(Centre());
            Click(BagCell(wood.m_gridPos.x, wood.m_gridPos.y));
            Click(BagCell(3, 2));
            Click(head);
            Assert.True(p.IsItemEquiped(helmet));
            // A right-click on the head cell takes the helmet off.
            EventSystem.Click(At(head), PointerEventData.InputButton.Right); Host.Frame(2);
            Assert.False(p.IsItemEquiped(helmet));
            Run.Quit();
        }
    
        // ------------------------------------------------------------- compendium ---

        [Fact]
        public void The_compendium_tab_finds_known_entries_by_name_and_says_when_nothing_matches()
        {
            Player p = Enter(UpdateWizard.Path.Keep, out _);
            // the game's own names and icons for its items
            foreach (var (prefab, name) in new[] { ("Wood", "Wood"), ("Stone", "Stone") })
            {
                // Wood and Stone prefabs are added only if they are absent. Each then gets an 8 ×
                // 8 icon and a translated name before the compendium opens.
                if (ZNetScene.instance.GetPrefab(prefab) == null) WorldSession.AddItemPrefab(prefab, "$item_" + prefab.ToLowerInvariant(), ItemDrop.ItemData.ItemType.Material, 50, 1f);
                var shared = ZNetScene.instance.GetPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared;
                shared.m_icons = new[] { Sprite.Create(new Texture2D(8, 8), new Rect(0, 0, 8, 8), Vector2.zero) };
                Localization.instance.AddWord(shared.m_name, name);
            }
            // the wood carried is known to the character; the stone is not
            p.AddKnownItem(p.GetInventory().GetItem("$item_wood"));
            GameHost.OpenInventory(); Host.Frame(5);
            Click(InventoryGui.instance.m_info.Find("Index-tab"));
            Assert.Equal("index", Pages.Open);
            var page = Object.FindObjectsByType<RectTransform>(FindObjectsSortMode.None).First(t => t.name == "Compendium");
            var search = page.GetComponentsInChildren<TMP_InputField>().First();
            // A new search text takes effect within two frames.
            search.text = "wood"; Host.Frame(2);
            var names = page.GetComponentsInChildren<TextMeshProUGUI>().Where(t => t.name == "Name" && t.transform.parent.name == "Row").Select(t => t.text).ToList();
            Assert.Contains("Wood", names);
            // The count reads 1 of 2 because the wood is known and the stone is not.
            Assert.Equal("Discovered 1 of 2", page.GetComponentsInChildren<TextMeshProUGUI>().First(t => t.name == "Progress").text);
            // A search for the unknown stone gets the same no-match line as the nonsense zzz, so
            // an entry the character does not know is never listed by name.
            search.text = "stone"; Host.Frame(2);
            Assert.Contains(page.GetComponentsInChildren<TextMeshProUGUI>(), t => t.text == "Nothing you know matches \"stone\".");
            search.text = "zzz"; Host.Frame(2);
            Assert.Contains(page.GetComponentsInChildren<TextMeshProUGUI>(), t => t.text == "Nothing you know matches \"zzz\".");
            Run.Quit();
        }
    
        [Fact]
        public void The_automation_tab_lists_stations_by_type_with_a_switch_that_starts_off()
        {
            Player p = Enter(UpdateWizard.Path.Keep, out _);
            // The smelter prefab is made, and then one is spawned 4 m behind the player.
            Smelter();
            WorldSession.Spawn("smelter", p.transform.position + Vector3.back * 4);
            GameHost.OpenInventory(); Host.Frame(5);
            Click(InventoryGui.instance.m_info.Find("Auto-tab"));
            Assert.Equal("auto", Pages.Open);
            // 1.1 s of frames pass on the Auto tab before the row is read. Single checks that the
            // one smelter gives exactly one Kind row.
            Host.FrameFor(1.1f);
            var kind = Object.FindObjectsByType<RectTransform>(FindObjectsSortMode.None).Single(t => t.name == "Kind");
            Assert.Equal("[piece_smelter]", kind.Find("N").GetComponent<TextMeshProUGUI>().text);
            Assert.True(Automation.CatPaused("[piece_smelter]"));
            Click(kind.Find("Sw"));
            Assert.False(Automation.CatPaused("[piece_smelter]"));
            Host.Frame(2);
            kind = Object.FindObjectsByType<RectTransform>(FindObjectsSortMode.None).Single(t => t.name == "Kind");
            // With the switch on, its knob K sits at x 24 once the row is rebuilt two frames
            // later.
            Assert.Equal(24f, ((RectTransform)kind.Find("Sw/K")).anchoredPosition.x);
            Run.Quit();
        }
    
        // ------------------------------------------------------------ action toast ---

        [Fact]
        public void Starting_the_forsaken_power_says_which_power_is_on()
        {
            Player p = Enter(out _);
            // A status effect named GP_Eikthyr with a 300 s cooldown is added to ObjectDB and set
            // as the player's guardian power, which F starts.
            var se = ScriptableObject.CreateInstance<StatusEffect>();
            se.name = "GP_Eikthyr";
            se.m_name = "$se_eikthyr_name";
            se.m_cooldown = 300;
            ObjectDB.instance.m_StatusEffects.Add(se);
            Localization.instance.AddWord("se_eikthyr_name", "Eikthyr");
            p.SetGuardianPower("GP_Eikthyr");
            Input.Tap(KeyCode.F); Host.Frame(2);
            // The toast carries the translated name Eikthyr from the AddWord above.
            Assert.Equal("Eikthyr activated", Toast());
            // on cooldown nothing starts, and the game says so
            ActionToast.Destroy();
            // ActionToast.Destroy removes the first toast so that Toast() reads the new one. The
            // second F falls within the 300 s cooldown.
            Input.Tap(KeyCode.F); Host.Frame(2);
            Assert.Equal("Eikthyr is recharging", Toast());
            Run.Quit();
        }
    
        // ------------------------------------------------------------- AzuEPI bridge ---

        [Fact]
        public void With_AzuEPI_our_utility_rule_is_mirrored_into_its_config_and_our_rows_setting_is_marked_inert()
        {
            // Run.Quit stays inside try and Fresh stays in finally, so a failing assert still
            // resets the mods for the next test.
            try
            {
                Enter(out _, "AzuExtendedPlayerInventory");
                // AzuExtendedPlayerInventory is loaded alongside, and its config is reached
                // through BepInEx's Chainloader by the plugin's GUID.
                var azu = BepInEx.Bootstrap.Chainloader.PluginInfos["Azumatt.AzuExtendedPlayerInventory"].Instance.Config;
                var one = azu.Entries().First(e => e.Definition.Key == "One Utility Item At A Time");
                // Azu.Drives shows that the bridge took hold. Our UtilityTogether and Azu's One
                // Utility Item At A Time mean opposite things, so true is written as Off and false
                // as On.
                Assert.True(Azu.Drives);
                Cfg.UtilityTogether.Value = true; Host.Frame(2);
                Assert.Equal("Off", one.BoxedValue.ToString());
                Cfg.UtilityTogether.Value = false; Host.Frame(2);
                Assert.Equal("On", one.BoxedValue.ToString());
                GameHost.OpenMenu(); Host.Frame(5);
                Click(MenuEntry("elrivia-PriteVel"));
                Host.Frame(2);
                var page = GameObject.Find("ElriviaPage").transform;
                // The first search field on the settings page filters to extrarows. That row's
                // description must say AzuEPI manages the inventory rows.
                page.GetComponentsInChildren<TMP_InputField>(true).First().text = "extrarows";
                Host.Frame(2);
                Assert.Contains(page.Find("View/Content").GetComponentsInChildren<TextMeshProUGUI>(), t => t.name == "Desc" && t.text.Contains("AzuEPI is installed and manages your inventory rows"));
                Run.Quit();
            }
            // the next session looks for its own mods again
            // the next session looks for its own mods again
            finally { Fresh(); }
        }
    
        // ------------------------------------------------------------ recipe card ---

        [Fact]
        public void The_recipe_card_counts_materials_in_nearby_chests_unless_a_chest_is_kept_out()
        {
            Player p = Enter(UpdateWizard.Path.Keep, out Container chest);
            var zdo = chest.GetComponent<ZNetView>().GetZDO();
            // The chest is marked as built by this player through its ZDO creator field before it
            // is filled.
            zdo.Set(ZDOVars.s_creator, p.GetPlayerID());
            WorldSession.AddItemPrefab("Iron", "$item_iron", ItemDrop.ItemData.ItemType.Material, 50, 1f);
            // Three Iron go into the chest at cell (0,0), and the SwordIron recipe needs 2.
            Give(chest.GetInventory(), "Iron", 3, 0, 0);
            Recipe(p, "SwordIron", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Swords, "Iron", 2);
            GameHost.OpenInventory(); Host.FrameFor(1.1f);
            string Have() => InventoryGui.instance.m_crafting.GetComponentsInChildren<RectTransform>()
                .First(t => t.name == "Req").Find("H").GetComponent<TextMeshProUGUI>().text;
            // After 1.1 s of frames, the card shows what is needed against what is held: 2 / have
            // 3.
            Assert.Equal("2 / have 3", Have());
            // Setting ChestPanel.NoCraftKey to 1 on the chest's ZDO keeps the chest out, so after
            // another 1.1 s the card reads have 0.
            zdo.Set(ChestPanel.NoCraftKey, "1");
            Host.FrameFor(1.1f);
            Assert.Equal("2 / have 0", Have());
            Run.Quit();
        }
    
        // ------------------------------------------------------- character preview ---

        [Fact]
        public void The_character_column_shows_a_live_render_of_the_player_while_the_inventory_is_open()
        {
            Enter(UpdateWizard.Path.Keep, out _);
            Cfg.CharacterWindow.Value = true;
            // 3.3 s of frames pass with the inventory open before the preview is checked.
            GameHost.OpenInventory(); Host.FrameFor(3.3f);
            var view = Object.FindObjectsByType<UnityEngine.UI.RawImage>(FindObjectsSortMode.None).Single(r => r.name == "elrivia-character");
            Assert.True(view.enabled);
            var cam = GameObject.Find("elrivia-character-camera").GetComponent<Camera>();
            Assert.True(cam.enabled);
            // The RawImage shows the very texture the camera renders into.
            Assert.Same(view.texture, cam.targetTexture);
            Assert.InRange(GameObject.Find("elrivia-character-camera").transform.position.y, 5990f, 6010f);
            GameHost.CloseInventory(); Host.Frame(3);
            // Closing the inventory disables both the image and the camera.
            Assert.False(view.enabled);
            Assert.False(cam.enabled);
            Run.Quit();
        }
    
        // ------------------------------------------------------------------ hotbar ---

        [Fact]
        public void The_hotbar_shows_each_slots_key_stack_and_a_wear_strip_for_worn_tools()
        {
            Player p = Enter(out _);
            // Seven Stone at cell (0,0) and an axe at (1,0) fill hotbar slots 1 and 2.
            Give(p.GetInventory(), "Stone", 7, 0, 0);
            var axe = Give(p.GetInventory(), "AxeStone", 1, 1, 0, 1, 2f, ItemDrop.ItemData.ItemType.OneHandedWeapon);
            axe.m_shared.m_useDurability = true;
            axe.m_shared.m_maxDurability = 100;
            // 20 of 100 durability gives a wear strip filled to 0.2, read from the anchorMax.x of
            // its Value child.
            axe.m_durability = 20;
            Host.Frame(5);
            var bar = Object.FindObjectsByType<RectTransform>(FindObjectsSortMode.None).First(t => t.name == "Bar-hotbar");
            Transform Slot(int n) => bar.GetComponentsInChildren<RectTransform>().First(t => t.name == "Slot" + n);
            Assert.Equal("7", Slot(1).GetComponentsInChildren<TextMeshProUGUI>().First(t => t.name == "Count").text);
            Assert.Equal("1", Slot(1).GetComponentsInChildren<TextMeshProUGUI>().First(t => t.name == "Key").text);
            // A stack of one shows an empty count.
            Assert.Equal("", Slot(2).GetComponentsInChildren<TextMeshProUGUI>().First(t => t.name == "Count").text);
            var wear = Slot(2).GetComponentsInChildren<RectTransform>(true).First(t => t.name == "Durability");
            Assert.True(wear.gameObject.activeSelf);
            Assert.Equal(0.2f, ((RectTransform)wear.Find("Value")).anchorMax.x, 2);
            // At 90 of 100 durability the strip is hidden after three frames.
            axe.m_durability = 90; Host.Frame(3);
            Assert.False(wear.gameObject.activeSelf);
            Run.Quit();
        }
    
        // ------------------------------------------------------- AdvancedBackpacks ---

        [Fact]
        public void With_AdvancedBackpacks_a_pack_in_a_chest_is_no_crafting_stock()
        {
            try
            {
                // AdvancedBackpacks is loaded. The chest, marked as this player's, gets an iron
                // pack at (0,0) and 5 Wood at (1,0).
                Player p = Enter(UpdateWizard.Path.Keep, out Container chest, "AdvancedBackpacks");
                chest.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_creator, p.GetPlayerID());
                WorldSession.AddItemPrefab("AdvancedBackpackIron", "$item_backpack_iron", ItemDrop.ItemData.ItemType.Utility, 1, 4f);
                Give(chest.GetInventory(), "AdvancedBackpackIron", 1, 0, 0);
                Give(chest.GetInventory(), "Wood", 5, 1, 0);
                Recipe(p, "BackpackUpgrade", ItemDrop.ItemData.ItemType.Utility, Skills.SkillType.None, "AdvancedBackpackIron", 1);
                GameHost.OpenInventory(); Host.FrameFor(1.1f);
                // A recipe needing one pack reads have 0 while the pack lies in the chest.
                // Stock.Count still finds 25 wood, so the chest's wood counts and only the pack is
                // left out.
                Assert.Equal("1 / have 0", InventoryGui.instance.m_crafting.GetComponentsInChildren<RectTransform>()
                    .First(t => t.name == "Req").Find("H").GetComponent<TextMeshProUGUI>().text);
                Assert.Equal(25, Stock.Count(p, "$item_wood"));
                Run.Quit();
            }
            // the next session looks for its own mods again
            finally { Fresh(); }
        }
    
        // -------------------------------------------------------------- nameplates ---

        [Fact]
        public void Nameplates_take_the_norse_face_hide_under_menus_and_go_back_when_switched_off()
        {
            Enter(UpdateWizard.Path.Keep, out _);
            var hud = EnemyHud.instance;
            // The enemy HUD's name label must use the Norse font.
            var name = hud.m_baseHud.transform.Find("Name").GetComponent<TMP_Text>();
            Assert.Same(Fonts.Norse, name.font);
            var cover = hud.m_hudRoot.GetComponent<CanvasGroup>();
            // With the menu open, the HUD root's CanvasGroup alpha is 0, and it is back to 1 once
            // the menu closes.
            GameHost.OpenMenu(); Host.Frame(2);
            Assert.Equal(0f, cover.alpha);
            GameHost.CloseMenu(); Host.Frame(2);
            Assert.Equal(1f, cover.alpha);
            // Turning EnemyBars off puts a different font back on the label. It is turned on again
            // before quitting.
            EnemyBars.On.Value = false; Host.Frame(2);
            Assert.NotSame(Fonts.Norse, name.font);
            EnemyBars.On.Value = true;
            Run.Quit();
        }
    
        // ------------------------------------------------------- vanilla build reskin ---

        [Fact]
        public void The_vanilla_piece_window_is_reskinned_once_and_again_after_a_theme_change()
        {
            Enter(out _);
            // The build window's SelectionWindow holds exactly one elrivia-panel, its own
            // Background graphic is disabled, and the build HUD's SelectedInfo is scaled to zero.
            var win = Hud.instance.m_buildUi.transform.Find("bar/SelectionWindow");
            Assert.Single(win.Cast<Transform>(), t => t.name == "elrivia-panel");
            Assert.False(win.Find("Background").GetComponent<UnityEngine.UI.Graphic>().enabled);
            Assert.Equal(Vector3.zero, Hud.instance.m_buildHud.transform.Find("SelectedInfo").localScale);
            string Colours() => string.Join(",", win.Find("elrivia-panel").GetComponentsInChildren<UnityEngine.UI.Image>(true).Select(i => i.color.ToString()));
            string before = Colours();
            // Setting the glass colour to #FF0000E0 and waiting three frames repaints the panel.
            // There is still only one panel, and its images' colours have changed.
            Plugin.Instance.SetColour("glass", "#FF0000E0");
            Host.Frame(3);
            Assert.Single(win.Cast<Transform>(), t => t.name == "elrivia-panel");
            Assert.NotEqual(before, Colours());
            Run.Quit();
        }
    
        // ------------------------------------------------------------ EpicLoot bridge ---

        [Fact]
        public void With_EpicLoot_slot_items_count_as_worn_and_locked_items_are_never_sacrificed()
        {
            try
            {
                Player p = Enter(out _, "EpicLoot");
                // the mod's own API, reached as its other users reach it
                object Api(string m, params object[] a) => System.Type.GetType("EpicLoot.API, EpicLoot").GetMethod(m).Invoke(null, a);
                var bone = Give(p.GetInventory(), "Wishbone", 1, 5, 1, 1, 0.5f, ItemDrop.ItemData.ItemType.Utility);
                var stone = Give(p.GetInventory(), "Stone", 5, 6, 1);
                var wood = p.GetInventory().GetItem("$item_wood");
                GameHost.OpenInventory(); Host.Frame(5);
                // The wishbone at (5,1) is right-clicked into its slot, after which EpicLoot's
                // GetEquipment must list it.
                EventSystem.Click(At(BagCell(5, 1)), PointerEventData.InputButton.Right); Host.Frame(2);
                Assert.Contains((System.Collections.Generic.List<ItemDrop.ItemData>)Api("GetEquipment", p), i => i.m_shared.m_name == "$item_wishbone");
                // alt+click locks the stone's bag slot
                Input.Press(KeyCode.LeftAlt); Host.Frame(1);
                Click(BagCell(6, 1));
                Input.Release(KeyCode.LeftAlt); Host.Frame(1);
                // The locked stone cannot be sacrificed, while the unlocked wood can.
                Assert.False((bool)Api("CanSacrifice", stone));
                Assert.True((bool)Api("CanSacrifice", wood));
                Run.Quit();
                // leaving the game takes the bridge off again
                Assert.True((bool)Api("CanSacrifice", stone));
            }
            // the next session looks for its own mods again
            // the next session looks for its own mods again
            finally { Fresh(); }
        }
    
        // ------------------------------------------------------------- key capture ---

        [Fact]
        public void A_key_box_records_the_next_key_with_the_left_modifiers_held_but_never_a_modifier_alone()
        {
            Enter(out _);
            GameHost.OpenMenu(); Host.Frame(5);
            Click(MenuEntry("elrivia-PriteVel"));
            Host.Frame(2);
            var page = GameObject.Find("ElriviaPage").transform;
            // The settings search is set to area pickup so that this setting's Key box appears in
            // View/Content.
            page.GetComponentsInChildren<TMP_InputField>(true).First().text = "area pickup";
            Host.Frame(2);
            Transform Box() => page.Find("View/Content").Cast<Transform>().First(t => t.name == "Key");
            // Clicking the box starts capture, which it shows as Press a key….
            Click(Box());
            Assert.Equal("Press a key…", Box().Find("V").GetComponent<TextMeshProUGUI>().text);
            // Holding Left Control alone keeps the box waiting, with V still there and the same
            // prompt.
            Input.Press(KeyCode.LeftControl); Host.Frame(2);
            Assert.NotNull(Box().Find("V"));
            Assert.Equal("Press a key…", Box().Find("V").GetComponent<TextMeshProUGUI>().text);
            Input.Tap(KeyCode.G); Host.Frame(2);
            Input.Release(KeyCode.LeftControl); Host.Frame(1);
            // Tapping G while Control is held records Control+G, checked by comparing
            // KeyboardShortcut text with AreaPickup.Key's value.
            Assert.Equal(new BepInEx.Configuration.KeyboardShortcut(KeyCode.G, KeyCode.LeftControl).ToString(), AreaPickup.Key.Value.ToString());
            Run.Quit();
        }
    }
}
