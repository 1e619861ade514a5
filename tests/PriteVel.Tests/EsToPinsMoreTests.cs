/*
 * Tests for the HUD status strips, map pin grouping, bag counts, hint rows and the settings
 * window. Further tests cover the ping chord, the mod-slot pouch, the layout piece card, the pause
 * menu's default button, plain label conversion, ore pins and food pips. Each test enters a world
 * through Play, imported with Named, Give and MapPins from EsToPinsTests. It then drives input or
 * the game's own calls, lets frames run, asserts on the built UI or on data kept on the character,
 * and ends with Run.Quit. The tests that switch OreScout.On on switch it off again before
 * quitting.
 */
using System.Linq;
using PriteVel.Example;
using TMPro;
using UnityEngine;
using Xunit;
using static PriteVel.Tests.EsToPinsTests;

namespace PriteVel.Tests
{
    /// <summary>More of the jobs of Es .. Pins: the HUD strips, map groups, grid counts and hint rows.</summary>
    public class EsToPinsMoreTests
    {
        /// <summary>
        /// Builds a status effect from its name. The display key is $se_ plus the lowercase name,
        /// the time to live is ttl, and a 4 by 4 sprite from a blank texture gives the strips an
        /// icon to draw.
        /// </summary>
        static StatusEffect Effect(string name, float ttl)
        {
            var se = ScriptableObject.CreateInstance<StatusEffect>();
            se.name = name;
            se.m_name = "$se_" + name.ToLowerInvariant();
            se.m_ttl = ttl;
            se.m_icon = Sprite.Create(new Texture2D(4, 4), new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
            return se;
        }

        /// <summary>
        /// Counts the active direct children of a strip, leaving out any whose name starts with
        /// elrivia-sample.
        /// </summary>
        static int Shown(Transform strip) => strip.Cast<Transform>().Count(t => t.gameObject.activeSelf && !t.name.StartsWith("elrivia-sample"));

        [Fact]
        public void Buffs_and_debuffs_go_to_their_own_HUD_strips()
        {
            Player p = Play(out _);
            var hud = GameObject.Find("PriteVel").transform.Find("Hud");
            var buffs = Named(hud, "Buffs");
            var debuffs = Named(hud, "Debuffs");
            // Baseline counts, since the strips may already hold entries from the world start; the
            // asserts compare growth, not totals.
            int b0 = Shown(buffs), d0 = Shown(debuffs);
            p.GetSEMan().AddStatusEffect(Effect("Rested", 300f));
            p.GetSEMan().AddStatusEffect(Effect("Wet", 60f));
            p.GetSEMan().AddStatusEffect(Effect("Potion_frostresist", 600f));
            Host.Frame(5);
            // Rested and the frost-resistance potion land in the buffs strip, and Wet in the
            // debuffs strip.
            Assert.Equal(b0 + 2, Shown(buffs));
            Assert.Equal(d0 + 1, Shown(debuffs));
            Run.Quit();
        }

        [Fact]
        public void A_debuff_is_told_by_its_name_and_potions_and_powers_never_are()
        {
            // Traced: Wet and SoakedWet count as debuffs by name. Potion_wetproof is not one even
            // though its name holds wet, and neither the GP_ power nor Rested is one.
            Assert.True(HudView.IsDebuff(Effect("Wet", 1f)));
            Assert.True(HudView.IsDebuff(Effect("SoakedWet", 1f)));
            Assert.False(HudView.IsDebuff(Effect("Potion_wetproof", 1f)));
            Assert.False(HudView.IsDebuff(Effect("GP_Eikthyr", 1f)));
            Assert.False(HudView.IsDebuff(Effect("Rested", 1f)));
        }

        [Fact]
        public void Zoomed_out_the_map_folds_close_pins_into_one_group()
        {
            Player p = Play(out _);
            var at = p.transform.position;
            // Three pins within about two metres of each other and 30 to 32 metres from the
            // player. Two share one type and one has another, and the test expects type not to
            // keep them apart.
            var a = Minimap.instance.AddPin(at + new Vector3(30f, 0f, 0f), Minimap.PinType.Icon0, "a", true, false);
            var b = Minimap.instance.AddPin(at + new Vector3(31f, 0f, 1f), Minimap.PinType.Icon0, "b", true, false);
            var c = Minimap.instance.AddPin(at + new Vector3(32f, 0f, 0f), Minimap.PinType.Icon1, "c", true, false);
            GameHost.OpenMap(); Host.Frame(5);
            // At the largest zoom the three fold into one group and pin a's own marker hides. At
            // the smallest zoom no group remains and every marker shows again.
            Minimap.instance.LargeZoom = Minimap.instance.m_maxZoom;
            Host.Frame(5);
            var g = Assert.Single(MapClusters.Groups);
            Assert.Equal(3, g.Pins.Count);
            Assert.False(a.m_uiElement.gameObject.activeSelf);

            // Zoomed in, every pin shows on its own.
            Minimap.instance.LargeZoom = Minimap.instance.m_minZoom;
            Host.Frame(5);
            Assert.Empty(MapClusters.Groups);
            Assert.True(a.m_uiElement.gameObject.activeSelf && b.m_uiElement.gameObject.activeSelf && c.m_uiElement.gameObject.activeSelf);
            Run.Quit();
        }

        [Fact]
        public void A_bag_slot_shows_its_stack_count_without_the_maximum()
        {
            Player p = Play(out _);
            GameHost.OpenInventory(); Host.Frame(5);
            // The world start gives the player a wood stack; its slot is found through the grid by
            // cell and bag width.
            var wood = p.GetInventory().GetAllItems().Single(i => i.m_shared.m_name == "$item_wood");
            var el = InventoryGui.instance.m_playerGrid.GetElement(wood.m_gridPos.x, wood.m_gridPos.y, p.GetInventory().GetWidth());
            // The slot shows the stack size alone, 20, with no maximum after it.
            Assert.Equal("20", el.m_amount.text);
            Run.Quit();
        }

        [Fact]
        public void The_key_hints_setting_hides_the_map_hint_rows()
        {
            Play(out _);
            GameHost.OpenMap(); Host.Frame(5);
            // The key hint rows of the map window, found while the map is open.
            var keys = GameObject.Find("elrivia-window").transform.Find("Hints/Keys");
            Assert.True(keys.gameObject.activeSelf);
            // Switched in the settings with the map shut; the HUD applies it.
            GameHost.CloseMap(); Host.Frame(2);
            // Two frames after each change the rows follow the setting, even though the map is
            // shut.
            Cfg.Hints.Value = false;
            Host.Frame(2);
            Assert.False(keys.gameObject.activeSelf);
            Cfg.Hints.Value = true;
            Host.Frame(2);
            Assert.True(keys.gameObject.activeSelf);
            Run.Quit();
        }

        [Fact]
        public void The_settings_window_opens_on_General_and_a_check_there_switches_its_setting()
        {
            Play(out _);
            GameHost.OpenMenu(); Host.Frame(3);
            // Opening Options hides the pause menu and leaves a current layout options window.
            LayoutOptions.OpenFromMenu(); // the PriteVel page's Options button
            Host.Frame(3);
            Assert.NotNull(LayoutOptions.Current);
            Assert.False(Menu.IsVisible());
            var labels = GameObject.Find("PriteVel").GetComponentsInChildren<TMP_Text>(true).Where(t => t.name == "Label").ToList();
            var knot = labels.First(t => t.text == "Knotwork");
            // The check box is the sibling just before the Knotwork label, so its index is the
            // label's minus one.
            var check = knot.transform.parent.GetChild(knot.transform.GetSiblingIndex() - 1);
            Assert.Equal("Check", check.name);
            Assert.True(Cfg.Knotwork.Value);
            // Invoking the button flips the setting at once, without waiting a frame.
            check.GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            Assert.False(Cfg.Knotwork.Value);
            Run.Quit();
        }

        [Fact]
        public void Alt_and_the_middle_button_ping_the_spot_under_the_crosshair()
        {
            Play(out _);
            var cam = GameCamera.instance.transform;
            // With no rotation the camera looks along +z. The wall's centre is therefore 10 m
            // straight ahead, and its 1 m thick box has its near face 0.5 m closer.
            cam.rotation = Quaternion.identity;
            var wall = new GameObject("wall");
            wall.transform.position = cam.position + cam.forward * 10f;
            wall.AddComponent<BoxCollider>().size = new Vector3(20f, 20f, 1f);
            // Alt and the middle button are held together for one frame, then both released.
            Input.Press(KeyCode.LeftAlt); Input.PressMouse(2); Host.Frame(1);
            Input.ReleaseMouse(2); Input.Release(KeyCode.LeftAlt); Host.Frame(1);
            var ping = Assert.Single(MapPins(), x => x.m_type == Minimap.PinType.Ping);
            // The ping lands on the near face, at wall z minus 0.5, checked to one decimal place.
            Assert.Equal(wall.transform.position.z - 0.5f, ping.m_pos.z, 1);

            // The middle button alone is the game's own.
            Input.PressMouse(2); Host.Frame(1); Input.ReleaseMouse(2); Host.Frame(1);
            // Still a single ping, so the middle button without Alt adds none.
            Assert.Single(MapPins(), x => x.m_type == Minimap.PinType.Ping);
            Run.Quit();
        }

        [Fact]
        public void The_ping_chord_does_not_also_swing_the_secondary_attack()
        {
            Player p = Play(out _);
            // A one-handed axe given a secondary attack, so a swing would leave a non-zero last
            // attack time.
            var axe = Give(p, "AxeStone", "$item_axe_stone", ItemDrop.ItemData.ItemType.OneHandedWeapon, 0, 0);
            axe.m_shared.m_secondaryAttack = new Attack { m_attackAnimation = "swing", m_attackStamina = 1f };
            p.EquipItem(axe, false);
            Input.Press(KeyCode.LeftAlt); Host.Frame(1);
            // The same control call is made with Alt held and again after release. The attack time
            // stays 0 the first time and changes the second time.
            p.SetControls(Vector3.zero, false, false, true, true, false, false, false, false, false, false);
            Assert.Equal(0f, axe.m_lastAttackTime);
            Input.Release(KeyCode.LeftAlt); Host.Frame(1);
            p.SetControls(Vector3.zero, false, false, true, true, false, false, false, false, false, false);
            Assert.NotEqual(0f, axe.m_lastAttackTime);
            Run.Quit();
        }

        [Fact]
        public void A_key_in_the_mod_slot_pouch_opens_its_door()
        {
            Player p = Play(out _);
            // A key item prefab and a door prefab that asks for it are registered before the door
            // is spawned two metres to the player's right.
            var key = WorldSession.AddItemPrefab("CryptKey", "$item_cryptkey", ItemDrop.ItemData.ItemType.Misc, 1, 0.1f);
            var prefab = new GameObject("dungeon_door");
            prefab.transform.SetParent(WorldSession.PrefabRoot, false);
            prefab.AddComponent<ZNetView>();
            prefab.AddComponent<Door>().m_keyItem = key.GetComponent<ItemDrop>();
            WorldSession.AddPrefab(prefab);
            var door = WorldSession.Spawn("dungeon_door", p.transform.position + Vector3.right * 2f).GetComponent<Door>();

            // Without the key the door refuses.
            Assert.False(door.Interact(p, false, false));
            var pouch = ModSlots.For(p);
            // The key goes into the pouch ModSlots.For gives for this player, not into the main
            // bag. The door then opens, and its state leaves 0.
            Assert.NotNull(pouch.AddItem("CryptKey", 1, 1, 0, 0L, ""));
            Assert.True(door.Interact(p, false, false));
            Assert.NotEqual(0, door.GetState());
            Run.Quit();
        }

        /// <summary>
        /// First button under the layout overlay that has a child text named T matching the label.
        /// </summary>
        static UnityEngine.UI.Button CardButton(string label) =>
            GameObject.Find("elrivia-layout").GetComponentsInChildren<UnityEngine.UI.Button>(true)
                .First(b => b.GetComponentsInChildren<TMP_Text>(true).Any(t => t.name == "T" && t.text == label));

        [Fact]
        public void The_piece_card_hides_a_piece_and_Reset_brings_back_its_default()
        {
            Play(out _);
            // Layout mode is entered and the buffs piece chosen so the card shows its buttons.
            LayoutMode.Enter();
            LayoutMode.Select("buffs");
            Host.Frame(3);
            CardButton("Hide").onClick.Invoke();
            Host.Frame(2);
            // Hide writes an off flag into the stored record for buffs.
            Assert.True(LayoutStore.Get("buffs").off);

            // Steps half a second apart are separate undo steps.
            Host.Frame(40);
            // The nudge and the reset each follow 40 frames, so each stands as its own undo step.
            LayoutMode.Nudge(new Vector2(30f, 0f));
            Host.Frame(40);
            CardButton("Reset").onClick.Invoke();
            Host.Frame(2);
            // Buffs has no default record, so Reset leaves no record at all.
            Assert.Null(LayoutStore.Get("buffs")); // no default record for the buffs
            // Undoing the reset brings back the record with its off flag.
            Assert.True(LayoutStore.Undo());       // and Reset itself can be undone
            Assert.True(LayoutStore.Get("buffs").off);
            LayoutMode.Exit(false);
            Run.Quit();
        }

        [Fact]
        public void The_pause_menu_picks_a_default_button_only_off_the_mouse()
        {
            Play(out _);
            var handler = Menu.instance.m_root.GetComponent<UIGroupHandler>();
            // Turned on before the menu opens, so the test can see the menu turn it off.
            handler.m_setDefaultOnKBM = true; // a menu that asks for a default entry on keyboard too
            GameHost.OpenMenu(); Host.Frame(2);
            // With the mouse the flag is cleared, with a gamepad active it is set, and it is
            // cleared again once the gamepad is switched off.
            Assert.False(handler.m_setDefaultOnKBM);
            ZInput.SetGamepadActive(true);
            Host.Frame(2);
            Assert.True(handler.m_setDefaultOnKBM);
            ZInput.SetGamepadActive(false);
            Host.Frame(2);
            Assert.False(handler.m_setDefaultOnKBM);
            // Unloading gives the handler its own setting back.
            Object.DestroyImmediate(Plugin.Instance);
            // After the plugin is destroyed, the handler holds true again, the value set before
            // the menu opened.
            Assert.True(handler.m_setDefaultOnKBM);
            Run.Quit();
        }

        [Fact]
        public void A_mods_plain_label_shows_through_a_themed_copy_that_follows_it_until_released()
        {
            Play(out _);
            // A window built the way a mod's plain UI would be: a legacy Text label at size 20 in
            // yellow, and an input field with its own legacy Text inside.
            var panel = new GameObject("mod-window", typeof(RectTransform));
            panel.transform.SetParent(Root.Canvas.transform, false);
            var label = new GameObject("Label", typeof(RectTransform)).AddComponent<UnityEngine.UI.Text>();
            label.transform.SetParent(panel.transform, false);
            label.text = "Portal list";
            label.fontSize = 20;
            label.color = Color.yellow;
            var field = new GameObject("Field", typeof(RectTransform)).AddComponent<UnityEngine.UI.InputField>();
            field.transform.SetParent(panel.transform, false);
            var typed = new GameObject("Text", typeof(RectTransform)).AddComponent<UnityEngine.UI.Text>();
            typed.transform.SetParent(field.transform, false);

            // Convert gives the label a themed child copy named elrivia-text with the same text at
            // size 17. The original is hidden by setting its alpha to 0, and the input field's
            // text gets no copy.
            LegacyText.Convert(panel);
            var copy = label.transform.Find("elrivia-text").GetComponent<TMP_Text>();
            Assert.Equal("Portal list", copy.text);
            Assert.Equal(17f, copy.fontSize);
            Assert.Equal(0f, label.color.a);
            Assert.Null(typed.transform.Find("elrivia-text"));   // inputs keep their own text

            // When the label's text and colour change later, within two frames the copy shows the
            // new text and the original is hidden again.
            label.text = "Portals (3)";
            label.color = Color.red; // the mod recolours its label
            Host.Frame(2);
            Assert.Equal("Portals (3)", copy.text);
            Assert.Equal(0f, label.color.a);

            // Release gives the label its last colour back, red, and removes the copy.
            LegacyText.Release();
            Host.Frame(1);
            Assert.Equal(Color.red, label.color);
            Assert.Null(label.transform.Find("elrivia-text"));
            Run.Quit();
        }

        [Fact]
        public void One_deposit_gets_one_ore_pin_and_it_is_crossed_off_once_mined_away()
        {
            Player p = Play(out _);
            OreScout.On.Value = true;
            // The tin ore item that both rocks drop.
            var ore = WorldSession.AddItemPrefab("TinOre", "$item_tinore", ItemDrop.ItemData.ItemType.Material, 50, 10f);
            GameObject Rock(Vector3 at)
            {
                var go = new GameObject("rock_tin");
                go.transform.position = at;
                go.AddComponent<MineRock5>().m_dropItems.m_drops.Add(new DropTable.DropData { m_item = ore });
                return go;
            }
            // 8 m and 13 m from the player along x, so the two rocks are 5 m apart.
            var near = Rock(p.transform.position + new Vector3(8f, 0f, 0f));
            var beside = Rock(p.transform.position + new Vector3(13f, 0f, 0f)); // within 12 m of the first
            // Scans run every 1.5 s (on a clock an earlier session in this process may have set ahead).
            Host.FrameUntil(() => MapPins().Any(x => x.m_name.Contains("item_tinore")), 1500);
            // Two more seconds of scans run before counting, so a second pin for the same deposit
            // would show up by then.
            Host.FrameFor(2f);
            var pin = Assert.Single(MapPins(), x => x.m_name.Contains("item_tinore"));
            Assert.False(pin.m_checked);

            // Both rocks are destroyed. The pin is then expected to be ticked, and the ore record
            // on the character to become empty.
            Object.Destroy(near);
            Object.Destroy(beside);
            Host.FrameUntil(() => pin.m_checked, 1500); // past the settle time after spawning
            Assert.True(pin.m_checked);
            Assert.Equal("", p.m_customData["elrivia.ores"]);
            OreScout.On.Value = false;
            Run.Quit();
        }

        [Fact]
        public void A_saved_ore_pin_whose_rock_was_loaded_before_ore_detect_was_switched_on_stays_unchecked()
        {
            Player p = Play(out _);
            var ore = WorldSession.AddItemPrefab("TinOre", "$item_tinore", ItemDrop.ItemData.ItemType.Material, 50, 10f);
            var rock = new GameObject("rock_tin");
            rock.transform.position = p.transform.position + new Vector3(8f, 0f, 0f);
            rock.AddComponent<MineRock5>().m_dropItems.m_drops.Add(new DropTable.DropData { m_item = ore });
            // The pin found on an earlier trip, kept on the character.
            var pin = Minimap.instance.AddPin(rock.transform.position, Minimap.PinType.Icon3, "$item_tinore", true, false);
            // The record key is the rock's x and z rounded to whole metres and joined by a colon.
            // Writing it on the character makes the pin count as found on an earlier trip.
            string at = $"{Mathf.RoundToInt(rock.transform.position.x)}:{Mathf.RoundToInt(rock.transform.position.z)}";
            p.m_customData["elrivia.ores"] = at;

            // Ore Detect switched on from the settings page, with the rock already loaded.
            GameHost.OpenMenu(); Host.Frame(5);
            AchievementsToEquipmentTests.Click(AchievementsToEquipmentTests.MenuEntry("elrivia-PriteVel"));
            var page = GameObject.Find("ElriviaPage").transform;
            // Typing oredetect into the page's first input field comes before the Switch row under
            // its content is clicked.
            page.GetComponentsInChildren<TMP_InputField>(true).First().text = "oredetect";
            Host.Frame(2);
            AchievementsToEquipmentTests.Click(page.Find("View/Content/Switch"));
            Assert.True(OreScout.On.Value);
            GameHost.CloseMenu(); Host.Frame(2);

            // Ten seconds cover several scans. Because the rock was loaded before the switch came
            // on, the test expects it not to count as mined: the pin stays unticked and the record
            // unchanged.
            Host.FrameFor(10f); // several scans, past the settle time after spawning
            Assert.False(pin.m_checked);
            Assert.Equal(at, p.m_customData["elrivia.ores"]);
            OreScout.On.Value = false;
            Run.Quit();
        }

        [Fact]
        public void Eaten_food_shows_as_a_pip_by_the_dock()
        {
            Player p = Play(out _);
            var icon = Sprite.Create(new Texture2D(4, 4), new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
            // A food item with 7 health, 20 stamina and a 600 burn time. It carries the test's own
            // icon so the pip can be matched to it.
            var go = WorldSession.AddItemPrefab("Raspberry", "$item_raspberries", ItemDrop.ItemData.ItemType.Consumable, 10, 0.1f, icon);
            var sh = go.GetComponent<ItemDrop>().m_itemData.m_shared;
            sh.m_food = 7f; sh.m_foodStamina = 20f; sh.m_foodBurnTime = 600f;
            var berry = p.GetInventory().AddItem("Raspberry", 2, 1, 0, 0L, "");
            var pips = Named(GameObject.Find("PriteVel").transform, "FoodPips");
            // No pip is active before eating.
            Assert.DoesNotContain(pips.Cast<Transform>(), t => t.gameObject.activeSelf);
            Assert.True(p.ConsumeItem(p.GetInventory(), berry));
            Host.Frame(5);
            // Eating one berry gives exactly one active pip, drawn with that item's icon.
            var pip = Assert.Single(pips.Cast<Transform>(), t => t.gameObject.activeSelf);
            Assert.Same(icon, pip.Find("Icon").GetComponent<UnityEngine.UI.Image>().sprite);
            Run.Quit();
        }
    }
}
