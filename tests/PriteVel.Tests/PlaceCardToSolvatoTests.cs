/*
 * Holds the shared helpers of the PlaceCardToSolvatoTests partial class and the first half of its
 * tests. Enter prepares every session. It resets the private static timers and caches of several
 * overlay types by reflection, because these outlive a session in this one process. It then loads
 * the game, enters a world and clears the wizard and the notes. Texts, Shows and Click let tests
 * read UI text and press controls by their position on screen, while Hammer and Spawn build
 * prefabs on the fly. The tests cover the build card, chest stock, hotkeys, config sync,
 * theme.json, the unlock log, layout presets, release notes, the look wizard, text entry, hover
 * timers, trash, trophies and screen fitting.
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
    // The jobs of PlaceCard .. solvato-ui: one test a job as a player reaches it, then the rules beneath.
    public partial class PlaceCardToSolvatoTests
    {
        /// <summary>
        /// Joins the text of every TMP_Text under t, one per line and inactive ones included, so a
        /// test can search a whole card or page with Contains.
        /// </summary>
        static string Texts(Transform t) => string.Join("\n", t.GetComponentsInChildren<TMP_Text>(true).Select(x => x.text));

        /// <summary>
        /// Searches the whole scene, but only text that is active in the hierarchy counts; a hidden
        /// label holding the string does not make this true.
        /// </summary>
        static bool Shows(string text) => Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None).Any(t => t != null && t.gameObject.activeInHierarchy && t.text.Contains(text));

        /// <summary>
        /// Clicks the centre of a RectTransform: corners 0 and 2 are its bottom-left and top-right,
        /// and their mean is the middle. t must be a RectTransform, or the cast throws.
        /// </summary>
        static void Click(Transform t)
        {
            var c = new Vector3[4];
            ((RectTransform)t).GetWorldCorners(c);
            EventSystem.Click((c[0] + c[2]) / 2f);
            // Two frames let the click's handler run and the UI redraw before the caller asserts.
            Host.Frame(2);
        }

        /// <summary>Each session restarts the engine's clock in this one process, while the plugin's statics keep the
        /// moments of the last one: those that time a rescan are put back as a fresh process has them.</summary>
        static void Clock(System.Type t, string field, object v)
            => t.GetField(field, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, v);

        /// <summary>A session with the notes and the look wizard answered, as a returning player has them.</summary>
        static Player Enter(out Container chest)
        {
            // Moments are set back to a past or zero time and caches to null. The first scan,
            // redraw or message of the new session is then due at once instead of waiting on the
            // old session's clock. Each field is found by name, so a renamed field makes GetField
            // return null and Enter throw.
            Clock(typeof(Stock), "_scanAt", -99f);
            Clock(typeof(Stock), "_nearFrame", -1);
            Clock(typeof(Stock), "_other", null);
            Clock(typeof(Qss), "_on", null);
            Clock(typeof(PlaceCard), "_next", 0f);
            Clock(typeof(Presets), "_kept", null);
            Clock(typeof(PlayersPage), "_next", 0f);
            Clock(typeof(Windows), "_next", 0f);
            Clock(typeof(Stow), "_saidAt", -10f);
            Clock(typeof(UnlockCards), "_next", 0f);
            Clock(typeof(StoreWindow), "_next", 0f);
            Clock(typeof(Smelters), "_feedAt", 0f);
            Clock(typeof(Smelters), "_scanAt", -99f);
            Clock(typeof(AutomationPage), "_kinds", null);
            Clock(typeof(TargetHealth), "_next", 0f);
            Run.Load(false);
            Player p = Run.EnterWorld(out chest);
            // The look wizard and the release notes may or may not show for this session.
            // Answering Keep and dismissing the notes leaves the screen as a returning player sees
            // it.
            if (UpdateWizard.Visible) UpdateWizard.Choose(UpdateWizard.Path.Keep);
            if (WhatsNew.Open) WhatsNew.Dismiss();
            // Twenty frames let the overlay build before the test starts.
            Host.Frame(20);
            return p;
        }

        // ---- build placement card, counting the bag and nearby chests (PlaceCard, Stock)

        static Piece Hammer(Player p, int woodNeeded)
        {
            // Builds a wall piece that needs woodNeeded wood and puts it in a new piece table.
            // That table is then given to a hammer item, and the hammer is equipped, so the wall
            // is the hammer's only piece.
            GameObject wood = ObjectDB.instance.GetItemPrefab("Wood");
            var pf = new GameObject("wood_wall");
            pf.transform.SetParent(WorldSession.PrefabRoot, false);
            var piece = pf.AddComponent<Piece>();
            piece.m_name = "$piece_woodwall";
            piece.m_description = "A wall of logs";
            piece.m_resources = new[] { new Piece.Requirement { m_resItem = wood.GetComponent<ItemDrop>(), m_amount = woodNeeded } };
            var tableGo = new GameObject("HammerPieces");
            tableGo.transform.SetParent(WorldSession.PrefabRoot, false);
            var table = tableGo.AddComponent<PieceTable>();
            table.m_pieces.Add(pf);
            var hammer = WorldSession.AddItemPrefab("Hammer", "$item_hammer", ItemDrop.ItemData.ItemType.Tool);
            hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;
            p.EquipItem(p.GetInventory().AddItem("Hammer", 1, 1, 0, 0L, ""));
            return piece;
        }

        [Fact]
        public void Placing_a_piece_shows_a_card_with_what_the_bag_and_nearby_chests_hold()
        {
            Player p = Enter(out Container chest);
            chest.GetInventory().AddItem("Wood", 15, 1, 0, 0L, "");
            Hammer(p, 30);
            // Five frames let the card appear for the hammer's piece.
            Host.Frame(5);
            var card = Root.Canvas.transform.Find("elrivia-placecard");
            Assert.NotNull(card);
            Assert.True(card.gameObject.activeSelf);
            string text = Texts(card);
            Assert.Contains("A wall of logs", text);
            Assert.Contains(">35</color>", text);   // 20 carried + 15 in the chest
            // The /30 part of the chip is the requirement.
            Assert.Contains("/30", text);

            // Without building from chests only the bag counts, and the chip turns to the warning colour.
            Cfg.BuildFromChests.Value = false;
            // PlaceCard paces its redraws, so 0.3 seconds of frames pass before the changed count
            // is read.
            Host.FrameFor(0.3f);
            var chip = card.GetComponentsInChildren<TMP_Text>(true).First(t => t.text.Contains("/30"));
            Assert.Contains(">20</color>", chip.text);
            // The 20 carried is below the 30 needed, so the count takes the theme's ember colour.
            Assert.Contains(ColorUtility.ToHtmlStringRGB(Theme.C(Plugin.Instance.ThemeData.ember)), chip.text);

            // Hidden under the inventory.
            GameHost.OpenInventory();
            Host.Frame(3);
            Assert.False(card.gameObject.activeSelf);
            Run.Quit();
        }

        [Fact]
        public void Stock_pays_from_the_bag_first_then_chests_and_skips_a_no_craft_chest()
        {
            Player p = Enter(out Container chest);
            chest.GetInventory().AddItem("Wood", 15, 1, 0, 0L, "");
            Stock.Building = false;
            // 20 in the bag plus 15 in the chest.
            Assert.Equal(35, Stock.Count(p, "$item_wood"));
            // Removing 30 empties the bag's 20 before touching the chest, which keeps 5.
            Stock.Remove(p, "$item_wood", 30, 1);
            Assert.Equal(0, p.GetInventory().CountItems("$item_wood"));
            Assert.Equal(5, chest.GetInventory().CountItems("$item_wood"));

            // A chest flagged as no-craft is no stock; the craft switch off counts none either.
            Host.Frame(2);
            // The flag is a string on the chest's ZDO: "1" marks the chest, and the empty string
            // set below clears the mark again.
            chest.GetComponent<ZNetView>().GetZDO().Set("elrivia.nocraft", "1");
            Host.Frame(2);
            Assert.Equal(0, Stock.Count(p, "$item_wood"));
            chest.GetComponent<ZNetView>().GetZDO().Set("elrivia.nocraft", "");
            Host.Frame(2);
            Assert.Equal(5, Stock.Count(p, "$item_wood"));
            // With the general craft switch off the count is 0, even though the chest is no longer
            // flagged.
            Cfg.CraftFromChests.Value = false;
            Host.Frame(2);
            Assert.Equal(0, Stock.Count(p, "$item_wood"));
            Run.Quit();
        }

        // ---- hotkeys (solvato-ui)

        [Fact]
        public void The_quick_stack_key_puts_what_nearby_chests_hold_into_them()
        {
            Player p = Enter(out Container chest);
            chest.GetInventory().AddItem("Wood", 5, 1, 0, 0L, "");
            Input.Tap(KeyCode.P);
            Host.Frame(3);
            Assert.Equal(0, p.GetInventory().CountItems("$item_wood"));
            // The 20 carried wood goes to the chest that already holds wood: 5 + 20 = 25.
            Assert.Equal(25, chest.GetInventory().CountItems("$item_wood"));
            Assert.True(Shows("Stacked 1 into nearby chests"));   // one stack
            Run.Quit();
        }

        [Fact]
        public void Hotkeys_stay_quiet_under_the_menu_and_unbound_keys_never_fire()
        {
            Player p = Enter(out Container chest);
            chest.GetInventory().AddItem("Wood", 5, 1, 0, 0L, "");
            GameHost.OpenMenu();
            Host.Frame(2);
            Input.Tap(KeyCode.P);
            Host.Frame(3);
            // With the menu open the key does nothing, so the bag keeps its 20.
            Assert.Equal(20, p.GetInventory().CountItems("$item_wood"));
            GameHost.CloseMenu();
            Host.Frame(2);
            // Restock (L) tops up stacks from chests; Merge is unbound by default, so its KeyCode.None never fires.
            Input.Tap(KeyCode.None);
            Input.Tap(KeyCode.L);
            Host.Frame(3);
            // L tops up the bag's wood stack with the chest's 5: 20 + 5 = 25.
            Assert.Equal(25, p.GetInventory().CountItems("$item_wood"));
            Run.Quit();
        }

        // ---- server-locked settings (Sync), on a host with a player joined

        [Fact]
        public void A_host_shares_its_locked_settings_and_refuses_a_joined_players_change()
        {
            Player p = Enter(out Container chest);
            ZRoutedRpc host = ZRoutedRpc.instance;
            // Constructing a second ZRoutedRpc replaces the static instance, so the host's is put
            // back on the next line. The client is then registered for the sync RPC and records
            // each package sent to it.
            var client = new ZRoutedRpc(false, 777L);
            ZRoutedRpc.instance = host;
            var got = new List<ZPackage>();
            client.Register<ZPackage>("elrivia.ui ConfigSync", (s, pkg) => got.Add(pkg));
            Host.Frame(2);

            // A shared entry the host changes goes to everybody, with the lock.
            Cfg.StackRange.Value = 20;
            // Setting the host's value sends exactly one package, within the assignment itself.
            ZPackage sent = Assert.Single(got);
            // The package begins with a byte of 3, the lock flag set, an int of 1 and one section,
            // key and value triple. Change below writes the same shape with the lock flag clear.
            Assert.Equal(3, sent.ReadByte());
            Assert.True(sent.ReadBool());
            Assert.Equal(1, sent.ReadInt());
            // Cfg.StackRange is stored under section Inventory, key ChestRange.
            Assert.Equal(("Inventory", "ChestRange", "20"), (sent.ReadString(), sent.ReadString(), sent.ReadString()));

            // A joined player's change is refused while LockConfiguration is on, taken once it is off.
            ZPackage Change(string v)
            {
                var up = new ZPackage();
                up.Write((byte)3); up.Write(false); up.Write(1);
                up.Write("Inventory"); up.Write("ChestRange"); up.Write(v);
                return up;
            }
            client.InvokeRoutedRPC(host.GetUID(), "elrivia.ui ConfigSync", Change("5"));
            // While the lock is on, the client's 5 is ignored and the value stays 20.
            Assert.Equal(20, Cfg.StackRange.Value);
            ((BepInEx.Configuration.ConfigEntry<bool>)Plugin.Instance.Config[new BepInEx.Configuration.ConfigDefinition("Server", "LockConfiguration")]).Value = false;
            client.InvokeRoutedRPC(host.GetUID(), "elrivia.ui ConfigSync", Change("5"));
            // With LockConfiguration off, the same package is applied.
            Assert.Equal(5, Cfg.StackRange.Value);
            client.Close();
            Run.Quit();
        }

        // ---- theme.json (Theme)

        [Fact]
        public void Editing_theme_json_restyles_the_overlay_at_its_new_scale()
        {
            Enter(out _);
            // theme.json lives in the plugin's own folder under BepInEx's config path.
            string file = Path.Combine(Paths.ConfigPath, "elrivia.ui", "theme.json");
            var d = new ThemeData();
            JsonUtility.FromJsonOverwrite(File.ReadAllText(file), d);
            // A file the plugin has already written carries migrated = 1.
            Assert.Equal(1, d.migrated);
            HudView before = Root.Hud;
            d.uiScale = 2f;
            // Writing the file is the only trigger here; the overlay has to notice the change and
            // reload it.
            File.WriteAllText(file, JsonUtility.ToJson(d, true));
            var scaler = Root.Canvas.GetComponent<UnityEngine.UI.CanvasScaler>();
            // The reload follows real time, not only frames, so the test sleeps 20 ms between
            // frames, up to 100 rounds or about two seconds, until the reference width reaches
            // 960.
            for (int i = 0; i < 100 && scaler.referenceResolution.x != 960f; i++) { System.Threading.Thread.Sleep(20); Host.Frame(); }
            // A uiScale of 2 gives a reference resolution of 960x540.
            Assert.Equal(new Vector2(960, 540), scaler.referenceResolution);
            // The HUD view is rebuilt as a new object, not restyled in place.
            Assert.NotSame(before, Root.Hud);
            Assert.Contains(ManualLogLines(), l => l.Contains("theme.json applied"));
            Run.Quit();
        }

        /// <summary>
        /// Copies the shared log lines under the lock the list is written under, so a line logged
        /// meanwhile cannot change the list while the test searches it.
        /// </summary>
        static List<string> ManualLogLines() { lock (BepInEx.Logging.ManualLogSource.Lines) return new List<string>(BepInEx.Logging.ManualLogSource.Lines); }

        [Fact]
        public void Theme_file_migrates_old_defaults_once_and_the_picker_keeps_its_rules()
        {
            // A unique temp folder keeps this theme file apart from the session's config and from
            // other runs.
            string dir = Path.Combine(Path.GetTempPath(), "t45-theme-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "elrivia.ui"));
            string file = Path.Combine(dir, "elrivia.ui", "theme.json");
            // The old green accent moves; a colour the user changed stays.
            File.WriteAllText(file, "{\"accent\":\"#22d67e\",\"eitr\":\"#123456\"}");
            // Raw reads the file fresh on each call, so each assertion sees what Theme last wrote
            // to disk.
            ThemeData Raw() { var d = new ThemeData(); JsonUtility.FromJsonOverwrite(File.ReadAllText(file), d); return d; }
            using (var th = new Theme(dir))
            {
                // Opening a Theme migrates the file at once: the old default accent is replaced,
                // and eitr, which the user changed, is kept.
                Assert.Equal("#EC8219", Raw().accent);
                Assert.Equal("#123456", Raw().eitr);
                int changed = 0;
                th.Changed += _ => changed++;
                th.Set("accent", "#11223344");
                // Setting the accent also rewrites accentSoft from the new accent's RGB.
                Assert.Equal("#11223324", Raw().accentSoft);
                th.Set("nope", "#000000");
                th.Set("radius", "#000000");
                // An unknown key and a field that is not a colour are both ignored and raise no
                // Changed, so the count is still 1.
                Assert.Equal(1, changed);
                th.SetText("Comic", 2.0f);
                // An unknown font leaves "Elrivia" in the file, and a text scale of 2.0 is capped
                // at 1.4; this write is the second Changed.
                Assert.Equal("Elrivia", Raw().font);
                Assert.Equal(1.4f, Raw().textScale, 3);
                th.SetText("Norse", 1.23f);
                // 1.23 is stored as 1.25, so the scale is rounded to a step; this is the third
                // Changed.
                Assert.Equal(1.25f, Raw().textScale, 3);
                th.SetText("Norse", 1.24f);   // the same step: no write, no event
                // 1.24 falls on the same 1.25 step, so nothing is written and the count stays 3.
                Assert.Equal(3, changed);
            }
            // Once marked, a green accent written again is the user's own and stays.
            string text = File.ReadAllText(file).Replace("#11223344", "#22D67E");
            // The file now carries the migration mark, so the old green written back counts as a
            // choice and survives a new Theme.
            File.WriteAllText(file, text);
            using (var th = new Theme(dir)) Assert.Equal("#22D67E", Raw().accent);
            // A string that is not a colour gives magenta.
            Assert.Equal(Color.magenta, Theme.C("not a colour"));
        }

        // ---- unlock log (Unlocks)

        [Fact]
        public void A_first_time_item_is_logged_once_to_the_characters_unlock_file()
        {
            Player p = Enter(out _);
            // The session starts with wood in the bag, and its first wood entry is taken.
            ItemDrop.ItemData wood = p.GetInventory().GetAllItems().First(i => i.m_shared.m_name == "$item_wood");
            p.AddKnownItem(wood);
            // A second call for the same item adds no row.
            p.AddKnownItem(wood);
            string file = Path.Combine(Paths.ConfigPath, "elrivia.ui", "unlocks", Game.instance.GetPlayerProfile().GetFilename() + ".tsv");
            string[] rows = File.ReadAllLines(file);
            // The item itself has no cause; the cause is kept for the recipes it unlocks.
            Assert.Single(rows, r => r.StartsWith("2\tWood\t\t\t0\t"));
            Assert.True(Unlocks.Unseen >= 1);
            Unlocks.MarkSeen();
            Assert.Equal(0, Unlocks.Unseen);
            // The .seen file holds the row count at the moment MarkSeen ran.
            Assert.Equal(rows.Length.ToString(), File.ReadAllText(file + ".seen"));

            // A log grown past 2000 rows keeps the newest 2000, and the seen count follows.
            File.WriteAllLines(file, Enumerable.Range(0, 2003).Select(i => $"2\tItem{i}\t\t\t0\t1\t0\t0"));
            File.WriteAllText(file + ".seen", "10");
            // Forget drops the loaded log, so Ensure reads the rewritten file and trims it.
            Unlocks.Forget();
            Unlocks.Ensure();
            Assert.Equal(2000, Unlocks.All.Count);
            Assert.Equal("Item3", Unlocks.All[0].Key);
            Assert.Equal(7, Unlocks.Seen);
            // The trim is written back, leaving 2000 lines on disk.
            Assert.Equal(2000, File.ReadAllLines(file).Length);
            Run.Quit();
        }

        // ---- layout presets and sharing (Presets)

        [Fact]
        public void A_shared_layout_string_brings_back_the_layout_it_was_made_from()
        {
            Player p = Enter(out _);
            // The current layout is kept as text so it can be compared after the round trip.
            string mine = LayoutStore.Data.Write();
            string shared = Presets.Export();
            Assert.StartsWith("JUI1:", shared);
            Presets.Load("Minimal");
            Assert.NotEqual(mine, LayoutStore.Data.Write());
            // If the import fails, why is shown as the assertion message.
            Assert.True(Presets.Import(shared, out string why), why);
            Assert.Equal(mine, LayoutStore.Data.Write());

            // The per-character file is written a second after the last change, the name on its first line.
            Presets.Keep();
            // 1.2 seconds of frames outlast the one-second delay that follows Keep.
            Host.FrameFor(1.2f);
            string file = Presets.FileOf(p);
            Assert.True(File.Exists(file));
            Assert.Equal("Tester", File.ReadAllLines(file)[0]);
            Run.Quit();
        }

        [Fact]
        public void A_layout_string_that_is_foreign_newer_too_long_or_damaged_is_refused()
        {
            Enter(out _);
            string mine = LayoutStore.Data.Write();
            string good = Presets.Export();
            Assert.False(Presets.Import("hello", out string why));
            Assert.Equal("That is not a PriteVel layout.", why);
            Assert.False(Presets.Import("JUI2:abc", out why));
            Assert.Equal("That layout was made by a newer PriteVel.", why);
            // A body of 70000 characters is refused on its length.
            Assert.False(Presets.Import("JUI1:" + new string('A', 70000), out why));
            Assert.Equal("That text is too long to be a layout.", why);
            // Cutting the last eight characters breaks the encoded body.
            Assert.False(Presets.Import(good.Substring(0, good.Length - 8), out why));
            Assert.Equal("That layout is damaged or incomplete.", why);
            // A body whose length prefix disagrees with its text is refused too.
            byte[] plain = System.Text.Encoding.UTF8.GetBytes("99\n" + mine);
            var raw = new MemoryStream();
            // leaveOpen is true so raw stays usable after the DeflateStream is disposed, which
            // flushes the compressed data into it.
            using (var z = new System.IO.Compression.DeflateStream(raw, System.IO.Compression.CompressionMode.Compress, true)) z.Write(plain, 0, plain.Length);
            Assert.False(Presets.Import("JUI1:" + System.Convert.ToBase64String(raw.ToArray()), out why));
            Assert.Equal("That layout is damaged or incomplete.", why);
            // None of the refused imports changed the current layout.
            Assert.Equal(mine, LayoutStore.Data.Write());
            Run.Quit();
        }
    
        // ---- what's new and the look wizard (WhatsNew, UpdateWizard)

        [Fact]
        public void The_release_notes_open_after_a_world_load_close_only_when_read_and_stay_away_when_ticked()
        {
            // This test enters the world itself rather than through Enter, so the release notes
            // stay open and Enter's static resets do not run.
            Run.Load(false);
            Run.EnterWorld(out _);
            if (UpdateWizard.Visible) UpdateWizard.Choose(UpdateWizard.Path.Keep);
            Host.Frame(30);
            Transform notes = Root.Canvas.transform.Find("elrivia-whatsnew");
            Assert.NotNull(notes);
            Transform box = notes.Find("Box");
            var scroll = notes.GetComponentInChildren<UnityEngine.UI.ScrollRect>(true);
            // 1 is the top of a vertical ScrollRect, so the notes count as unread.
            scroll.verticalNormalizedPosition = 1f;
            Host.Frame(2);
            Click(box.Find("Close"));
            Host.Frame(30);
            Assert.True(WhatsNew.Open);   // not read to the end yet
            // 0 is the bottom, which counts as read.
            scroll.verticalNormalizedPosition = 0f;
            Host.Frame(2);
            // Ticking DontShow before Close keeps the notes away on later world loads.
            Click(box.Find("DontShow"));
            Click(box.Find("Close"));
            Host.Frame(30);
            Assert.False(WhatsNew.Open);
            // Closing destroys the notes object rather than only hiding it.
            Assert.Null(Root.Canvas.transform.Find("elrivia-whatsnew"));

            // The next world load shows nothing.
            GameHost.LeaveWorld();
            Host.Frame(30);
            GameHost.EnterWorld("Tester", "Example");
            Host.Frame(60);
            Assert.False(WhatsNew.Open);
            Run.Quit();
        }

        [Fact]
        public void The_title_screens_whats_new_tag_opens_the_notes_closable_at_once()
        {
            Run.Load(false);
            // Waits for the title screen before looking for its tag.
            Host.FrameUntil(() => FejdStartup.instance != null);
            Host.Frame(10);
            Transform tag = Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None).First(t => t.name == "WhatsNew" && t.text == "What's new!").transform;
            tag.GetComponent<UnityEngine.UI.Button>().onClick.Invoke();   // the tag's click (the pointer finds no hit on the tilted label here)
            Host.Frame(20);
            Assert.True(WhatsNew.Open);
            // Opened from the title screen, the notes close without being scrolled.
            Click(Root.Canvas.transform.Find("elrivia-whatsnew/Box/Close"));
            Host.Frame(30);
            Assert.False(WhatsNew.Open);
            Run.Quit();
        }

        [Fact]
        public void A_new_character_is_asked_for_a_look_once_and_the_answer_stays_with_it()
        {
            // No Enter here, so the wizard is left up as it is for a new character.
            Run.Load(false);
            Player p = Run.EnterWorld(out _);
            if (WhatsNew.Open) WhatsNew.Dismiss();
            Host.Frame(20);
            Transform wizard = Root.Canvas.transform.Find("elrivia-update-wizard");
            Assert.NotNull(wizard);
            Assert.True(TextInput.IsVisible());   // the game's keys stay quiet while it asks
            // The minimal choice's button is found by name, inactive children included.
            Click(wizard.GetComponentsInChildren<Transform>(true).First(t => t.name == "Btn-min"));
            Host.Frame(5);
            Assert.False(UpdateWizard.Visible);
            Assert.Equal(Cfg.LookKind.Minimal, Cfg.Look.Value);
            // The answer is kept in the player's custom data under UpdateWizard.Key, and
            // Presets.Mark is set to "1".
            Assert.Equal("Minimal", p.m_customData[UpdateWizard.Key]);
            Assert.Equal("1", p.m_customData[Presets.Mark]);

            // Saved with the character: back in the world, no question, and the look is the one chosen.
            GameHost.LeaveWorld();
            Host.Frame(30);
            // Setting Classic before entering again shows that the stored answer is put back on
            // load.
            Cfg.Look.Value = Cfg.LookKind.Classic;
            GameHost.EnterWorld("Tester", "Example");
            Host.Frame(60);
            Assert.False(UpdateWizard.Visible);
            Assert.Equal(Cfg.LookKind.Minimal, Cfg.Look.Value);
            Run.Quit();
        }

        // ---- text entry dialog (TextEntry)

        static T Spawn<T>(string name, Vector3 at) where T : Component
        {
            // Makes a prefab with a ZNetView and a T under the prefab root, registers it, then
            // spawns an instance at the given point and returns its T.
            var pf = new GameObject(name);
            pf.transform.SetParent(WorldSession.PrefabRoot, false);
            pf.AddComponent<ZNetView>();
            pf.AddComponent<T>();
            WorldSession.AddPrefab(pf);
            return WorldSession.Spawn(name, at).GetComponent<T>();
        }

        [Fact]
        public void Writing_on_a_sign_shows_a_sheet_with_a_live_count_and_a_preview()
        {
            Player p = Enter(out _);
            Sign sign = Spawn<Sign>("sign", p.transform.position + Vector3.right * 2f);
            // 12 is the sign's character limit.
            GameHost.OpenTextInput(sign, "$piece_sign_input", 12);
            Host.Frame(3);
            Transform panel = TextInput.instance.m_panel.transform;
            Assert.Equal("Write on the sign", panel.Find("elrivia-head/Title").GetComponent<TMP_Text>().text);
            Assert.True(panel.Find("elrivia-preview").gameObject.activeSelf);
            // The C# literal holds a backslash and an n, not a newline, so the text is 12
            // characters and the count reads 12 / 12; the preview reads back as "Hello there".
            TextInput.instance.m_inputField.text = "Hello\\nthere";
            Host.Frame(2);
            string texts = Texts(panel);
            Assert.Contains("Hello there", texts);
            TMP_Text count = panel.GetComponentsInChildren<TMP_Text>(true).First(t => t.text == "12 / 12");
            // At the limit the count turns ember.
            Assert.Equal(Theme.C(Plugin.Instance.ThemeData.ember), count.color);   // at the limit
            GameHost.CloseTextInput();
            Run.Quit();
        }

        [Fact]
        public void Naming_a_portal_tells_whether_another_portal_uses_the_name()
        {
            Player p = Enter(out _);
            // The first portal comes from Spawn, which registers portal_wood; the second reuses
            // that prefab.
            TeleportWorld home = Spawn<TeleportWorld>("portal_wood", p.transform.position + Vector3.right * 4f);
            home.SetText("home");
            TeleportWorld other = WorldSession.Spawn("portal_wood", p.transform.position + Vector3.left * 4f).GetComponent<TeleportWorld>();
            GameHost.OpenTextInput(other, "$piece_portal_tag", 10);
            Host.Frame(3);
            Transform panel = TextInput.instance.m_panel.transform;
            Assert.Equal("Name this portal", panel.Find("elrivia-head/Title").GetComponent<TMP_Text>().text);
            // A portal gets no preview, unlike a sign.
            Assert.False(panel.Find("elrivia-preview").gameObject.activeSelf);
            TextInput.instance.m_inputField.text = " home ";
            Host.Frame(2);
            // The typed name is trimmed before comparing, so " home " matches home.
            Assert.Contains("1 portal already uses \"home\"", Texts(panel));
            TextInput.instance.m_inputField.text = "Home";
            Host.Frame(2);
            // The match is case-sensitive: Home does not match home.
            Assert.Contains("No other portal near uses \"Home\" yet", Texts(panel));
            GameHost.CloseTextInput();
            Run.Quit();
        }

        // ---- time left in hover texts (Timers)

        [Fact]
        public void A_beehive_hover_says_when_the_next_honey_comes()
        {
            Player p = Enter(out _);
            Beehive hive = Spawn<Beehive>("beehive", p.transform.position + Vector3.right * 3f);
            hive.m_secPerUnit = 1200f;
            ZDO zdo = hive.GetComponent<ZNetView>().GetZDO();
            zdo.Set(ZDOVars.s_product, 300f);
            // With 1200 seconds per unit and 300 already stored, 900 seconds remain, shown as 15m
            // 00s.
            Assert.EndsWith("\nNext honey in 15m 00s", hive.GetHoverText());
            hive.m_secPerUnit = 4000f;
            // With 4000 seconds per unit, 3700 remain, which is 61 minutes 40 seconds, shown as
            // hours and minutes without seconds.
            Assert.EndsWith("\nNext honey in 1h 01m", hive.GetHoverText());
            zdo.Set(ZDOVars.s_product, 4000f);
            // Stored time at or above the per-unit time gives "a moment".
            Assert.EndsWith("\nNext honey in a moment", hive.GetHoverText());
            // A full hive, or the switch off, adds nothing.
            zdo.Set(ZDOVars.s_level, hive.m_maxHoney);
            Assert.DoesNotContain("Next honey", hive.GetHoverText());
            zdo.Set(ZDOVars.s_level, 0);
            Timers.On.Value = false;
            Assert.DoesNotContain("Next honey", hive.GetHoverText());
            Run.Quit();
        }

        // ---- trash (Trash)

        [Fact]
        public void Delete_over_a_stack_asks_then_destroys_it_and_the_trash_tab_brings_it_back()
        {
            Player p = Enter(out _);
            GameHost.OpenInventory();
            Host.Frame(5);
            ItemDrop.ItemData wood = p.GetInventory().GetAllItems().First(i => i.m_shared.m_name == "$item_wood");
            // The wood's cell is found from its grid position and the grid width.
            InventoryElement cell = InventoryGui.instance.m_playerGrid.GetElement(wood.m_gridPos.x, wood.m_gridPos.y, p.GetInventory().GetWidth());
            var c = new Vector3[4];
            ((RectTransform)cell.transform).GetWorldCorners(c);
            // The pointer rests on the cell's centre, because Delete acts on the stack under it.
            EventSystem.PointAt((c[0] + c[2]) / 2f);
            Input.Tap(KeyCode.Delete);
            Host.Frame(2);
            Transform dialog = Root.Canvas.transform.Find("elrivia-trash-confirm");
            Assert.True(dialog.gameObject.activeSelf);
            // The confirmation shows the stack's count, ×20.
            Assert.Contains("×20?", Texts(dialog));
            Click(dialog.GetComponentsInChildren<Transform>(true).First(t => t.name == "Destroy"));
            // Destroy empties the stack at once and hides the dialog.
            Assert.Equal(0, p.GetInventory().CountItems("$item_wood"));
            Assert.False(dialog.gameObject.activeSelf);

            // The trash tab brings back the whole stack of 20.
            Click(InventoryGui.instance.transform.GetComponentsInChildren<Transform>(true).First(t => t.name == "elrivia-trash"));
            Assert.Equal(20, p.GetInventory().CountItems("$item_wood"));
            Run.Quit();
        }

        // ---- trophies page (TrophiesPage)

        [Fact]
        public void The_trophies_page_counts_the_trophies_collected()
        {
            Player p = Enter(out _);
            var tex = new Texture2D(4, 4);
            Sprite icon = Sprite.Create(tex, new Rect(0, 0, 4, 4), Vector2.zero);
            WorldSession.AddItemPrefab("TrophyBoar", "$item_trophy_boar", ItemDrop.ItemData.ItemType.Trophy, 20, 1f, icon);
            WorldSession.AddItemPrefab("TrophyDeer", "$item_trophy_deer", ItemDrop.ItemData.ItemType.Trophy, 20, 1f, icon);
            // Only the deer is carried and marked known, so one of the two is collected.
            p.AddKnownItem(p.GetInventory().AddItem("TrophyDeer", 1, 1, 0, 0L, ""));
            // Unobtainable trophies are shown at first, so the boar counts toward the total.
            Extras.HideUnobtainable.Value = false;
            GameHost.OpenInventory();
            Host.Frame(3);
            // The Trophies button may sit under the game's inventory or on the overlay canvas, so
            // both trees are searched, and only a Trophies transform with a Button is taken.
            Click(InventoryGui.instance.transform.root.GetComponentsInChildren<Transform>(true).Concat(Root.Canvas.GetComponentsInChildren<Transform>(true))
                .First(t => t.name == "Trophies" && t.GetComponent<UnityEngine.UI.Button>() != null));
            Host.Frame(3);
            Assert.Equal("trophies", Pages.Open);
            // The page is told apart from the button by its Count child.
            Transform page = Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).First(t => t.name == "Trophies" && t.Find("Count") != null);
            Assert.StartsWith("1 OF 2 COLLECTED", page.Find("Count").GetComponent<TMP_Text>().text);
            // Detail reads the last text named N on the page, the selected trophy's line.
            string Detail() => page.GetComponentsInChildren<Transform>().Last(t => t.name == "N").GetComponent<TMP_Text>().text;
            Assert.Equal(Localization.instance.Localize("$item_trophy_deer"), Detail());

            // Picking a missing one says so; with the unobtainable hidden, a trophy nothing here gives is left out.
            Click(page.GetComponentsInChildren<Transform>().First(t => t.name == "TrophyBoar"));
            Host.Frame(2);
            Assert.Equal("Not found yet", Detail());
            // With unobtainable trophies hidden, the boar drops out and the count becomes 1 of 1.
            Extras.HideUnobtainable.Value = true;
            Click(page.GetComponentsInChildren<Transform>().First(t => t.name == "TrophyDeer"));
            Host.Frame(2);
            Assert.StartsWith("1 OF 1 COLLECTED", page.Find("Count").GetComponent<TMP_Text>().text);
            Run.Quit();
        }

        // ---- the overlay canvas (Plugin: Root, ScreenCheck)

        [Fact]
        public void The_overlay_fits_the_screens_width_or_height_by_its_shape()
        {
            Enter(out _);
            var scaler = Root.Canvas.GetComponent<UnityEngine.UI.CanvasScaler>();
            // The overlay canvas draws at sorting order 50.
            Assert.Equal(50, Root.Canvas.sortingOrder);
            Screen.SetResolution(1280, 1024, FullScreenMode.Windowed);
            Host.Frame(2);
            // A 1280x1024 window is narrower than the reference shape, so the scaler matches width
            // (0); a 3440x1440 window is wider and matches height (1).
            Assert.Equal(0f, scaler.matchWidthOrHeight);
            Screen.SetResolution(3440, 1440, FullScreenMode.Windowed);
            Host.Frame(2);
            Assert.Equal(1f, scaler.matchWidthOrHeight);
            // The resolution is put back to 1920x1080 for the tests that follow.
            Screen.SetResolution(1920, 1080, FullScreenMode.Windowed);
            Run.Quit();
        }

        [Fact]
        public void Only_a_borderless_window_of_another_shape_than_its_monitor_is_named()
        {
            // The same shape on a larger monitor is no problem: 1920x1080 and 2560x1440 are both
            // 16:9.
            Assert.Null(ScreenCheck.Problem(FullScreenMode.FullScreenWindow, 1920, 1080, 2560, 1440));
            // A windowed game is never named, whatever its shape.
            Assert.Null(ScreenCheck.Problem(FullScreenMode.Windowed, 1920, 1080, 2560, 1080));
            // A monitor size of 0x0 gives no problem.
            Assert.Null(ScreenCheck.Problem(FullScreenMode.FullScreenWindow, 1920, 1080, 0, 0));
            // Only a borderless window whose shape differs from its monitor's gets a message, and
            // the message names both sizes.
            Assert.Contains("1920x1080 on a 2560x1080 screen", ScreenCheck.Problem(FullScreenMode.FullScreenWindow, 1920, 1080, 2560, 1080));
        }
    
        [Fact]
        public void Another_characters_layout_can_be_copied_and_the_migration_runs_once_keeping_the_old_layout()
        {
            Player p = Enter(out _);
            // Another character's file: the name on the first line, the shared string after it.
            Directory.CreateDirectory(Presets.Folder);
            Presets.Load("Minimal");
            string theirs = LayoutStore.Data.Write();
            // The other character's file holds its name on the first line and the exported Minimal
            // layout after it.
            File.WriteAllText(Path.Combine(Presets.Folder, "other.txt"), "Ragnhild\n" + Presets.Export());
            Assert.True(Presets.Import(Presets.Export(), out _));
            Presets.Load("Classic");
            // Exactly one other character's file is found, returned as a name and a path.
            var (name, file) = Assert.Single(Presets.Characters());
            Assert.Equal("Ragnhild", name);
            // Copying replaces the current Classic layout with the Minimal one saved in that file.
            Assert.True(Presets.CopyFrom(file, out string why), why);
            Assert.Equal(theirs, LayoutStore.Data.Write());
            File.WriteAllText(file, "Ragnhild");   // no layout after the name
            Assert.False(Presets.CopyFrom(file, out why));
            Assert.Equal("That character's layout could not be read.", why);

            // The migration keeps the old layout aside, marks the character, and never runs twice.
            var data = new Dictionary<string, string> { ["elrivia.layout"] = "old layout text" };
            // Migrate moves the text under elrivia.layout to Presets.OldKey, sets Presets.Mark to
            // "1" and returns true.
            Assert.True(Presets.Migrate(data, true));
            Assert.Equal("old layout text", data[Presets.OldKey]);
            Assert.Equal("1", data[Presets.Mark]);
            // A second run on data that is already marked returns false, and so does a call with
            // null.
            Assert.False(Presets.Migrate(data, true));
            Assert.False(Presets.Migrate(null, true));
            Run.Quit();
        }
    }
}
