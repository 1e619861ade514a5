using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Elrivia.Campfire;

// The character-and-world screen. Select one of each, then enter. The backdrop, the mask
// and the bench are vanilla's; everything on top of them is built here in code.
//
// "Host server" is remembered as a preference.
internal static class CharScreen
{
    private const float Pad = 12f;
    private const float LW = 320f, LH = 974f, LI = LW - Pad * 2f;
    private const float RW = 320f, RH = 974f, RI = RW - Pad * 2f;
    private const float ListTop = 100f;
    private const float RowH = 44f;
    private const float WorldOpts = 152f;
    private const float ServerOpts = 122f;

    private static RectTransform _left, _right, _rightActs;
    private static RectTransform _root;                // the whole canvas — the portraits live on it too
    private static RectTransform _plates, _tabs, _worldsOpts, _serversOpts, _rot;
    private static RectTransform _enterBox, _toastBox;

    private static RectTransform _chars, _worlds, _statsList;
    private static TMP_InputField _charSearch, _worldSearch, _password;
    private static CampfireUi.OnOff _host, _cross, _community, _remember;
    private static TextMeshProUGUI _selName, _selWorld, _toast;

    // Dialogs and stats each have their own window.
    private static CampfireUi.Window _dialog, _statsDialog;
    private static Action _dialogAction;
    private static float _toastUntil;

    internal static RectTransform Root => _root;

    private static float _foreignAt;

    private static bool _builtOn;
    private static bool _restored;
    private static PlayerProfile _sel;
    internal static PlayerProfile? Selected => _sel;
    private static World? _world;
    internal static World? SelectedWorld => _world;
    private static ServerJoinData _server = ServerJoinData.None;
    private static List<ServerJoinData> _servers = new List<ServerJoinData>();
    private static bool _serversTab;

    // The plates follow the characters' heads rather than fixed slots on the screen.
    private static readonly List<(PlayerProfile p, RectTransform node)> _plateList = new List<(PlayerProfile p, RectTransform node)>();
    private static readonly List<(PlayerProfile p, float mid)> _cardMids = new List<(PlayerProfile p, float mid)>();

    internal static bool Visible => _root != null && _root.gameObject.activeSelf;

    // Vanilla panels drawn over the bench's centre, where the plates now live. Listed
    // rather than hidden by position, so a future dialog elsewhere on the bench is not swallowed.
    private static readonly HashSet<string> Foreign = new HashSet<string>(new[] { "StatsPanel", "PlayerStatsPanel", "StatsButton" });
    private static readonly List<GameObject> _hiddenForeign = new List<GameObject>();

    // ------------------------------------------------------------ show / hide

    internal static void Show()
    {
        // A canvas built under the other look would keep its old colours, so it is destroyed whole
        // and rebuilt.
        if (_root != null && _builtOn != ElriviaLook.On)
        {
            UnityEngine.Object.Destroy(_root.root.gameObject);   // stale look → rebuild instead of half-paint
            _root = null;
        }
        if (_root == null) Build();
        Passwords.Reset();
        Fejd.Reload();

        var profiles = Fejd.Profiles;
        // The saved tab, character, world and server are read only on the first Show. Later calls
        // keep whatever the player picked in this session.
        if (!_restored)
        {
            _serversTab = Module.LastTab.Value == "servers";
            _sel = profiles.FirstOrDefault(p => p.GetFilename() == Module.LastCharacter.Value);
        }
        // Fejd.Reload hands back freshly loaded profiles, so the selection is matched by file
        // name, as worlds are by m_worldName below. A character that has gone away falls back to
        // vanilla's index, clamped into range. On an empty list the clamp yields -1, and
        // ElementAtOrDefault gives null rather than throwing.
        var had = _sel?.GetFilename();
        _sel = had == null ? null : profiles.FirstOrDefault(p => p.GetFilename() == had);
        if (_sel == null)
            _sel = profiles.ElementAtOrDefault(Mathf.Clamp(Fejd.ProfileIndex, 0, profiles.Count - 1));

        var worlds = Fejd.Worlds;
        // Worlds are matched by m_worldName, not by reference, so a selection survives the reload.
        // A world that has gone away drops to null and falls through to the saved choices below.
        _world = _world == null ? null : worlds.FirstOrDefault(w => w.m_worldName == _world.m_worldName);
        if (_world == null && !_restored)
            _world = worlds.FirstOrDefault(w => w.m_worldName == Module.LastWorld.Value);
        _world ??= worlds.FirstOrDefault(w => w.m_worldName == PlatformPrefs.GetString("world", ""))
                ?? worlds.FirstOrDefault();

        _servers = Fejd.FavoriteServers();
        if (!_restored)
            _server = _servers.FirstOrDefault(s => s.ToString() == Module.LastServer.Value);
        // A remembered server that is no longer a favourite falls back to the first one, or to the
        // default value when there are none.
        if (!_servers.Contains(_server)) _server = _servers.FirstOrDefault();
        _restored = true;

        _root.gameObject.SetActive(true);
        // Setting zero makes the next HideForeign scan at once instead of waiting out the
        // half-second throttle.
        _foreignAt = 0f;                      // look for the vanilla panels right away
        Fejd.HideVanillaPreview();
        Repaint();
    }

    internal static void Hide()
    {
        if (_root != null) _root.gameObject.SetActive(false);
        if (_dialog != null) { _dialog.Show(false); _statsDialog.Show(false); AchView.Hide(); SavesView.Hide(); ModsView.Hide(); }
        // Park vanilla's index on the selected character.
        try
        {
            // The index is set only while the character is still listed. A deleted one leaves
            // vanilla's index as it was.
            if (_sel != null && Fejd.Profiles.Contains(_sel)) Fejd.ProfileIndex = Fejd.FullIndex(_sel);
        }
        catch (NullReferenceException) { }    // FejdStartup has been destroyed — nothing to park
    }

    internal static void Unload()
    {
        Hide(); Party.Unload(); Fejd.ShowVanillaPreview(_sel); RestoreForeign();
        if (_root != null) UnityEngine.Object.Destroy(_root.root.gameObject);
        _root = null;
    }

    internal static void RestoreForeign()
    {
        foreach (var o in _hiddenForeign) if (o != null) o.SetActive(true);
        _hiddenForeign.Clear();
    }

    internal static void HideForeign()
    {
        if (Time.unscaledTime < _foreignAt) return;      // FindObjectsOfType every frame is costly; twice a second is plenty
        _foreignAt = Time.unscaledTime + 0.5f;
        foreach (var t in UnityEngine.Object.FindObjectsOfType<RectTransform>())
        {
            if (!Foreign.Contains(t.name)) continue;
            // Our own canvas uses some of the same names, so only objects outside it are hidden.
            if (_root != null && t.IsChildOf(_root.root)) continue;    // ours, built with the same names
            t.gameObject.SetActive(false);
            // Each object is recorded once, so RestoreForeign reactivates it once and the log line
            // is not repeated every scan.
            if (!_hiddenForeign.Contains(t.gameObject)) { _hiddenForeign.Add(t.gameObject); Log.Info("hid " + t.name + " (" + t.root.name + ")"); }
        }
    }

    // ------------------------------------------------------------ build

    private static void Build()
    {
        // Remembered so Show can tell when the look has changed since this canvas was built.
        _builtOn = ElriviaLook.On;
        _root = CampfireUi.MakeCanvas("CampfireCanvas", 5, true);
        _root.name = "Campfire";
        CampfireUi.Vignette(_root);

        _plates = CampfireUi.Fill(CampfireUi.Node(_root, "plates"));   // on the root, in the empty middle

        BuildTopStrip();
        BuildLeft();
        BuildRight();
        BuildBottom();

        _toastBox = CampfireUi.Glass(_root, "toast").rectTransform;
        // The toast must not catch clicks meant for whatever lies under it.
        _toastBox.GetComponent<Image>().raycastTarget = false;
        CampfireUi.At(_toastBox, 0.5f, 1f, y: -76f, w: 400f, h: 38f);
        _toast = CampfireUi.Text(_toastBox, "", kind: "medium", size: 14f, CampfireUi.White, 0f, 0f, 400f, 38f, TMPro.TextAlignmentOptions.Center);
        CampfireUi.Fill(_toast.rectTransform);
        _toastBox.gameObject.SetActive(false);

        // Two windows, not one reused: one for dialogs, one for the stats list.
        _dialog = new CampfireUi.Window(
            _root, "dialog", 480f, 270f,
            new Action(() => _dialog.Show(false)));
        _statsDialog = new CampfireUi.Window(
            _root, "stats", 540f, 760f,
            new Action(() => _statsDialog.Show(false)));
        _statsDialog.Buttons("Close");
        _statsList = ElriviaLook.Scroll(_statsDialog.Body, "list", 0f, 0f, _statsDialog.BodyW, _statsDialog.BodyH);
    }

    private static void BuildTopStrip()
    {
        var strip = CampfireUi.Glass(_root, "topbar").rectTransform;
        var entries = new (string Label, Action Do)[] { ("Achievements", AchView.Open), ("Stats", OpenStats) };
        const float side = 4f, sep = 5f, h = 34f;

        // One strip, every entry the width it needs. Each is a transparent word that
        // lights up on hover.
        float x = side;
        for (var i = 0; i < entries.Length; i++)
        {
            if (i > 0)
            {
                CampfireUi.Place(CampfireUi.Img(strip, null, CampfireUi.C("line2"), "sep").rectTransform, x, 12f, 1f, 18f);
                x += sep;
            }
            var (label, go) = entries[i];
            var w = CampfireUi.BtnW(label, 14f, 18f);
            var b = CampfireUi.Box(strip, label, CampfireUi.NoColor, CampfireUi.NoColor);   // the strip IS the glass
            CampfireUi.Place(b.rectTransform, x, side, w, h);
            var t = CampfireUi.Text(b.transform, label, kind: "medium", size: 14f, CampfireUi.C("dim"), 0f, 0f, w, h, TMPro.TextAlignmentOptions.Center);
            CampfireUi.On(b, () => go());
            CampfireUi.OnHover(b, () => { t.color = CampfireUi.White; b.color = CampfireUi.C("raised"); },
                                  () => { t.color = CampfireUi.C("dim");  b.color = CampfireUi.NoColor; });
            // x ends as the strip's total width: both sides' padding, every label and every
            // separator. The strip is then sized to exactly that.
            x += w + side;
        }
        CampfireUi.At(strip, 0.5f, 1f, y: -22f, w: x, h: 42f);
    }

    private static void OpenStats() { _statsDialog.Show(true); PaintStats(); }

    private static void BuildLeft()
    {
        var box = _left = CampfireUi.Glass(_root, "left").rectTransform;
        CampfireUi.Place(box, 24f, 24f, LW, LH);

        _tabs = CampfireUi.Place(CampfireUi.Node(box, "tabs"), Pad, Pad, LI, 30f);

        _worldSearch = CampfireUi.Field(box, "Search", Pad, 54f, LI, 36f, "search", _ => PaintLeftList());
        // The list gets whatever height the column has left above the options. For example, 974 -
        // 12 - 152 - 10 - 100 gives 700.
        _worlds = ElriviaLook.Scroll(box, "list", Pad, ListTop, LI, (LH - Pad) - WorldOpts - 10f - ListTop);

        _worldsOpts = CampfireUi.Place(CampfireUi.Node(box, "opts"), Pad, LH - WorldOpts - Pad, LI, WorldOpts);
        CampfireUi.Rule(_worldsOpts, 0, 0, LI);
        _host      = CampfireUi.SwitchRow(_worldsOpts, "Host server",      0f, 10f, Module.HostServer.Value, on => { Module.HostServer.Value = on; Repaint(); }, 160f);
        _cross     = CampfireUi.SwitchRow(_worldsOpts, "Crossplay",        152f, 10f, Module.Crossplay.Value,  on => Module.Crossplay.Value = on, 160f);
        _community = CampfireUi.SwitchRow(_worldsOpts, "Community",        0f, 40f, Module.Community.Value,  on => Module.Community.Value = on, 160f);
        _password  = CampfireUi.Field(_worldsOpts, "Server password", 0f, 72f, LI, 36f, "lock", null, null, true);

        CampfireUi.Acts(_worldsOpts, 118f, LI, true, new (string, Action, bool)[] {
            ("+ New world", NewWorldDialog, true), ("Modifiers", () => ModsView.Open(_world!), true), ("Saves", () => SavesView.Open(true), true), ("Delete", DeleteWorldDialog, true) });

        _serversOpts = CampfireUi.Place(CampfireUi.Node(box, "sopts"), Pad, LH - ServerOpts - Pad, LI, ServerOpts);
        CampfireUi.Rule(_serversOpts, 0, 0, LI);
        CampfireUi.Para(_serversOpts, "Your favourite servers. Find servers searches community ones. Joining an online server puts your character at risk.",
            kind: "medium", size: 12.5f, CampfireUi.C("mute"), 0f, 10f, LI, 36f);
        _remember = CampfireUi.SwitchRow(_serversOpts, "Remember passwords", 0f, 56f, Module.RememberPasswords.Value,
            on => Module.RememberPasswords.Value = on, 220f);
        // Greyed out when the password store is not available.
        _remember.SetEnabled(Passwords.Available);
        CampfireUi.Acts(_serversOpts, 88f, LI, true, new (string, Action, bool)[] {
            ("Find servers", Fejd.ServerBrowser, true), ("+ Add", AddServerDialog, true),
            ("Refresh", () => { _servers = Fejd.FavoriteServers(); Repaint(); Toast(_servers.Count + " favourite servers"); }, true),
            ("Remove", RemoveServerDialog, true) });

        // Low and small, in the corner under the list. The arrow is the triangle glyph
        // turned to point left.
        var back = CampfireUi.BtnW("Back", 13f, 16f) + 16f;
        CampfireUi.Secondary(_root, "Back", 24f, 1016f, back, 40f, Fejd.Back, true, 13f, Glyphs.Triangle, 90f);
    }

    private static void BuildRight()
    {
        var box = _right = CampfireUi.Glass(_root, "right").rectTransform;
        CampfireUi.At(box, 1f, 1f, -24f, -24f, RW, RH);

        _charSearch = CampfireUi.Field(box, "Search characters", Pad, Pad, RI, 36f, "search", _ => PaintChars());
        // For example, 974 - 60 - 10 - 34 - 12 gives 858 for the character list. Fit uses the same
        // sum.
        _chars = ElriviaLook.Scroll(box, "list", Pad, 60f, RI, RH - 60f - 10f - 34f - Pad);

        _rightActs = CampfireUi.Place(CampfireUi.Node(box, "actions"), Pad, RH - 46f, RI, 34f);
        CampfireUi.Acts(_rightActs, 0f, RI, true, new (string, Action, bool)[] {
            ("+ New character", Fejd.NewCharacter, true), ("Saves", () => SavesView.Open(false), true), ("Delete", DeleteCharacterDialog, true) });
    }

    // The selection, read back under the bench: the world above, the character's name
    // below, and the button that enters.
    private static void BuildBottom()
    {
        // No backing: the lettering is shadowed instead.
        var bottom = CampfireUi.At(CampfireUi.Node(_root, "bottom"), 0.5f, 0f, y: 30f, w: 800f, h: 150f);
        _selWorld = CampfireUi.Shadowed(bottom, "", kind: "lore", size: 15f, CampfireUi.C("dim"),  0f, 4f, 800f, 26f, TMPro.TextAlignmentOptions.Center);
        _selName  = CampfireUi.Shadowed(bottom, "", kind: "title", size: 44f, CampfireUi.White,    0f, 28f, 800f, 68f, TMPro.TextAlignmentOptions.Center);
        _enterBox = CampfireUi.Place(CampfireUi.Node(bottom, "enter"), 270f, ListTop, 260f, 50f);

        // Turn buttons beside the selected character: the undo icon, mirrored for the other
        // way, or the triangle glyph turned about its centre where there is no icon.
        _rot = CampfireUi.Node(_root, "rotate");
        _rot.sizeDelta = new Vector2(78f, 36f);
        const float turn = 30f;
        var icon = ElriviaLook.Icon("undo");
        var left = CampfireUi.Secondary(_rot, null, 0f,   0f, 36f, 36f, () => Party.Turn(_sel!, -turn), true, 13f,
            icon ?? Glyphs.Triangle, icon != null ? 0f : 90f);
        var right = CampfireUi.Secondary(_rot, null, 42f,  0f, 36f, 36f, () => Party.Turn(_sel!,  turn), true, 13f,
            icon ?? Glyphs.Triangle, icon != null ? 0f : -90f);
        CampfireUi.Tip(left, "Turn");
        CampfireUi.Tip(right, "Turn");
        // Mirroring the undo icon on x alone makes the right button point the other way without
        // moving it.
        if (icon != null) right.transform.Find("Icon").localScale = new Vector3(-1f, 1f, 1f);
        if (icon != null)
        {
            var size = new Vector2(18f, 18f);
            right.transform.Find("Icon").GetComponent<RectTransform>().sizeDelta = size;
            left.transform.Find("Icon").GetComponent<RectTransform>().sizeDelta = size;
        }
    }

    // Opens one dialog by name, closing any other first.
    internal static void DevOpen(string what)
    {
        if (_dialog == null) return;
        // Every window is closed first, so only the requested one is ever up.
        _dialog.Show(false); _statsDialog.Show(false); AchView.Hide(); SavesView.Hide(); ModsView.Hide(); NewCharView.Hide();
        switch (what)
        {
            case "ach":                  AchView.Open();            break;
            case "stats":                OpenStats();               break;
            case "newchar":              NewCharView.Show();        break;
            case "modifiers":            if (_world != null) ModsView.Open(_world); break;
            case "saves-worlds":         SavesView.Open(true);      break;
            case "saves-chars":          SavesView.Open(false);     break;
        }
    }
    internal static void DevTab(bool servers) { _serversTab = servers; if (_worldSearch != null) _worldSearch.text = ""; Repaint(); }

    internal static void Repaint()
    {
        // Callbacks can arrive while the screen is hidden. Painting is skipped then, and Show
        // repaints on the way back.
        if (!Visible) return;
        var party = Party.Chosen(Fejd.Profiles, _sel);
        Party.Show(party);
        Party.Select(_sel);
        Fejd.HideVanillaPreview();
        PaintPlates(party);
        PaintChars();

        // Worlds / Servers
        CampfireUi.Clear(_tabs);
        CampfireUi.Seg(_tabs, 0f, 0f, LI, new[] { "Worlds", "Servers" }, _serversTab ? 1 : 0, i => { _serversTab = i == 1; _worldSearch.text = ""; Repaint(); }, 13.5f);
        _worldsOpts.gameObject.SetActive(!_serversTab);
        _serversOpts.gameObject.SetActive(_serversTab);
        _host.Set(Module.HostServer.Value); _cross.Set(Module.Crossplay.Value); _community.Set(Module.Community.Value);
        _remember.Set(Module.RememberPasswords.Value && Passwords.Available);

        PaintLeftList();

        CampfireUi.SetShadowed(_selName,  _sel != null ? _sel.GetName() : "");
        CampfireUi.SetShadowed(_selWorld, _serversTab ? (_server.IsValid ? (Fejd.Shown(Fejd.Name(_server))) : "")
            : (_world != null ? _world.m_name + (Module.HostServer.Value ? " · hosted for friends" : " · just you") : ""));

        CampfireUi.Clear(_enterBox);
        CampfireUi.Primary(_enterBox, _serversTab ? "Join server" : "Enter world", 0f, 0f, 260f, 50f,
            Enter, _sel != null && (_serversTab ? _server.IsValid : _world != null), false, 16f);
        PaintStats();
    }

    // ------------------------------------------------------------ rows and lists

    // A row the player can press, hover, and select — the one idiom all three lists share.
    internal static Image Row(Transform parent, string name, float y, float w, float h, bool on, Action click)
    {
        var row = CampfireUi.Box(parent, name, on ? CampfireUi.C("accentSoft") : CampfireUi.NoColor, CampfireUi.NoColor);
        CampfireUi.Place(row.rectTransform, 0f, y, w, h);
        CampfireUi.On(row, click);
        // A selected row keeps its accent colour. Only unselected rows take the hover tint.
        if (!on) CampfireUi.OnHover(row, () => row.color = CampfireUi.C("raised"), () => row.color = CampfireUi.NoColor);
        return row;
    }

    // Two lines, the second allowed to wrap, and the row resized to fit them — a server's
    // label is longer than a world's, and there is nowhere better to put it.
    private static float RowText(Transform row, string name, string sub, float w, bool on)
    {
        CampfireUi.Text(row, name, kind: "bold", size: 14.5f, on ? CampfireUi.C("accent") : CampfireUi.White,
            10f, 4f, w - 20f, 20f, TMPro.TextAlignmentOptions.MidlineLeft);
        var line = CampfireUi.Text(row, sub, kind: "medium", size: 12f, CampfireUi.C("mute"),
            10f, 23f, w - 20f, 18f, TMPro.TextAlignmentOptions.TopLeft);
        line.textWrappingMode = TMPro.TextWrappingModes.Normal;
        line.overflowMode = TMPro.TextOverflowModes.Overflow;
        // The measured height of the wrapped text is at least 16, so a row is never shorter than
        // one line.
        var lineH = Mathf.Max(16f, Mathf.Ceil(line.GetPreferredValues(line.text, w - 20f, 0f).y));
        line.rectTransform.sizeDelta = new Vector2(w - 20f, lineH + 2f);
        var rt = (RectTransform)row;
        // The row is the taller of RowH and the text. One 16-unit line gives 23 + 16 + 6 = 45. A
        // second line adds its height to that.
        var hh = Mathf.Max(RowH, 23f + lineH + 6f);
        rt.sizeDelta = new Vector2(rt.sizeDelta.x, hh);
        return hh;
    }

    // The option blocks sit under the lists, so every paint moves them to the lists' new
    // height and resizes both columns around them.
    private static void Fit()
    {
        var actY = _serversTab ? ServerOpts : WorldOpts;
        // The viewport depends on the tab: 700 for worlds and 730 for servers, since the server
        // options are 30 shorter.
        var viewport = (LH - Pad) - actY - 10f - ListTop;
        // The list is at least one row tall, even when empty, so the empty-message paragraph has
        // room. It is at most the viewport, and beyond that it scrolls.
        var h = Mathf.Min(Mathf.Max(_worlds.sizeDelta.y, RowH), viewport);
        ((RectTransform)_worlds.parent).sizeDelta = new Vector2(LI, h);
        _worldsOpts.anchoredPosition = new Vector2(Pad, -(ListTop + h + 10f));
        _serversOpts.anchoredPosition = _worldsOpts.anchoredPosition;
        // The column shrinks to end just under the options instead of keeping its full LH.
        _left.sizeDelta = new Vector2(LW, ListTop + h + 10f + actY + Pad);

        var viewportR = RH - 60f - 10f - 34f - Pad;
        h = Mathf.Min(Mathf.Max(_chars.sizeDelta.y, RowH), viewportR);
        ((RectTransform)_chars.parent).sizeDelta = new Vector2(RI, h);
        _rightActs.anchoredPosition = new Vector2(Pad, -(60f + h + 10f));
        _right.sizeDelta = new Vector2(RW, 60f + h + 10f + 34f + Pad);
    }
    // ------------------------------------------------------------ characters

    // The characters at the fire first, then the rest. Hovering a row shows its move buttons,
    // and a row can be dragged to a new place.
    private static void PaintChars()
    {
        CampfireUi.Clear(_chars);
        _cardMids.Clear();
        var all = Party.Ordered(Fejd.Profiles);
        var q = (_charSearch.text ?? "").Trim().ToLowerInvariant();
        var y = 0f;
        for (var at = 0; at < all.Count; at++)
        {
            // The headers go by position in the full order, so they appear even when a search
            // filters out the rows under them.
            if (at == 0 || at == 4)    // the four at the fire, then the rest
            {
                CampfireUi.Label(_chars, at == 0 ? "At the fire" : "Others", 2f, y + 6f, RI);
                y += 28f;
            }
            var p = all[at];
            // A filtered row is skipped but its index is kept, so its move buttons still act on
            // its true place in the full order.
            if (q.Length > 0 && !p.GetName().ToLowerInvariant().Contains(q)) continue;
            var index = at;
            var row = Row(_chars, p.GetFilename(), y, RI, RowH, p == _sel, () => { _sel = p; Repaint(); });
            var h = RowText(row.transform, p.GetName(), Describe(p), 266f, p == _sel);
            var moves = CampfireUi.Place(CampfireUi.Node(row.transform, "moves"), 266f, 3f, 22f, RowH - 6f);
            // Moving the fifth character (index 4) up brings it into the four at the fire. Moving
            // the fourth (index 3) down sends it out.
            Move(moves, 0f,  0f,   index == 4 ? "Move to the fire" : "Move up",   () => { Party.Move(p, index - 1, Fejd.Profiles); Party.Rebuild(); });
            Move(moves, 20f, 180f, index == 3 ? "Leave the fire" : "Move down", () => { Party.Move(p, index + 1, Fejd.Profiles); Party.Rebuild(); });
            moves.gameObject.SetActive(false);
            CampfireUi.OnHover(row, () => moves.gameObject.SetActive(true), () => moves.gameObject.SetActive(false));
            var d = row.gameObject.AddComponent<CardDrag>();
            d.Init(p, row.rectTransform);
            // The midpoints are in content coordinates and in display order. Dropped reads them to
            // find where a drop lands.
            _cardMids.Add((p, y + h / 2f));
            y += h + 1f;
        }
        _chars.sizeDelta = new Vector2(0f, y);
        Fit();
    }

    // Reached only by hovering the card that owns them, so the row stays a single target.
    private static void Move(Transform parent, float y, float turn, string tip, Action a)
    {
        var b = CampfireUi.Box(parent, "move", CampfireUi.C("raised2"), CampfireUi.NoColor, 5);
        CampfireUi.Place(b.rectTransform, 0f, y, 22f, 18f);
        var g = CampfireUi.Img(b.transform, Glyphs.Triangle, CampfireUi.C("dim"), "g");
        CampfireUi.At(g.rectTransform, 0.5f, 0.5f, w: 9f, h: 9f);
        g.rectTransform.localEulerAngles = new Vector3(0f, 0f, turn);
        CampfireUi.On(b, a);
        CampfireUi.OnHover(b, () => g.color = CampfireUi.White, () => g.color = CampfireUi.C("dim"));
        CampfireUi.Tip(b, tip);
    }

    // Where the drop landed, as the row whose middle is nearest — that reads as an
    // insertion point instead of a highlighted row.
    internal static void Dropped(PlayerProfile p, float contentY)
    {
        // The drop lands before the first row whose middle lies below the pointer. Past every
        // middle it lands at the end.
        var pos = _cardMids.Count;
        for (var i = 0; i < _cardMids.Count; i++)
            if (contentY < _cardMids[i].mid) { pos = i; break; }
        var all = Party.Ordered(Fejd.Profiles);
        var fromIdx = all.IndexOf(p);
        // The target is looked up in the full order, because with a search active the visible rows
        // are a subset of it.
        var to = pos < _cardMids.Count ? all.IndexOf(_cardMids[pos].p) : all.Count;
        // Removing the dragged card shifts the later ones up by one. For example, dragging index 1
        // to before index 4 lands it at 3.
        if (fromIdx < to) to--;
        Party.Move(p, to, Fejd.Profiles);
        Party.Rebuild();
    }

    // The character list's content, for the drag handler.
    internal static RectTransform CharContent => _chars;

    // A line under each character: where the save lives, and the most played of the worlds
    // on this machine.
    private static string Describe(PlayerProfile p)
    {
        var own = (p.m_fileSource == FileHelpers.FileSource.Cloud ? "Cloud" : "Local") + (p.m_usedCheats ? " · no achievements" : "");
        try
        {
            var names = new HashSet<string>(Fejd.Worlds.Select(w => w.m_name));
            // Only known worlds that also exist on this machine count. Ties go to the first by
            // OrderByDescending's stable order.
            var known = p.m_playerStats?[0]?.m_knownWorlds;
            var played = known?.Where(kv => names.Contains(kv.Key)).OrderByDescending(kv => kv.Value).FirstOrDefault();
            if (played?.Key != null) return own + " · most played " + played.Value.Key;
        }
        catch { /* no stats to speak of — the file source is still true */ }
        return own + " save";
    }

    // ------------------------------------------------------------ left: worlds / servers

    // Both lists can be searched.
    private static void PaintLeftList()
    {
        CampfireUi.Clear(_worlds);
        var q = (_worldSearch.text ?? "").Trim().ToLowerInvariant();
        var h = 0f;

        if (!_serversTab)
        {
            foreach (var w in Fejd.Worlds.Where(w => q.Length == 0 || w.m_name.ToLowerInvariant().Contains(q)))
            {
                var on = _world != null && w.m_worldName == _world.m_worldName;
                var b = Row(_worlds, "w" + w.m_worldName, h, LI, RowH, on, () => { _world = w; Repaint(); });
                // A world with starting keys set reads as custom.
                var sub = (w.m_startingGlobalKeys != null && w.m_startingGlobalKeys.Count > 0 ? "Custom · " : "")
                        + (w.m_worldName != w.m_name ? w.m_worldName + " · " : "")
                        + w.m_seedName + " · " + (w.m_fileSource == FileHelpers.FileSource.Cloud ? "cloud" : "local");
                var used = RowText(b.transform, w.m_name, sub, LI, on);   // row grows to fit a long world too
                h += used + 1f;
            }
            // h stays 0 only if no row was added. That tells an empty world list apart from a
            // search with no hits.
            if (h == 0f) None(Fejd.Worlds.Count == 0 ? "No worlds yet. Make one below." : "Nothing matches.");
        }
        else
        {
            // A server matches on its address text or on its looked-up name.
            foreach (var s in _servers.Where(s => q.Length == 0 || s.ToString().ToLowerInvariant().Contains(q) || Fejd.Name(s).ToLowerInvariant().Contains(q)))
            {
                var on = s.Equals(_server);
                var saved = Passwords.Has(s.ToString());
                var row = Row(_worlds, "s" + s.ToString(), h, LI, RowH, on, () => { _server = s; Repaint(); });
                // The same label the server is shown by under the bench.
                var used = RowText(row.transform, Fejd.Shown(Fejd.Name(s)), saved ? "Favourite · password saved" : "Favourite", on & saved ? 216f : LI, on);
                if (on && saved) CampfireUi.Tip(CampfireUi.Secondary(row.transform, "Forget", 222f, 8f, 64f, 28f, () => { Passwords.Forget(s.ToString()); Repaint(); Toast("Password forgotten"); }, true, 12f, null, 0f), "Forget this server's saved password");
                h += used + 1f;
            }
            if (h == 0f) None(_servers.Count == 0 ? "No favourite servers yet. Add one below." : "Nothing matches.");
        }

        _worlds.sizeDelta = new Vector2(0f, h);
        Fit();
    }

    private static void None(string text) => CampfireUi.Para(_worlds, text, kind: "medium", size: 13f, CampfireUi.C("mute"), 2f, 6f, 292f, 40f);

    // ------------------------------------------------------------ plates (above the world)

    // The name is the whole plate: the selected one larger, white, and underlined.
    private static void PaintPlates(List<PlayerProfile> party)
    {
        CampfireUi.Clear(_plates);
        _plateList.Clear();
        foreach (var p in party)
        {
            var n = CampfireUi.Node(_plates, "plate");
            n.sizeDelta = new Vector2(260f, 40f);
            var sel = p == _sel;
            CampfireUi.Shadowed(n, p.GetName(), kind: "title", size: sel ? 24f : 19f, sel ? CampfireUi.White : CampfireUi.C("dim"), 0f, 0f, 260f, 40f,
                TMPro.TextAlignmentOptions.Bottom);
            if (sel)   // a line fading out at both ends under the selected name
            {
                var ac = CampfireUi.C("accent");
                CampfireUi.Place(CampfireUi.Img(n, CampfireUi.Gradient("plate-line", false, new (float, Color)[] {
                    (0f, new Color(ac.r, ac.g, ac.b, 0f)), (.5f, ac), (1f, new Color(ac.r, ac.g, ac.b, 0f)) }), CampfireUi.White, "line").rectTransform,
                    50f, 44f, 160f, 2f);
            }
            var hit = CampfireUi.Img(n, null, CampfireUi.NoColor, "hit");
            CampfireUi.Fill(hit.rectTransform);
            CampfireUi.On(hit, () => { _sel = p; Repaint(); });
            _plateList.Add((p, n));
        }
    }

    // ------------------------------------------------------------ stats

    private static void PaintStats()
    {
        // The stats are painted only while their window is open and a character is selected.
        // Repaint calls this every time.
        if (_statsDialog == null || !_statsDialog.Shown || _sel == null) return;
        _statsDialog.SetTitle(_sel.GetName() + " · Stats");
        CampfireUi.Clear(_statsList);
        var y = 0f; var w = _statsDialog.BodyW;
        var stats = _sel.m_playerStats?[0]?.m_stats;
        var rows = 0;
        if (stats != null)
            foreach (var kv in stats.Where(kv => kv.Value > 0).OrderBy(kv => kv.Key.ToString()))
            {
                var n = CampfireUi.Place(CampfireUi.Node(_statsList, kv.Key.ToString()), 0f, y, w, 30f);
                // Every other row gets a background, starting with the first.
                if (rows++ % 2 == 0)
                {
                    var bg = CampfireUi.Box(n, "bg", CampfireUi.C("raised"), CampfireUi.NoColor, 6);
                    bg.raycastTarget = false;
                    CampfireUi.Fill(bg.rectTransform);
                }
                // A space goes between each lowercase-to-uppercase pair. For example, "EnemyKills"
                // becomes "Enemy Kills".
                CampfireUi.Text(n, Regex.Replace(kv.Key.ToString(), "(?<=[a-z])(?=[A-Z])", " "), "medium", 13f, CampfireUi.C("dim"), 12f, 0f, w - 150f, 30f, TMPro.TextAlignmentOptions.MidlineLeft);
                // Large values get thousands separators and no decimals, so 1234.4 shows as
                // "1,234". Small ones keep up to two decimals, so 2.5 shows as "2.5".
                CampfireUi.Text(n, kv.Value >= 1000f ? kv.Value.ToString("#,0") : kv.Value.ToString("0.##"), "mono", 13f, CampfireUi.White,
                    w - 140f, 0f, 128f, 30f, TMPro.TextAlignmentOptions.MidlineRight);
                y += 32f;
            }
        if (rows == 0) CampfireUi.Para(_statsList, "Nothing counted yet for this character.", kind: "lore", size: 14f, CampfireUi.C("mute"), 2f, 4f, w - 4f, 30f);
        _statsList.sizeDelta = new Vector2(0f, y);
    }
    // ------------------------------------------------------------ per-frame

    internal static void Tick()
    {
        // The start scene is gone, and the canvas with it.
        if (Fejd.F == null) { _root = null; return; }

        HideForeign();
        ToastTick(_root);

        // The whole middle is hidden while a dialog is up.
        var blocked = CampfireUi.Window.AnyOpen;
        _plates.gameObject.SetActive(!blocked);
        _selName.transform.parent.gameObject.SetActive(!blocked);
        var cam = Fejd.Camera;
        _rot.gameObject.SetActive(false);
        // The turn buttons are hidden first on every frame, and shown again below only when the
        // selected character is on screen.
        if (blocked) return;
        foreach (var (p, node) in _plateList)
        {
            var m = Party.Members.FirstOrDefault(x => x.Profile == p);
            // A profile with no spawned member, or no camera, has nothing to follow, so its plate
            // is hidden.
            if (m?.Go == null || cam == null) { node.gameObject.SetActive(false); continue; }
            var vp = cam.WorldToScreenPoint(m.Head);
            // A negative z means the head is behind the camera. Its projected point would be
            // mirrored, so the plate is hidden.
            node.gameObject.SetActive(vp.z > 0f);
            // A null camera is what ScreenPointToLocalPointInRectangle expects for a screen-space
            // overlay canvas.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(_root, vp, null, out var at);
            node.anchoredPosition = at + new Vector2(0f, 10f);     // just above the head
            if (p == _sel)
            {
                var w = cam.WorldToScreenPoint(m.Go.transform.position);  // the character's origin: the turn buttons sit below it
                RectTransformUtility.ScreenPointToLocalPointInRectangle(_root, w, null, out var lo);
                _rot.anchoredPosition = lo + new Vector2(0f, -26f);
                _rot.gameObject.SetActive(w.z > 0f);
            }
        }

        // Keys are ignored while a field has focus, so Return typed in a search box or password
        // field does not also enter the world.
        if (CampfireUi.EnterFresh || _charSearch.isFocused || _worldSearch.isFocused || _password.isFocused) return;
        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            Enter();
        if (Input.GetKeyDown(KeyCode.DownArrow) || Input.GetKeyDown(KeyCode.UpArrow))
        {
            var all = Party.Ordered(Fejd.Profiles);
            if (all.Count > 0)
            {
                var i = all.IndexOf(_sel!) + (Input.GetKeyDown(KeyCode.DownArrow) ? 1 : -1);
                // The selection wraps at both ends. With 5 characters, going up from index 0 gives
                // (-1 + 5) % 5 = 4.
                _sel = all[(i + all.Count) % all.Count];
                Repaint();
            }
        }
    }
    // ------------------------------------------------------------ actions

    private static void Enter()
    {
        // The choices are saved before the attempt, so they are remembered even if starting fails.
        Module.LastTab.Value = _serversTab ? "servers" : "worlds";
        if (_serversTab && _server.IsValid) Module.LastServer.Value = _server.ToString();
        if (!_serversTab && _world != null) Module.LastWorld.Value = _world.m_worldName;
        if (_sel != null) Module.LastCharacter.Value = _sel.GetFilename();

        string? err = _serversTab
            ? Fejd.JoinServer(_sel!, _server)
            : Fejd.StartWorld(_sel!, _world!, Module.HostServer.Value, Module.Community.Value, Module.Crossplay.Value, _password.text);
        // A null result means success. Any text is the reason for the failure and is shown as a
        // toast.
        if (err != null) Toast(err);
    }

    // Deletion asks for the name to be typed back, and checks it before anything is touched.
    internal static void ConfirmByName(string title, string what, string name, Action action)
    {
        var body = OpenDialog(title, "Delete", danger: true, 148f);
        CampfireUi.Para(body, what + " A copy goes to campfire-backups first; nothing is deleted if that copy fails. " +
                              "Type the name to confirm:", kind: "medium", size: 13f, CampfireUi.C("mute"), 0f, 0f, body.sizeDelta.x, 60f);
        var input = CampfireUi.LabelledField(body, "Name", name, 80f, body.sizeDelta.x, null, () => _dialogAction?.Invoke(), false, 0);
        CampfireUi.Focus(input);
        _dialogAction = () =>
        {
            // Leading and trailing spaces and letter case are ignored. Anything else that differs
            // keeps the dialog open.
            if (!string.Equals(input.text.Trim(), name, StringComparison.OrdinalIgnoreCase)) { Toast("Name does not match"); return; }
            _dialog.Show(false); action();
        };
    }

    // A refused delete has already said why; any other failure is reported here.
    private static void DeleteCharacterDialog()
    {
        if (_sel == null) return;
        var p = _sel;
        ConfirmByName("Delete character", p.GetName() + " will be deleted.", p.GetName(), () =>
        {
            // Show runs on both paths, because the lists must be reloaded whether or not the file
            // went away.
            if (!Fejd.DeleteCharacter(p))
            {
                // The list may still hold him, so it is rebuilt either way.
                Show();
                if (!GuardDelete.Refused) Toast("Could not delete " + p.GetName());
            }
            else
            {
                // The selection is cleared so Show falls back to vanilla's index instead of a
                // profile that no longer exists.
                _sel = null;
                Show();
                Toast(p.GetName() + " deleted. A copy is kept in campfire-backups");
            }
        });
    }

    private static void DeleteWorldDialog()
    {
        if (_world == null) return;
        var w = _world;
        ConfirmByName("Delete world", w.m_name + " will be deleted.", w.m_name, () =>
        {
            if (!Fejd.DeleteWorld(w))
            {
                Show();
                if (!GuardDelete.Refused) Toast("Could not delete " + w.m_name);
            }
            else
            {
                // The selection is cleared so Show picks a saved or the first remaining world.
                _world = null;
                Show();
                Toast(w.m_name + " deleted. A copy is kept in campfire-backups");
            }
        });
    }

    private static void NewWorldDialog()
    {
        var body = OpenDialog("New world", "Create", danger: false, 170f);
        var bodyW = body.sizeDelta.x;
        var name = CampfireUi.LabelledField(body, "Name", "Name your world", 0f, bodyW, null, () => _dialogAction?.Invoke(), false, 0);
        var seed = CampfireUi.LabelledField(body, "Seed", "Empty: a random one", 74f, bodyW, null, () => _dialogAction?.Invoke(), false, 0);
        CampfireUi.Para(body, "The world is made the first time you enter it.",
            kind: "medium", size: 13f, CampfireUi.C("mute"), 0f, 148f, bodyW, 22f);
        CampfireUi.Focus(name);
        _dialogAction = () =>
        {
            var n = name.text.Trim();
            // Names shorter than 3 characters after trimming are refused, and the dialog stays
            // open.
            if (n.Length < 3) { Toast("The name needs 3 or more characters"); return; }
            _dialog.Show(false);
            Fejd.NewWorld(n, seed.text.Trim());
            // The new world is looked up by its name. If it is not listed yet, the previous
            // selection stays.
            _world = Fejd.Worlds.FirstOrDefault(x => x.m_worldName == n) ?? _world;
            Show();
        };
    }

    private static void AddServerDialog()
    {
        var body = OpenDialog("Add server", "Add", danger: false, 96f);
        var bodyW = body.sizeDelta.x;
        var addr = CampfireUi.LabelledField(body, "Address", "host:port, e.g. valheim.example.com:2456", 0f, bodyW,
            null, () => _dialogAction?.Invoke(), false, 0);
        CampfireUi.Para(body, "Added to your favourite servers.",
            kind: "medium", size: 13f, CampfireUi.C("mute"), 0f, 74f, bodyW, 22f);
        CampfireUi.Focus(addr);

        _dialogAction = () =>
        {
            var text = addr.text.Trim();
            Toast("Looking up " + text + "…");
            // The lookup answers through a callback. On an error the dialog stays open with the
            // message.
            Fejd.AddFavorite(text, err =>
            {
                if (err != null) { Toast(err); return; }
                _dialog.Show(false);
                _servers = Fejd.FavoriteServers();
                // The newest favourite is taken to be the last in the list and becomes the
                // selection.
                _server = _servers.LastOrDefault();
                Repaint();
                Toast(text + " added to your favourites");
            });
        };
    }

    // Bare confirmation.
    internal static void Confirm(string title, string text, string ok, Action action, bool danger = false)
    {
        var body = OpenDialog(title, ok, danger, 60f);
        CampfireUi.Para(body, text, kind: "medium", size: 13f, CampfireUi.C("mute"), 0f, 0f, body.sizeDelta.x, 60f);
        _dialogAction = () => { _dialog.Show(false); action(); };
    }

    // Removing a favourite also forgets its saved password.
    private static void RemoveServerDialog()
    {
        if (!_server.IsValid) return;
        var s = _server;
        var body = OpenDialog("Remove server", "Remove", danger: true, 40f);
        CampfireUi.Para(body, $"Remove {s} from your favourite servers?",
            kind: "medium", size: 13f, CampfireUi.C("mute"), 0f, 0f, body.sizeDelta.x, 40f);
        _dialogAction = () =>
        {
            _dialog.Show(false);
            Fejd.RemoveFavorite(s);
            // Passwords are keyed by the server's text form, the same key the row uses to check
            // for a saved one.
            Passwords.Forget(s.ToString());
            _servers = Fejd.FavoriteServers();
            // After removal the first remaining favourite is selected, or none.
            _server = _servers.FirstOrDefault();
            Repaint();
            Toast($"{s} removed");
        };
    }

    // One dialog, reused: resized, retitled and cleared on each open.
    private static RectTransform OpenDialog(string title, string ok, bool danger, float bodyH)
    {
        // The action is cleared first, so Enter in a half-built dialog cannot run the previous
        // dialog's action.
        _dialogAction = null;
        // The window is the title band, the body and the button band. For example, a 148 body
        // makes it 288 tall.
        _dialog.SetSize(480f, 68f + bodyH + 72f);
        _dialog.SetTitle(title);
        _dialog.Buttons("Cancel", ok, () => _dialogAction?.Invoke(), danger);
        CampfireUi.Clear(_dialog.Body);
        _dialog.Show(true);
        return _dialog.Body;
    }

    // ------------------------------------------------------------ toast

    internal static void Toast(string text) { _pendingToast = text; Log.Info(text); }

    // Toasts can arrive off the main thread, so the text is only queued here and shown
    // from Tick.

    private static volatile string? _pendingToast;

    // The toast shows over whichever view is up: this screen, or the new-character view.
    internal static void ToastTick(RectTransform over)
    {
        if (_toastBox.parent != over) _toastBox.SetParent(over, false);
        ShowPendingToast();
        // Checked after showing any new toast, which has just pushed _toastUntil three seconds on.
        if (_toastBox.gameObject.activeSelf && Time.unscaledTime > _toastUntil)
            _toastBox.gameObject.SetActive(false);
    }

    // A view that closes takes its message with it.
    internal static void DropToast()
    {
        _pendingToast = null;
        if (_toastBox != null) _toastBox.gameObject.SetActive(false);
    }

    private static void ShowPendingToast()
    {
        // The field is taken and cleared in one step, so a toast posted from another thread in
        // between is never lost.
        if (_toast == null) return;
        var t = System.Threading.Interlocked.Exchange(ref _pendingToast, null);
        if (t == null) return;
        CampfireUi.Set(_toast, t);
        // The box fits the text plus 20 on each side, up to 900 wide.
        _toastBox.sizeDelta = new Vector2(Mathf.Min(900f, CampfireUi.Width(_toast) + 40f), 38f);
        _toastBox.gameObject.SetActive(true);
        _toastBox.SetAsLastSibling();      // above any dialog raised since
        _toastUntil = Time.unscaledTime + 3f;
    }
}
