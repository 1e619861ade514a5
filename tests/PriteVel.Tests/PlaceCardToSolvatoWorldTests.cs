/*
 * Drives a running game host through features beyond the menus: banners, stations, trader and
 * recipe windows, pages, inventory rules, map pins and network requests. Most tests enter a world
 * with Enter, act through key taps, clicks, config values or direct game calls, and advance frames
 * before asserting on Root.Canvas or game state. Tests that need another mod installed call
 * Run.Load with that mod's name. They clear a cached static with Clock both before and in a
 * finally block so the detection result does not carry into other tests. SmelterPrefab, AddRecipe
 * and Fresh build the test prefabs, recipes and loose items, and the network test stands up extra
 * ZRoutedRpc instances as peers.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using PriteVel.Example;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace PriteVel.Tests
{
    // More jobs of PlaceCard .. solvato-ui: banners, notices, mods beside PriteVel, stations, pages (helpers in PlaceCardToSolvatoTests.cs).
    public partial class PlaceCardToSolvatoTests
    {
        // ---- raid banner (RaidBanner)

        [Fact]
        public void A_raid_gets_a_banner_once_it_has_run_three_seconds_and_hides_under_the_inventory()
        {
            Player p = Enter(out _);
            // m_pauseIfNoPlayerInArea is false so the event keeps running and its timer is not
            // held back.
            RandEventSystem.instance.m_events.Add(new RandomEvent { m_name = "army_eikthyr", m_startMessage = "The forest is moving...", m_pauseIfNoPlayerInArea = false });
            RandEventSystem.instance.SetRandomEventByName("army_eikthyr", p.transform.position);
            // The banner is found by its name plus a Head child, with inactive objects included
            // because it starts hidden.
            Transform raid = Root.Canvas.GetComponentsInChildren<Transform>(true).First(t => t.name == "Raid" && t.Find("Head") != null);
            // The event's elapsed time is set directly: at 2 s, under the three-second threshold,
            // the banner stays hidden.
            RandEventSystem.instance.GetActiveEvent().m_time = 2f;
            Host.Frame(10);
            Assert.False(raid.gameObject.activeSelf);
            // At 3.5 s the threshold is passed, so within half a second the banner shows.
            RandEventSystem.instance.GetActiveEvent().m_time = 3.5f;
            Host.FrameFor(0.5f);
            Assert.True(raid.gameObject.activeSelf);
            Assert.Equal("RAID", raid.Find("Head").GetComponent<TMP_Text>().text);
            Assert.Contains("The forest is moving...", Texts(raid));
            // The banner hides while the inventory is open even though the raid is still running.
            GameHost.OpenInventory();
            Host.FrameFor(0.5f);
            Assert.False(raid.gameObject.activeSelf);
            Run.Quit();
        }

        // ---- title menu (StartMenu)

        [Fact]
        public void The_title_screen_carries_the_modded_card_until_the_option_is_turned_off()
        {
            Run.Load(false);
            // Run.Load(false) stops at the title screen, so the test waits until FejdStartup
            // exists before counting the ten frames.
            Host.FrameUntil(() => FejdStartup.instance != null);
            Host.Frame(10);
            Assert.True(Shows("MODDED GAME"));
            // The card is removed when the option is turned off and comes back when it is turned
            // on, with no restart.
            StartMenu.On.Value = false;
            Host.Frame(3);
            Assert.False(Shows("MODDED GAME"));
            StartMenu.On.Value = true;
            Host.Frame(3);
            Assert.True(Shows("MODDED GAME"));
            Run.Quit();
        }

        // ---- "handled by another mod" (TakenOver), with AzuCraftyBoxes installed

        [Fact]
        public void With_another_chest_mod_a_notice_says_once_what_steps_aside()
        {
            Clock(typeof(Stock), "_other", null);   // which mods are installed is known once per process
            // The cached value is cleared in finally as well, so a failed assertion cannot leave
            // the AzuCraftyBoxes result behind for later tests.
            try { TakenOverOnce(); }
            finally { Clock(typeof(Stock), "_other", null); }
        }

        static void TakenOverOnce()
        {
            // AzuCraftyBoxes is loaded beside PriteVel, which is what triggers the notice.
            Run.Load(false, "AzuCraftyBoxes");
            Host.FrameUntil(() => FejdStartup.instance != null);
            Host.Frame(10);
            Transform notice = Root.Canvas.transform.Find("elrivia-takenover");
            Assert.NotNull(notice);
            Assert.Contains("Crafting and building from nearby chests", Texts(notice));
            // With the other chest mod present, the own craft-from-chests feature is switched off.
            Assert.False(Stock.On);
            Click(notice.GetComponentsInChildren<Transform>().First(t => t.name == "Ok"));
            Host.Frame(3);
            Assert.Null(Root.Canvas.transform.Find("elrivia-takenover"));
            // The Notices/TakenOverSeen config entry stores the other mod's GUID, which records
            // that the notice for that mod has been seen.
            Assert.Equal(Stock.OtherGuid, ((BepInEx.Configuration.ConfigEntry<string>)Plugin.Instance.Config[new BepInEx.Configuration.ConfigDefinition("Notices", "TakenOverSeen")]).Value);
            Run.Quit();
        }

        // ---- the vanilla HUD hidden (VanillaHud)

        [Fact]
        public void The_vanilla_health_and_hotkey_bars_are_faded_out_in_the_world()
        {
            Enter(out _);
            // The vanilla panels are hidden by setting their CanvasGroup alpha to zero, not by
            // deactivating them.
            Assert.Equal(0f, Hud.instance.m_healthPanel.GetComponent<CanvasGroup>().alpha);
            Assert.Equal(0f, Hud.instance.GetComponentInChildren<HotkeyBar>(true).GetComponent<CanvasGroup>().alpha);
            Run.Quit();
        }
    
        // ---- own trader window (StoreWindow)

        [Fact]
        public void The_trader_window_buys_as_many_as_the_coins_allow_with_Max()
        {
            Player p = Enter(out _);
            var coins = WorldSession.AddItemPrefab("Coins", "$item_coins", ItemDrop.ItemData.ItemType.Material, 999);
            var club = WorldSession.AddItemPrefab("Club", "$item_club", ItemDrop.ItemData.ItemType.OneHandedWeapon);
            // With 100 coins and a 30-coin club, Max must come to 3.
            p.GetInventory().AddItem("Coins", 100, 1, 0, 0L, "");
            Trader haldor = Spawn<Trader>("Haldor", p.transform.position + Vector3.forward * 3f);
            haldor.m_items.Add(new Trader.TradeItem { m_prefab = club.GetComponent<ItemDrop>(), m_price = 30 });
            // Use opens the trader the way a player interaction would, which brings up the own
            // store window.
            AchievementsToEquipmentTests.Use(p, haldor.gameObject, false);
            Transform store = Root.Canvas.transform.Find("elrivia-store");
            Assert.NotNull(store);
            Transform tile = store.GetComponentsInChildren<Transform>().First(t => t.name == "Tile");
            Assert.Contains("30", Texts(tile));
            Click(tile);
            Host.Frame(3);
            Transform detail = store.GetComponentsInChildren<Transform>().First(t => t.name == "Detail");
            // Max takes floor(100 / 30) = 3, and the buy button's label shows that count.
            Click(detail.Find("Max"));
            Host.Frame(3);
            Assert.Equal("Buy 3", detail.Find("Buy/T").GetComponent<TMP_Text>().text);
            Click(detail.Find("Buy"));
            Host.Frame(3);
            Assert.Equal(3, p.GetInventory().CountItems("$item_club"));
            // 100 - 3 × 30 = 10 coins remain.
            Assert.Equal(10, p.GetInventory().CountItems("$item_coins"));
            // Ten coins buy nothing more.
            Assert.Equal("Not enough coins", detail.Find("Buy/T").GetComponent<TMP_Text>().text);

            GameHost.CloseStore();
            Host.Frame(3);
            Assert.Null(Root.Canvas.transform.Find("elrivia-store"));
            // The window must open, trade and close without logging a failure.
            Assert.False(EsToPinsTests.Logged("failed (reported once)"));
            Run.Quit();
        }

        [Fact]
        public void E_at_a_trader_shows_both_wares_and_the_coins_a_buy_takes_its_price_and_E_or_Esc_closes_it()
        {
            Player p = Enter(out _);
            WorldSession.AddItemPrefab("Coins", "$item_coins", ItemDrop.ItemData.ItemType.Material, 999);
            var club = WorldSession.AddItemPrefab("Club", "$item_club", ItemDrop.ItemData.ItemType.OneHandedWeapon);
            var axe = WorldSession.AddItemPrefab("AxeBronze", "$item_axebronze", ItemDrop.ItemData.ItemType.OneHandedWeapon);
            p.GetInventory().AddItem("Coins", 100, 1, 0, 0L, "");
            Trader haldor = Spawn<Trader>("Haldor", p.transform.position + Vector3.forward * 3f);
            haldor.m_items.Add(new Trader.TradeItem { m_prefab = club.GetComponent<ItemDrop>(), m_price = 30 });
            haldor.m_items.Add(new Trader.TradeItem { m_prefab = axe.GetComponent<ItemDrop>(), m_price = 45 });
            AchievementsToEquipmentTests.Use(p, haldor.gameObject, false);
            Transform store = Root.Canvas.transform.Find("elrivia-store");
            // Only tiles directly under Content count as wares, which keeps out any other node
            // named Tile.
            Transform[] tiles = store.GetComponentsInChildren<Transform>().Where(t => t.name == "Tile" && t.parent.name == "Content").ToArray();
            // The test items have no translations, so their names appear as bracketed keys. The
            // order matches the order the items were added to m_items.
            Assert.Equal(new[] { "[item_club]", "[item_axebronze]" }, tiles.Select(t => t.Find("N").GetComponent<TMP_Text>().text));
            // The coin readout shows the 100 coins carried.
            Assert.Equal("100", store.GetComponentsInChildren<Transform>().First(t => t.name == "Coins").Find("N").GetComponent<TMP_Text>().text);
            Click(tiles[1]);
            Host.Frame(3);
            Click(store.GetComponentsInChildren<Transform>().First(t => t.name == "Detail").Find("Buy"));
            Host.Frame(3);
            Assert.Equal(1, p.GetInventory().CountItems("$item_axebronze"));
            // 100 - 45 for the axe = 55.
            Assert.Equal(55, p.GetInventory().CountItems("$item_coins"));
            // E both opens and closes the store; the second Use checks that it reopens after
            // closing.
            Input.Tap(KeyCode.E);
            Host.Frame(3);
            Assert.Null(Root.Canvas.transform.Find("elrivia-store"));
            AchievementsToEquipmentTests.Use(p, haldor.gameObject, false);
            Assert.NotNull(Root.Canvas.transform.Find("elrivia-store"));
            Input.Tap(KeyCode.Escape);
            Host.Frame(3);
            Assert.Null(Root.Canvas.transform.Find("elrivia-store"));
            Assert.False(EsToPinsTests.Logged("failed (reported once)"));
            Run.Quit();
        }
    
        // ---- station Auto card and top-up (Smelters, SmelterCard)

        static void SmelterPrefab(ItemDrop coal, ItemDrop ore, ItemDrop copper)
        {
            var pf = new GameObject("smelter");
            pf.transform.SetParent(WorldSession.PrefabRoot, false);
            pf.AddComponent<ZNetView>();
            pf.AddComponent<Piece>().m_name = "$piece_smelter";
            var sm = pf.AddComponent<Smelter>();
            sm.m_name = "$piece_smelter";
            sm.m_fuelItem = coal;
            // A conversion is added only when an ore is given; the network test passes null and
            // gets a smelter with fuel only.
            if (ore != null) sm.m_conversion.Add(new Smelter.ItemConversion { m_from = ore, m_to = copper });
            // The prefab is parented under WorldSession.PrefabRoot and registered, so
            // WorldSession.Spawn and ZDO prefab hashes can find it by the name "smelter".
            WorldSession.AddPrefab(pf);
        }

        [Fact]
        public void Shift_use_on_a_smelter_opens_its_Auto_card_and_an_Auto_smelter_takes_fuel_from_a_chest()
        {
            Player p = Enter(out Container chest);
            var coal = WorldSession.AddItemPrefab("Coal", "$item_coal", ItemDrop.ItemData.ItemType.Material, 50).GetComponent<ItemDrop>();
            var ore = WorldSession.AddItemPrefab("CopperOre", "$item_copperore", ItemDrop.ItemData.ItemType.Material, 50).GetComponent<ItemDrop>();
            var copper = WorldSession.AddItemPrefab("Copper", "$item_copper", ItemDrop.ItemData.ItemType.Material, 50).GetComponent<ItemDrop>();
            SmelterPrefab(coal, ore, copper);
            Smelter smelter = WorldSession.Spawn("smelter", p.transform.position + Vector3.left * 2f).GetComponent<Smelter>();
            chest.GetInventory().AddItem("Coal", 10, 1, 0, 0L, "");

            p.SetHover(smelter.gameObject);
            // Shift is held for a frame before E so the use registers as a shift-use, which opens
            // the Auto card instead of the normal interaction.
            Input.Press(KeyCode.LeftShift);
            Host.Frame();
            Input.Tap(KeyCode.E);
            Host.Frame(3);
            Input.Release(KeyCode.LeftShift);
            Host.Frame();
            Transform card = Root.Canvas.transform.Find("elrivia-smelter");
            Assert.NotNull(card);
            // The Mode button whose label reads "On" switches Auto on.
            Click(card.Cast<Transform>().First(t => t.name == "Mode" && t.GetComponentInChildren<TMP_Text>().text == "On"));
            ZDO zdo = smelter.GetComponent<ZNetView>().GetZDO();
            // Auto state is stored on the smelter's ZDO: "elrivia.auto" is 1 and "elrivia.autoby"
            // holds the ID of the player who switched it on.
            Assert.Equal(1, zdo.GetInt("elrivia.auto"));
            Assert.Equal(p.GetPlayerID(), zdo.GetLong("elrivia.autoby"));

            // Let it take coal: the first input's switch.
            card = Root.Canvas.transform.Find("elrivia-smelter");
            // The first Sw switch belongs to the first input, the fuel, so after the click the
            // smelter takes Coal.
            Click(card.Cast<Transform>().First(t => t.name == "Sw"));
            Assert.True(Smelters.Takes(smelter, "Coal"));
            Input.Tap(KeyCode.Escape);
            Host.Frame(3);
            // After 3.2 s of frames the Auto smelter has pulled coal from the chest: the chest
            // holds fewer than 10 and the smelter has at least 1 fuel.
            Host.FrameFor(3.2f);
            Assert.True(chest.GetInventory().CountItems("$item_coal") < 10);
            Assert.True(smelter.GetFuel() >= 1f);
            Run.Quit();
        }
    
        // ---- recipe list (RecipeView)

        static Recipe AddRecipe(Player p, string name, int wood)
        {
            var r = ScriptableObject.CreateInstance<Recipe>();
            // The recipe asset is named "Recipe_" plus the item name, and the item's key is
            // "$item_" plus its lowercase name.
            r.name = "Recipe_" + name;
            r.m_item = WorldSession.AddItemPrefab(name, "$item_" + name.ToLowerInvariant(), ItemDrop.ItemData.ItemType.Misc).GetComponent<ItemDrop>();
            r.m_resources = new[] { new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>(), m_amount = wood } };
            // The recipe is registered in ObjectDB and marked known for the player, so the recipe
            // list picks it up.
            ObjectDB.instance.m_recipes.Add(r);
            p.AddKnownRecipe(r);
            return r;
        }

        [Fact]
        public void The_recipe_list_splits_what_can_be_made_from_what_is_missing_something()
        {
            Player p = Enter(out _);
            // Crafting from chests is off, so only the 20 wood carried from Enter counts.
            Cfg.CraftFromChests.Value = false;
            // Bench needs 10, within the 20 carried, so it is ready; Spear needs 40 and lands
            // under missing.
            AddRecipe(p, "Bench", 10);
            AddRecipe(p, "Spear", 40);
            GameHost.OpenInventory();
            Host.FrameFor(0.5f);
            Transform view = InventoryGui.instance.GetComponentsInChildren<Transform>(true).First(t => t.name == "elrivia-recipes");
            string text = Texts(view);
            Assert.Contains("READY TO CRAFT · 1", text);
            Assert.Contains("MISSING SOMETHING · 1", text);
            Assert.Contains("Missing: ", text);
            Assert.Contains("×20", text);   // 40 needed, 20 carried
            // 5 more wood makes 25 carried, so the Spear's shortfall becomes 40 - 25 = 15.
            p.GetInventory().AddItem("Wood", 5, 1, 0, 0L, "");
            Host.FrameFor(0.5f);
            Assert.Contains("×15", Texts(view));
            Run.Quit();
        }

        // ---- texts page (TextsPage)

        [Fact]
        public void The_texts_page_lists_the_runestones_read_and_shows_the_one_picked()
        {
            Player p = Enter(out _);
            // m_knownTexts is private on Player, so it is read through reflection and filled
            // directly as if two runestones had been read.
            var known = (Dictionary<string, string>)typeof(Player).GetField("m_knownTexts", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(p);
            known["Stone one"] = "First words";
            // The second text holds a literal backslash followed by n, not a newline.
            known["Stone two"] = "Second\\nwords";
            GameHost.OpenInventory();
            Host.Frame(3);
            // The Texts tab button is found among all objects under the GUI root, with inactive
            // ones included, by its name plus a Button component.
            Click(InventoryGui.instance.transform.root.GetComponentsInChildren<Transform>(true)
                .First(t => t.name == "Texts" && t.GetComponent<UnityEngine.UI.Button>() != null));
            Host.Frame(3);
            Assert.Equal("texts", Pages.Open);
            // The page shares the name Texts with its tab button; it is told apart by having no
            // Button and having a Title child.
            Transform page = Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).First(t => t.name == "Texts" && t.GetComponent<UnityEngine.UI.Button>() == null && t.Find("Title") != null);
            var rows = page.GetComponentsInChildren<Transform>().Where(t => t.name == "Text").ToList();
            Assert.Equal(2, rows.Count);
            Assert.Contains("First words", Texts(page));
            Click(rows.First(r => Texts(r).Contains("Stone two")));
            Host.Frame(2);
            // The picked text's literal \n is shown as a real line break.
            Assert.Contains("Second\nwords", Texts(page));
            Run.Quit();
        }

        // ---- restyled hover tooltip (TooltipStyle)

        [Fact]
        public void Hovering_an_item_gives_the_tooltip_the_themes_fonts_and_colours()
        {
            Player p = Enter(out _);
            GameHost.OpenInventory();
            Host.Frame(5);
            // The wood carried from Enter gives a filled cell to hover over.
            ItemDrop.ItemData wood = p.GetInventory().GetAllItems().First(i => i.m_shared.m_name == "$item_wood");
            InventoryElement cell = InventoryGui.instance.m_playerGrid.GetElement(wood.m_gridPos.x, wood.m_gridPos.y, p.GetInventory().GetWidth());
            var c = new Vector3[4];
            ((RectTransform)cell.transform).GetWorldCorners(c);
            // GetWorldCorners returns the corners in the order bottom-left, top-left, top-right,
            // bottom-right, so the mean of corners 0 and 2 is the cell's centre.
            EventSystem.PointAt((c[0] + c[2]) / 2f);
            Host.Frame(3);
            GameObject tip = TooltipStyle.Tip;
            Assert.NotNull(tip);
            // The elrivia child marks the tooltip as restyled, and the checks below compare its
            // text fonts, size and colours with the theme.
            Assert.NotNull(tip.transform.Find("elrivia"));
            TMP_Text topic = tip.transform.Find("Topic").GetComponent<TMP_Text>();
            Assert.Same(Fonts.Bold, topic.font);
            Assert.Equal(16f, topic.fontSize);
            Assert.Equal(Theme.C(Plugin.Instance.ThemeData.text), topic.color);
            Assert.Equal(Theme.C(Plugin.Instance.ThemeData.dim), tip.transform.Find("Text").GetComponent<TMP_Text>().color);
            Run.Quit();
        }
    
        // ---- station list for joined players (ServerLink), on a host

        [Fact]
        public void A_host_lists_a_joined_players_stations_and_lets_only_that_player_switch_them()
        {
            Player p = Enter(out _);
            SmelterPrefab(WorldSession.AddItemPrefab("Coal", "$item_coal", ItemDrop.ItemData.ItemType.Material, 50).GetComponent<ItemDrop>(), null, null);
            ZRoutedRpc host = ZRoutedRpc.instance;
            // Creating a ZRoutedRpc replaces ZRoutedRpc.instance, so the host's instance is put
            // back after the two peers are created.
            var friendRpc = new ZRoutedRpc(false, 777L);
            var strangerRpc = new ZRoutedRpc(false, 888L);
            ZRoutedRpc.instance = host;
            // Peers 777 and 888 are registered on the host. Only 777 gets a character ZDO below,
            // with player ID 4242.
            ZNetPeer friend = ZNet.instance.AddPeer(777L, "Friend", false);
            ZNet.instance.AddPeer(888L, "Stranger", false);
            ZDO body = ZDOMan.instance.CreateNewZDO(Vector3.zero, "Player".GetStableHashCode());
            body.SetOwner(777L);
            body.Set(ZDOVars.s_playerID, 4242L);
            // The peer's character points at the body ZDO, which is how the host links peer 777 to
            // player 4242.
            friend.m_characterID = body.m_uid;
            // The station ZDO uses the smelter prefab hash and names 4242 as its creator, so it
            // belongs to the friend.
            ZDO station = ZDOMan.instance.CreateNewZDO(new Vector3(30, 0, 30), "smelter".GetStableHashCode());
            station.Set(ZDOVars.s_creator, 4242L);
            Host.Frame(2);

            var lists = new List<ZPackage>();
            friendRpc.Register<ZPackage>("Elrivia_Stations", (s, pkg) => lists.Add(pkg));
            strangerRpc.Register<ZPackage>("Elrivia_Stations", (s, pkg) => lists.Add(pkg));
            friendRpc.InvokeRoutedRPC(host.GetUID(), "Elrivia_StationsReq", new ZPackage());
            strangerRpc.InvokeRoutedRPC(host.GetUID(), "Elrivia_StationsReq", new ZPackage());
            ZPackage list = Assert.Single(lists);   // the stranger has no character: no answer
            // The reply is read in the order it was written; its third value must be the user part
            // of the station's ZDO id.
            Assert.Equal(2, list.ReadInt());
            Assert.Equal(1, list.ReadInt());
            Assert.Equal(station.m_uid.UserID, list.ReadLong());

            // The package carries the station's ZDO id as user part, then id, followed by the
            // wanted on or off state.
            ZPackage Switch(bool on)
            {
                var pkg = new ZPackage();
                pkg.Write(station.m_uid.UserID); pkg.Write(station.m_uid.ID); pkg.Write(on);
                return pkg;
            }
            // The stranger's request leaves elrivia.auto at 0 because the station is not theirs.
            strangerRpc.InvokeRoutedRPC(host.GetUID(), "Elrivia_SetAuto", Switch(true));
            Assert.Equal(0, station.GetInt("elrivia.auto"));
            friendRpc.InvokeRoutedRPC(host.GetUID(), "Elrivia_SetAuto", Switch(true));
            Assert.Equal(1, station.GetInt("elrivia.auto"));
            // elrivia.autoby records the player ID 4242, not the peer ID 777.
            Assert.Equal(4242L, station.GetLong("elrivia.autoby"));
            friendRpc.Close();
            strangerRpc.Close();
            Run.Quit();
        }
    
        // ---- opacity knobs and the wood palette (ThemeOpacity, through Plugin.RescaleTheme)

        [Fact]
        public void The_opacity_setting_and_the_style_redraw_the_theme_without_touching_the_file()
        {
            Enter(out _);
            string file = Path.Combine(Paths.ConfigPath, "elrivia.ui", "theme.json");
            // The theme file is read before the changes so the test can show that they never write
            // back to it.
            string before = File.ReadAllText(file);
            Assert.Equal("#D8A54A", Plugin.Instance.ThemeData.accent);   // Wood by default
            float a = Theme.C(Plugin.Instance.ThemeData.glass).a;
            HudView hud = Root.Hud;
            Extras.WindowOpacity.Value = 50f;
            // 50 % opacity halves the glass colour's alpha, compared to two decimal places.
            Assert.Equal(a / 2f, Theme.C(Plugin.Instance.ThemeData.glass).a, 2);
            // The HUD is rebuilt, so Root.Hud is a new object after the opacity change.
            Assert.NotSame(hud, Root.Hud);
            Extras.Style.Value = Art.Look.Glass;
            // Switching to the Glass style swaps the accent colour in ThemeData while the file on
            // disk stays the same.
            Assert.Equal("#EC8219", Plugin.Instance.ThemeData.accent);
            Assert.Equal(before, File.ReadAllText(file));
            Run.Quit();
        }

        // ---- Quick Stack Store (Qss), installed beside PriteVel

        [Fact]
        public void Quick_Stack_Store_leaves_the_special_rows_and_their_equipment_row_alone()
        {
            Clock(typeof(Qss), "_on", null);   // which mods are installed is known once per process
            try { QssSlots(); }
            finally { Clock(typeof(Qss), "_on", null); }
        }

        static void QssSlots()
        {
            // QuickStackStore is loaded beside PriteVel; the update wizard and the what's-new
            // dialog are dismissed if they open.
            Run.Load(false, "QuickStackStore");
            Player p = Run.EnterWorld(out _);
            if (UpdateWizard.Visible) UpdateWizard.Choose(UpdateWizard.Path.Keep);
            if (WhatsNew.Open) WhatsNew.Dismiss();
            Host.Frame(5);
            Assert.True(Qss.On);
            int h = p.GetInventory().GetHeight();
            System.Type cs = Types.Find("QuickStackStore.CompatibilitySupport");
            // A static method on the QuickStackStore compatibility type is called by name with the
            // inventory height and a grid position, and its bool result is returned.
            bool Check(string m, int y) => (bool)cs.GetMethod(m).Invoke(null, new object[] { h, new Vector2i(0, y) });
            // The first special row counts as an equip or quick slot, and EqRow counts as an equip
            // slot, so Quick Stack Store leaves them alone.
            Assert.True(Check("IsEquipOrQuickSlot", SpecialRows.Start));
            Assert.True(Check("IsEquipSlot", SpecialRows.EqRow));
            Assert.False(Check("IsEquipOrQuickSlot", 1));   // an ordinary bag cell
            Assert.False(Check("IsEquipSlot", 1));
            Run.Quit();
        }

        // ---- Minimal look meters (Vitals)

        [Fact]
        public void The_minimal_look_shows_health_as_a_number_over_the_maximum()
        {
            Run.Load(false);
            Player p = Run.EnterWorld(out _);
            if (WhatsNew.Open) WhatsNew.Dismiss();
            // Picking the Minimal path in the update wizard switches to the minimal look.
            if (UpdateWizard.Visible) UpdateWizard.Choose(UpdateWizard.Path.Minimal);
            Host.Frame(10);
            Transform vitals = Root.Canvas.GetComponentsInChildren<Transform>(true).First(t => t.name == "Vitals");
            p.SetHealth(17.2f);
            Host.Frame(3);
            // Health 17.2 is shown rounded up as 18, and the maximum is rounded up the same way
            // after a translucent white slash.
            Assert.Contains("18 <color=#FFFFFFB3>/ " + Mathf.CeilToInt(p.GetMaxHealth()) + "</color>", Texts(vitals));
            Run.Quit();
        }
    
        // ---- special-row inventory rules (EqRow's pickup patches)

        static ItemDrop.ItemData Fresh(string prefab, int stack = 1)
        {
            // The item data is cloned, so each call yields a separate item that can be added on
            // its own.
            ItemDrop.ItemData it = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
            it.m_stack = stack;
            it.m_dropPrefab = ObjectDB.instance.GetItemPrefab(prefab);
            return it;
        }

        [Fact]
        public void Pickups_send_tools_to_the_tools_row_and_never_fill_the_other_special_rows()
        {
            Player p = Enter(out _);
            Inventory inv = p.GetInventory();
            WorldSession.AddItemPrefab("Axe", "$item_axe", ItemDrop.ItemData.ItemType.Tool);
            WorldSession.AddItemPrefab("Club", "$item_club", ItemDrop.ItemData.ItemType.OneHandedWeapon);
            ItemDrop.ItemData axe = Fresh("Axe");
            Assert.True(inv.AddItem(axe));
            // The tool lands in column 0 of the row just below SpecialRows.Start, the tools row,
            // and not in the bag.
            Assert.Equal(new Vector2i(0, SpecialRows.Start + 1), axe.m_gridPos);

            // A full bag takes nothing more, though the food and mead rows are empty.
            for (int y = 0; y < SpecialRows.Start; y++)
                for (int x = 0; x < inv.GetWidth(); x++)
                    if (inv.GetItemAt(x, y) == null) inv.AddItem("Club", 1, 1, 0, 0L, "", new Vector2i(x, y));
            Assert.False(inv.HaveEmptySlot());
            // The empty food and mead rows are not counted as free slots, so the inventory reports
            // none.
            Assert.Equal(0, inv.GetEmptySlots());
            Assert.False(inv.AddItem(Fresh("Club")));
            // The rejected club did not fall into the empty food cell either.
            Assert.Null(inv.GetItemAt(0, SpecialRows.Start));
            Run.Quit();
        }

        [Fact]
        public void The_under_hotbar_pickup_order_fills_the_bag_rows_before_the_hotbar()
        {
            Player p = Enter(out _);
            Inventory inv = p.GetInventory();
            WorldSession.AddItemPrefab("Club", "$item_club", ItemDrop.ItemData.ItemType.OneHandedWeapon);
            // With UnderHotbar the first pickup goes to row 1, below the hotbar row; with Vanilla
            // it goes to row 0.
            FindEmptySlotPatch.Pickup.Value = FindEmptySlotPatch.Order.UnderHotbar;
            ItemDrop.ItemData club = Fresh("Club");
            Assert.True(inv.AddItem(club));
            Assert.Equal(1, club.m_gridPos.y);
            // The pickup order is left on Vanilla when the test ends.
            FindEmptySlotPatch.Pickup.Value = FindEmptySlotPatch.Order.Vanilla;
            club = Fresh("Club");
            Assert.True(inv.AddItem(club));
            Assert.Equal(0, club.m_gridPos.y);
            Run.Quit();
        }

        // ---- character stats card (StatsCard)

        [Fact]
        public void The_character_key_opens_the_character_window_whose_stats_tab_shows_armour_and_comfort()
        {
            Player p = Enter(out _);
            // K opens the inventory GUI on the character window.
            Input.Tap(KeyCode.K);
            Host.Frame(5);
            Assert.True(InventoryGui.IsVisible());
            // The Stats tab is found by its name plus a T child.
            Transform tab = InventoryGui.instance.GetComponentsInChildren<Transform>(true).First(t => t.name == "Stats" && t.Find("T") != null);
            Click(tab);
            Host.Frame(3);
            Transform stats = InventoryGui.instance.GetComponentsInChildren<Transform>(true).First(t => t.name == "elrivia-stats");
            Assert.True(stats.gameObject.activeInHierarchy);
            string left = stats.Find("Left").GetComponent<TMP_Text>().text;
            Assert.Contains("Armour", left);
            Assert.Contains("Comfort", left);
            Run.Quit();
        }

        // ---- unopened chests (UnopenedChests)

        [Fact]
        public void A_found_chest_counts_as_unopened_until_this_player_opens_it()
        {
            Player p = Enter(out Container chest);
            // The chest from Enter was not built by the player and has not been opened, so it
            // counts as hidden.
            Assert.True(UnopenedChests.Hidden(chest));
            GameHost.OpenContainer(chest);
            Host.Frame(3);
            Assert.False(UnopenedChests.Hidden(chest));
            // A chest a player built is never hidden.
            Container built = WorldSession.Spawn("piece_chest_wood", p.transform.position + Vector3.back * 2f).GetComponent<Container>();
            // Setting s_creator to this player's ID marks the chest as built by them.
            built.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_creator, p.GetPlayerID());
            Assert.False(UnopenedChests.Hidden(built));
            // With HideUnopened off, even a fresh chest that nobody has opened is not hidden.
            Extras.HideUnopened.Value = false;
            Container other = WorldSession.Spawn("piece_chest_wood", p.transform.position + Vector3.right * 5f).GetComponent<Container>();
            Assert.False(UnopenedChests.Hidden(other));
            Run.Quit();
        }
    
        // ---- "New Recipes" page (UnlocksPage)

        [Fact]
        public void The_new_recipes_page_lists_the_unlocks_marks_them_seen_and_clears_on_the_second_ask()
        {
            Player p = Enter(out _);
            // Past unlocks are forgotten first, so the two recipes added next are the only
            // entries.
            Unlocks.Forget();
            AddRecipe(p, "Bench", 10);
            AddRecipe(p, "Spear", 40);
            GameHost.OpenInventory();
            Host.Frame(3);
            Transform tab = InventoryGui.instance.GetComponentsInChildren<Transform>(true).First(t => t.name == "Recipes-tab");
            Click(tab.GetComponentsInChildren<UnityEngine.UI.Button>(true).First().transform);
            Host.Frame(3);
            Assert.Equal("recipes", Pages.Open);
            Transform page = Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).First(t => t.name == "Unlocks" && t.Find("Link") != null);
            Assert.Contains("2 entries", Texts(page));
            // Link picks the active Link child whose label starts with the given text, because the
            // buttons change their labels between clicks.
            Transform Link(string label) => page.Cast<Transform>().First(t => t.name == "Link" && t.gameObject.activeSelf && t.GetComponentInChildren<TMP_Text>(true).text.StartsWith(label));
            // The label carries the unseen count, 2 here.
            Click(Link("MARK 2 SEEN"));
            Host.Frame(2);
            Assert.Equal(0, Unlocks.Unseen);
            // The first CLEAR only asks for confirmation; the label then becomes "CLEAR ALL?".
            Click(Link("CLEAR"));
            Host.Frame(2);
            Assert.Equal(2, Unlocks.All.Count);   // asked once: nothing gone yet
            Click(Link("CLEAR ALL?"));
            Host.Frame(2);
            Assert.Empty(Unlocks.All);
            Run.Quit();
        }

        // ---- keyboard capture while typing (Typing)

        [Fact]
        public void Typing_in_one_of_the_mods_fields_keeps_the_games_keys_quiet()
        {
            Player p = Enter(out Container chest);
            chest.GetInventory().AddItem("Wood", 5, 1, 0, 0L, "");
            GameHost.OpenMap();
            Host.Frame(3);
            // The map's search box is found as the input field whose parent is named
            // elrivia-search.
            TMP_InputField search = Object.FindObjectsByType<TMP_InputField>(FindObjectsSortMode.None).First(f => f.transform.parent != null && f.transform.parent.name == "elrivia-search");
            Click(search.transform);
            Host.Frame(2);
            Assert.True(Typing.Active);
            // While typing, chat reports focus and TextInput reports visible, which the game's
            // input code uses to stay quiet.
            Assert.True(Chat.instance.HasFocus());
            Assert.True(TextInput.IsVisible());
            // Deselecting the field ends typing within two frames.
            EventSystem.current.SetSelectedGameObject(null);
            Host.Frame(2);
            Assert.False(Typing.Active);
            Run.Quit();
        }
    
        // ---- doll drag-drop (Press, EquipDropPatch)

        [Fact]
        public void A_helmet_dragged_off_the_doll_onto_an_empty_bag_cell_is_taken_off_and_lands_there()
        {
            Player p = Enter(out _);
            WorldSession.AddItemPrefab("HelmetLeather", "$item_helmet_leather", ItemDrop.ItemData.ItemType.Helmet);
            ItemDrop.ItemData helmet = p.GetInventory().AddItem("HelmetLeather", 1, 1, 0, 0L, "");
            p.EquipItem(helmet);
            Input.Tap(KeyCode.K);
            Host.Frame(5);
            Input.Tap(KeyCode.Tab); // the bag beside the character window
            Host.Frame(5);
            Transform head = InventoryGui.instance.GetComponentsInChildren<Transform>(true).First(t => t.name == "Head" && t.parent.name == "Doll");
            Inventory inv = p.GetInventory();
            // Cell (5, 2) of the bag must be empty before the drag, so the helmet can only land
            // there through the drop.
            int tx = 5, ty = 2;
            Assert.Null(inv.GetItemAt(tx, ty));
            InventoryElement target = InventoryGui.instance.m_playerGrid.GetElement(tx, ty, inv.GetWidth());
            var a = new Vector3[4];
            var b = new Vector3[4];
            ((RectTransform)head).GetWorldCorners(a);
            ((RectTransform)target.transform).GetWorldCorners(b);
            // The drag runs from the centre of the doll's Head slot to the centre of the target
            // cell.
            EventSystem.Drag((a[0] + a[2]) / 2f, (b[0] + b[2]) / 2f);
            Host.Frame(3);
            Assert.False(p.IsItemEquiped(helmet));
            Assert.Same(helmet, inv.GetItemAt(tx, ty));
            Run.Quit();
        }
    
        // ---- shared pin icons through the cartography table (SharedPinIcons)

        [Fact]
        public void A_cartography_table_carries_the_kinds_of_icon_pins_to_who_reads_it()
        {
            Player p = Enter(out _);
            var pf = new GameObject("piece_cartographytable");
            pf.transform.SetParent(WorldSession.PrefabRoot, false);
            pf.AddComponent<ZNetView>();
            var table = pf.AddComponent<MapTable>();
            var read = new GameObject("ReadMap");
            read.transform.SetParent(pf.transform, false);
            table.m_readSwitch = read.AddComponent<Switch>();
            var write = new GameObject("WriteMap");
            write.transform.SetParent(pf.transform, false);
            table.m_writeSwitch = write.AddComponent<Switch>();
            // The map table prefab gets read and write switches as children and is registered so
            // it can be spawned by name.
            WorldSession.AddPrefab(pf);
            MapTable placed = WorldSession.Spawn("piece_cartographytable", p.transform.position + Vector3.right * 2f).GetComponent<MapTable>();
            Host.Frame(2);
            Minimap.PinData pin = Minimap.instance.AddPin(new Vector3(100.4f, 0f, -20.6f), Minimap.PinType.Icon3, "Crypt", true, false);
            // Kind 5 is attached to the pin through PinKinds.
            PinKinds.Set(pin, 5);

            // Use hovers a switch, taps E and waits two frames, the way a player would press it.
            void Use(Switch sw) { p.SetHover(sw.gameObject); Input.Tap(KeyCode.E); Host.Frame(2); }
            Use(placed.m_writeSwitch);
            // Writing stores "x:z:kind" on the table's ZDO with the coordinates rounded: 100.4
            // becomes 100, -20.6 becomes -21, and the kind is 5.
            Assert.Equal("100:-21:5", placed.GetComponent<ZNetView>().GetZDO().GetString("ElriviaTweaks_PinIcons", ""));

            // A kindless pin at that spot takes the shared kind when the map is read.
            PinKinds.Set(pin, 0);
            // Reading the map matches the kindless pin by position and sets its kind back to 5.
            Use(placed.m_readSwitch);
            Assert.Equal(5, PinKinds.Of(pin));
            Run.Quit();
        }
    
        // ---- health of what you aim at (TargetHealth)

        [Fact]
        public void Aiming_at_a_rock_within_reach_shows_its_health_under_the_crosshair()
        {
            Player p = Enter(out _);
            TargetHealth.On.Value = true;
            Transform cam = GameCamera.instance.transform;
            Host.Frame(2);
            var pf = new GameObject("rock");
            pf.transform.SetParent(WorldSession.PrefabRoot, false);
            pf.AddComponent<ZNetView>();
            // The rock prefab has a maximum health of 50 and a 2 m box collider, so a camera ray
            // can hit it.
            pf.AddComponent<Destructible>().m_health = 50f;
            pf.AddComponent<BoxCollider>().size = Vector3.one * 2f;
            WorldSession.AddPrefab(pf);
            // The rock is spawned 4 m straight ahead of the camera, within reach.
            GameObject rock = WorldSession.Spawn("rock", cam.position + cam.forward * 4f);
            rock.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_health, 31.5f);
            Host.FrameFor(0.3f);
            TMP_Text text = Root.Canvas.transform.Find("elrivia-targethp").GetComponent<TMP_Text>();
            // The ZDO's current health 31.5 is shown as 32 over the maximum 50.
            Assert.Equal("32 / 50", text.text);
            // Out of reach: nothing.
            rock.transform.position = cam.position + cam.forward * 20f;
            Host.FrameFor(0.3f);
            Assert.Equal("", text.text);
            Run.Quit();
        }
    
        // ---- scroll rails (Rail)

        [Fact]
        public void A_rail_drives_its_list_and_hides_while_the_list_is_hidden()
        {
            Enter(out _);
            RectTransform host = Kit.Node(Root.Canvas.transform, "elrivia-rail-test");
            // A 200 × 100 view over 1000-tall content gives the list room to scroll.
            RectTransform view = Kit.At(Kit.Node(host, "View"), 0, 0, 200, 100);
            var scroll = view.gameObject.AddComponent<UnityEngine.UI.ScrollRect>();
            RectTransform content = Kit.Node(view, "Content");
            content.sizeDelta = new Vector2(200, 1000);
            scroll.content = content;
            // Rail.Beside sets itself as the ScrollRect's vertical scrollbar and sets it to
            // AutoHide.
            RectTransform rail = Rail.Beside(host, scroll, 0, 0, 200, 100);
            Assert.Same(rail.GetComponent<UnityEngine.UI.Scrollbar>(), scroll.verticalScrollbar);
            Assert.Equal(UnityEngine.UI.ScrollRect.ScrollbarVisibility.AutoHide, scroll.verticalScrollbarVisibility);
            // The rail sits at x = 202, two units past the view's 200 width. The y value is
            // negated for the comparison and is 0.
            Assert.Equal(new Vector2(202, 0), new Vector2(rail.anchoredPosition.x, -rail.anchoredPosition.y));
            // Hiding the list's content hides the rail too, after two frames.
            content.gameObject.SetActive(false);
            Host.Frame(2);
            Assert.False(rail.gameObject.activeSelf);
            Run.Quit();
        }
    }
}
