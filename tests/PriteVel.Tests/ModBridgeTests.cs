/*
 * Exercises PriteVel's bridges to other mods inside a running session: items in another mod's
 * inventory cells and their dock icons, extra header buttons added through Look, a third-party
 * header button sharing that row, and recipe counts that include a linked storage network. Other
 * mods' APIs are reached by reflection through the BepInEx Chainloader's plugin instances. Flags
 * read once per process are cleared so each new session reads them again.
 */
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using PriteVel.Example;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace PriteVel.Tests
{
    /// <summary>The bridges to other mods: Path of Valheiman's cells, mods' header buttons, Dverger Automation's storage.</summary>
    public class ModBridgeTests
    {
        /// <summary>
        /// Each call makes a new 8 by 8 sprite, so identity checks compare the exact sprite a
        /// prefab was given.
        /// </summary>
        static Sprite Icon() => Sprite.Create(new Texture2D(8, 8), new Rect(0, 0, 8, 8), Vector2.zero);

        // The inventory cell Path of Valheiman gives one of its slots, read through its API.
        static Vector2i Cell(Player p, string id) => (Vector2i)Chainloader.PluginInfos[Pov.Guid].Instance.GetType().Assembly
            .GetType("Valheiman.Api.Equipment").GetMethod("GridPosition").Invoke(null, new object[] { p, id });

        // An item put into one of Path of Valheiman's slots, as a drag there does.
        static ItemDrop.ItemData Slot(Player p, string prefab, ItemDrop.ItemData.ItemType type, string cell)
        {
            // The prefab is registered with a stack of 10, a weight of 1 and a fresh icon before
            // the item is added.
            WorldSession.AddItemPrefab(prefab, "$item_" + prefab.ToLowerInvariant(), type, 10, 1f, Icon());
            // The item is added straight into the cell that Cell reads from the mod's API.
            var it = p.GetInventory().AddItem(prefab, 1, 1, 0, 0L, "", Cell(p, cell), false, false, true);
            // Raising the change event lets listeners react as they do after a drag; ?. skips the
            // call when nobody listens.
            p.GetInventory().m_onChanged?.Invoke();
            return it;
        }

        /// <summary>
        /// Inactive objects are included, and First throws when no bar has the given name.
        /// </summary>
        static Image DockIcon(string bar, int slot) =>
            Root.Canvas.GetComponentsInChildren<Transform>(true).First(t => t.name == "Bar-" + bar).Find("Slot" + slot + "/Icon").GetComponent<Image>();

        [Fact]
        public void Path_of_Valheimans_cells_keep_their_items_and_the_dock_shows_them()
        {
            Player p = AchievementsToEquipmentTests.Enter(out _, "PathOfValheiman");
            var honey = Slot(p, "Honey", ItemDrop.ItemData.ItemType.Consumable, "Food0");
            var hammer = Slot(p, "Hammer", ItemDrop.ItemData.ItemType.Tool, "Tool0");
            var mead = Slot(p, "MeadHealthMinor", ItemDrop.ItemData.ItemType.Consumable, "Potion0");
            // After 1.5 seconds of frames each item must still be the same object in its own cell.
            Host.FrameFor(1.5f);
            Assert.Same(honey, p.GetInventory().GetItemAt(Cell(p, "Food0").x, Cell(p, "Food0").y));
            Assert.Same(hammer, p.GetInventory().GetItemAt(Cell(p, "Tool0").x, Cell(p, "Tool0").y));
            Assert.Same(mead, p.GetInventory().GetItemAt(Cell(p, "Potion0").x, Cell(p, "Potion0").y));
            Assert.DoesNotContain(ManualLogSource.Lines, l => l.Contains("moved out of slots"));
            // Each dock bar's slot 1 shows exactly the icon of the item placed for it.
            Assert.Same(honey.GetIcon(), DockIcon("food", 1).sprite);
            Assert.Same(hammer.GetIcon(), DockIcon("tools", 1).sprite);
            Assert.Same(mead.GetIcon(), DockIcon("meads", 1).sprite);
            Run.Quit();
        }

        /// <summary>
        /// Find gives null for a child that is absent, which the removal check relies on.
        /// </summary>
        static RectTransform Header(string name) =>
            (RectTransform)Object.FindObjectsByType<RectTransform>(FindObjectsSortMode.None).First(t => t.name == "elrivia-header").Find(name);

        [Fact]
        public void Mods_header_buttons_sit_side_by_side_after_Sort_and_each_runs_its_own_callback()
        {
            AchievementsToEquipmentTests.Enter(out _);
            int maps = 0, notes = 0;
            Look.AddHeaderButton("maps", Icon(), "Maps", "Opens the maps", () => maps++, 1, null);
            Look.AddHeaderButton("notes", Icon(), "Notes", "Opens the notes", () => notes++, 2, null);
            GameHost.OpenInventory(); Host.Frame(5);
            // Sort is the header's last action; the row goes on 36 apart.
            float sort = Header("elrivia-act").parent.Cast<RectTransform>().Last(t => t.name == "elrivia-act").anchoredPosition.x;
            // The mod buttons follow Sort in the order they were added, at 36 and 72 past it.
            Assert.Equal(sort + 36, Header("elrivia-mod-maps").anchoredPosition.x);
            Assert.Equal(sort + 72, Header("elrivia-mod-notes").anchoredPosition.x);
            // Each click runs only its own callback, so the counts go up one at a time.
            AchievementsToEquipmentTests.Click(Header("elrivia-mod-notes"));
            Assert.Equal((0, 1), (maps, notes));
            AchievementsToEquipmentTests.Click(Header("elrivia-mod-maps"));
            Assert.Equal((1, 1), (maps, notes));
            // Taken away, the first one leaves no gap.
            Look.RemoveHeaderButton("maps");
            // Two frames after the removal, notes moves up into the place maps had.
            Host.Frame(2);
            Assert.Null(Header("elrivia-mod-maps"));
            Assert.Equal(sort + 36, Header("elrivia-mod-notes").anchoredPosition.x);
            // Notes is removed as well, so later tests start without extra header buttons.
            Look.RemoveHeaderButton("notes");
            Run.Quit();
        }

        [Fact]
        public void With_Jewelcrafting_the_Synergies_button_takes_its_own_place_after_the_mods_buttons_and_AzuEPIs_icons()
        {
            // The same checks run once without and once with AzuEPI, each in its own session
            // followed by Fresh.
            foreach (string[] mods in new[] { new[] { "Jewelcrafting" }, new[] { "Jewelcrafting", "AzuExtendedPlayerInventory" } })
            {
                try
                {
                    AchievementsToEquipmentTests.Enter(out _, mods);
                    int maps = 0, notes = 0;
                    Look.AddHeaderButton("maps", Icon(), "Maps", "Opens the maps", () => maps++, 1, null);
                    Look.AddHeaderButton("notes", Icon(), "Notes", "Opens the notes", () => notes++, 2, null);
                    GameHost.OpenInventory(); Host.Frame(10);
                    // One row, left to right, none covering the next.
                    RectTransform[] row = Header("JJP_Synergies").parent.Cast<RectTransform>()
                        .Where(t => t.name.StartsWith("elrivia-") || t.name == "JJP_Synergies").OrderBy(t => t.anchoredPosition.x).ToArray();
                    // Sorted by x, each button has to start at or after the previous button's
                    // start plus its width, and a failure names the pair that overlaps.
                    for (int i = 1; i < row.Length; i++)
                        Assert.True(row[i].anchoredPosition.x >= row[i - 1].anchoredPosition.x + row[i - 1].sizeDelta.x, row[i - 1].name + " covers " + row[i].name);
                    AchievementsToEquipmentTests.Click(Header("elrivia-mod-notes"));
                    AchievementsToEquipmentTests.Click(Header("elrivia-mod-maps"));
                    Assert.Equal((1, 1), (maps, notes));
                    // The Synergies button opens its own view and leaves both mod counters as they
                    // were.
                    AchievementsToEquipmentTests.Click(Header("JJP_Synergies"));
                    Assert.True(((Jewelcrafting.Synergy.DisplaySynergyView)Jewelcrafting.Synergy.activeSynergyDisplay).synergyView.activeSelf);
                    Assert.Equal((1, 1), (maps, notes));
                    Look.RemoveHeaderButton("maps");
                    Look.RemoveHeaderButton("notes");
                    Run.Quit();
                }
                // the next session looks for its own mods again
                finally { AchievementsToEquipmentTests.Fresh(); }
            }
        }

        // What the crafting panel counts of the 30 wood a club takes.
        static string[] Wood(Player p)
        {
            // The club's recipe asks for 30 wood, so its count reads as a number over 30.
            AchievementsToEquipmentTests.Recipe(p, "Club", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Clubs, "Wood", 30);
            GameHost.OpenInventory(); Host.Frame(10);
            // Only texts ending in "/30" are kept, which is the wood count the crafting panel
            // shows.
            return InventoryGui.instance.m_crafting.GetComponentsInChildren<TMPro.TMP_Text>().Select(t => t.text).Where(t => t.EndsWith("/30")).ToArray();
        }

        [Fact]
        public void Dverger_storage_counts_in_recipes_only_with_the_mod_and_no_warning_without_it()
        {
            // Whether the mod is there is read once a process; a new game reads it afresh.
            var installed = typeof(DvergrAutomation).GetField("installed", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            // Without the mod, only the 20 wood within reach is counted, and nothing about that
            // mod is written to the log.
            Player p = AchievementsToEquipmentTests.Enter(out _);
            Assert.Contains("20/30", Wood(p));
            Assert.DoesNotContain(ManualLogSource.Lines, l => l.Contains("Dverger Automation"));
            Run.Quit();
            // Setting the flag to null rather than false marks it unread, so the next Enter checks
            // again.
            installed.SetValue(null, null);
            p = AchievementsToEquipmentTests.Enter(out Container chest, "DvergerAutomation");
            // A chest linked into its network, out of PriteVel's own chest range, holds 15 more.
            chest.transform.position = p.transform.position + Vector3.forward * 30f;
            // A linked chest holding 15 more brings the count to 20 + 15 = 35.
            chest.GetInventory().AddItem("Wood", 15, 1, 0, 0L, "");
            Chainloader.PluginInfos[DvergrAutomation.Guid].Instance.GetType().Assembly.GetType("DvergerAutomation.ContainerNetwork")
                .GetMethod("Link").Invoke(null, new object[] { chest });
            Assert.Contains("35/30", Wood(p));
            Run.Quit();
            // The flag is cleared again so a later session does not keep this session's answer.
            installed.SetValue(null, null);
        }
    }
}
