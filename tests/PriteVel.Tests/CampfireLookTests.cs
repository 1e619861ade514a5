using System.Linq;
using Elrivia.Campfire;
using HarmonyLib;
using PriteVel.Example;
using TMPro;
using UnityEngine;
using Xunit;

namespace PriteVel.Tests
{
    // The look picked on the Campfire new-character view, on the character who enters the world.
    public class CampfireLookTests
    {
        static Transform Screen => CharScreen.Root;

        static void ClickLabel(Transform root, string label) => Jobs67Tests.Click(Jobs67Tests.Control(root, label));

        [Fact]
        public void Campfire_new_character_enters_the_world_with_the_body_and_hair_picked()
        {
            Jobs67Tests.Title("Tester");
            ClickLabel(Screen, "+ New character");
            var view = Screen.parent.Find("NewCharacter");
            ClickLabel(view, "Female");
            var hairRow = Jobs67Tests.Control(view, "HAIR").transform;
            Jobs67Tests.Click(hairRow.Cast<Transform>().Last(t => t.name == "Secondary").gameObject);   // the right arrow
            Assert.Contains(Localization.instance.Localize("$hair_long1"), Jobs67Tests.Texts(hairRow));
            view.Find("name").GetComponentInChildren<TMP_InputField>().text = "Sigrid";
            ClickLabel(view, "Create");
            ClickLabel(Screen, "+ New world");
            Screen.Find("dialog/Panel/Body").GetComponentInChildren<TMP_InputField>().text = "Midgard";
            ClickLabel(Screen.Find("dialog/Panel/Foot"), "Create");
            ClickLabel(Screen.Find("right/list/Content/sigrid"), "Sigrid");
            ClickLabel(Screen, "Enter world");
            Host.Frame(3);
            var player = Player.m_localPlayer;
            Assert.Equal("Sigrid", player.GetPlayerName());
            Assert.Equal(1, player.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_modelIndex));
            Assert.Equal("Hair2", Traverse.Create(player.GetComponent<VisEquipment>()).Field("m_hairItem").GetValue<string>());
            Run.Quit();
        }
    }
}
