using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace Elrivia.Campfire
{
    internal static class Module
    {
        internal const string StandaloneGuid = "elrivia.campfire";

        internal static bool On { get; private set; }
        internal static string Dir;

        internal static ConfigFile Config;
        internal static ConfigEntry<string> Order, Slots;
        internal static ConfigEntry<float> CamDistance;
        internal static ConfigEntry<string> LastTab, LastWorld, LastServer, LastCharacter;

        // What the start screen remembers between runs: the names the player last typed, and the two
        // switches. Plain strings on purpose - the files they name may have been deleted since.
        internal static ConfigEntry<bool> HostServer, Crossplay, Community, RememberPasswords;

        internal static ConfigEntry<bool> CharacterScreen, TitleParty, LoadingScreen;

        private static bool _reshow;

        internal static bool Screen => On && CharacterScreen.Value;

        internal static void Bind(ConfigFile c)
        {
            CharacterScreen = c.Bind("Start Screen", "CharacterScreen", true, "Campfire's character screen: your characters at the fire, their list on the right, worlds and servers on the left; off: Valheim's own character select (from the next time it opens).");
            TitleParty = c.Bind("Start Screen", "TitleParty", true, "Up to four of your characters stand at the fire on the title screen; off: Valheim's single character.");
            LoadingScreen = c.Bind("Start Screen", "LoadingScreen", true, "A loading bar with the world's name and stage, over one of Iron Gate's press-kit artworks; off: Valheim's own loading screen.");
            // Switching the screen off hands back to Valheim's select at once; switching it on
            // waits for the next opening.
            CharacterScreen.SettingChanged += (_, __) => { if (On && !CharacterScreen.Value) HandBack(); };
            TitleParty.SettingChanged      += (_, __) => { if (On) Fejd.TitleNow(); };
            LoadingScreen.SettingChanged   += (_, __) => { if (On && !LoadingScreen.Value) { LoadBar.Unload(); LoadingArt.Unload(); } };
        }

        // Whether the standalone mod with the same GUID is loaded.
        internal static bool Standalone => BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(StandaloneGuid, out var pi) && pi.Instance != null;

        internal static void Init(string dir)
        {
            Dir = dir;
            SaveBackup.DataDir = Application.persistentDataPath;
            Config = new ConfigFile(Path.Combine(BepInEx.Paths.ConfigPath, "elrivia.campfire.cfg"), true);
            Order = Config.Bind("Characters", "Order", "", "Character file names in list order (comma separated); the first four stand at the fire. Set by dragging cards or their up/down arrows.");
            Slots = Config.Bind("Characters", "Slots", "0,0; -1.7,1.4; -3.8,2.1; -5.6,0.4", "Where the four characters stand: metres right (+) / left (-) and away from the camera (+), relative to Valheim's own character spot. Ctrl+R in the menu re-reads this file.");
            CamDistance = Config.Bind("Characters", "CameraDistance", 0.85f, "Camera distance to the selected character, as a share of Valheim's own preview distance.");

            LastTab = Config.Bind("Remembered", "Tab", "worlds", "Worlds or servers: the tab the screen opens on (the last one you entered from).");
            LastWorld = Config.Bind("Remembered", "World", "", "File name of the last world you entered.");
            LastServer = Config.Bind("Remembered", "Server", "", "Address of the last server you joined.");
            LastCharacter = Config.Bind("Remembered", "Character", "", "File name of the last character you played.");
            HostServer = Config.Bind("Worlds", "HostServer", true, "Remembered 'Host server' switch.");
            Crossplay = Config.Bind("Worlds", "Crossplay", false, "Remembered 'Crossplay' switch.");
            RememberPasswords = Config.Bind("Servers", "RememberPasswords", true, "Remember server passwords (encrypted in Valheim's prefs) and fill them in when joining.");
            Community = Config.Bind("Worlds", "Community", false, "Remembered 'Community server' switch.");
            // Loaded while Valheim's character select is open: Tick swaps in our screen on its
            // first run.
            _reshow = FejdStartup.instance != null && FejdStartup.instance.m_selectCharacterPanel.activeSelf;
            On = true;
        }

        internal static void Tick()
        {
            if (!On) return;
            if (_reshow)
            {
                _reshow = false;
                var f = FejdStartup.instance;
                // Valheim's character select that was open at Init is replaced by ours, as long as
                // there are characters to show.
                if (CharacterScreen.Value && f != null && f.m_selectCharacterPanel.activeSelf && SaveSystem.GetAllPlayerProfiles().Count > 0)
                {
                    f.m_selectCharacterPanel.SetActive(false);
                    CharScreen.Show();
                }
            }
            Passwords.Tick();
            PasswordPrompt.Tick();
            LoadBar.Tick();
            if (NewCharView.Visible) { CharScreen.HideForeign(); NewCharView.Tick(); }
            Fejd.TitleTick();
            ServerBrowser.Tick();
            if (!CharScreen.Visible) return;
            // Ctrl+R re-reads the config file and re-places the party.
            if ((Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) && Input.GetKeyDown(KeyCode.R))
            {
                Config.Reload();
                Party.Rebuild();
                Log.Info("config re-read, party re-placed");
            }
            CharScreen.Tick();
        }

        // Back to Valheim's own character select.
        private static void HandBack()
        {
            var f = FejdStartup.instance;
            bool was = CharScreen.Visible || NewCharView.Visible;
            // Valheim's own new-character panel counts too. It is cancelled so the game returns to
            // its select state.
            bool onNew = NewCharView.Visible || (f != null && f.m_newCharacterPanel.activeSelf);
            NewCharView.Hide();
            if (onNew && f != null) f.OnNewCharacterCancel();
            CharScreen.Unload();
            // Valheim's select reappears only if ours was showing, so it does not pop up over the
            // title screen.
            if (was && f != null) f.m_selectCharacterPanel.SetActive(true);
        }

        internal static void Unload()
        {
            if (!On) return;
            // On drops first, so Tick and the setting handlers stop acting while the rest is taken
            // down.
            On = false;
            ServerBrowser.Restore();
            HandBack();
            PasswordPrompt.Unload(); LoadBar.Unload(); LoadingArt.Unload(); CampfireUi.Unload(); Config = null;
        }
    }

    // New character on Iron Gate's own panel (CampfireFejd.cs)
    // --------------------------------------------------------

    /// <summary>
    /// New character: Valheim's own panel is hidden behind a canvas group while this view shows,
    /// and the view's controls drive that panel's PlayerCustomizaton - the sex toggles, the hair
    /// and beard pickers and the three sliders - so Valheim's handlers re-dress the character.
    /// </summary>
    internal static class NewCharView
    {
        const float PW = 340f, PI = 308f;

        static PlayerCustomizaton Pc => Fejd.F.m_newCharacterPanel.GetComponentInChildren<PlayerCustomizaton>(true);
        static RectTransform _root, _panel, _sexBox, _beardRow;
        static readonly List<(RectTransform row, float h)> _rows = new List<(RectTransform, float)>();
        static bool _beardShown = true;
        static Slider _skin, _hairTone, _blond;
        static TMPro.TextMeshProUGUI _hair, _beard;
        static TMPro.TMP_InputField _name;
        static RectTransform _doneBox;
        internal static bool Visible => _root != null && _root.gameObject.activeSelf;

        internal static void Show()
        {
            // The party is cleared so the bodies do not stand behind the new character being made.
            Party.Clear();
            if (_root == null) Build();
            // Valheim's panel stays where it is: a hidden canvas group stops it drawing and taking
            // clicks.
            var cg = Fejd.F.m_newCharacterPanel.GetComponent<CanvasGroup>() ?? Fejd.F.m_newCharacterPanel.AddComponent<CanvasGroup>();
            // The panel stays active, so Valheim's customisation keeps running while it is
            // invisible and unclickable.
            cg.alpha = 0; cg.interactable = false; cg.blocksRaycasts = false;
            _root.gameObject.SetActive(true);
            _root.SetAsLastSibling();
            _name.text = "";
            var pc = Pc;
            // The view starts on whatever sex Valheim's female toggle holds.
            PaintSex(pc != null && pc.m_femaleToggle != null && pc.m_femaleToggle.isOn ? 1 : 0);
            if (pc != null)
            {
                // Without notify, these values are shown without being written back into Valheim's
                // customisation.
                _skin.SetValueWithoutNotify(pc.m_skinHue.value);
                _hairTone.SetValueWithoutNotify(pc.m_hairTone.value);
                _blond.SetValueWithoutNotify(pc.m_hairLevel.value);
            }
            PaintDone(false);
            // Cursor, and a caret in the name box, right away.
            CampfireUi.Focus(_name);
        }

        internal static void Hide()
        {
            if (_root != null) _root.gameObject.SetActive(false);
            // Valheim's panel draws and takes clicks again.
            var cg = Fejd.F != null ? Fejd.F.m_newCharacterPanel.GetComponent<CanvasGroup>() : null;
            // Alpha and raycasts are given back, so Valheim's panel works again after this view is
            // gone.
            if (cg != null) { cg.alpha = 1; cg.interactable = true; cg.blocksRaycasts = true; }
            CharScreen.DropToast();
        }

        // ---- the view -----------------------------------------------------

        static void Build()
        {
            _root = CampfireUi.Fill(CampfireUi.Node(CharScreen.Root.parent, "NewCharacter"));
            CampfireUi.Vignette(_root);
            CampfireUi.Shadowed(CampfireUi.At(CampfireUi.Node(_root, "title"), .5f, 1, 0, -24, 900, 68), "New character", "title", 44, CampfireUi.White, 0, 0, 900, 68, TMPro.TextAlignmentOptions.Center);

            _panel = CampfireUi.Glass(_root, "look").rectTransform;
            _rows.Clear();

            _sexBox = Row(30);
            _skin = SliderRow("Skin tone", v => { var p = Pc; if (p != null) p.m_skinHue.value = v; });
            _hair = Picker("Hair", () => Pc?.OnHairLeft(), () => Pc?.OnHairRight(), out _);
            _beard = Picker("Beard", () => Pc?.OnBeardLeft(), () => Pc?.OnBeardRight(), out _beardRow);
            _hairTone = SliderRow("Hair tone", v => { var p = Pc; if (p != null) p.m_hairTone.value = v; });
            _blond = SliderRow("Blondness", v => { var p = Pc; if (p != null) p.m_hairLevel.value = v; });
            Layout();

            // The name field, with Cancel and Create below it.
            var namePanel = CampfireUi.Glass(_root, "name").rectTransform;
            CampfireUi.At(namePanel, .5f, 0, 0, 40, 460, 144);
            _name = CampfireUi.Field(namePanel, "Enter a name", 16, 38, 428, 40, null,
                s => PaintDone((s ?? "").Trim().Length >= 3), Done);
            CampfireUi.Label(namePanel, "Name", 16, 16, 428);
            CampfireUi.Secondary(namePanel, "Cancel", 186, 88, 110, 40, () => Fejd.F.OnNewCharacterCancel());
            // Create is painted into this box, lit once the name is long enough.
            _doneBox = CampfireUi.Place(CampfireUi.Node(namePanel, "create"), 304, 88, 140, 40);

            _root.gameObject.SetActive(false);
        }

        // Off until a name of three letters or more is typed.
        static void PaintDone(bool can)
        {
            CampfireUi.Clear(_doneBox);
            CampfireUi.Primary(_doneBox, "Create", 0, 0, 140, 40, Done, can, false, 14);
        }

        static void PaintSex(int on)
        {
            CampfireUi.Clear(_sexBox);
            // Flip Valheim's toggles and model first, repaint after.
            CampfireUi.Seg(_sexBox, 0, 0, PI, new[] { "Male", "Female" }, on, i =>
            {
                var pc = Pc;
                if (pc == null) return;
                // Both toggles are set explicitly before SetPlayerModel so Valheim's toggles and
                // model agree.
                pc.m_maleToggle.isOn = i == 0;
                pc.m_femaleToggle.isOn = i == 1;
                pc.SetPlayerModel(i);
                PaintSex(i);
            }, 13.5f);
        }

        static void Done()
        {
            string name = (_name.text ?? "").Trim();
            if (name.Length < 3)
            {
                CharScreen.Toast("The name needs 3 or more letters");
                return;
            }
            Fejd.F.m_csNewCharacterName.text = name;
            Fejd.F.OnNewCharacterDone(false);
            // Valheim's own error text shows when it refuses the name.
            if (Fejd.F.m_newCharacterError.activeSelf)
                CharScreen.Toast("There is already a character called " + name);
        }

        internal static void Tick()
        {
            if (!Visible) return;
            CharScreen.ToastTick(_root);
            var pc = Pc;
            if (pc == null) return;
            CampfireUi.Set(_hair, pc.m_selectedHair.text);
            CampfireUi.Set(_beard, pc.m_selectedBeard.text);
            // The beard row shows only while Valheim shows its beard panel and the male toggle is
            // on.
            var beard = pc.m_beardPanel.gameObject.activeSelf && !pc.m_femaleToggle.isOn;
            if (beard != _beardShown) { _beardShown = beard; _beardRow.gameObject.SetActive(beard); Layout(); }
            // Escape cancels only outside the name box, so it does not throw away a name being
            // typed.
            if (Input.GetKeyDown(KeyCode.Escape) && !_name.isFocused) Fejd.F.OnNewCharacterCancel();
        }

        static void Layout()
        {
            // Rows 30,44,58,58,44,44 with 16 gaps give a panel height of 390. Without the beard
            // row it is 316.
            float y = 16;
            foreach (var (row, h) in _rows)
            {
                if (!row.gameObject.activeSelf) continue;
                CampfireUi.Place(row, 16, y, PI, h);
                y += h + 16;
            }
            CampfireUi.Place(_panel, 24, 120, PW, y);
        }

        // ---- the options, rows over one dark panel ------------------------

        static RectTransform Row(float h)
        {
            var r = CampfireUi.Node(_panel, "row");
            _rows.Add((r, h));
            return r;
        }

        static Slider SliderRow(string label, System.Action<float> change)
        {
            var r = Row(44);
            CampfireUi.Label(r, label, 0, 0, PI);
            return CampfireUi.SliderBar(r, 0, 24, PI, .5f, change);
        }

        static TMPro.TextMeshProUGUI Picker(string label, System.Action left, System.Action right, out RectTransform row)
        {
            row = Row(58);
            CampfireUi.Label(row, label, 0, 0, PI);
            CampfireUi.Secondary(row, null, 0, 24, 36, 34, left, iconTurn: 90, icon: Glyphs.Triangle);
            CampfireUi.Secondary(row, null, 272, 24, 36, 34, right, iconTurn: -90, icon: Glyphs.Triangle);
            return CampfireUi.Text(row, "", "title", 19, CampfireUi.White, 44, 24, 220, 34, TMPro.TextAlignmentOptions.Center);
        }
    }

    // The characters at the campfire
    // ------------------------------

    /// <summary>
    /// The characters standing at the fire on the screen: clones of Valheim's player prefab, each
    /// dressed from its profile and placed at a configured slot around Valheim's preview point.
    /// </summary>
    internal static class Party
    {
        internal sealed class Member
        {
            internal PlayerProfile Profile;
            internal GameObject Go;
            internal Vector3 Head => Go.transform.position + Vector3.up * 2.15f;
        }

        internal static readonly List<Member> Members = new List<Member>();
        static List<PlayerProfile> _last = new List<PlayerProfile>();
        static Light _spot;
        static PlayerProfile _focus;

        // The order: the character file names from the config, then the profiles not mentioned,
        // in the order the game read them.
        internal static List<PlayerProfile> Ordered(List<PlayerProfile> all)
        {
            // Spaces around names are trimmed and empty entries skipped, so "a, ,b" gives a and b.
            var names = Module.Order.Value.Split(',').Select(s => s.Trim()).Where(s => s.Length != 0).ToList();
            // A file name listed twice counts once, thanks to Distinct. Names with no matching
            // profile, such as deleted characters, drop out here.
            var l = names.Select(n => all.FirstOrDefault(p => p.GetFilename() == n)).Where(p => p != null).Distinct().ToList();
            // Profiles the config never mentions follow in the game's order. An empty Order
            // therefore gives the game's order unchanged.
            l.AddRange(all.Where(p => !l.Contains(p)));
            return l;
        }

        /// <summary>
        /// True only for the first four places of the ordered list, index 0 to 3.
        /// </summary>
        internal static bool AtFire(PlayerProfile p, List<PlayerProfile> all) => Ordered(all).IndexOf(p) is var i && i >= 0 && i < 4;

        // The first four of the list; a selected character outside them takes the first place.
        internal static List<PlayerProfile> Chosen(List<PlayerProfile> all, PlayerProfile selected)
        {
            var l = Ordered(all).Take(4).ToList();
            if (selected != null && !l.Contains(selected)) l.Insert(0, selected);
            // Example: the list is A,B,C,D,E and E is selected. Chosen gives E,A,B,C, and D leaves
            // the fire. A selection already among the four changes nothing.
            return l.Take(4).ToList();
        }

        internal static void Move(PlayerProfile p, int index, List<PlayerProfile> all)
        {
            var l = Ordered(all);
            l.Remove(p);
            // Index is clamped to the list, so 10 with four others left puts p last. Every profile
            // is then written back, so names the config never had become part of Order.
            l.Insert(Mathf.Clamp(index, 0, l.Count), p);
            Module.Order.Value = string.Join(",", l.Select(x => x.GetFilename()));
        }

        // Four points next to Valheim's (CampfireFejd.cs): metres on a ground plane, along the
        // preview camera's right and its forward direction away from it, so a slot to the
        // right of the first is to the right of it on the screen too.
        static Vector2[] SlotOffsets()
        {
            var l = new List<Vector2>();
            foreach (var pair in Module.Slots.Value.Split(';'))
            {
                var a = pair.Split(',');
                if (a.Length == 2 && float.TryParse(a[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                    && float.TryParse(a[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
                    l.Add(new Vector2(x, y));
            }
            while (l.Count < 4) l.Add(new Vector2(-1.8f * l.Count, 1));
            return l.ToArray();
        }

        internal static void Show(List<PlayerProfile> who)
        {
            // A member destroyed by something else (a scene change, ZNetView cleanup) is a dead
            // reference that Unity compares equal to null: the party is then rebuilt properly.
            if (who.SequenceEqual(_last) && Members.All(m => m.Go != null)) return;
            Clear();
            _last = new List<PlayerProfile>(who);
            var stand = Fejd.PreviewPoint;
            var camera = Fejd.CameraMarker != null ? Fejd.CameraMarker : stand;
            Vector3 right = Vector3.ProjectOnPlane(camera.right, Vector3.up).normalized;
            Vector3 toCam = Vector3.ProjectOnPlane(camera.forward, Vector3.up).normalized;
            var offsets = SlotOffsets();
            int mask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
            for (int i = 0; i < who.Count; i++)
            {
                // x runs along the camera's flattened right, y along its flattened forward. Slot
                // (-1.7,1.4) is 1.7 m left of Valheim's spot and 1.4 m further from the camera.
                Vector3 pos = stand.position + right * offsets[i].x + toCam * offsets[i].y;
                // The ground of the slot, from above: the slot may stand on the hill.
                if (Physics.Raycast(pos + Vector3.up * 6, Vector3.down, out var hit, 20, mask))
                    pos.y = hit.point.y;
                // Facing the camera.
                Vector3 face = Vector3.ProjectOnPlane(camera.position - pos, Vector3.up);
                // With the camera straight above, face is almost zero and LookRotation needs a
                // direction, so the body faces back along the camera's forward instead.
                Members.Add(new Member { Profile = who[i], Go = Spawn(who[i], pos, Quaternion.LookRotation(face.sqrMagnitude > .01f ? face : -toCam)) });
            }
        }

        static GameObject Spawn(PlayerProfile profile, Vector3 pos, Quaternion rot)
        {
            // The clone's ZNetView must not initialise outside a game: the flag is up while the
            // body is made.
            ZNetView.m_forceDisableInit = true;
            // The flag is lowered straight after Instantiate, so only this clone's ZNetView skips
            // its initialisation; anything spawned later behaves normally.
            var go = UnityEngine.Object.Instantiate(Fejd.PlayerPrefab, pos, rot);
            ZNetView.m_forceDisableInit = false;
            // Without a Rigidbody the clone is not moved by physics. It stays on the spot Show
            // placed it at, ground height included.
            UnityEngine.Object.Destroy(go.GetComponent<Rigidbody>());
            foreach (var a in go.GetComponentsInChildren<Animator>())
                a.updateMode = AnimatorUpdateMode.Normal;
            // A profile that fails to load still leaves its body standing, just undressed. The
            // failure is logged rather than ending the whole party.
            try { profile.LoadPlayerData(go.GetComponent<Player>()); }
            catch (Exception e) { Log.Warn($"could not dress {profile.GetFilename()}: {e.Message}"); }
            return go;
        }

        // ---- presenting ----------------------------------------------------

        // A warm spot light above the selected character, a little towards the camera; off when
        // the selection has nobody at the fire.
        internal static void Select(PlayerProfile p)
        {
            _focus = p;
            var m = Members.FirstOrDefault(x => x.Profile == p);
            if (m == null || m.Go == null)
            {
                // Unity's bool test on _spot is false for a destroyed light as well as for null.
                if (_spot) _spot.enabled = false;
                return;
            }
            if (_spot == null)
            {
                _spot = new GameObject("CampfireSpot").AddComponent<Light>();
                _spot.type = LightType.Spot;
                _spot.color = new Color(1f, .82f, .55f);
                _spot.intensity = 2.2f; _spot.range = 7; _spot.spotAngle = 38; _spot.shadows = LightShadows.None;
            }
            _spot.enabled = true;
            // The light sits 4.5 m above the feet and 1.2 m towards the camera. It aims at 1 m up,
            // roughly the chest.
            _spot.transform.position = m.Go.transform.position + Vector3.up * 4.5f + (Fejd.Camera.transform.position - m.Go.transform.position).normalized * 1.2f;
            _spot.transform.LookAt(m.Go.transform.position + Vector3.up * 1.0f);
        }

        internal static Member Focus() => Members.FirstOrDefault(m => m.Profile == _focus && m.Go != null);

        internal static void Turn(PlayerProfile p, float degrees)
        {
            var m = Members.FirstOrDefault(x => x.Profile == p);
            if (m?.Go != null) m.Go.transform.Rotate(0, degrees, 0, Space.World);
        }

        internal static void Rebuild()
        {
            // Emptying _last makes the next Show differ from it, so the repaint really re-places
            // the party with the re-read slots.
            _last.Clear();
            CharScreen.Repaint();
        }

        internal static void Unload() { Clear(); if (_spot != null) UnityEngine.Object.Destroy(_spot.gameObject); _spot = null; }

        internal static void Clear()
        {
            foreach (var m in Members)
                if (m.Go != null) UnityEngine.Object.Destroy(m.Go);
            Members.Clear();
            // _last goes with the bodies, so a later Show for the same profiles spawns them again.
            _last.Clear();
            if (_spot) _spot.enabled = false;
        }
    }

    // Password prompt on the sails (CampfireFejd.cs)
    // ---------------------------------------------

    internal static class PasswordPrompt
    {
        static RectTransform _root;
        static CampfireUi.Window _win;
        static TMPro.TMP_InputField _field;
        static CampfireUi.OnOff _remember;
        static TMPro.TextMeshProUGUI _host;

        internal static void Show(ZNet znet)
        {
            // Valheim's own dialog is hidden by a CanvasGroup only, so the object's active state
            // stays Valheim's business.
            var cg = znet.m_passwordDialog.GetComponent<CanvasGroup>() ?? znet.m_passwordDialog.gameObject.AddComponent<CanvasGroup>();
            cg.alpha = 0; cg.blocksRaycasts = false; cg.interactable = false;
            if (_root == null) Build();
            CampfireUi.Set(_host, (Passwords.PendingHost ?? "The server") + " asks for a password.");
            // The switch is enabled before Set so the value is taken, then disabled again when
            // passwords cannot be stored.
            _remember.SetEnabled(true);
            _remember.Set(Passwords.Available && Module.RememberPasswords.Value);
            _remember.SetEnabled(Passwords.Available);
            _field.text = "";
            _win.Show(true);
            CampfireUi.Focus(_field);
        }

        static void Build()
        {
            _root = CampfireUi.MakeCanvas("CampfirePasswordCanvas", 32000);
            _win = new CampfireUi.Window(_root, "password", 480, 268, Cancel);
            _win.SetTitle("Enter password");
            _win.Buttons("Cancel", "Join", Submit);
            float w = _win.BodyW;
            _host = CampfireUi.Para(_win.Body, "", "medium", 13, CampfireUi.C("mute"), 0, 0, w, 22);
            _field = CampfireUi.LabelledField(_win.Body, "Password", "Password", 32, w, "lock", Submit, password: true);
            _remember = CampfireUi.SwitchRow(_win.Body, "Remember on this PC", 0, 106, false,
                on => Passwords.RememberThis = on, w: 260);
        }

        // Hands the password to ZNet's private OnPasswordEntered while its pending connection is
        // still up; otherwise the prompt just closes.
        static void Submit()
        {
            string pass = _field.text ?? "";
            // An empty password, or a window already closed, does nothing, and the prompt stays
            // open.
            if (pass.Length == 0 || !_win.Shown) return;
            var rpc = ZNet.instance != null ? HarmonyLib.Traverse.Create(ZNet.instance).Field("m_tempPasswordRPC").GetValue<ZRpc>() : null;
            // The pending connection is gone, so there is nothing to answer. The prompt closes
            // without handing anything over.
            if (rpc == null || !rpc.IsConnected()) { _win.Show(false); return; }
            // Set before the password is passed on, so the choice is in place while ZNet goes on
            // with the handshake.
            Passwords.RememberThis = _remember.Value;
            _win.Show(false);
            if (ZNet.instance != null)
                HarmonyLib.Traverse.Create(ZNet.instance).Method("OnPasswordEntered", new[] { typeof(string) }).GetValue(pass);
        }

        static void Cancel()
        {
            _win.Show(false);
            // Cancelling leaves the connection attempt through a logout rather than only closing
            // the window.
            Game.instance?.Logout(false, true);
        }

        internal static void Unload()
        {
            if (_root != null) UnityEngine.Object.Destroy(_root.root.gameObject);
            _root = null; _win = null;
        }

        // While the window shows, the cursor stays free.
        internal static void Tick()
        {
            // After a scene change the destroyed canvas compares equal to null. Both references
            // are dropped, so the next Show builds the prompt again.
            if (_win == null || _root == null) { _win = null; _root = null; return; }
            if (!_win.Shown) return;
            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
        }
    }

    /// <summary>
    /// When the server asks for a password and Valheim shows its dialog, our prompt takes its
    /// place.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(ZNet), "RPC_ClientHandshake")]
    internal static class OurPasswordPrompt
    {
        static void Postfix(ZNet __instance, bool needPassword)
        {
            if (!needPassword) return;
            // The prompt replaces Valheim's dialog only when Valheim really opened it after the
            // handshake.
            if (__instance.m_passwordDialog.gameObject.activeSelf) PasswordPrompt.Show(__instance);
        }
    }
}
