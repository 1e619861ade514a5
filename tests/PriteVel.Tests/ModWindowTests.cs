using System.Linq;
using Jewelcrafting;
using PriteVel.Example;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace PriteVel.Tests
{
    // The other mods' windows, each with its stand-in loaded by name as the example host does.
    public class ModWindowTests
    {
        [Fact]
        public void EpicLoot_enchanting_table_opens_with_panel_tabs_and_buttons_restyled_and_the_tabs_centred_and_each_tab_clicked_shows_its_panel()
        {
            Player p = AchievementsToEquipmentTests.Enter(out _, "EpicLoot");
            // The table component is looked up by its assembly-qualified name, so no compile-time
            // reference to that mod is needed. If the assembly is not loaded, Type.GetType yields
            // null and AddComponent fails on this line.
            var table = (Interactable)new GameObject("piece_enchanting_table")
                .AddComponent(System.Type.GetType("EpicLoot_UnityLib.EnchantingTable, EpicLoot"));
            Assert.True(table.Interact(p, false, false));
            // Half a second of frames lets the window open and the restyle pass run before
            // anything is read.
            Host.FrameFor(0.5f);
            Transform panel = InventoryGui.instance.transform.parent.Find("EnchantingTableUI/Panel");
            ThemeData t = Plugin.Instance.ThemeData;
            Color glass = Theme.C(t.glass);
            // The panel keeps the theme's glass RGB but takes a fixed alpha of 0.97.
            Assert.Equal(new Color(glass.r, glass.g, glass.b, 0.97f), panel.GetComponent<Image>().color);
            // Only the absence of the stock wood sprite is checked, not which sprite replaced it.
            Assert.NotEqual("woodpanel_512x512", panel.GetComponent<Image>().sprite.name);
            var tabs = panel.Find("Tabs").GetComponent<VerticalLayoutGroup>();
            Assert.Equal(TextAnchor.MiddleCenter, tabs.childAlignment);
            Assert.Equal(10f, tabs.spacing);
            // The open tab is lit toward the accent, the others are clear.
            Assert.Equal(Color.Lerp(Theme.C(t.raised), Theme.C(t.accent), 0.22f), tabs.transform.GetChild(0).GetComponent<Image>().color);
            Assert.Equal(0f, tabs.transform.GetChild(1).GetComponent<Image>().color.a);
            // The sacrifice panel's main button stands for the restyled buttons: it takes the
            // raised colour and loses the stock button sprite.
            Image button = panel.Find("SacrificePanel/MainButton").GetComponent<Image>();
            Assert.Equal(Theme.C(t.raised), button.color);
            Assert.NotEqual("button", button.sprite.name);
            // A click on each tab, last to first, shows that tab's panel alone.
            foreach (Transform tab in tabs.transform.Cast<Transform>().Reverse())
            {
                AchievementsToEquipmentTests.Click(tab);
                // Going last to first means the first click lands on a tab other than the one
                // already lit, so every click really switches panels. Single fails if no child
                // ending in "Panel" is active or if more than one is.
                Assert.Equal(tab.name + "Panel", panel.Cast<Transform>().Single(c => c.name.EndsWith("Panel") && c.gameObject.activeSelf).name);
            }
            Run.Quit();
        }

        [Fact]
        public void Jewelcrafting_gemcutter_list_narrows_by_tier_chip_socket_tab_and_gems_chip()
        {
            Player p = AchievementsToEquipmentTests.Enter(UpdateWizard.Path.Keep, out _, "Jewelcrafting");
            var cutter = WorldSession.Spawn("op_transmution_table", p.transform.position + Vector3.forward).GetComponent<CraftingStation>();
            // Only recipes whose station's m_name matches the cutter's are taught, so the list
            // holds the cutter's recipes alone.
            foreach (Recipe r in ObjectDB.instance.m_recipes.Where(r => r.m_craftingStation != null && r.m_craftingStation.m_name == cutter.m_name))
                p.AddKnownRecipe(r);
            AchievementsToEquipmentTests.Give(p.GetInventory(), "SwordIron", 1, 0, 1, 1, type: ItemDrop.ItemData.ItemType.OneHandedWeapon);
            AchievementsToEquipmentTests.Give(p.GetInventory(), "JC_Necklace_Red", 1, 1, 1, 1);
            Assert.True(cutter.Interact(p, false, false));
            // The station is opened first, then the inventory, and ten frames let the list and its
            // chips build.
            GameHost.OpenInventory(); Host.Frame(10);
            // The finally block clears CraftFilter's static Cat and Sub. Without it, a failed
            // assertion would leave a filter selected for the next test in the same process.
            try
            {
                AchievementsToEquipmentTests.Click(AchievementsToEquipmentTests.Chip("Shards"));
                Assert.Equal(7, AchievementsToEquipmentTests.Listed().Count(n => n.EndsWith(" shard")));
                // The count being 7 both for shard names and for the whole list shows that the
                // Shards chip lists shards and nothing else.
                Assert.Equal(7, AchievementsToEquipmentTests.Listed().Length);
                AchievementsToEquipmentTests.Click(AchievementsToEquipmentTests.Chip("Perfect"));
                Assert.Equal(7, AchievementsToEquipmentTests.Listed().Count(n => n.StartsWith("Perfect ")));
                // The same pair of counts shows that the Perfect chip lists only the seven Perfect
                // entries.
                Assert.Equal(7, AchievementsToEquipmentTests.Listed().Length);
                // The socket tab lists the gear that can take a socket, and its chips narrow that.
                AchievementsToEquipmentTests.Click(GemStones.AddSocketAddingTab.tab);
                Assert.Equal(new[] { "[item_swordiron]", "Red necklace" }, AchievementsToEquipmentTests.Listed());
                AchievementsToEquipmentTests.Click(AchievementsToEquipmentTests.Chip("Weapons"));
                // The Weapons chip drops the necklace and keeps only the one-handed sword.
                Assert.Equal(new[] { "[item_swordiron]" }, AchievementsToEquipmentTests.Listed());
                // Without the tier row, the Craft tab has the Gems chip, which leaves the jewellery out.
                Extras.JewelGemTiers.Value = false;
                AchievementsToEquipmentTests.Click(InventoryGui.instance.m_tabCraft.transform);
                AchievementsToEquipmentTests.Click(AchievementsToEquipmentTests.Chip("All"));
                Assert.Contains("Red necklace", AchievementsToEquipmentTests.Listed());
                AchievementsToEquipmentTests.Click(AchievementsToEquipmentTests.Chip("Gems"));
                Assert.DoesNotContain("Red necklace", AchievementsToEquipmentTests.Listed());
                // With the Gems chip only 7 * 4 rows remain.
                Assert.Equal(7 * 4, AchievementsToEquipmentTests.Listed().Length);
            }
            finally { CraftFilter.Cat = 0; CraftFilter.Sub = null; }
            Run.Quit();
        }

        // ModSkins hooks the mods once per game process, and the process here outlives a session:
        // each session that installs one of them starts unhooked, as a fresh game does.
        static Player EnterWith(string mod)
        {
            // Clears ModSkins' private static ready flag by reflection. The field is matched by
            // name as a string, so renaming it makes GetField return null and this line throw.
            typeof(ModSkins).GetField("ready", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).SetValue(null, false);
            return AchievementsToEquipmentTests.Enter(UpdateWizard.Path.Keep, out _, mod);
        }

        // A trader beside the player, with a club to sell; the store opens as the player uses the trader.
        static Transform OpenStore(Player p, string trader, string window)
        {
            var t = new GameObject(trader).AddComponent<Trader>();
            t.m_name = trader;
            t.transform.position = p.transform.position + Vector3.forward;
            // An earlier store opening in the same test has already registered Club, so the
            // scene's prefab is reused rather than added twice.
            var club = ZNetScene.instance.GetPrefab("Club") ?? WorldSession.AddItemPrefab("Club", "$item_club", ItemDrop.ItemData.ItemType.OneHandedWeapon);
            // The trader gets a single club at a price of 30, so the store has one row to style.
            t.m_items.Add(new Trader.TradeItem { m_prefab = club.GetComponent<ItemDrop>(), m_price = 30 });
            // Two frames let the new trader start before the player uses it.
            Host.Frame(2);
            AchievementsToEquipmentTests.Use(p, t.gameObject, false);
            Assert.False(EsToPinsTests.Logged("failed (reported once)"));
            // Returns null when StoreGui has no child of that name; the caller's next Find then
            // throws.
            return StoreGui.instance.transform.Find(window);
        }

        // The wood art on a carved card's fill, and the card's own line hidden.
        static bool Wooden(Transform owner) =>
            Art.Wears(owner.Find("ElriviaCard/Fill").GetComponent<Image>()) && owner.Find("ElriviaCard").GetComponent<Image>().color.a == 0f;

        /// <summary>
        /// Horizontal distance in world units between two UI rects. GetWorldCorners fills
        /// bottom-left, top-left, top-right, bottom-right, so a[2].x is the left rect's right edge
        /// and b[0].x the right rect's left edge. A negative result means the rects overlap. Both
        /// arguments must be RectTransforms, or the casts throw.
        /// </summary>
        static float Gap(Transform left, Transform right)
        {
            var a = new Vector3[4]; var b = new Vector3[4];
            ((RectTransform)left).GetWorldCorners(a);
            ((RectTransform)right).GetWorldCorners(b);
            return b[0].x - a[2].x;
        }

        [Fact]
        public void BetterTraders_trader_window_opens_in_wood_and_plain_with_the_setting_off()
        {
            Player p = EnterWith("BetterTraders");
            Transform window = OpenStore(p, "Haldor", "BetterTraders_Window");
            Transform buy = window.Find("BuyPanel");
            Assert.True(Wooden(buy));
            Assert.True(Wooden(window.Find("SellPanel")));
            Assert.True(Wooden(buy.Find("Row")));
            Assert.True(Wooden(buy.Find("BuyButton")));
            Assert.True(Wooden(window.Find("ItemTooltip")));
            Assert.True(Art.Wears(window.Find("CloseButton").GetComponent<Image>()));
            Assert.NotNull(window.Find("CloseButton/Text/elrivia-text"));
            // With the wood look on, the buy and sell panels stand 10 plus Art.FrameSpread apart,
            // compared to three decimals. With the look off, the gap below falls back to 10.
            Assert.Equal(10f + Art.FrameSpread, Gap(buy, window.Find("SellPanel")), 3);
            GameHost.CloseStore();
            // The setting changes while the store is closed, so the second opening styles the
            // window afresh.
            Extras.BetterTradersLook.Value = false;
            window = OpenStore(p, "Haldor", "BetterTraders_Window");
            Assert.False(Art.Wears(window.Find("BuyPanel/ElriviaCard/Fill").GetComponent<Image>()));
            Assert.False(Art.Wears(window.Find("CloseButton").GetComponent<Image>()));
            Assert.Equal(10f, Gap(window.Find("BuyPanel"), window.Find("SellPanel")), 3);
            Run.Quit();
        }

        [Fact]
        public void TreasureMaps_hildir_map_window_opens_in_wood_and_plain_with_the_setting_off()
        {
            Player p = EnterWith("TreasureMaps");
            Transform window = OpenStore(p, "$npc_hildir", "TreasureMaps_HildirMapPanel");
            Assert.True(Wooden(window));
            Assert.True(Wooden(window.Find("Row")));
            Assert.True(Art.Wears(window.Find("Row/BuyButton").GetComponent<Image>()));
            Assert.True(Wooden(window.Find("CloseButton")));
            Assert.True(Wooden(window.Find("MapTooltip")));
            Assert.NotNull(window.Find("Heading/elrivia-text"));
            // The map window sits 8 units to the right of the store's root panel, widened by the
            // frame spread when it is wooden.
            Assert.Equal(8f + Art.FrameSpread, Gap(StoreGui.instance.m_rootPanel.transform, window), 3);
            GameHost.CloseStore();
            Extras.TreasureMapsLook.Value = false;
            window = OpenStore(p, "$npc_hildir", "TreasureMaps_HildirMapPanel");
            Assert.False(Art.Wears(window.Find("ElriviaCard/Fill").GetComponent<Image>()));
            Assert.False(Art.Wears(window.Find("Row/BuyButton").GetComponent<Image>()));
            Assert.Equal(8f, Gap(StoreGui.instance.m_rootPanel.transform, window), 3);
            Run.Quit();
        }
    }
}
