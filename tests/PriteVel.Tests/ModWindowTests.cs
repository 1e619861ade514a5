using System.Linq;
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
        public void EpicLoot_enchanting_table_opens_with_panel_tabs_and_buttons_restyled_and_the_tabs_centred()
        {
            Player p = Jobs01Tests.Enter(out _, "EpicLoot");
            var table = (Interactable)new GameObject("piece_enchanting_table")
                .AddComponent(System.Type.GetType("EpicLoot_UnityLib.EnchantingTable, EpicLoot"));
            Assert.True(table.Interact(p, false, false));
            Host.FrameFor(0.5f);
            Transform panel = InventoryGui.instance.transform.parent.Find("EnchantingTableUI/Panel");
            ThemeData t = Plugin.Instance.ThemeData;
            Color glass = Theme.C(t.glass);
            Assert.Equal(new Color(glass.r, glass.g, glass.b, 0.97f), panel.GetComponent<Image>().color);
            Assert.NotEqual("woodpanel_512x512", panel.GetComponent<Image>().sprite.name);
            var tabs = panel.Find("Tabs").GetComponent<VerticalLayoutGroup>();
            Assert.Equal(TextAnchor.MiddleCenter, tabs.childAlignment);
            Assert.Equal(10f, tabs.spacing);
            // The open tab is lit toward the accent, the others are clear.
            Assert.Equal(Color.Lerp(Theme.C(t.raised), Theme.C(t.accent), 0.22f), tabs.transform.GetChild(0).GetComponent<Image>().color);
            Assert.Equal(0f, tabs.transform.GetChild(1).GetComponent<Image>().color.a);
            Image button = panel.Find("SacrificePanel/MainButton").GetComponent<Image>();
            Assert.Equal(Theme.C(t.raised), button.color);
            Assert.NotEqual("button", button.sprite.name);
            Run.Quit();
        }
    }
}
