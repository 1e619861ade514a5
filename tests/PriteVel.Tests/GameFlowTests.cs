/*
 * Integration tests that drive a hosted game session the way a player would, by tapping keys,
 * clicking UI elements and advancing frames, then check world objects, inventories, map pins,
 * on-screen numbers and stored data. Each test opens a world through Enter, or through Fresh and
 * Run.Load for the server case. It then builds any prefab it needs under WorldSession.PrefabRoot,
 * registers it with AddPrefab, spawns it, steps time with Host, and ends with Run.Quit.
 * Unqualified helpers such as Enter, Recipe, Use, Give, Click, At, Count, Listed, Toast and
 * BagCell resolve through the static import of AchievementsToEquipmentTests.
 */
using System.Linq;
using PriteVel.Example;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;
using static PriteVel.Tests.AchievementsToEquipmentTests;

namespace PriteVel.Tests
{
    /// <summary>Jobs that start from the game's own flows: building, crafting, the map, the table, vehicles and the server.</summary>
    public class GameFlowTests
    {
        // ---------------------------------------------------------- building ---

        [Fact]
        public void A_placed_piece_takes_what_the_bag_lacks_from_nearby_chests()
        {
            // The wall costs 30 Wood and this chest holds 15. After placement the asserts want 0
            // Wood in the bag and 5 in the chest, so the chest gives 10 and the bag must start
            // with 20 from Enter for the totals to meet.
            Player p = Enter(out Container chest);
            chest.GetInventory().AddItem("Wood", 15, 1, 0, 0L, "");
            var wall = new GameObject("wood_wall");
            // Passing false keeps the local transform, so the prefab sits under the prefab root
            // rather than at a world position.
            wall.transform.SetParent(WorldSession.PrefabRoot, false);
            wall.AddComponent<ZNetView>();
            // The requirement is more than the chest alone holds, so the placement must draw on
            // both bag and chest.
            wall.AddComponent<Piece>().m_resources = new[] { new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>(), m_amount = 30 } };
            var table = new GameObject("HammerPieces").AddComponent<PieceTable>();
            table.transform.SetParent(WorldSession.PrefabRoot, false);
            // The hammer's build pieces point at this table, so the wall is what the hammer offers
            // to place.
            table.m_pieces.Add(wall);
            var hammer = WorldSession.AddItemPrefab("Hammer", "$item_hammer", ItemDrop.ItemData.ItemType.Tool);
            hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;
            p.EquipItem(p.GetInventory().AddItem("Hammer", 1, 1, 0, 0L, ""));
            // The frames let the equip take effect before the click arrives.
            Host.Frame(5);

            Input.Tap(KeyCode.Mouse0);
            Host.Frame(2);
            // Exactly one wall must exist, so one tap places one piece and nothing doubles it.
            Assert.Single(Object.FindObjectsByType<Piece>(FindObjectsSortMode.None), x => x.name == "wood_wall");
            Assert.Equal(0, Count(p.GetInventory(), "Wood"));
            Assert.Equal(5, Count(chest.GetInventory(), "Wood"));
            Run.Quit();
        }

        // ---------------------------------------------------------- crafting ---

        [Fact]
        public void E_at_a_workbench_opens_the_crafting_window_on_its_recipes_with_the_station_chip()
        {
            // This overload of Enter takes UpdateWizard.Path.Keep and discards the container.
            Player p = Enter(UpdateWizard.Path.Keep, out _);
            var bench = new GameObject("piece_workbench");
            bench.transform.SetParent(WorldSession.PrefabRoot, false);
            bench.AddComponent<ZNetView>();
            bench.AddComponent<CraftingStation>().m_name = "$piece_workbench";
            // Registering the prefab lets Spawn find it by name below.
            WorldSession.AddPrefab(bench);
            // Only the Club is bound to the workbench and the Torch has no station, so the single
            // entry asserted below shows the window listing just this station's recipes.
            Recipe(p, "Club", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Clubs, "Wood", 2).m_craftingStation = bench.GetComponent<CraftingStation>();
            Recipe(p, "Torch", ItemDrop.ItemData.ItemType.Torch, Skills.SkillType.None, "Wood", 1);
            Use(p, WorldSession.Spawn("piece_workbench", p.transform.position + Vector3.forward), false);
            Assert.True(InventoryGui.IsVisible());
            Assert.Equal(new[] { "[item_club]" }, Listed());
            // The station chip is found by its object name anywhere under the crafting panel, and
            // its Level child must read "level 1".
            Transform chip = InventoryGui.instance.m_crafting.GetComponentsInChildren<RectTransform>().First(t => t.name == "elrivia-station");
            Assert.Equal("level 1", chip.Find("Level").GetComponent<TMPro.TMP_Text>().text);
            Run.Quit();
        }

        [Fact]
        public void A_queued_craft_the_player_cannot_pay_for_is_refused()
        {
            Player p = Enter(UpdateWizard.Path.Keep, out _);
            // A Raft costs 30 Wood, more than the player can pay, so queuing it must be refused.
            Recipe(p, "Raft", ItemDrop.ItemData.ItemType.Misc, Skills.SkillType.None, "Wood", 30);
            // The queue is emptied first so this request is the only one in it.
            CraftQueue.Clear();
            GameHost.OpenInventory(); Host.Frame(10);
            // The queue element's parent is the description panel, and the Queue button is then
            // reached by path under it.
            var desc = InventoryGui.instance.m_crafting.GetComponentsInChildren<RectTransform>().First(t => t.name == "elrivia-queue").parent;
            Click(desc.Find("elrivia-queue/Queue"));
            Host.Frame(3);
            Assert.Equal("Not enough for [item_raft] ×1", Toast());
            // The refusal leaves no raft in the bag.
            Assert.Equal(0, p.GetInventory().CountItems("$item_raft"));
            Run.Quit();
        }

        [Fact]
        public void The_star_beside_the_moved_Style_button_and_Cancel_during_a_craft_take_their_clicks()
        {
            Player p = Enter(UpdateWizard.Path.Keep, out _);
            var shield = Recipe(p, "ShieldWood", ItemDrop.ItemData.ItemType.Shield, Skills.SkillType.Blocking, "Wood", 5);
            // Giving the item three variants is what makes the Style button show, which the next
            // assert checks.
            shield.m_item.m_itemData.m_shared.m_variants = 3;
            GameHost.OpenInventory(); Host.Frame(10);
            var gui = InventoryGui.instance;
            Assert.True(gui.m_variantButton.gameObject.activeInHierarchy);
            // The star on the shown card toggles the favourite, and RecipeView.IsFav then reports
            // it.
            Click(CraftingText.ShownCard.Find("Fav"));
            Assert.True(RecipeView.IsFav(shield));

            // Starting the craft shows the progress panel, and the cancel button is clicked while
            // that panel is up.
            Click(gui.m_craftButton.transform);
            Assert.True(gui.m_craftProgressPanel.gameObject.activeInHierarchy);
            Click(gui.m_craftCancelButton.transform);
            // The wait runs past the full craft time plus a margin, so a cancel that failed would
            // have produced the shield by now.
            Host.FrameFor(gui.m_craftDuration + 0.3f);
            Assert.False(gui.m_craftProgressPanel.gameObject.activeInHierarchy);
            Assert.Equal(0, p.GetInventory().CountItems("$item_shieldwood"));
            Run.Quit();
        }

        // --------------------------------------------------------------- map ---

        [Fact]
        public void A_double_click_on_the_map_adds_a_kinded_pin_through_the_card_and_a_click_crosses_it_off()
        {
            Enter(out _);
            Input.Tap(KeyCode.M); Host.Frame(3);
            var map = Minimap.instance;
            // The spot is 60 by 40 units off the large map image's own screen point, inside the
            // map.
            Vector2 at = At(map.m_mapImageLarge.transform) + new Vector2(60f, 40f);
            // Two clicks on the same spot with no frame between them form the double-click that
            // opens the add-pin card.
            EventSystem.Click(at); EventSystem.Click(at); Host.Frame(2);
            var card = map.m_largeRoot.transform.Find("elrivia-addpin");
            Assert.True(card.gameObject.activeSelf);
            // Typed text goes into the card's name field and becomes the pin name "Copper".
            Input.Type("Copper"); Host.Frame(2);
            // The asserts below tie this button to kind 1, not to the number in its name.
            Click(card.Find("Type 5"));   // Ore
            Click(card.Find("Add pin"));
            // Adding the pin closes the card.
            Assert.False(card.gameObject.activeSelf);
            var pin = EsToPinsTests.MapPins().Single(x => x.m_name == "Copper");
            Assert.Equal(1, PinKinds.Of(pin));
            // The pin's icon is replaced with the kind's own sprite.
            Assert.Equal(PinKinds.Icon(1), pin.m_iconElement.sprite);

            Host.FrameFor(0.5f);
            EventSystem.Click(At(pin.m_uiElement)); Host.Frame(2);
            // A single click on the pin shows its checked mark.
            Assert.True(pin.m_checkedElement.activeSelf);
            Run.Quit();
        }

        [Fact]
        public void Reading_the_cartography_table_brings_its_pins_back_with_their_kinds_icons()
        {
            Player p = Enter(out _);
            var pf = new GameObject("piece_cartographytable");
            pf.transform.SetParent(WorldSession.PrefabRoot, false);
            pf.AddComponent<ZNetView>();
            var table = pf.AddComponent<MapTable>();
            table.m_readSwitch = new GameObject("ReadMap").AddComponent<Switch>();
            table.m_readSwitch.transform.SetParent(pf.transform, false);
            table.m_writeSwitch = new GameObject("WriteMap").AddComponent<Switch>();
            table.m_writeSwitch.transform.SetParent(pf.transform, false);
            WorldSession.AddPrefab(pf);
            // The spawned instance replaces the prefab reference, so the switches used below
            // belong to the table in the world.
            table = WorldSession.Spawn("piece_cartographytable", p.transform.position + Vector3.right * 2f).GetComponent<MapTable>();
            // The pin gets kind 5 on top of its Icon3 type, and that kind is what the table must
            // carry.
            PinKinds.Set(Minimap.instance.AddPin(p.transform.position + new Vector3(40f, 0f, 30f), Minimap.PinType.Icon3, "Crypt", true, false), 5);
            // The local Use hides the outer helper: it hovers the switch and presses E.
            void Use(Switch sw) { p.SetHover(sw.gameObject); Input.Tap(KeyCode.E); Host.Frame(2); }
            // Writing copies the current pins, kind included, onto the table.
            Use(table.m_writeSwitch);

            // Right-clicked off the map, the pin and its kind are gone; the table brings both back.
            Input.Tap(KeyCode.M); Host.Frame(3);
            var gone = EsToPinsTests.MapPins().Single(x => x.m_name == "Crypt");
            EventSystem.PointAt(At(gone.m_uiElement));
            // A right-click over the pin while the map is open removes it.
            Input.Tap(KeyCode.Mouse1); Host.Frame(2);
            Assert.DoesNotContain(EsToPinsTests.MapPins(), x => x.m_name == "Crypt");
            // The map is closed again before using the switch, since M toggles it.
            Input.Tap(KeyCode.M); Host.Frame(3);
            Use(table.m_readSwitch);
            Input.Tap(KeyCode.M); Host.Frame(3);
            var back = EsToPinsTests.MapPins().Single(x => x.m_name == "Crypt");
            // After reading, the pin comes back with the sprite for kind 5.
            Assert.Equal(PinKinds.Icon(5), back.m_iconElement.sprite);
            Run.Quit();
        }

        // ----------------------------------------------------------- vehicles ---

        [Fact]
        public void A_ships_map_mark_follows_the_ship_as_it_sails()
        {
            Player p = Enter(out _);
            var prefab = new GameObject("Karve");
            prefab.transform.SetParent(WorldSession.PrefabRoot, false);
            prefab.AddComponent<ZNetView>();
            prefab.AddComponent<Piece>().m_name = "$ship_karve";
            prefab.AddComponent<Ship>();
            // ZSyncTransform joins the ship's network view and its Ship component on the prefab.
            prefab.AddComponent<ZSyncTransform>();
            WorldSession.AddPrefab(prefab);
            var ship = WorldSession.Spawn("Karve", p.transform.position + new Vector3(12f, 0f, 0f));
            // The wait lasts up to 1500 frames for the vehicle mark to appear.
            Host.FrameUntil(() => EsToPinsTests.MapPins().Any(x => x.m_type == MapMarks.Vehicle), 1500);

            // After the ship moves, two frames are enough for the mark to take its new position.
            ship.transform.position += new Vector3(30f, 0f, 20f);
            Host.Frame(2);
            var mark = EsToPinsTests.MapPins().Single(x => x.m_type == MapMarks.Vehicle);
            Assert.Equal(ship.transform.position, mark.m_pos);
            Run.Quit();
        }

        // ------------------------------------------------------------- fights ---

        [Fact]
        public void Fire_on_a_creature_weak_to_it_shows_a_doubled_weak_number_and_blunt_on_a_resistant_one_a_halved_blue_one()
        {
            Player p = Enter(out _);
            // Each swing lands on the creature within reach: a neck weak to fire, then a skeleton resistant to blunt.
            Character Swing(string creature, HitData.DamageModifier mod, HitData.DamageTypes damage)
            {
                // Each creature is placed 2 units in front of the player, within reach of the
                // swing.
                Character c = JobCoverTests.Creature(creature, false, p.transform.position + Vector3.forward * 2f);
                // Setting fire and blunt together lets one helper serve both swings: only the
                // weapon's damage type picks which modifier applies.
                c.m_damageModifiers.m_fire = c.m_damageModifiers.m_blunt = mod;
                ItemDrop.ItemData weapon = Give(p.GetInventory(), creature + "Bane", 1, 0, 3, 1, 1f, ItemDrop.ItemData.ItemType.OneHandedWeapon);
                weapon.m_shared.m_damages = damage;
                weapon.m_shared.m_attack = new Attack { m_attackAnimation = "swing", m_attackStamina = 1f };
                p.EquipItem(weapon);
                // The controls are read at the physics steps, which not every frame has: a click that fell between them is clicked again.
                for (int i = 0; i < 3 && weapon.m_lastAttackTime == 0f; i++) { Input.Tap(KeyCode.Mouse0); Host.Frame(1); }
                // Moving the creature 20 units back takes it out of reach, so the next swing
                // strikes only the new creature.
                c.transform.position += Vector3.back * 20f;
                return c;
            }
            // A fire weapon does 6 to a creature weak to fire, and the "12" asserted below is that
            // doubled.
            Swing("Neck", HitData.DamageModifier.Weak, new HitData.DamageTypes { m_fire = 6f });
            // A blunt weapon does 10 to a creature resistant to blunt, and the "5" asserted below
            // is that halved.
            Swing("Skeleton", HitData.DamageModifier.Resistant, new HitData.DamageTypes { m_blunt = 10f });
            // Only red, green and blue are compared, so any fading alpha on the numbers does not
            // affect the asserts.
            Vector3 Rgb(Color c) => new Vector3(c.r, c.g, c.b);
            Color Number(string text) => DamageText.instance.GetComponentsInChildren<TMPro.TMP_Text>().Single(t => t.text == text).color;
            Assert.Equal(Rgb(Theme.C(Plugin.Instance.ThemeData.stamina)), Rgb(Number("12")));
            // The halved number takes this fixed blue-grey colour, while the doubled one takes the
            // theme's stamina colour.
            Assert.Equal(Rgb(new Color32(159, 182, 200, 255)), Rgb(Number("5")));
            Run.Quit();
        }

        [Fact]
        public void A_hurt_player_who_ate_heals_at_each_tick_with_an_accent_number_then_the_games_own_and_none_at_full_health()
        {
            Player p = Enter(out _);
            var hit = new HitData { m_point = p.GetCenterPoint() };
            // The hit leaves the player hurt, so the foods' regeneration has health to restore.
            hit.m_damage.m_slash = 20f;
            p.Damage(hit);
            foreach (var (food, x) in new[] { ("CookedMeat", 4), ("Raspberry", 5) })
            {
                // Each food goes to column x of row 1, matching the BagCell cells right-clicked
                // below.
                var item = Give(p.GetInventory(), food, 2, x, 1, 10, 0.1f, ItemDrop.ItemData.ItemType.Consumable);
                item.m_shared.m_food = 10f; item.m_shared.m_foodRegen = 10f; item.m_shared.m_foodBurnTime = 600f;
            }
            GameHost.OpenInventory(); Host.Frame(5);
            // A right-click on a bag cell eats the food in it.
            EventSystem.Click(At(BagCell(4, 1)), PointerEventData.InputButton.Right); Host.Frame(2);
            EventSystem.Click(At(BagCell(5, 1)), PointerEventData.InputButton.Right); Host.Frame(2);
            // "+20" is the two foods' regeneration of 10 each added in one tick.
            TMPro.TMP_Text Heal() => DamageText.instance.GetComponentsInChildren<TMPro.TMP_Text>().FirstOrDefault(t => t.text == "+20");
            Vector3 Rgb(Color c) => new Vector3(c.r, c.g, c.b);

            Assert.True(Host.FrameUntil(() => Heal() != null, 700));
            // Health is 25 after the first tick and 45 after the next, each 20 higher.
            Assert.Equal(25f, p.GetHealth());
            Assert.Equal(Rgb(Theme.C(Plugin.Instance.ThemeData.accent)), Rgb(Heal().color));
            // A second later the number has gone.
            Host.FrameFor(1f);
            Assert.Null(Heal());

            // Damage numbers off on the settings page.
            GameHost.OpenMenu(); Host.Frame(5);
            Click(AchievementsToEquipmentTests.MenuEntry("elrivia-PriteVel")); Host.Frame(2);
            var page = GameObject.Find("ElriviaPage").transform;
            // The search field narrows the settings page to the damage numbers entry before its
            // switch is clicked.
            page.GetComponentsInChildren<TMPro.TMP_InputField>(true).First().text = "damagenumbers"; Host.Frame(2);
            Click(page.Find("View/Content/Switch"));
            // The three Escapes close the settings page and the menu, which the next assert
            // confirms.
            Input.Tap(KeyCode.Escape); Host.Frame(2); Input.Tap(KeyCode.Escape); Host.Frame(2); Input.Tap(KeyCode.Escape); Host.Frame(2);
            Assert.False(Menu.IsVisible());
            Assert.True(Host.FrameUntil(() => Heal() != null, 700));
            Assert.Equal(45f, p.GetHealth());
            // With the setting off, the tick shows the game's own heal number in this light green
            // instead of the accent colour.
            Assert.Equal(Rgb(new Color(0.5f, 1f, 0.5f)), Rgb(Heal().color));
            Host.FrameFor(2f);
            // At full health no further "+20" appears within the 700-frame wait.
            Assert.False(Host.FrameUntil(() => Heal() != null, 700));
            Run.Quit();
        }

        // ------------------------------------------------------------- server ---

        [Fact]
        public void On_a_dedicated_server_a_station_near_the_centre_with_nobody_about_smelts_from_its_owners_chests()
        {
            // Fresh starts a new session rather than entering through Enter as the other tests do.
            Fresh();
            // The sweep's clocks as a fresh server process has them.
            var statics = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static;
            // Static fields keep their values across tests in one process, so the sweep's private
            // clocks are reset here by reflection.
            typeof(ServerAuto).GetField("_at", statics).SetValue(null, 0f);
            typeof(ServerAuto).GetField("_scanAt", statics).SetValue(null, -999f);
            Run.Load(false);
            // The session starts as a dedicated server named "Centre".
            GameHost.StartDedicated("Centre");
            // Coal, copper ore and copper are registered as materials with a stack size of 50.
            var coal = WorldSession.AddItemPrefab("Coal", "$item_coal", ItemDrop.ItemData.ItemType.Material, 50).GetComponent<ItemDrop>();
            var ore = WorldSession.AddItemPrefab("CopperOre", "$item_copperore", ItemDrop.ItemData.ItemType.Material, 50).GetComponent<ItemDrop>();
            var copper = WorldSession.AddItemPrefab("Copper", "$item_copper", ItemDrop.ItemData.ItemType.Material, 50).GetComponent<ItemDrop>();
            var sm = new GameObject("smelter");
            sm.transform.SetParent(WorldSession.PrefabRoot, false);
            sm.AddComponent<ZNetView>();
            var smelter = sm.AddComponent<Smelter>();
            smelter.m_fuelItem = coal;
            smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = ore, m_to = copper });
            WorldSession.AddPrefab(sm);
            var box = new GameObject("piece_chest_wood");
            box.transform.SetParent(WorldSession.PrefabRoot, false);
            box.AddComponent<ZNetView>();
            box.AddComponent<Container>();
            WorldSession.AddPrefab(box);

            // The owner's base by the world's centre as the server starts, its smelter on Auto as the owner's client
            // left it on logging off.
            ZDO station = WorldSession.Spawn("smelter", new Vector3(8f, 0f, 8f)).GetComponent<ZNetView>().GetZDO();
            // The station's value starts with 42, the creator id given to the chest below, which
            // ties the station to that owner's chests; the names after the bar are the items it
            // draws.
            station.Set(ServerAuto.SrvKey, "42|Coal,CopperOre");
            Container chest = WorldSession.Spawn("piece_chest_wood", new Vector3(10f, 0f, 8f)).GetComponent<Container>();
            chest.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_creator, 42L);
            chest.GetInventory().AddItem("Coal", 20, 1, 0, 0L, "");
            chest.GetInventory().AddItem("CopperOre", 5, 1, 0, 0L, "");
            // Eleven seconds covers the first sweep and the next one ten seconds on, with nobody
            // near the station.
            Host.FrameFor(11f);

            // Filled from the chest on the first sweep; ten seconds on, the next sweep has made a bar.
            Assert.Equal(1, ServerAuto.Held(station)["CopperOre"]);
            // The chest is read back from the items stored on its ZDO into a 3 by 2 inventory, so
            // the check is on stored data rather than the live container.
            var left = new Inventory("left", null, 3, 2);
            left.Load(new ZPackage(chest.GetComponent<ZNetView>().GetZDO().GetByteArray(ZDOVars.s_items)));
            Assert.Equal(10, left.CountItems("$item_coal"));
            // The chest has given up all 5 ore and 10 of its 20 coal.
            Assert.Equal(0, left.CountItems("$item_copperore"));
            Run.Quit();
        }
    }
}
