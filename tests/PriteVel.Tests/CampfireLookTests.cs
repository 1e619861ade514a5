/*
 * Drives the Campfire new-character view and the title popups end to end, through simulated clicks
 * at screen positions using the helpers in CampfireScreenTests, then checks the game's own state
 * instead of the screen's. The first test reads the spawned player's ZDO and a private
 * VisEquipment field. The second reads the popup's widgets and colours. Each test starts with
 * Title, which loads the game and waits for the title screen, and ends with Run.Quit.
 */
using System.Linq;
using Elrivia.Campfire;
using HarmonyLib;
using PriteVel.Example;
using TMPro;
using UnityEngine;
using Xunit;

namespace PriteVel.Tests
{
    // The look picked on the Campfire new-character view, on the character who enters the world; the popups on the title
    // after a join the server turned down.
    public class CampfireLookTests
    {
        /// <summary>
        /// Read again on every access, so it follows CharScreen.Root even after the screen has been
        /// rebuilt.
        /// </summary>
        static Transform Screen => CharScreen.Root;

        static void ClickLabel(Transform root, string label) => CampfireScreenTests.Click(CampfireScreenTests.Control(root, label));

        [Fact]
        public void Campfire_new_character_enters_the_world_with_the_body_and_hair_picked()
        {
            CampfireScreenTests.Title("Tester");
            ClickLabel(Screen, "+ New character");
            var view = Screen.parent.Find("NewCharacter");
            ClickLabel(view, "Female");
            var hairRow = CampfireScreenTests.Control(view, "HAIR").transform;
            // Cast<Transform> walks only the row's direct children, and Last picks the final one
            // named Secondary.
            CampfireScreenTests.Click(hairRow.Cast<Transform>().Last(t => t.name == "Secondary").gameObject);   // the right arrow
            Assert.Contains(Localization.instance.Localize("$hair_long1"), CampfireScreenTests.Texts(hairRow));
            view.Find("name").GetComponentInChildren<TMP_InputField>().text = "Sigrid";
            ClickLabel(view, "Create");
            ClickLabel(Screen, "+ New world");
            Screen.Find("dialog/Panel/Body").GetComponentInChildren<TMP_InputField>().text = "Midgard";
            ClickLabel(Screen.Find("dialog/Panel/Foot"), "Create");
            ClickLabel(Screen.Find("right/list/Content/sigrid"), "Sigrid");
            ClickLabel(Screen, "Enter world");
            // Three frames let the world load far enough that Player.m_localPlayer is set.
            Host.Frame(3);
            var player = Player.m_localPlayer;
            Assert.Equal("Sigrid", player.GetPlayerName());
            // The Female button picked above is expected to show up as model index 1 in the
            // player's networked data.
            Assert.Equal(1, player.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_modelIndex));
            // Traverse reads the private field, so the hair is checked where the game's equipment
            // keeps it, not on the view.
            Assert.Equal("Hair2", Traverse.Create(player.GetComponent<VisEquipment>()).Field("m_hairItem").GetValue<string>());
            Run.Quit();
        }

        [Fact]
        public void Popups_pushed_on_a_failed_join_are_styled_and_closed_with_Ok_one_by_one()
        {
            CampfireScreenTests.Title("Tester");
            GameHost.AddServer("127.0.0.1:2457", "secret1");
            GameHost.JoinServer("tester", "127.0.0.1:2457");
            Host.Frame(3);   // the server asks for its password
            var field = GameObject.Find("CampfirePasswordCanvas").GetComponentInChildren<TMP_InputField>();
            field.text = "wrong";
            field.onSubmit.Invoke(field.text);   // the server turns it down: back to the title, which tells why
            // The rejected join tears the scene down, so the test first waits for a new
            // FejdStartup and then gives the popup three more frames to appear.
            Host.FrameUntil(() => FejdStartup.instance != null);
            Host.Frame(3);
            var popup = GameObject.Find("UnifiedPopup").transform.Find("PopupBlockingBackground/Popup");
            var ok = popup.Find("ButtonOk").gameObject;
            Color accent = Theme.C(Plugin.Instance.ThemeData.accent);
            Assert.Equal(Localization.instance.Localize("$menu_connectionfailed"), CampfireScreenTests.Texts(popup)[0]);
            Assert.Equal(accent, ok.GetComponent<UnityEngine.UI.Image>().color);
            // Pushed on top of the game's popup, this one must take the same accent button and
            // divider line.
            UnifiedPopup.Push("Mod update", "A newer version is out.");   // a mod's popup after the game's
            Assert.Equal(new[] { "Mod update", "A newer version is out.", "Ok" }, CampfireScreenTests.Texts(popup));
            Assert.Equal(accent, ok.GetComponent<UnityEngine.UI.Image>().color);
            Assert.NotNull(popup.Find("elrivia-line"));
            // Click returns what the pointer hit, so equality proves the Ok button itself took the
            // click. The newest popup closes first and uncovers the game's message.
            Assert.Equal(ok, CampfireScreenTests.Click(ok));
            Assert.Equal(Localization.instance.Localize("$menu_connectionfailed"), CampfireScreenTests.Texts(popup)[0]);
            // The second Ok empties the stack, and only then does the popup object go inactive.
            Assert.Equal(ok, CampfireScreenTests.Click(ok));
            Assert.False(popup.gameObject.activeInHierarchy);
            Run.Quit();
        }
    }
}
