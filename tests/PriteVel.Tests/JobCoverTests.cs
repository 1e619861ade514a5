/*
 * Drives the running game end to end for jobs that had no test yet. Each test starts a session
 * through Run or AchievementsToEquipmentTests.Enter, builds the objects it needs (a prefab
 * registered through WorldSession, then spawned), advances frames through Host and asserts on UI
 * objects found by their names. Tests that load another mod reset that mod's once-per-process
 * static flag by reflection before and after. They also call AchievementsToEquipmentTests.Fresh in
 * a finally block so the next session looks for its mods again. Every test ends with Run.Quit, and
 * the steps keep their order because the asserted UI only exists after the frames that follow each
 * action.
 */
using System.IO;
using System.Linq;
using BepInEx;
using PriteVel.Example;
using TMPro;
using UnityEngine;
using Xunit;

namespace PriteVel.Tests
{
    /// <summary>The jobs that had no test yet, and the dev tools as a development build runs them.</summary>
    public class JobCoverTests
    {
        // ---------------------------------------------------------------- dev tools ---

        /// <summary>A request as the developer leaves it for the running game, and the frames it takes to be read.</summary>
        static void Request(string what)
        {
            // The request goes into an "elrivia.ui" folder under the BepInEx cache path;
            // CreateDirectory does nothing when the folder already exists, so repeated requests in
            // one session reuse it.
            string dir = Path.Combine(Paths.CachePath, "elrivia.ui");
            Directory.CreateDirectory(dir);
            // Every call overwrites the same request file, so only the newest request is there to
            // read, and a caller has to let one be read before writing the next.
            File.WriteAllText(Path.Combine(dir, "shot.request"), what);
            // Frames run only after the file is written, which gives the running game time to read
            // the request and act before the caller asserts on what it did.
            Host.FrameFor(1f);
        }

        [Fact]
        public void A_script_engine_start_runs_the_dev_tools()
        {
            // Run.Script is put back in the finally so that a failing Load cannot leave later
            // tests starting in script-engine mode.
            Run.Script = true;
            try { Run.Load(false); } finally { Run.Script = false; }
            Assert.True(EsToPinsTests.Logged("this session, dev build)"));
            // Character creation waits until the start screen's instance exists.
            Host.FrameUntil(() => FejdStartup.instance != null);
            Host.Frame(30);
            GameHost.CreateCharacter("Tester"); Host.Frame(10);
            Player p = GameHost.EnterWorld("Tester", "Elrivia Flat");
            Host.Frame(60);
            // The flat world stands the player at a height of 31; the same height is checked again
            // far from the spawn below.
            Assert.Equal(31f, p.transform.position.y);

            // "asis" is expected to write the session's first screenshot as shot-1.png in a shots
            // folder beside the request file.
            Request("asis");
            Assert.True(File.Exists(Path.Combine(Paths.CachePath, "elrivia.ui", "shots", "shot-1.png")));

            // The coins prefab is registered before "t:coins" is requested, and the log line shows
            // that command gave 100 coins.
            WorldSession.AddItemPrefab("Coins", "$item_coins", ItemDrop.ItemData.ItemType.Material, 999, 0.1f);
            Request("t:coins");
            Assert.True(EsToPinsTests.Logged("test coins: 100 weigh"));
            // An unknown test command is written to the log by name.
            Request("t:juggle");
            Assert.True(EsToPinsTests.Logged("test: unknown command juggle"));

            // Far out, where the plains would be, the flat world is still meadow at the same height.
            Request("tp-at:3000,0");
            // After the teleport to x 3000, z 0, the large map's biome label and the generator's
            // height at that same point are both read.
            GameHost.OpenMap(); Host.Frame(5);
            Assert.Contains("meadows", Minimap.instance.m_biomeNameLarge.text);
            Assert.Equal(31f, WorldGenerator.instance.GetHeight(3000f, 0f));
            Run.Quit();
        }

        // -------------------------------------------------------------- nameplates ---

        /// <summary>A creature of the game's kind (its network view, body and AI) standing at a point.</summary>
        internal static Character Creature(string name, bool boss, Vector3 at)
        {
            // The prefab is built and registered only the first time a name is asked for, and
            // later calls reuse it, so the boss flag given on the first call stays with that name.
            if (ZNetScene.instance.GetPrefab(name) == null)
            {
                var prefab = new GameObject(name);
                prefab.transform.SetParent(WorldSession.PrefabRoot, false);
                prefab.AddComponent<ZNetView>();
                var c = prefab.AddComponent<Character>();
                // The display name is "$enemy_" plus the lower-case prefab name, e.g. "Greyling"
                // gives "$enemy_greyling"; Hp finds plates by matching the creature's hover name.
                c.m_name = "$enemy_" + name.ToLowerInvariant();
                // Forty is the maximum the plates then show, as in "40 / 40".
                c.m_health = 40f;
                c.m_boss = boss;
                prefab.AddComponent<MonsterAI>();
                WorldSession.AddPrefab(prefab);
            }
            // Every call spawns a new instance, even when the prefab already existed.
            return WorldSession.Spawn(name, at).GetComponent<Character>();
        }

        /// <summary>The HP line on the creature's plate.</summary>
        static string Hp(Character c) => EnemyHud.instance.m_hudRoot.GetComponentsInChildren<PlateFx>()
            .First(f => f.transform.Find("Name").GetComponent<TMP_Text>().text == c.GetHoverName())
            .GetComponentsInChildren<TMP_Text>().First(t => t.name == "elrivia-hp").text;

        [Fact]
        public void Nameplates_show_hp_while_a_boss_alerted_or_hovered()
        {
            Player p = AchievementsToEquipmentTests.Enter(UpdateWizard.Path.Keep, out _);
            // Health as numbers, switched on as the Options window does.
            Layout.SetOpt("nameplates", "numbers", 1f);
            // The wolf stands 4 units in front of the player and the boss 40.
            Character wolf = Creature("Greyling", false, p.transform.position + Vector3.forward * 4f);
            Character boss = Creature("Eikthyr", true, p.transform.position + Vector3.forward * 40f);
            Host.Frame(5);
            // An ordinary creature that is neither alerted nor hovered has empty HP text, while
            // the boss shows "40 / 40" without either.
            Assert.Equal("", Hp(wolf));
            Assert.Equal("40 / 40", Hp(boss));
            // Health is lowered before the alert, so reading "25 / 40" shows the plate uses
            // current health and not the value at spawn.
            wolf.SetHealth(25f);
            wolf.GetBaseAI().SetAlerted(true); Host.Frame(2);
            Assert.Equal("25 / 40", Hp(wolf));
            // Clearing the alert empties the text again after two frames.
            wolf.GetBaseAI().SetAlerted(false); Host.Frame(2);
            Assert.Equal("", Hp(wolf));
            // Hovering alone brings the numbers back.
            p.SetHover(wolf.gameObject); Host.Frame(2);
            Assert.Equal("25 / 40", Hp(wolf));
            Run.Quit();
        }

        // ------------------------------------------------------------ rarity tint ---

        /// <summary>Makes an item magic of a rarity, as Epic Loot does when it rolls one.</summary>
        static void Magic(ItemDrop.ItemData item, string rarity)
        {
            // Type.GetType with an assembly-qualified name gives null when that assembly is not
            // loaded, so this helper only works in a session started with that mod and otherwise
            // fails with a null reference.
            var magic = System.Activator.CreateInstance(System.Type.GetType("EpicLoot.MagicItem, EpicLoot"));
            var field = magic.GetType().GetField("Rarity");
            // The rarity is parsed by name into the field's own enum type; a name that is not in
            // the enum makes Enum.Parse throw.
            field.SetValue(magic, System.Enum.Parse(field.FieldType, rarity));
            // SetMagicItem is static, so it is invoked with a null target and given the item and
            // the new magic object.
            System.Type.GetType("EpicLoot.ItemDataExtensions, EpicLoot").GetMethod("SetMagicItem").Invoke(null, new[] { item, magic });
        }

        [Fact]
        public void With_EpicLoot_a_worn_magic_item_tints_its_slot_in_its_rarity_colour()
        {
            try
            {
                Player p = AchievementsToEquipmentTests.Enter(out _, "EpicLoot");
                var mail = AchievementsToEquipmentTests.Give(p.GetInventory(), "ArmorIronChest", 1, 3, 1, 1, 2f, ItemDrop.ItemData.ItemType.Chest);
                var hood = AchievementsToEquipmentTests.Give(p.GetInventory(), "HelmetLeather", 1, 4, 1, 1, 2f, ItemDrop.ItemData.ItemType.Helmet);
                // Only the mail is made magic; the hood stays plain so that the untinted case is
                // checked as well.
                Magic(mail, "Epic");
                p.EquipItem(mail); p.EquipItem(hood);
                GameHost.OpenInventory(); Host.Frame(5);
                // Tint reaches each equipment slot by its full path under the player panel; if any
                // part of that path is absent, Find gives null and GetComponent throws.
                UnityEngine.UI.Image Tint(string slot) => InventoryGui.instance.m_player.Find("elrivia-frame/elrivia-char-group/elrivia-equipment/Doll/" + slot + "/RarityClip/Rarity").GetComponent<UnityEngine.UI.Image>();
                Assert.True(Tint("Chest").enabled);
                // The colour is compared as an RGB hex string, so alpha is not checked.
                Assert.Equal("D078FF", ColorUtility.ToHtmlStringRGB(Tint("Chest").color));
                // The head slot's rarity image stays disabled because the hood is not magic.
                Assert.False(Tint("Head").enabled);
                Run.Quit();
            }
            // the next session looks for its own mods again
            finally { AchievementsToEquipmentTests.Fresh(); }
        }

        // ------------------------------------------------------------ station chip ---

        [Fact]
        public void The_station_chip_says_the_level_asked_and_had_on_craft_and_upgrade()
        {
            Player p = AchievementsToEquipmentTests.Enter(UpdateWizard.Path.Keep, out _);
            // The workbench exists only as a registered prefab with a network view and a crafting
            // station, and its "$piece_workbench" name is what shows on the chip as
            // "[piece_workbench]".
            var bench = new GameObject("piece_workbench");
            bench.transform.SetParent(WorldSession.PrefabRoot, false);
            bench.AddComponent<ZNetView>();
            bench.AddComponent<CraftingStation>().m_name = "$piece_workbench";
            WorldSession.AddPrefab(bench);
            // The spawned bench stands one unit in front of the player, and Interact on it has to
            // return true before the inventory opens.
            var at = WorldSession.Spawn("piece_workbench", p.transform.position + Vector3.forward).GetComponent<CraftingStation>();
            Recipe club = AchievementsToEquipmentTests.Recipe(p, "Club", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Clubs, "Wood", 2);
            // The recipe points at the prefab's station component, not at the spawned one.
            club.m_craftingStation = bench.GetComponent<CraftingStation>();
            // A maximum quality of 3 leaves room for an upgrade to level 2.
            club.m_item.m_itemData.m_shared.m_maxQuality = 3;
            Assert.True(at.Interact(p, false, false));
            GameHost.OpenInventory(); Host.Frame(10);
            // The chip is found by name in the crafting panel; its children N, H and Icon-check
            // hold the name, the level text and the tick.
            Transform Chip() => InventoryGui.instance.m_crafting.GetComponentsInChildren<RectTransform>().First(t => t.name == "Elrivia_Station");
            Assert.Equal("[piece_workbench]", Chip().Find("N").GetComponent<TMP_Text>().text);
            // Crafting asks for level 1 and the bench has 1, so the tick is shown.
            Assert.Equal("level 1 / have 1", Chip().Find("H").GetComponent<TMP_Text>().text);
            Assert.True(Chip().Find("Icon-check").gameObject.activeSelf);

            // With a club in the bag the upgrade tab has something to upgrade; upgrading asks for
            // level 2 while the bench has 1, so the tick goes off.
            p.GetInventory().AddItem("Club", 1, 1, 0, 0L, "");
            AchievementsToEquipmentTests.Click(InventoryGui.instance.m_tabUpgrade.transform); Host.Frame(5);
            Assert.Equal("level 2 / have 1", Chip().Find("H").GetComponent<TMP_Text>().text);
            Assert.False(Chip().Find("Icon-check").gameObject.activeSelf);
            Run.Quit();
        }

        // ------------------------------------------------------------- VES scrolls ---

        /// <summary>The pointer rests on the item's bag slot, and the item card comes up.</summary>
        static GameObject PointAtBag(Player p, ItemDrop.ItemData item)
        {
            // GetElement takes the item's grid x and y and the inventory's width to find the
            // slot's UI element.
            var el = InventoryGui.instance.m_playerGrid.GetElement(item.m_gridPos.x, item.m_gridPos.y, p.GetInventory().GetWidth());
            UnityEngine.EventSystems.EventSystem.PointAt(AchievementsToEquipmentTests.At(el.transform));
            // Forty frames give the hover card time to come up.
            Host.Frame(40);
            // GameObject.Find only finds active objects and returns null when none matches, so a
            // caller gets null when no card is shown.
            return GameObject.Find("elrivia-itemtip");
        }

        [Fact]
        public void With_VES_the_item_card_shows_the_scrolls_that_enchant_the_item_and_how_many_are_carried()
        {
            try
            {
                Player p = AchievementsToEquipmentTests.Enter(out _, "ValheimEnchantmentSystem");
                var sword = AchievementsToEquipmentTests.Give(p.GetInventory(), "SwordIron", 1, 3, 1, 1, 2f, ItemDrop.ItemData.ItemType.OneHandedWeapon);
                // Two weapon scrolls are carried and none of the blessed kind.
                p.GetInventory().AddItem("kg_EnchantScroll_Weapon", 2, 1, 0, 0L, "");
                GameHost.OpenInventory(); Host.Frame(5);
                // Tiles named "Scroll" are taken in hierarchy order, the ordinary scroll first and
                // the blessed one second.
                var tiles = PointAtBag(p, sword).GetComponentsInChildren<RectTransform>().Where(t => t.name == "Scroll").ToArray();
                Assert.Equal(new[] { "Weapon enchant scroll", "have 2" }, CampfireScreenTests.Texts(tiles[0]));
                Assert.Equal(new[] { "Blessed weapon enchant scroll", "have 0" }, CampfireScreenTests.Texts(tiles[1]));
                Run.Quit();
            }
            // the next session looks for its own mods again
            finally { AchievementsToEquipmentTests.Fresh(); }
        }

        // -------------------------------------------------------------------- VNEI ---

        [Fact]
        public void With_VNEI_its_catalogue_fills_the_compendium_and_its_own_tab_stays_hidden()
        {
            try
            {
                Player p = AchievementsToEquipmentTests.Enter(UpdateWizard.Path.Keep, out _, "VNEI");
                // Making the starting wood known gives the compendium exactly one discovered entry
                // out of one.
                p.AddKnownItem(p.GetInventory().GetItem("$item_wood"));
                GameHost.OpenInventory(); Host.Frame(5);
                // The mod's own tab object is still in the crafting panel, only inactive.
                Assert.False(InventoryGui.instance.m_crafting.Find("VNEI").gameObject.activeSelf);
                AchievementsToEquipmentTests.Click(InventoryGui.instance.m_info.Find("Index-tab"));
                var page = Object.FindObjectsByType<RectTransform>(FindObjectsSortMode.None).First(t => t.name == "Compendium");
                // VNEI's catalogue holds the wood, which the game gives no icon here
                Assert.Contains("Discovered 1 of 1", CampfireScreenTests.Texts(page));
                // The row is found by its Name text "[item_wood]", and the click goes to the
                // text's parent, the row itself, which opens the item's details.
                AchievementsToEquipmentTests.Click(page.GetComponentsInChildren<TextMeshProUGUI>().First(t => t.name == "Name" && t.text == "[item_wood]").transform.parent);
                Assert.Contains("Where else it comes from", CampfireScreenTests.Texts(page));
                Run.Quit();
            }
            // the next session looks for its own mods again
            finally { AchievementsToEquipmentTests.Fresh(); }
        }

        // -------------------------------------------------------------------- bags ---

        [Fact]
        public void With_a_bag_mod_a_worn_bag_gets_a_tab_that_opens_and_closes_it()
        {
            // the bag mods are looked up once per process, as the game loads its plugins once
            var bound = typeof(Bags).GetField("_bound", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            // The flag is cleared before the session so this test binds its bag mod afresh, and
            // cleared again in the finally so later tests do not inherit the binding.
            bound.SetValue(null, false);
            try
            {
                Player p = AchievementsToEquipmentTests.Enter(out _, "RustyBags");
                // The bag is given as a utility item and then equipped, which is what earns it a
                // tab.
                var bag = AchievementsToEquipmentTests.Give(p.GetInventory(), "RustyBag", 1, 3, 1, 1, 2f, ItemDrop.ItemData.ItemType.Utility);
                p.EquipItem(bag);
                GameHost.OpenInventory(); Host.FrameFor(0.5f);
                // Single throws unless exactly one tab exists, so a tab added twice also fails the
                // test.
                var tab = InventoryGui.instance.GetComponentsInChildren<RectTransform>().Single(t => t.name == "elrivia-bag-tab");
                // The first click opens the bag in the container panel under the item's name; the
                // second click, after half a second, closes it.
                AchievementsToEquipmentTests.Click(tab.Find("Clip/Tab")); Host.Frame(2);
                Assert.True(InventoryGui.instance.m_container.gameObject.activeSelf);
                Assert.Equal("[item_rustybag]", InventoryGui.instance.m_containerName.text);
                Host.FrameFor(0.5f);
                AchievementsToEquipmentTests.Click(tab.Find("Clip/Tab")); Host.Frame(2);
                Assert.False(InventoryGui.instance.m_container.gameObject.activeSelf);
                Run.Quit();
            }
            // the next session looks for its own mods again
            finally { bound.SetValue(null, false); AchievementsToEquipmentTests.Fresh(); }
        }

        // ---------------------------------------------------------------- wood art ---

        [Fact]
        public void The_wood_style_frames_a_mod_window_in_drawn_art_glass_takes_it_off_and_teardown_unloads_it()
        {
            // the portal window's skin is set up once per process, as the game loads its plugins once
            var ready = typeof(RossPortalsSkin).GetField("_ready", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            // The skin's ready flag is cleared before and after, so this session sets the skin up
            // anew.
            ready.SetValue(null, false);
            try
            {
                Player p = AchievementsToEquipmentTests.Enter(out _, "RossPortals");
                var prefab = new GameObject("portal_wood");
                prefab.transform.SetParent(WorldSession.PrefabRoot, false);
                prefab.AddComponent<ZNetView>();
                prefab.AddComponent<TeleportWorld>();
                WorldSession.AddPrefab(prefab);
                var portal = WorldSession.Spawn("portal_wood", p.transform.position + Vector3.forward).GetComponent<TeleportWorld>();
                Sprite[] Art()
                {
                    // Art interacts with the portal on every call, so each call reopens the config
                    // panel and reads it in the current style.
                    portal.Interact(p, false, false); Host.Frame(3);
                    // Only sprites whose names start with "elrivia-art-" count as drawn art.
                    return GameObject.Find("PortalConfigPanel").GetComponentsInChildren<UnityEngine.UI.Image>()
                        .Where(i => i.sprite != null && i.sprite.name.StartsWith("elrivia-art-")).Select(i => i.sprite).ToArray();
                }
                Sprite[] wood = Art();
                Assert.NotEmpty(wood);
                // After switching the style to glass and reopening, no art sprite is left on the
                // panel.
                Extras.Style.Value = PriteVel.Art.Look.Glass; Host.Frame(3);
                Assert.Empty(Art());
                Run.Quit();
                // Unity's overloaded == makes a destroyed object equal null, so after Quit this
                // shows that teardown destroyed every art sprite kept from the wood look.
                Assert.All(wood, s => Assert.True(s == null));
            }
            finally { ready.SetValue(null, false); AchievementsToEquipmentTests.Fresh(); }
        }

        // ---------------------------------------------------------- EpicLoot abilities ---

        [Fact]
        public void With_EpicLoot_its_abilities_show_in_circles_with_their_keys_and_cooldowns()
        {
            // the ability bar's type is looked up once per process, as the game loads its plugins once
            var looked = typeof(EpicAbilities).GetField("_barLooked", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            // The bar lookup flag is cleared before and after, so this session finds the bar's
            // type again.
            looked.SetValue(null, false);
            try
            {
                AchievementsToEquipmentTests.Enter(out _, "EpicLoot");
                // the gear grants an ability, and Epic Loot puts it in its bar's first slot
                var bar = Hud.instance.GetComponentInChildren(System.Type.GetType("EpicLoot.Abilities.AbilityBar, EpicLoot"), true);
                var icon = Sprite.Create(new Texture2D(8, 8), new Rect(0, 0, 8, 8), Vector2.zero);
                // Slot 0 gets the icon and a cooldown of 10.
                bar.GetType().GetMethod("SetAbility").Invoke(bar, new object[] { 0, icon, 10f });
                Host.Frame(3);
                // Only slot 0 was set, so there is exactly one circle, Ability0, and no Ability1.
                Transform circle = Root.Canvas.GetComponentsInChildren<RectTransform>().Single(t => t.name == "Ability0");
                Assert.DoesNotContain(Root.Canvas.GetComponentsInChildren<RectTransform>(), t => t.name == "Ability1");
                Assert.Same(icon, circle.Find("Icon").GetComponent<UnityEngine.UI.Image>().sprite);
                Assert.Equal("G", circle.Find("Key/K").GetComponent<TMP_Text>().text);
                // After tapping G and running 2.5 seconds, 7.5 of the 10 seconds remain: the label
                // reads "8" and the fill is about 7.5 / 10 = 0.75, which the range of 0.7 to 0.8
                // allows for.
                Input.Tap(KeyCode.G); Host.FrameFor(2.5f);
                Assert.Equal("8", circle.Find("Secs").GetComponent<TMP_Text>().text);
                Assert.InRange(circle.Find("Cooldown").GetComponent<UnityEngine.UI.Image>().fillAmount, 0.7f, 0.8f);
                Run.Quit();
            }
            finally { looked.SetValue(null, false); AchievementsToEquipmentTests.Fresh(); }
        }

        // ------------------------------------------------------- Path of Valheiman ---

        [Fact]
        public void With_Path_of_Valheiman_its_loot_filter_window_is_restyled_when_opened()
        {
            try
            {
                AchievementsToEquipmentTests.Enter(out _, "PathOfValheiman");
                GameHost.OpenInventory(); Host.Frame(5);
                // its own button's click (the restyled frame lies over the stand-in's unplaced button)
                InventoryGui.instance.m_info.Find("PT_LootFilter").GetComponent<UnityEngine.UI.Button>().onClick.Invoke(); Host.Frame(5);
                // The restyled window is a direct child of the inventory GUI named
                // PT_LootFilterWindow.
                var window = InventoryGui.instance.transform.Find("PT_LootFilterWindow");
                Assert.True(window.gameObject.activeSelf);
                // The window's background is almost opaque, with alpha at least 0.97.
                Assert.True(window.Find("Window").GetComponent<UnityEngine.UI.Image>().color.a >= 0.97f);
                Assert.Same(Fonts.Bold, window.Find("Title").GetComponent<TMP_Text>().font);
                // A list row, here the Material one, is set in the medium font and in white.
                var row = window.Find("List/Viewport/Content/Material/Text").GetComponent<TMP_Text>();
                Assert.Same(Fonts.Medium, row.font);
                Assert.Equal(Color.white, row.color);
                // The list scrolls with a sensitivity of 1500.
                Assert.Equal(1500f, window.Find("List").GetComponent<UnityEngine.UI.ScrollRect>().scrollSensitivity);
                Run.Quit();
            }
            // the next session looks for its own mods again
            finally { AchievementsToEquipmentTests.Fresh(); }
        }

        // ------------------------------------------------------------- socket hover ---

        [Fact]
        public void With_Jewelcrafting_a_filled_socket_under_the_socket_tabs_chance_shows_its_gems_card()
        {
            try
            {
                Player p = AchievementsToEquipmentTests.Enter(UpdateWizard.Path.Keep, out _, "Jewelcrafting");
                var ring = p.GetInventory().AddItem("JC_Ring_Green", 1, 1, 0, 0L, "");
                // The ring gets two sockets but only the first holds a gem, and Save stores that
                // in the item's data.
                var sockets = ItemDataManager.ItemExtensions.Data(ring).Add<Jewelcrafting.Sockets>();
                sockets.SetCount(2);
                sockets.socketedGems[0] = new Jewelcrafting.SocketItem("JC_Gem_Red_1");
                sockets.Save();
                // The transmutation table is spawned in front of the player and used before the
                // inventory opens.
                WorldSession.Spawn("op_transmution_table", p.transform.position + Vector3.forward).GetComponent<CraftingStation>().Interact(p, false, false);
                GameHost.OpenInventory(); Host.Frame(10);
                AchievementsToEquipmentTests.Click(Jewelcrafting.GemStones.AddSocketAddingTab.tab); Host.Frame(5);
                // the ring, the only gear, is selected: its sockets stand in a row under the chance to add one
                var row = InventoryGui.instance.GetComponentsInChildren<RectTransform>().Single(t => t.name == "JC_Sockets");
                // Pointing at the filled socket and waiting 40 frames brings up the gem's card.
                UnityEngine.EventSystems.EventSystem.PointAt(AchievementsToEquipmentTests.At(row.Find("Socket 0"))); Host.Frame(40);
                Assert.Contains("Simple red gem", CampfireScreenTests.Texts(GameObject.Find("elrivia-itemtip").transform));
                // The second socket is empty, so no card is found.
                UnityEngine.EventSystems.EventSystem.PointAt(AchievementsToEquipmentTests.At(row.Find("Socket 1"))); Host.Frame(40);
                Assert.Null(GameObject.Find("elrivia-itemtip"));
                Run.Quit();
            }
            // the next session looks for its own mods again
            finally { AchievementsToEquipmentTests.Fresh(); }
        }

        // ---------------------------------------------------------------- AzuEPI hold ---

        [Fact]
        public void With_AzuEPI_a_known_characters_slot_tags_go_its_slot_items_move_into_the_bag_and_what_does_not_fit_waits_in_the_hold()
        {
            // Each run saves under its own temp folder named with a 32-digit GUID, so its
            // character does not mix with other runs; the finally sets the root back to null.
            Run.Root = Path.Combine(Path.GetTempPath(), "pritevel-" + System.Guid.NewGuid().ToString("N"));
            try
            {
                // Without AzuEPI: the bag's own rows full but one cell, a stone in PriteVel's first
                // extra row (saved in that cell, tagged with its own) and a wishbone worn in its
                // equipment row.
                Player p = AchievementsToEquipmentTests.Enter(out _);
                Inventory bag = p.GetInventory();
                // The loop covers 8 columns by 4 rows, skips cells that are already taken and
                // leaves (1, 1) as the only free cell.
                for (int y = 0; y < 4; y++)
                    for (int x = 0; x < 8; x++)
                        if (bag.GetItemAt(x, y) == null && (x, y) != (1, 1)) AchievementsToEquipmentTests.Give(bag, "Club", 1, x, y, 1, 2f, ItemDrop.ItemData.ItemType.OneHandedWeapon);
                // Five stones go to (0, 4), the first extra row, and the wishbone at (1, 4) is
                // equipped.
                AchievementsToEquipmentTests.Give(bag, "Stone", 5, 0, 4);
                p.EquipItem(AchievementsToEquipmentTests.Give(bag, "Wishbone", 1, 1, 4, 1, 0.1f, ItemDrop.ItemData.ItemType.Utility));
                // The first session ends here; the second loads the same character from the same
                // root.
                Run.Quit();

                // The game again, now with AzuEPI, its items made as each start makes them, and the same character.
                AchievementsToEquipmentTests.Fresh();
                Run.Load(false, "AzuExtendedPlayerInventory");
                // The items' prefabs are registered again in this new session before the world is
                // entered.
                WorldSession.AddItemPrefab("Wood", "$item_wood", ItemDrop.ItemData.ItemType.Material, 50, 2f);
                WorldSession.AddItemPrefab("Club", "$item_club", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, 2f);
                WorldSession.AddItemPrefab("Stone", "$item_stone", ItemDrop.ItemData.ItemType.Material, 50);
                WorldSession.AddItemPrefab("Wishbone", "$item_wishbone", ItemDrop.ItemData.ItemType.Utility, 1, 0.1f);
                Host.FrameUntil(() => FejdStartup.instance != null); Host.Frame(30);
                p = GameHost.EnterWorld("Tester", "Example"); Host.Frame(60);
                bag = p.GetInventory();
                // No item keeps the "elrivia.slot" tag once the mod has taken over.
                Assert.DoesNotContain(bag.GetAllItems(), i => i.m_customData.ContainsKey("elrivia.slot"));
                // The stone moves into (1, 1), the one free cell.
                Assert.Equal("$item_stone", bag.GetItemAt(1, 1).m_shared.m_name);
                // the wishbone, still worn, takes the last club's cell, and the club goes to the hold
                Assert.Equal("$item_wishbone", bag.GetItemAt(7, 3).m_shared.m_name);
                Assert.True(p.IsItemEquiped(bag.GetItemAt(7, 3)));
                // The club pushed out of (7, 3) is not in the bag's count, since it waits in the
                // hold.
                Assert.Equal(29, AchievementsToEquipmentTests.Count(bag, "Club"));

                // The hold is saved with the character and gives the club back once the bag has room.
                GameHost.LeaveWorld(); Host.Frame(10);
                p = GameHost.EnterWorld("Tester", "Example"); Host.Frame(10);
                bag = p.GetInventory();
                // Dropping the five stones at (1, 1) frees the cell the hold can fill.
                p.DropItem(bag, bag.GetItemAt(1, 1), 5);
                // the hold looks every two seconds by the process's clock, which this game started again
                typeof(AzuHold).GetField("_next", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).SetValue(null, 0f);
                // With _next at zero, the hold's check runs within these 2.5 seconds and puts the
                // club into the freed cell.
                Host.FrameFor(2.5f);
                Assert.Equal("$item_club", bag.GetItemAt(1, 1).m_shared.m_name);
                Run.Quit();
            }
            finally { Run.Root = null; AchievementsToEquipmentTests.Fresh(); }
        }
    }
}
