/*
 * Drives the Campfire title screen by clicks, typed fields and frame steps, then checks what the
 * game, the profiles and the save folders hold afterwards. Each test builds the screen with Title
 * and finds controls by label or by hierarchy path under CharScreen.Root. It ends with Run.Quit,
 * whose returned log some tests search. Every helper starts from that one root, so they work only
 * while the character screen exists. FillAndPress depends on the order of the open dialog's input
 * fields. Work that finishes off the main thread is awaited with Until, which steps frames for up
 * to five seconds.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Elrivia.Campfire;
using PriteVel.Example;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace PriteVel.Tests
{
    // The Campfire title screen as a user meets it: the chosen character, its messages, and the game's parts its jobs start from.
    public class CampfireTests
    {
        /// <summary>
        /// Every path lookup below starts here, so paths such as "left/tabs/Seg" are relative to
        /// the character screen's root.
        /// </summary>
        static Transform Screen => CharScreen.Root;

        /// <summary>
        /// Returns the FejdStartup that CampfireScreenTests.Title sets up with these character
        /// names. Tests that need the game's own panels keep it.
        /// </summary>
        static FejdStartup Title(params string[] characters) => CampfireScreenTests.Title(characters);

        /// <summary>
        /// Clicks the control that Control finds for the label inside root. Where a label appears
        /// more than once, callers narrow root to the part they mean.
        /// </summary>
        static void ClickLabel(Transform root, string label) => CampfireScreenTests.Click(CampfireScreenTests.Control(root, label));

        /// <summary>
        /// Collects the strings shown under t. Every Contains and StartsWith check on what the user
        /// reads goes through this.
        /// </summary>
        static string[] Texts(Transform t) => CampfireScreenTests.Texts(t);

        // Fills the open dialog's fields in order and presses its button.
        static void FillAndPress(string button, params string[] fields)
        {
            // Inactive fields are included and hierarchy order is kept, so fields[0] lands in the
            // dialog's first input.
            var inputs = Screen.Find("dialog/Panel/Body").GetComponentsInChildren<TMP_InputField>(true);
            // Callers pass no more values than the dialog has inputs.
            for (int i = 0; i < fields.Length; i++) inputs[i].text = fields[i];
            // The button is sought only in the dialog's foot, so a matching label elsewhere on the
            // screen is never clicked.
            ClickLabel(Screen.Find("dialog/Panel/Foot"), button);
        }

        static void NewWorld(string name)
        {
            ClickLabel(Screen, "+ New world");
            // The new-world dialog takes the name first, then the seed; every world made here gets
            // the same seed.
            FillAndPress("Create", name, "seed1");
        }

        static void AddFavourite(string address)
        {
            // AddFavourite relies on the third tab of the left segment being the list where "+
            // Add" takes a server address.
            CampfireScreenTests.Click(Screen.Find("left/tabs/Seg").GetChild(2).gameObject);
            ClickLabel(Screen, "+ Add");
            FillAndPress("Add", address);
        }

        // The loading bar's stage line, as shown now.
        static string Stage() => Texts(GameObject.Find("CampfireLoadBar").transform).FirstOrDefault(t => t.StartsWith("Tester · "));

        // Frames run until the condition holds (work on a worker thread finishes on a frame after it is done).
        static void Until(System.Func<bool> done) => Assert.True(System.Threading.SpinWait.SpinUntil(() => { Host.Frame(); return done(); }, 5000));

        /// <summary>
        /// Two characters exist and Bob is not the first, so the click on his row, not a default,
        /// decides who enters.
        /// </summary>
        [Fact]
        public void Campfire_the_character_picked_at_the_fire_enters_the_world()
        {
            Title("Ann", "Bob");
            NewWorld("Midgard");
            // Bob's row is named "bob", the same lowercase form as his profile's file name checked
            // below.
            ClickLabel(Screen.Find("right/list/Content/bob"), "Bob");
            ClickLabel(Screen, "Enter world");
            Host.Frame(3);
            Assert.Equal("Bob", Player.m_localPlayer.GetPlayerName());
            GameHost.LeaveWorld();
            // Leaving the world must add, rename or drop no profile: exactly ann and bob remain.
            // They are sorted so the listing's own order does not matter.
            Assert.Equal(new[] { "ann", "bob" }, SaveSystem.GetAllPlayerProfiles().Select(p => p.GetFilename()).OrderBy(n => n).ToArray());
            // Only Bob played, so his profile is the one that must hold a logout point.
            Assert.True(SaveSystem.GetAllPlayerProfiles().Single(p => p.GetFilename() == "bob").HaveLogoutPoint());
            Run.Quit();
        }

        [Fact]
        public void Campfire_name_errors_show_on_the_new_character_view_and_go_with_it()
        {
            Title("Ann");
            ClickLabel(Screen, "+ New character");
            // The new-character view is a sibling of the screen under its parent, not a child, so
            // it is looked up from Screen.parent.
            var view = Screen.parent.Find("NewCharacter");
            var name = view.Find("name").GetComponentInChildren<TMP_InputField>();
            name.text = "Al";
            name.onSubmit.Invoke(name.text);   // Enter in the field
            Host.Frame(2);
            // A two-letter name is refused as soon as it is submitted.
            Assert.Contains("The name needs 3 or more letters", Texts(view));
            name.text = "ann";
            ClickLabel(view, "Create");
            // ann differs from the existing Ann only in case and is still refused, so the
            // duplicate check ignores case.
            Assert.Contains("There is already a character called ann", Texts(view));
            ClickLabel(view, "Cancel");
            Host.Frame(2);
            Assert.True(CharScreen.Visible);
            // After Cancel the character screen is back, and the duplicate-name error has not
            // followed it there.
            Assert.DoesNotContain(Texts(Screen), t => t.StartsWith("There is already"));
            Run.Quit();
        }

        [Fact]
        public void Campfire_saved_world_modifiers_tag_the_world_at_once()
        {
            Title("Tester");
            NewWorld("Midgard");
            ClickLabel(Screen, "Modifiers");
            var win = Screen.Find("mods");
            // pHard is found by name among all the window's descendants, however deep its layout
            // nests it.
            CampfireScreenTests.Click(win.GetComponentsInChildren<Transform>().First(t => t.name == "pHard").gameObject);
            ClickLabel(win, "Save");
            // The world's row in the left list shows "Custom · " straight after Save, without
            // reopening the screen.
            Assert.Contains(Texts(Screen.Find("left/list")), t => t.StartsWith("Custom · "));
            Run.Quit();
        }

        [Fact]
        public void Campfire_saves_window_repaints_the_backups_once_the_work_is_done()
        {
            Title("Tester");
            string dir = SaveSystem.GetSaveDirectory(SaveDataType.Character);
            // A copy of the character file under a backup-style name gives the saves window
            // exactly one backup to count.
            File.Copy(Path.Combine(dir, "tester.fch"), Path.Combine(dir, "tester_backup_auto-20240101.fch"));
            Click(Screen.Find("right/actions").GetChild(1).gameObject);   // the Saves button (an icon)
            var list = Screen.Find("saves/Panel/Body/list");
            // The backup count appears only once background work is done, so frames are stepped
            // until "1 backup" shows.
            Until(() => Texts(list).Contains("1 backup"));
            Open(list);
            ClickLabel(Card(list), "Delete");   // the backup's
            // This second Delete is the confirmation dialog's, taken from its foot.
            ClickLabel(Screen.Find("dialog/Panel/Foot"), "Delete");
            // The card is painted anew after the deletion, so Card and Texts look it up again
            // rather than holding the old one.
            Until(() => Texts(list).Contains("0 backups"));
            var log = Run.Quit();
            // The log holds no "Collection was modified" error, the .NET message for a list
            // changed while it is enumerated.
            Assert.DoesNotContain(log, l => l.Contains("Collection was modified"));
        }

        /// <summary>
        /// The same click as CampfireScreenTests.Click, kept short for this class.
        /// </summary>
        static GameObject Click(GameObject g) => CampfireScreenTests.Click(g);

        // Tester's card in the saves window (painted anew after each change).
        static Transform Card(Transform list) => list.GetComponentsInChildren<Transform>().First(t => t.name == "tester");

        // Opens the card by its head, unless it stays open from before.
        static void Open(Transform list)
        {
            // "Open folder" shows only in an opened card, so its presence means the head is not
            // clicked again.
            if (!Texts(Card(list)).Contains("Open folder")) CampfireScreenTests.Click(Card(list).Find("head").gameObject);
        }

        [Fact]
        public void Campfire_join_asks_the_servers_password_in_its_prompt_through_the_loading_stages()
        {
            Title("Tester");
            // The server is registered with its password and world name, then saved as a favourite
            // so Join server has an address.
            GameHost.AddServer("127.0.0.1:2457", "secret1", "Ashlands");
            AddFavourite("127.0.0.1:2457");
            // Clicking at the control's centre through EventSystem sends a pointer event as a
            // user's click would, rather than invoking the button.
            EventSystem.Click(CampfireScreenTests.Mid(CampfireScreenTests.Control(Screen, "Join server")));
            var seen = new List<string>();
            // Three frames of stages are recorded, and the password prompt must exist by their
            // end.
            for (int i = 0; i < 3; i++) { Host.Frame(); seen.Add(Stage()); }
            var prompt = GameObject.Find("CampfirePasswordCanvas").transform;
            Assert.Contains("Enter password", Texts(prompt));
            var field = prompt.GetComponentInChildren<TMP_InputField>();
            field.text = "secret1";
            field.onSubmit.Invoke(field.text);   // Enter in the field
            // The seen.Count limit stops the loop after twenty recorded frames if the player never
            // spawns.
            while (Player.m_localPlayer == null && seen.Count < 20) { Host.Frame(); seen.Add(Stage()); }
            // Frames with no bar and the Ready line are dropped, and Distinct folds repeats, so
            // the check is on the order of the stages alone.
            Assert.Equal(new[] { "Tester · Connecting…", "Tester · Waiting for the password", "Tester · Receiving the world…", "Tester · Drawing the map…" },
                seen.Where(s => s != null && !s.StartsWith("Tester · Ready")).Distinct().ToArray());
            // The world name comes from the server added above, so the client joined that server.
            Assert.Equal("Ashlands", ZNet.World.m_name);
            Assert.Equal("Tester", Player.m_localPlayer.GetPlayerName());
            Run.Quit();
        }

        [Fact]
        public void Campfire_a_saved_password_the_server_turns_down_is_forgotten()
        {
            var f = Title("Tester");
            Steamworks.SteamAPI.Init();   // the password store's key needs the Steam account
            GameHost.AddServer("127.0.0.1:2457", "secret1");
            AddFavourite("127.0.0.1:2457");
            Passwords.Set("127.0.0.1:2457", "oldpass");   // kept from an earlier visit, before the server's password changed
            ClickLabel(Screen, "Join server");
            Host.Frame(3);
            // After three frames the join has failed. No local player exists, and the stored
            // password for that address is gone.
            Assert.Null(Player.m_localPlayer);
            Assert.Null(Passwords.Get("127.0.0.1:2457"));
            // Back on the title screen, the fire tells why.
            FejdStartup.instance.OnStartGame();
            Host.Frame(2);
            // The toast, not a dialog, carries the message about the forgotten password.
            Assert.Contains("The saved password was wrong and has been forgotten", Texts(Screen.Find("toast")));
            Run.Quit();
        }

        [Fact]
        public void Campfire_saves_window_moves_a_save_to_the_cloud_and_back_with_backups()
        {
            Title("Tester");
            Steamworks.SteamAPI.Init();   // Steam's cloud
            Click(Screen.Find("right/actions").GetChild(1).gameObject);
            var body = Screen.Find("saves/Panel/Body");
            // Cards are painted after background work, so frames run until one shows a "Local · "
            // line.
            Until(() => Texts(body).Any(t => t.StartsWith("Local · ")));
            // With nothing in the cloud yet, the hint reads 0 B used out of 100.0 MB.
            Assert.Contains(Texts(body.Find("hint")), t => t.StartsWith("Cloud 0 B of 100.0 MB"));
            var list = body.Find("list");
            Open(list);
            ClickLabel(Card(list), "Move to cloud");
            Until(() => Texts(body).Any(t => t.StartsWith("Cloud · ")));
            // Once the save is in the cloud, the hint no longer reports 0 B used.
            Assert.DoesNotContain(Texts(body.Find("hint")), t => t.StartsWith("Cloud 0 B"));
            ClickLabel(Card(list), "Move to local");
            Until(() => Texts(body).Any(t => t.StartsWith("Local · ")));
            // Each move leaves a backup folder with "-move-" in its name under SaveBackup.Root, so
            // the round trip leaves two.
            Assert.Equal(2, Directory.GetDirectories(SaveBackup.Root).Count(d => d.Contains("-move-")));
            Run.Quit();
        }

        [Fact]
        public void Campfire_server_browser_restyles_the_games_tabs_and_search_field()
        {
            var f = Title("Tester");
            // The third tab is chosen first, as in AddFavourite, since Find servers is looked for
            // there.
            CampfireScreenTests.Click(Screen.Find("left/tabs/Seg").GetChild(2).gameObject);
            ClickLabel(Screen, "Find servers");
            // Ten frames pass before the game's server list panel is inspected.
            Host.Frame(10);
            // m_serverListPanel belongs to the game, reached through the FejdStartup kept from
            // Title.
            var join = f.m_serverListPanel.transform;
            // Colours are looked up by name through CampfireUi.C: "dim" for the Friends tab's text
            // and "raised" for the Recent tab's background.
            Assert.Equal(CampfireUi.C("dim"), join.Find("ServerListTabFriends").GetComponentInChildren<TMP_Text>().color);
            Assert.Equal(CampfireUi.C("raised"), join.Find("ServerListTabRecent").GetComponent<UnityEngine.UI.Image>().color);
            Assert.Equal("Search servers", join.Find("FilterField/Text Area/Placeholder").GetComponent<TMP_Text>().text);
            Run.Quit();
        }

        [Fact]
        public void Campfire_server_browser_rows_lie_as_strips_light_pick_filter_and_join_the_picked_server()
        {
            var f = Title("Tester");
            GameHost.AddServer("127.0.0.1:2457", "secret1", "Ashlands");
            AddFavourite("127.0.0.1:2457");
            // Only the first address has a server behind it, and the two rows differ in a way the
            // filter can tell apart.
            AddFavourite("127.0.0.1:2458");
            ClickLabel(Screen, "Find servers");
            Host.Frame(10);
            var join = f.m_serverListPanel.transform;
            // Only active children count as rows, so hidden rows never reach Names.
            Transform[] Rows() => join.GetComponent<ServerListGui>().m_serverListRoot.Cast<Transform>().Where(r => r.gameObject.activeSelf).ToArray();
            string[] Names() => Rows().Select(r => r.Find("name").GetComponent<TMP_Text>().text).ToArray();
            Assert.Equal(new[] { "127.0.0.1:2457", "127.0.0.1:2458" }, Names());
            var rows = Rows();
            var list = new Vector3[4]; var a = new Vector3[4]; var b = new Vector3[4];
            ((RectTransform)join.Find("ServerList")).GetWorldCorners(list);
            ((RectTransform)rows[0]).GetWorldCorners(a); ((RectTransform)rows[1]).GetWorldCorners(b);
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right. Index 0
            // therefore gives the left edge, and index 2 gives the right edge and top.
            Assert.Equal((list[0].x, list[2].x, list[2].y), (a[0].x, a[2].x, a[2].y));   // across the list, from its top
            // The first row's bottom equals the second row's top, so rows stack with no gap.
            Assert.Equal(a[0].y, b[2].y);   // the next one under it
            var name = rows[0].Find("name").gameObject;
            // The first raycast hit at the name's centre is the name itself, so nothing covers it.
            Assert.Equal(name, EventSystem.RaycastAt(CampfireScreenTests.Mid(name))[0].gameObject);   // drawn over its row
            Assert.Equal(CampfireUi.C("mute"), join.Find("Join/Text").GetComponent<TMP_Text>().color);   // greyed: no row picked

            CampfireScreenTests.Click(join.Find("FilterField").gameObject);
            // "2457" leaves one row, an added "x" matches none, and the backspace "\b" brings the
            // single row back.
            Input.Type("2457"); Host.Frame(10);
            Assert.Equal(new[] { "127.0.0.1:2457" }, Names());
            Input.Type("x"); Host.Frame(2);
            Assert.Empty(Names());
            Input.Type("\b"); Host.Frame(10);
            var row = Rows().Single();
            EventSystem.PointAt(CampfireScreenTests.Mid(row.gameObject)); Host.Frame(2);
            // The canvas renderer's colour is read, because a cross-fade tint lands there and not
            // on Image.color.
            Assert.Equal(CampfireUi.C("raised"), row.Find("bkg").GetComponent<UnityEngine.UI.Image>().canvasRenderer.GetColor());
            CampfireScreenTests.Click(row.gameObject); Host.Frame(10);
            Assert.True(row.Find("selected").gameObject.activeSelf);
            // Once a row is picked, the Join label turns from the mute colour to CampfireUi.Ink.
            Assert.Equal(CampfireUi.Ink, join.Find("Join/Text").GetComponent<TMP_Text>().color);
            CampfireScreenTests.Click(join.Find("Join").gameObject);
            // Waits up to ten frames for the password prompt's canvas to appear.
            Host.FrameUntil(() => GameObject.Find("CampfirePasswordCanvas") != null, 10);
            var prompt = GameObject.Find("CampfirePasswordCanvas").transform;
            Assert.Contains("The server asks for a password.", Texts(prompt));
            var field = prompt.GetComponentInChildren<TMP_InputField>();
            field.text = "secret1";
            field.onSubmit.Invoke(field.text);   // Enter in the field
            // Waits up to twenty frames for the joined player to spawn.
            Host.FrameUntil(() => Player.m_localPlayer != null, 20);
            Assert.Equal("Ashlands", ZNet.World.m_name);
            Run.Quit();
        }

        [Fact]
        public void Campfire_bundled_stays_off_when_the_standalone_mod_is_installed()
        {
            // The extra "Campfire" argument loads the standalone plugin as well, so the bundled
            // screen must stay off.
            Run.Load(false, "Campfire");
            Host.FrameUntil(() => FejdStartup.instance != null);
            Host.Frame(30);
            var f = FejdStartup.instance;
            GameHost.CreateCharacter("Tester");
            Host.Frame(5);
            // The game's own character panel stays active and the Campfire screen never shows.
            Assert.True(f.m_selectCharacterPanel.activeSelf);
            Assert.False(CharScreen.Visible);
            var log = Run.Quit();
            // The log gives the reason the bundled screen stayed off.
            Assert.Contains(log, l => l.Contains("the standalone Campfire plugin is installed"));
        }
    }
}
