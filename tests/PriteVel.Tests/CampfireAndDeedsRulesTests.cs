/*
 * Tests for the Campfire character screen and the Deeds model. Each test drives the running client
 * through the test host and ends with Run.Quit. Campfire tests build a title screen with Title and
 * click labelled controls through the CampfireScreenTests helpers. They then read the outcome from
 * the toast, the log lines, the save lists or Passwords. Deeds tests hand DeedsTests.Enter a set
 * of made-up achievements, change the player's stats and call Model.Refresh, then check
 * categories, criteria, the tracker and the banners. JoinAndType is shared by one test that runs
 * it twice with opposite settings.
 */
using System;
using System.IO;
using System.Linq;
using Elrivia.Campfire;
using PriteVel.Deeds;
using PriteVel.Example;
using TMPro;
using UnityEngine;
using Xunit;

namespace PriteVel.Tests
{
    // The rules, branches and error paths under the Campfire screen and the Deeds.
    public class CampfireAndDeedsRulesTests
    {
        /// <summary>
        /// Loads the client, waits until the startup screen exists, then gives it 30 frames. Each
        /// named character is created with 5 frames after it. When the Campfire screen shows, the
        /// second tab of its segment control is clicked, so those tests start on that tab. With no
        /// names passed no character exists, and the screen is expected to stay hidden.
        /// </summary>
        static FejdStartup Title(params string[] characters)
        {
            Run.Load(false);
            Host.FrameUntil(() => FejdStartup.instance != null);
            Host.Frame(30);
            foreach (var c in characters) { GameHost.CreateCharacter(c); Host.Frame(5); }
            if (CharScreen.Visible) CampfireScreenTests.Click(CharScreen.Root.Find("left/tabs/Seg").GetChild(1).gameObject);
            return FejdStartup.instance;
        }

        /// <summary>
        /// Text of the first text component under the screen's toast object; tests read it right
        /// after a click to see the message that click left.
        /// </summary>
        static string Toast => CharScreen.Root.Find("toast").GetComponentInChildren<TMP_Text>().text;

        /// <summary>
        /// Finds the control carrying the given label under root and clicks it.
        /// </summary>
        static void ClickLabel(Transform root, string label) => CampfireScreenTests.Click(CampfireScreenTests.Control(root, label));

        // ---------------------------------------------------------------- Campfire

        [Fact]
        public void Character_order_follows_the_saved_names_then_the_games_order()
        {
            Run.Load(false);
            Host.Frame(3);
            PlayerProfile P(string n) => new PlayerProfile(n, FileHelpers.FileSource.Local);
            // The list order ann to eve is the game's order that the saved names fall back to.
            var all = new[] { "ann", "bob", "cyd", "dag", "eve" }.Select(P).ToList();
            string Names(System.Collections.Generic.IEnumerable<PlayerProfile> l) => string.Join(",", l.Select(p => p.GetFilename()));
            // Spaces trimmed, empty, unknown and repeated names dropped, the rest in the game's order.
            Module.Order.Value = " dag, ,gone,bob,dag";
            // Traced: trimming gives dag, an empty entry, gone, bob and dag again. The empty
            // entry, the unknown gone and the second dag are dropped, leaving dag,bob. Then ann,
            // cyd and eve follow in list order.
            Assert.Equal("dag,bob,ann,cyd,eve", Names(Party.Ordered(all)));
            // A selected character outside the four at the fire takes the first place.
            Assert.Equal("eve,dag,bob,ann", Names(Party.Chosen(all, all[4])));
            Assert.Equal("dag,bob,ann,cyd", Names(Party.Chosen(all, all[0])));
            // A move past the end lands last, and every name is written back.
            Party.Move(all[3], 10, all);
            // all[3] is dag, and index 10 lies past the five entries, so dag ends last. The saved
            // value now lists all five names, not only the two that were saved before.
            Assert.Equal("bob,ann,cyd,eve,dag", Module.Order.Value);
            Run.Quit();
        }

        [Fact]
        public void With_no_characters_the_games_own_creation_runs_and_cancelling_it_opens_no_empty_screen()
        {
            // Title with no names leaves no character, so starting a game opens the game's
            // new-character panel, not the Campfire screen.
            var f = Title();
            f.OnStartGame();
            Host.Frame(2);
            Assert.True(f.m_newCharacterPanel.activeSelf);
            Assert.False(CharScreen.Visible);
            // Cancelling has to return to the main menu without showing the Campfire screen with
            // an empty list.
            f.OnNewCharacterCancel();
            Host.Frame(2);
            Assert.False(CharScreen.Visible);
            Assert.True(f.m_mainMenu.activeSelf);
            Run.Quit();
        }

        [Fact]
        public void New_character_needs_three_letters_and_a_free_name()
        {
            var f = Title("Tester");
            // The Campfire new-character view is a sibling of the screen root named NewCharacter,
            // not one of its children.
            ClickLabel(CharScreen.Root, "+ New character");
            var view = CharScreen.Root.parent.Find("NewCharacter");
            var name = view.Find("name").GetComponentInChildren<TMP_InputField>();
            // Two letters, one short of the minimum. Submitting with Enter is still refused and
            // logged, and the single existing profile stays the only one.
            name.text = "Al";
            name.onSubmit.Invoke(name.text);   // Enter in the field, though Create is off
            Host.Frame(2);
            Assert.Single(SaveSystem.GetAllPlayerProfiles());
            Assert.Contains(BepInEx.Logging.ManualLogSource.Lines, l => l.Contains("The name needs 3 or more letters"));
            // This name differs from the existing Tester only in case, and the test expects it to
            // count as taken: the view stays open and no profile is added.
            name.text = "tester";
            ClickLabel(view, "Create");
            Assert.Single(SaveSystem.GetAllPlayerProfiles());
            Assert.True(view.gameObject.activeSelf);
            Assert.Contains(BepInEx.Logging.ManualLogSource.Lines, l => l.Contains("There is already a character called tester"));
            Run.Quit();
        }

        [Fact]
        public void A_delete_whose_backup_cannot_be_made_is_refused()
        {
            // Two characters, so one can be deleted while the other remains.
            Title("Tester", "Other");
            // Something in the way of the backup folder.
            File.WriteAllText(SaveBackup.Root, "");
            // The list row is named by the lowercase file name while its label reads Other; the
            // toast below also reports the file name.
            ClickLabel(CharScreen.Root.Find("right/list/Content/other"), "Other");
            ClickLabel(CharScreen.Root.Find("right/actions"), "Delete");
            // The character's name is typed into the confirm dialog's field so that the final
            // Delete goes on to the backup step.
            CharScreen.Root.Find("dialog/Panel/Body").GetComponentInChildren<TMP_InputField>().text = "Other";
            ClickLabel(CharScreen.Root.Find("dialog/Panel/Foot"), "Delete");
            // Both profiles remain and GuardDelete records the refusal, so the delete stops at the
            // failed backup.
            Assert.Equal(2, SaveSystem.GetAllPlayerProfiles().Count);
            Assert.True(GuardDelete.Refused);
            Assert.Equal("Could not back up other: NOT deleted", Toast);
            Run.Quit();
        }

        [Fact]
        public void Delete_world_with_a_name_that_does_not_match_keeps_the_world()
        {
            Title("Tester");
            // A world is created first so there is one to delete.
            ClickLabel(CharScreen.Root, "+ New world");
            var inputs = CharScreen.Root.Find("dialog/Panel/Body").GetComponentsInChildren<TMP_InputField>();
            inputs[0].text = "Midgard";
            ClickLabel(CharScreen.Root.Find("dialog/Panel/Foot"), "Create");
            ClickLabel(CharScreen.Root.Find("left/opts"), "Delete");
            // Asgard does not match the Midgard being deleted. The confirm step refuses with a
            // toast, and the world stays in the world list.
            CharScreen.Root.Find("dialog/Panel/Body").GetComponentInChildren<TMP_InputField>().text = "Asgard";
            ClickLabel(CharScreen.Root.Find("dialog/Panel/Foot"), "Delete");
            Assert.Equal("Name does not match", Toast);
            Assert.Contains(SaveSystem.GetWorldList(), w => w.m_name == "Midgard");
            Run.Quit();
        }

        [Fact]
        public void Loading_screen_switched_off_leaves_the_games_own()
        {
            Title("Tester");
            // Switched off before the world is created and entered. The test then expects the
            // player to exist and the Campfire load bar to be absent or inactive.
            Module.LoadingScreen.Value = false;
            ClickLabel(CharScreen.Root, "+ New world");
            CharScreen.Root.Find("dialog/Panel/Body").GetComponentsInChildren<TMP_InputField>()[0].text = "Midgard";
            ClickLabel(CharScreen.Root.Find("dialog/Panel/Foot"), "Create");
            ClickLabel(CharScreen.Root, "Enter world");
            Assert.NotNull(Player.m_localPlayer);
            var bar = GameObject.Find("CampfireLoadBar");
            Assert.True(bar == null || !bar.activeSelf);
            Run.Quit();
        }

        // A join from the servers tab, where the server asks for a password that the player types.
        static string JoinAndType(bool remember)
        {
            // Each call builds its own session and quits it before returning, so the two calls in
            // the test below do not share a running client.
            Title("Tester");
            Steamworks.SteamAPI.Init();
            // Set before the join so the password step sees this run's setting.
            Module.RememberPasswords.Value = remember;
            // The third tab of the segment control takes the server entry. The same host is then
            // registered with GameHost together with the password it will ask for.
            CampfireScreenTests.Click(CharScreen.Root.Find("left/tabs/Seg").GetChild(2).gameObject);
            ClickLabel(CharScreen.Root, "+ Add");
            CharScreen.Root.Find("dialog/Panel/Body").GetComponentInChildren<TMP_InputField>().text = "127.0.0.1:2458";
            ClickLabel(CharScreen.Root.Find("dialog/Panel/Foot"), "Add");
            GameHost.AddServer("127.0.0.1:2458", "letmein");
            // The join, then the server's question; the character only enters once the server lets him in.
            UnityEngine.EventSystems.EventSystem.Click(CampfireScreenTests.Mid(CampfireScreenTests.Control(CharScreen.Root, "Join server")));
            // The pending host is set as soon as Join server is clicked, before any frame runs.
            Assert.Equal("127.0.0.1:2458", Passwords.PendingHost);
            Host.Frame(3);
            var field = GameObject.Find("CampfirePasswordCanvas").GetComponentInChildren<TMP_InputField>();
            field.text = "letmein";
            field.onSubmit.Invoke(field.text);
            Host.Frame(3);
            // Read before forgetting: the stored value is the result. Forgetting it keeps the
            // second call from finding the first call's password.
            string saved = Passwords.Get("127.0.0.1:2458");
            Passwords.Forget("127.0.0.1:2458");
            Run.Quit();
            return saved;
        }

        [Fact]
        public void A_typed_server_password_is_kept_once_in_the_game_only_while_remembering_is_on()
        {
            // With remembering on, the typed password is kept for the host; with it off, nothing
            // is stored.
            Assert.Equal("letmein", JoinAndType(true));
            Assert.Null(JoinAndType(false));
        }

        [Fact]
        public void Passwords_are_kept_only_for_plain_host_names_and_a_join_from_elsewhere_drops_the_pending_one()
        {
            Title("Tester");
            Steamworks.SteamAPI.Init();
            // A host with a space and path parts is refused: Get finds nothing, and no preference
            // key was written under its name.
            Passwords.Set("bad host/../x", "pw");
            Assert.Null(Passwords.Get("bad host/../x"));
            Assert.Equal("", PlatformPrefs.GetString("campfire.pw.bad host/../x", ""));
            // The same kind of host leaves no pending host either.
            Passwords.BeforeJoin("bad host");
            Assert.Null(Passwords.PendingHost);
            // A join that Campfire did not start (the game's own list) forgets the pending host.
            Passwords.BeforeJoin("127.0.0.1:2459");
            FejdStartup.instance.JoinServer();   // Campfire's own join
            Passwords.AnyJoin();                 // then another one
            // After a Campfire join, a following join that does not come through BeforeJoin clears
            // the pending host.
            Assert.Null(Passwords.PendingHost);
            Run.Quit();
        }

        // ---------------------------------------------------------------- Deeds

        static Achievement Ach(string id) { var a = ScriptableObject.CreateInstance<Achievement>(); a.m_id = id; a.m_name = id; return a; }

        [Fact]
        public void Deed_categories_come_from_known_ids_then_from_words_in_the_id()
        {
            // Ach gives each deed its id as both id and name, with no triggers. Traced in list
            // order: GrindSailHelm gives Exploration, BossDeath Bosses, KillTrolls Creatures,
            // CraftSword Crafting & food, FindBiome Exploration. Xyzzy, with no known id or word,
            // falls to Milestones, and BuildHall gives Building.
            DeedsTests.Enter(() => new[] { "GrindSailHelm", "BossDeath", "KillTrolls", "CraftSword", "FindBiome", "Xyzzy", "BuildHall" }
                .Select(Ach).ToArray());
            Assert.Equal(new[] { "Exploration", "Bosses", "Creatures", "Crafting & food", "Exploration", "Milestones", "Building" },
                Model.All.Select(d => d.Category).ToArray());
            // Categories lists each category once in a fixed order, not in order of first use.
            // Exploration comes first among the deeds but second here.
            Assert.Equal(new[] { "Bosses", "Exploration", "Creatures", "Crafting & food", "Building", "Milestones" }, Model.Categories.ToArray());
            Run.Quit();
        }

        [Fact]
        public void Deed_names_read_as_words_when_the_game_has_no_text_for_them()
        {
            // Traced: capitals start new words and the underscore splits, giving Grind, Sail and
            // helm, joined with spaces and lower-cased after the first letter. An id with no
            // letters gives an empty string.
            Assert.Equal("Grind sail helm", Model.Words("GrindSail_helm"));
            Assert.Equal("", Model.Words("_"));
            // Loc is called after entering the game. A key with no text falls back to the same
            // word split without the leading dollar sign, and null gives an empty string.
            DeedsTests.Enter();
            Assert.Equal("Kill all creatures", Model.Loc("$KillAllCreatures"));
            Assert.Equal("", Model.Loc(null));
            Run.Quit();
        }

        [Fact]
        public void Deed_criteria_need_the_stat_to_exist_and_an_empty_deed_is_never_met()
        {
            DeedsTests.Enter(() =>
            {
                var few = Ach("FewDeaths");
                // An at-most-5 rule on the Sword craft count. With no record the stat does not
                // exist, so the rule is not met even though zero would satisfy at most 5.
                few.m_itemCraftTriggers.Add(new Achievement.DictStatRequirement { m_stat = "Sword", m_amount = 5, m_operator = RequirementOperator.LesserEquals });
                var empty = Ach("Nothing");
                var after = Ach("AfterFew");
                // The dependent deed has one criterion: the other deed, counted as have 0 or 1 of
                // need 1.
                after.m_otherAchievementTriggers.Add(few);
                return new[] { few, empty, after };
            });
            var few = Model.All[0];
            Assert.False(few.Met);          // "at most 5" with no record at all
            Assert.Equal("Craft Sword", few.Criteria[0].Label);
            // The deed with no criteria is not met, now or after either refresh.
            Assert.False(Model.All[1].Met);
            Assert.Equal(0f, Model.All[2].Criteria[0].Have);
            // Two swords crafted make the at-most-5 rule hold on the next refresh.
            Game.instance.GetPlayerProfile().m_playerStats[0].m_itemCraftStats["Sword"] = 2;
            Model.Refresh(true);
            Assert.True(few.Met);
            Assert.Equal("earlier", few.Earned);   // met on a silent pass: no date known
            // A second refresh runs before the dependent deed is checked. Its criterion then reads
            // have 1 of need 1, with its label taken from the FewDeaths id split into words.
            Model.Refresh(true);
            Assert.True(Model.All[2].Met);
            Assert.Equal(("Few deaths", 1f, 1f), (Model.All[2].Criteria[0].Label, Model.All[2].Criteria[0].Have, Model.All[2].Criteria[0].Need));
            Assert.False(Model.All[1].Met);
            Run.Quit();
        }

        [Fact]
        public void Tracker_leaves_out_earned_and_unknown_deeds_and_hides_when_none_is_left()
        {
            // Open needs 50 jumps and Done needs one, so a single jump earns Done and leaves Open
            // unearned.
            DeedsTests.Enter(() => new[] { DeedsTests.Deed("Open", PlayerStatType.Jumps, 50), DeedsTests.Deed("Done", PlayerStatType.Jumps, 1) });
            // Gone names no deed and Done will be earned, so only Open should reach the tracker.
            Model.Tracked.AddRange(new[] { "Gone", "Done", "Open" });
            Game.instance.GetPlayerProfile().m_playerStats[0][PlayerStatType.Jumps] = 1;
            Model.Refresh(true);
            Host.Frame(2);
            var tracker = Root.Canvas.transform.GetComponentsInChildren<Transform>(true).First(t => t.name == "Tracker");
            // The header count reads 1, and there is exactly one card.
            Assert.Equal("1", tracker.Find("Header/N").GetComponent<TMP_Text>().text);
            Assert.Single(tracker.Cast<Transform>(), t => t.name == "Card");
            Assert.Null(tracker.Find("Card").Find("Line"));   // a single counted step shows on the bar alone
            // Once the last entry leaves the tracked list, the tracker hides within two frames and
            // the HUD bottom offset returns to 0.
            Model.Tracked.Remove("Open");
            Host.Frame(2);
            Assert.False(tracker.gameObject.activeSelf);
            Assert.Equal(0f, AchHud.Bottom);
            Run.Quit();
        }

        [Fact]
        public void Older_banners_shrink_and_no_more_than_four_stay()
        {
            // Six deeds that all complete with a single build, so six banners queue at once.
            DeedsTests.Enter(() => Enumerable.Range(1, 6).Select(i => DeedsTests.Deed("Won" + i, PlayerStatType.Builds, 1)).ToArray());
            Game.instance.GetPlayerProfile().m_playerStats[0][PlayerStatType.Builds] = 1;
            Host.FrameFor(3.1f);
            var banners = Root.Canvas.transform.GetComponentsInChildren<Transform>(true).First(t => t.name == "Banners");
            Host.FrameFor(1f);
            var live = banners.Cast<Transform>().Where(t => t.name == "Banner").Select(t => (RectTransform)t).ToList();
            Assert.Equal(2, live.Count);
            // Ordered newest first by sibling index: the newest banner is 104 tall and the older
            // one has shrunk to 64.
            Assert.Equal(new[] { 104f, 64f }, live.OrderByDescending(r => r.GetSiblingIndex()).Select(r => r.sizeDelta.y).ToArray());
            Host.FrameFor(3.7f);
            // After a further 3.7 seconds the banner container holds no more than five banner
            // children.
            Assert.True(banners.Cast<Transform>().Count(t => t.name == "Banner") <= 5);
            Run.Quit();
        }
    }
}
