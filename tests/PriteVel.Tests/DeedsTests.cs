/*
 * Starts a fresh engine, enters a test character into a world and gives the game hand-built
 * achievements. Stats, keys and clicks then drive the Deeds model, its saved record, the HUD
 * tracker, the book page and the earned banners. Deed builds an achievement with one stat
 * threshold and optional craft steps. Enter adds those achievements as a new list and clears the
 * wizard and release notes so keys reach the game. Model holds session state (All, Tracked, the
 * Earned event), and the per-character record file keeps pins and earned dates for Model.Load to
 * read back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using PriteVel.Deeds;
using PriteVel.Example;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace PriteVel.Tests
{
    // Deeds: the achievement book, pinned goals on the HUD, the "earned" banners.
    public class DeedsTests
    {
        /// <summary>
        /// The id also serves as name and description ("Do " + id). The stat must reach need or
        /// more, and each of the extraSteps adds a craft step named Item0, Item1, … needing one, so
        /// it counts as an extra criterion.
        /// </summary>
        internal static Achievement Deed(string id, PlayerStatType stat, float need, int extraSteps = 0)
        {
            var a = ScriptableObject.CreateInstance<Achievement>();
            a.m_id = id; a.m_name = id; a.m_description = "Do " + id;
            a.m_statTrigger.Add(new Achievement.PlayerStatRequirement { m_stat = stat, m_amountAboveEquals = need });
            for (int i = 0; i < extraSteps; i++)
                a.m_itemCraftTriggers.Add(new Achievement.DictStatRequirement { m_stat = "Item" + i, m_amount = 1, m_operator = RequirementOperator.GreaterEquals });
            return a;
        }

        // A new character enters a world whose game knows these achievements (made once the engine is fresh).
        internal static Player Enter(Func<Achievement[]> deeds = null)
        {
            Run.Load(false);
            Host.FrameUntil(() => FejdStartup.instance != null);
            Host.Frame(30);
            GameHost.CreateCharacter("Tester");
            Host.Frame(5);
            var p = GameHost.EnterWorld("Tester", "Example");
            // deeds is a Func so the achievements are created only after Run.Load has made the
            // engine fresh.
            var list = ScriptableObject.CreateInstance<AchievementList>();
            // With no factory the list is added empty, and the game gets no extra achievements.
            if (deeds != null) list.m_achievements.AddRange(deeds());
            Achievements.m_instance.m_achievementLists.Add(list);
            Host.Frame(5);
            // Past the first-run wizard and the release notes, which hold the keys while open.
            UpdateWizard.Close();
            WhatsNew.Dismiss();
            // Waits up to 120 frames for the release notes to close before handing back the
            // player.
            Host.FrameUntil(() => !WhatsNew.Open, 120);
            return p;
        }

        /// <summary>
        /// The current profile's first stats entry. Tests write here to stand in for play.
        /// </summary>
        static PlayerStats Stats => Game.instance.GetPlayerProfile().m_playerStats[0];
        /// <summary>
        /// The record file tester.txt in an elrivia.deeds folder under BepInEx's config path, read
        /// afresh on each use.
        /// </summary>
        static string Record => File.ReadAllText(Path.Combine(Paths.ConfigPath, "elrivia.deeds", "tester.txt"));
        static Transform Hud => Root.Canvas.transform;
        /// <summary>
        /// Searches inactive parts too, and throws if no part has the name.
        /// </summary>
        static Transform Find(string name) => Hud.GetComponentsInChildren<Transform>(true).First(t => t.name == name);
        static string[] Texts(Transform t) => CampfireScreenTests.Texts(t);

        // ---------------------------------------------------------------- one per job

        [Fact]
        public void Deeds_book_reads_the_games_achievements_and_dates_one_earned_in_play()
        {
            // Although its only requirement is a Builds count, this deed is expected under the
            // Bosses category.
            Enter(() => new[] { Deed("Boss1Eikthyr", PlayerStatType.Builds, 3) });
            var d = Assert.Single(Model.All);
            Assert.Equal("Bosses", d.Category);
            Assert.Equal(new[] { "Bosses" }, Model.Categories.ToArray());
            var c = Assert.Single(d.Criteria);
            // Before play the one criterion reads Builds, 0 of 3, not met.
            Assert.Equal(("Builds", 0f, 3f, false), (c.Label, c.Have, c.Need, c.Met));
            var earned = new List<Deed>();
            // The handler is removed in finally, so a failed wait leaves nothing subscribed to
            // Model.Earned.
            Model.Earned += earned.Add;
            try
            {
                Stats[PlayerStatType.Builds] = 3;
                // Waits 3.1 s of frames after the stat reaches 3 before checking for the earned
                // event.
                Host.FrameFor(3.1f);
            }
            finally { Model.Earned -= earned.Add; }
            Assert.Same(d, Assert.Single(earned));
            // The earned date is today in yyyy-MM-dd form, and the record stores it as id=date.
            Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), d.Earned);
            Assert.Contains("Boss1Eikthyr=" + d.Earned, Record);
            Run.Quit();
        }

        [Fact]
        public void Deeds_pinning_keeps_five_dropping_the_oldest_and_saves_them()
        {
            // Six goals are pinned in order against a limit of five, so Goal1, pinned first, is
            // dropped.
            Enter(() => Enumerable.Range(1, 6).Select(i => Deed("Goal" + i, PlayerStatType.Jumps, 100)).ToArray());
            foreach (var d in Model.All) Model.ToggleTrack(d);
            Assert.Equal(new[] { "Goal2", "Goal3", "Goal4", "Goal5", "Goal6" }, Model.Tracked.ToArray());
            // All[3] is Goal4; toggling a pinned deed unpins it, and the others keep their order.
            Model.ToggleTrack(Model.All[3]);
            Assert.False(Model.IsTracked(Model.All[3]));
            // The record begins with the pins in pin order after "track=".
            Assert.StartsWith("track=Goal2,Goal3,Goal5,Goal6", Record);
            // Read back as the next visit does.
            Model.Load();
            Assert.Equal(new[] { "Goal2", "Goal3", "Goal5", "Goal6" }, Model.Tracked.ToArray());
            Run.Quit();
        }

        [Fact]
        public void Deeds_tracker_shows_pinned_goals_hides_with_the_inventory_and_folds_on_its_key()
        {
            // One stat step plus four craft steps gives five open criteria.
            Enter(() => new[] { Deed("GrindSail", PlayerStatType.Jumps, 10, extraSteps: 4) });
            Stats[PlayerStatType.Jumps] = 4;
            // Refresh makes the model take in the new stat at once, so the tracker can show 4 of
            // 10.
            Model.Refresh();
            Model.ToggleTrack(Model.All[0]);
            Host.Frame(2);
            var tracker = Find("Tracker");
            Assert.True(tracker.gameObject.activeSelf);
            var texts = Texts(tracker);
            Assert.Contains("Goals", texts);
            // The id GrindSail is shown as the words "Grind sail".
            Assert.Contains("Grind sail", texts);
            Assert.Contains("4/10", texts);
            Assert.Contains("+2 more", texts);   // five open steps: three shown
            GameHost.OpenInventory(); Host.Frame(2);
            Assert.False(tracker.gameObject.activeSelf);
            GameHost.CloseInventory(); Host.Frame(2);
            Assert.True(tracker.gameObject.activeSelf);
            Input.Tap(KeyCode.U); Host.Frame(2);
            // U sets the collapsed setting and takes the goal names out of the tracker.
            Assert.True(Cfg.TrackerCollapsed.Value);
            Assert.DoesNotContain("Grind sail", Texts(tracker));
            // Turning the Tracker setting off hides the panel within one frame.
            Cfg.Tracker.Value = false; Host.Frame(1);
            Assert.False(tracker.gameObject.activeSelf);
            Run.Quit();
        }

        [Fact]
        public void Deeds_page_in_the_Minimal_look_shows_over_the_hidden_crafting_list_and_takes_clicks()
        {
            AchievementsToEquipmentTests.Fresh();
            var p = Enter(() => Enumerable.Range(1, 14).Select(i => Deed("kill_" + i, PlayerStatType.EnemyKills, 5)).ToArray());
            // The Minimal look is the one where the crafting list is hidden under the Deeds page.
            UpdateWizard.Choose(UpdateWizard.Path.Minimal);
            AchievementsToEquipmentMoreTests.Smelter();
            WorldSession.Spawn("smelter", p.transform.position + Vector3.back * 4);
            // Tab opens the inventory, where the info buttons switch the crafting panel's pages.
            Input.Tap(KeyCode.Tab); Host.Frame(10);
            var info = InventoryGui.instance.m_info;
            // What the player sees of a part: its first graphic's strength after the fades above it.
            float Seen(Transform t) => t.GetComponentInChildren<UnityEngine.UI.Graphic>().canvasRenderer.GetInheritedAlpha();
            var crafting = InventoryGui.instance.m_crafting;
            Transform Part(string name) => crafting.GetComponentsInChildren<Transform>(true).First(t => t.name == name);
            var list = crafting.Find("elrivia-recipes");
            AchievementsToEquipmentTests.Click(info.Find("Achievements"));
            var ach = Part("Achievements");
            // Seen reads inherited alpha, so the list reads 0 when a parent's fade hides it even
            // if its own graphic is opaque.
            Assert.Equal(1f, Seen(ach));
            Assert.Equal(0f, Seen(list));
            // A category entry, then the wheel over the list.
            AchievementsToEquipmentTests.Click(ach.Find("Nav").Cast<Transform>().First(t => Texts(t).Contains("Creatures")));
            var content = ach.Find("Scroll/Content");
            // One wheel step down over the scroll view moves the content up, so its anchored y
            // goes above zero.
            EventSystem.Scroll(AchievementsToEquipmentTests.At(content.parent), new Vector2(0, -1)); Host.Frame(2);
            Assert.True(((RectTransform)content).anchoredPosition.y > 0);
            // The last row, scrolled into view, pins its deed.
            AchievementsToEquipmentTests.Click(content.Cast<Transform>().Last(t => t.name == "Row").Find("Track"));
            Assert.Equal(new[] { "kill_14" }, Model.Tracked);
            AchievementsToEquipmentTests.Click(info.Find("Auto-tab"));
            // Just over a second lets the Automation page fade in fully before its alpha is read.
            Host.FrameFor(1.1f);
            Assert.Equal(1f, Seen(Part("Automation")));
            AchievementsToEquipmentTests.Click(Part("Kind").Find("Sw"));
            // The Kind entry's switch leaves the smelter category unpaused.
            Assert.False(Automation.CatPaused("[piece_smelter]"));
            AchievementsToEquipmentTests.Click(info.Find("Crafting-tab"));
            Assert.Equal(1f, Seen(list));
            Input.Tap(KeyCode.Tab); Host.Frame(5);
            // With the inventory closed again, the HUD tracker shows the pinned deed's name.
            Assert.Contains(Model.All.Last().Name, Texts(Find("Tracker")));
            Run.Quit();
        }

        [Fact]
        public void Deeds_banners_arrive_one_by_one_and_leave_after_their_time()
        {
            // Both thresholds are met in the same moment, so two banners are due together.
            Enter(() => new[] { Deed("FirstDeath", PlayerStatType.Deaths, 1), Deed("ChildOfOdin", PlayerStatType.Jumps, 1) });
            Stats[PlayerStatType.Deaths] = 1;
            Stats[PlayerStatType.Jumps] = 1;
            Host.FrameFor(3.1f);
            var banners = Find("Banners");
            // Counts only the children named Banner.
            int Live() => banners.Cast<Transform>().Count(t => t.name == "Banner");
            var texts = Texts(banners);
            Assert.Contains("ACHIEVEMENT EARNED", texts);
            Assert.Contains("+10", texts);
            Assert.Contains("First death", texts);
            Assert.Equal(1, Live());
            Host.FrameFor(1f);
            // The second banner arrives a second after the first, not alongside it.
            Assert.Equal(2, Live());
            Host.FrameFor(6.5f);
            // After 10.6 s in all, both banners have gone.
            Assert.Equal(0, Live());
            // The earned deeds are unpinned.
            Assert.Empty(Model.Tracked);
            Run.Quit();
        }

        [Fact]
        public void Deeds_the_games_own_unlock_popup_gives_way_to_the_banner_while_banners_are_on()
        {
            Enter();
            var a = Deed("X", PlayerStatType.Jumps, 1);
            var popup = AchievementUnlockPopup.Show(a);
            Host.Frame(2);
            // With banners on, the game's popup is gone within two frames. Unity's == counts a
            // destroyed object as null, hence == rather than Assert.Null.
            Assert.True(popup == null);
            // With banners off, the game's own popup stays.
            Cfg.Banners.Value = false;
            popup = AchievementUnlockPopup.Show(a);
            Host.Frame(2);
            Assert.False(popup == null);
            Run.Quit();
        }
    }
}
