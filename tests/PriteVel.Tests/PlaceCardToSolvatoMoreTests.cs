/*
 * Drives a running game host through the restyled UI and checks what it shows. Each test enters a
 * world or opens the menu, then acts through menu calls, key taps, clicks or config changes. It
 * advances frames with Host.Frame or Host.FrameFor so the patched UI can react before the next
 * assertion. It then checks the UI tree, the text colours or the inventory counts, and always ends
 * with Run.Quit. The tests share global singletons such as Menu.instance, Settings.instance and
 * Root.Canvas, and config entries such as Cfg.SkillBanner.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using PriteVel.Example;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace PriteVel.Tests
{
    // The rest of the jobs of PlaceCard .. solvato-ui (helpers in PlaceCardToSolvatoTests.cs).
    public partial class PlaceCardToSolvatoTests
    {
        // ---- settings screen (SettingsStyle)

        [Fact]
        public void The_settings_search_counts_the_matching_rows_on_each_tab()
        {
            // The container handed back by Enter is not needed here, so it is discarded.
            Enter(out _);
            GameHost.OpenMenu();
            Host.Frame(2);
            Menu.instance.OnSettings();
            Host.Frame(3);
            Menu.instance.OnSettings();   // a second press opens no second copy
            Host.Frame(3);
            // FindObjectsByType counts every live Settings object in the scene, so this fails if
            // the second OnSettings call created another window instead of reusing the open one.
            Assert.Single(Object.FindObjectsByType<Settings>(FindObjectsSortMode.None));
            Transform tabs = Settings.instance.transform.Find("Panel/TabButtons");
            // The elrivia-mark child on a tab button shows that the settings screen was restyled.
            Assert.NotNull(tabs.Find("Controls/elrivia-mark"));
            // The search box is found by its placeholder text, not by its name; passing true to
            // GetComponentsInChildren also searches inactive tabs.
            var search = Settings.instance.GetComponentsInChildren<TMP_InputField>(true).First(f => f.placeholder != null && ((TMP_Text)f.placeholder).text == "Search settings");
            search.text = "Forward";
            // Setting the text alone does not redraw the tab labels; two frames let the search
            // refresh the counts.
            Host.Frame(2);
            // ToHtmlStringRGB gives six hex digits with no '#' and no alpha, so the expected
            // rich-text tags are built as "<color=#" plus that value.
            string accent = ColorUtility.ToHtmlStringRGB(Theme.C(Plugin.Instance.ThemeData.accent));
            string mute = ColorUtility.ToHtmlStringRGB(Theme.C(Plugin.Instance.ThemeData.mute));
            // "Forward" matches a row on the Controls tab, so that label carries its count in the
            // accent colour. Audio has no match, so its label ends with a muted 0 inside a size
            // tag.
            Assert.Contains("<color=#" + accent + ">", tabs.Find("Controls/Text").GetComponent<TMP_Text>().text);
            Assert.EndsWith("<color=#" + mute + ">0</color></size>", tabs.Find("Audio/Text").GetComponent<TMP_Text>().text);
            search.text = "";
            Host.Frame(2);
            // Clearing the search removes the count suffix completely, not just its number.
            Assert.DoesNotContain("<size", tabs.Find("Controls/Text").GetComponent<TMP_Text>().text);
            Run.Quit();
        }

        [Fact]
        public void A_switch_placed_straight_on_a_settings_page_shows_in_its_row()
        {
            Enter(out _);
            GameHost.OpenMenu();
            Host.Frame(2);
            // test data: a labelled switch directly under the Gameplay page, in no group
            Transform gameplay = Menu.instance.m_settingsPrefab.transform.Find("Panel/TabContent/Gameplay");
            var sw = new GameObject("Tutorials", typeof(RectTransform), typeof(Toggle));
            // Passing false to SetParent keeps the local layout, so the switch sits under Gameplay
            // as a prefab child would.
            sw.transform.SetParent(gameplay, false);
            var label = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI));
            label.transform.SetParent(sw.transform, false);
            label.GetComponent<TMP_Text>().text = "Show tutorials";
            Menu.instance.OnSettings();
            Host.Frame(3);
            // The parent of the Tutorials toggle is expected to be the row wrapper the restyle
            // builds, named "Row " plus the control's name.
            Transform row = Settings.instance.GetComponentsInChildren<Toggle>(true).First(t => t.name == "Tutorials").transform.parent;
            Assert.Equal("Row Tutorials", row.name);
            // The toggle and its label must both have been moved into the row and still be active;
            // an orphan switch that is left hidden fails here.
            Assert.True(row.Find("Tutorials").gameObject.activeInHierarchy);
            Assert.True(row.Find("Label").gameObject.activeInHierarchy);
            Run.Quit();
        }

        // ---- players page (PlayersPage)

        [Fact]
        public void The_players_page_lists_you_as_host_in_place_of_the_vanilla_panel()
        {
            Enter(out _);
            GameHost.OpenMenu();
            Host.Frame(2);
            Menu.instance.OnCurrentPlayers();
            Host.FrameFor(0.6f);   // the vanilla panel fills its entries, the page redraws twice a second
            Assert.True(PlayersPage.Open);
            Transform page = Root.Canvas.transform.Find("elrivia-players");
            // The page is found by its node name under Root.Canvas, not through the vanilla panel.
            string text = Texts(page);
            Assert.Contains("Tester", text);
            // Tester is the local player entered by Enter, so the same entry carries both the host
            // and the self tag.
            Assert.Contains("HOST · YOU", text);
            // A second press of the menu's button closes it again; leaving the menu closes it too.
            GameHost.CloseMenu();
            Host.Frame(2);
            Assert.False(PlayersPage.Open);
            Run.Quit();
        }

        // ---- reskinned windows (Windows)

        [Fact]
        public void The_console_gets_a_prompt_and_its_tab_follows_the_console_label_setting()
        {
            Enter(out _);
            // F5 opens the console; the 20 frames give it time to open and be reskinned.
            Input.Tap(KeyCode.F5);
            Host.Frame(20);
            Transform w = Console.instance.m_chatWindow;
            Assert.True(w.gameObject.activeInHierarchy);
            // The ">" prompt is a text child added inside the console's input field.
            Assert.Equal(">", w.Find("ConsoleInput/elrivia-say").GetComponent<TMP_Text>().text);
            Transform tab = w.Find("elrivia-tab");
            Assert.False(tab.gameObject.activeSelf);   // off by default: it would cover the hints
            // The config entry changes while the console is open, and the tab appears two frames
            // later without reopening the console.
            Extras.ConsoleLabel.Value = true;
            Host.Frame(2);
            Assert.True(tab.gameObject.activeSelf);
            Run.Quit();
        }

        // ---- special rows and slot keys (SpecialRows)

        [Fact]
        public void A_slot_key_eats_the_food_in_its_cell_and_a_held_modifier_picks_the_mead_row_instead()
        {
            Player p = Enter(out _);
            var food = WorldSession.AddItemPrefab("CookedMeat", "$item_cookedmeat", ItemDrop.ItemData.ItemType.Consumable, 20);
            // The meat gets nonzero food and burn-time values so it counts as food when eaten.
            food.GetComponent<ItemDrop>().m_itemData.m_shared.m_food = 30f;
            food.GetComponent<ItemDrop>().m_itemData.m_shared.m_foodBurnTime = 1200f;
            WorldSession.AddItemPrefab("MeadTasty", "$item_mead", ItemDrop.ItemData.ItemType.Consumable, 10);
            Inventory inv = p.GetInventory();
            // Meat goes into column 0 of the first special row (SpecialRows.Start). Mead goes into
            // column 0 two rows lower; the tools row lies between them, as the pickup test below
            // shows.
            inv.AddItem("CookedMeat", 5, 1, 0, 0L, "", new Vector2i(0, SpecialRows.Start));
            inv.AddItem("MeadTasty", 3, 1, 0, 0L, "", new Vector2i(0, SpecialRows.Start + 2));
            // Z is bound to column 0 of the special rows: without a modifier it eats from the food
            // cell.
            Input.Tap(KeyCode.Z);
            Host.Frame(3);
            // The meat goes from 5 to 4 and the mead stays at 3: one item eaten, from the right
            // row only.
            Assert.Equal(4, inv.CountItems("$item_cookedmeat"));
            Assert.Equal(3, inv.CountItems("$item_mead"));

            // Shift+Z is the first mead cell: with Shift held, plain Z (food) steps aside.
            Input.Press(KeyCode.LeftShift);
            // One frame with Shift held before the tap makes the modifier register before Z is
            // read.
            Host.Frame();
            Input.Tap(KeyCode.Z);
            Host.Frame(3);
            Input.Release(KeyCode.LeftShift);
            Host.Frame();
            Assert.Equal(4, inv.CountItems("$item_cookedmeat"));
            // This time the mead drops from 3 to 2 and the meat stays at 4.
            Assert.Equal(2, inv.CountItems("$item_mead"));

            // With the inventory open the keys do nothing.
            GameHost.OpenInventory();
            Host.Frame(2);
            Input.Tap(KeyCode.Z);
            Host.Frame(3);
            // The count is still 4, so Z did nothing while the inventory was open.
            Assert.Equal(4, inv.CountItems("$item_cookedmeat"));
            Run.Quit();
        }

        // ---- skills list (SkillsList)

        [Fact]
        public void The_skills_column_sorts_by_level_when_its_sort_button_is_clicked()
        {
            Player p = Enter(out _);
            // Swords is set to 30 and Run to 10, so a level sort must put Swords first.
            p.GetSkills().GetSkill(Skills.SkillType.Swords).m_level = 30f;
            p.GetSkills().GetSkill(Skills.SkillType.Run).m_level = 10f;
            // The list is built directly under a test node on the canvas instead of inside the
            // game's skills window.
            var list = new SkillsList(Kit.Node(Root.Canvas.transform, "elrivia-skills-test"), Plugin.Instance.ThemeData);
            list.Show(true, p);
            Transform content = Root.Canvas.transform.Find("elrivia-skills-test/Skills/Content");
            // The sort button is clicked and Show is called again so the rows are redrawn in the
            // new order.
            Click(Root.Canvas.transform.Find("elrivia-skills-test/SkillSort"));
            list.Show(true, p);
            Host.Frame();
            // Each "Level" text is parsed as an int, so this throws if a level is shown with
            // decimals or extra text.
            var levels = content.GetComponentsInChildren<TMP_Text>().Where(t => t.name == "Level").Select(t => int.Parse(t.text)).ToList();
            // The list must equal its own descending sort, and its head must be Swords at 30.
            Assert.Equal(levels.OrderByDescending(l => l), levels);
            Assert.Equal(30, levels[0]);
            // After one click the sort button's label reads "Highest".
            Assert.Equal("Highest", Root.Canvas.transform.Find("elrivia-skills-test/SkillSort/T").GetComponent<TMP_Text>().text);
            Run.Quit();
        }

        // ---- putting an item away (Stow)

        [Fact]
        public void Stow_puts_an_item_in_the_bag_then_the_hold_then_at_the_feet_with_a_message()
        {
            Player p = Enter(out Container chest);
            ItemDrop.ItemData log = chest.GetInventory().AddItem("Wood", 5, 1, 0, 0L, "");
            Assert.Equal(Stow.Where.Bag, Stow.Put(p, chest.GetInventory(), log));
            // The player already carries wood from Enter: 5 from the chest plus the 20 already
            // carried gives 25, and the chest is left with 0.
            Assert.Equal(25, p.GetInventory().CountItems("$item_wood"));
            Assert.Equal(0, chest.GetInventory().CountItems("$item_wood"));

            // A full bag: onto the player's back (the hold); with that full too, to the ground, and the player is told.
            WorldSession.AddItemPrefab("Club", "$item_club", ItemDrop.ItemData.ItemType.OneHandedWeapon);
            Inventory inv = p.GetInventory();
            // Every empty cell in rows 0 to SpecialRows.Start - 1 is filled with clubs. The
            // special rows are left alone, so the bag has no free cell while those rows do.
            for (int y = 0; y < SpecialRows.Start; y++)
                for (int x = 0; x < inv.GetWidth(); x++)
                    if (inv.GetItemAt(x, y) == null) inv.AddItem("Club", 1, 1, 0, 0L, "", new Vector2i(x, y));
            log = chest.GetInventory().AddItem("Wood", 5, 1, 0, 0L, "");
            // With the bag full, the wood goes to the hold and not into a special row.
            Assert.Equal(Stow.Where.Hold, Stow.Put(p, chest.GetInventory(), log));
            Inventory hold = AzuHold.For(p);
            Assert.Equal(5, hold.CountItems("$item_wood"));
            // AddItem returns null once nothing fits, so this loop fills the hold completely.
            while (hold.AddItem("Club", 1, 1, 0, 0L, "") != null) { }
            log = chest.GetInventory().AddItem("Club", 1, 1, 0, 0L, "");
            // All ItemDrop objects in the scene are counted before the stow; one more afterwards
            // proves the club was spawned on the ground.
            int before = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Length;
            Assert.Equal(Stow.Where.Feet, Stow.Put(p, chest.GetInventory(), log));
            Assert.Equal(0, chest.GetInventory().CountItems("$item_club"));
            Assert.Equal(before + 1, Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Length);
            Host.Frame(2);
            // The notice is checked after two frames, by its text.
            Assert.True(Shows("1 item(s) had no room and were dropped at your feet"));
            log = chest.GetInventory().AddItem("Club", 1, 1, 0, 0L, "");
            Assert.Equal(Stow.Where.Feet, Stow.Put(p, chest.GetInventory(), log));
            Host.Frame(2);
            Assert.True(Shows("2 item(s) had no room and were dropped at your feet"));   // the same second: one message, counting both
            Run.Quit();
        }
    
        // ---- craft from chests (StockPatches)

        [Fact]
        public void Crafting_counts_and_pays_from_nearby_chests_after_the_bag()
        {
            Player p = Enter(out Container chest);
            // Total wood = 20 in the bag from Enter + 15 in the chest = 35, which meets the 30
            // needed.
            chest.GetInventory().AddItem("Wood", 15, 1, 0, 0L, "");
            var wood = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>();
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.m_item = WorldSession.AddItemPrefab("Bench", "$item_bench", ItemDrop.ItemData.ItemType.Misc).GetComponent<ItemDrop>();
            recipe.m_resources = new[] { new Piece.Requirement { m_resItem = wood, m_amount = 30 } };
            Assert.True(p.HaveRequirements(recipe, false, 1));
            // Paying takes from the bag first: all 20 there, then 10 of the chest's 15, which
            // leaves 5 in the chest.
            p.ConsumeResources(recipe.m_resources, 1, -1, 1);
            Assert.Equal(0, p.GetInventory().CountItems("$item_wood"));
            Assert.Equal(5, chest.GetInventory().CountItems("$item_wood"));
            Host.Frame(2);
            // Only 5 wood remains in reach, below the 30 needed, so the requirement check now
            // fails.
            Assert.False(p.HaveRequirements(recipe, false, 1));

            // One-of recipes pass on any ingredient that is there in full; an upgrade-side resource counts only at a station.
            var stone = WorldSession.AddItemPrefab("Stone", "$item_stone", ItemDrop.ItemData.ItemType.Material, 50).GetComponent<ItemDrop>();
            recipe.m_requireOnlyOneIngredient = true;
            recipe.m_resources = new[] { new Piece.Requirement { m_resItem = stone, m_amount = 1 }, new Piece.Requirement { m_resItem = wood, m_amount = 5 } };
            // No stone is carried, but the chest's 5 wood meets the 5 needed, so the one-of recipe
            // passes.
            Assert.True(p.HaveRequirements(recipe, false, 1));
            recipe.m_requireOnlyOneIngredient = false;
            recipe.m_resources = new[] { new Piece.Requirement { m_resItem = wood, m_amount = 5 }, new Piece.Requirement { m_resItem = stone, m_amount = 1, m_upgraderResource = true } };
            // The stone marked m_upgraderResource is not counted in this check, so the 5 wood
            // alone passes even with no stone in reach.
            Assert.True(p.HaveRequirements(recipe, false, 1));
            Run.Quit();
        }

        // ---- message routing, skill banner and save badge (SkillUp, SaveBadge)

        [Fact]
        public void A_skill_up_becomes_a_banner_and_other_messages_a_pill()
        {
            Enter(out _);
            // A skill-up message has the form "$msg_skillup $skill_<name>:<level>", and the banner
            // splits it into a localized name and a level.
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "$msg_skillup $skill_swords:12");
            Host.Frame(3);
            Transform banner = Root.Canvas.transform.Find("elrivia-skillbanner");
            Assert.NotNull(banner);
            Assert.Equal("SKILL IMPROVED", banner.Find("Label").GetComponent<TMP_Text>().text);
            Assert.Equal(Localization.instance.Localize("$skill_swords"), banner.Find("Name").GetComponent<TMP_Text>().text);
            // The 12 after the colon in the message becomes "Level 12".
            Assert.Equal("Level 12", banner.Find("Level").GetComponent<TMP_Text>().text);

            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "Something happened");
            // $hud_powernotready is sent as a raw token; the pill shows its localized text, which
            // is checked by the fragment " is recharging".
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "$hud_powernotready");
            Host.Frame(3);
            Assert.True(Shows("Something happened"));
            Assert.True(Shows(" is recharging"));

            // With the banner switched off a skill-up is one more plain message.
            Cfg.SkillBanner.Value = false;
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "$msg_skillup $skill_run:3");
            Host.Frame(3);
            // With the banner off, the whole skill-up string is localized and shown as an ordinary
            // message.
            Assert.True(Shows(Localization.instance.Localize("$msg_skillup $skill_run:3")));
            Run.Quit();
        }

        // ---- unlock toasts (UnlockCards)

        [Fact]
        public void A_burst_of_unlocks_shows_two_cards_and_folds_the_rest()
        {
            Enter(out _);
            // Five unlock messages are queued at once, named Thing 0 to Thing 4.
            for (int i = 0; i < 5; i++) MessageHud.instance.QueueUnlockMsg(null, "$msg_newrecipe", "Thing " + i);
            Host.FrameFor(1.5f);
            var cards = Root.Canvas.transform.Cast<Transform>().Where(t => t.name == "elrivia-unlock").ToList();
            // There are three cards: Thing 0 and Thing 1, plus one card folding the rest.
            Assert.Equal(3, cards.Count);
            string text = string.Join("\n", cards.Select(Texts));
            Assert.Contains("Thing 0", text);
            Assert.Contains("Thing 1", text);
            Assert.DoesNotContain("Thing 2", text);
            // 5 queued - 2 shown = "+3 more".
            Assert.Contains("+3 more", text);

            // Off shows nothing, not even the stock list.
            Host.FrameFor(6f);
            Cfg.UnlockNotices.Value = Cfg.Unlock.Off;
            MessageHud.instance.QueueUnlockMsg(null, "$msg_newrecipe", "Quiet");
            Host.FrameFor(1.5f);
            Assert.False(Shows("Quiet"));
            Run.Quit();
        }
    }
}
