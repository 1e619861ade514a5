using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel;

// A config-style page, arranged like a settings menu.
// Opens either Elrivia's own settings or any other mod's (those that expose a config file),
// with the same section header / setting row / toggle / slider / dropdown layout.
//
// Esc first drops a key capture, then clears a typed search, and otherwise closes the page.
// The page's own Back button closes it too.
internal sealed class ConfigPage
{
    // Exactly one settings page exists; the mod list and Plugins each open their own
    // kind (modsMode decides which).
    internal static ConfigPage? Open;

    readonly RectTransform _root, _nav, _content;
    readonly ThemeData _t;
    readonly bool _modsMode, _fromMenu;
    string _sel; // selected section (settings) or mod name (mods)
    string _q = "";
    TMP_InputField _search;
    GameObject _title;
    ConfigEntryBase? _listening;
    TextMeshProUGUI? _listenLabel;

    ConfigPage(Transform canvas, ThemeData t, bool mods)
    {
        _t = t; _modsMode = mods;
        // Opened over the game's menu: Tick closes the page once that menu is gone.
        _fromMenu = Menu.IsVisible();
        // Everything this page owns is one canvas, created here and destroyed in Close.
        _root = Kit.Fill(Kit.Node(canvas, mods ? "ModsPage" : "ElriviaPage"));
        var cv = _root.gameObject.AddComponent<Canvas>();
        // Its own canvas, sorted high so it draws above the main menu.
        cv.overrideSorting = true; cv.sortingOrder = 32000;
        _root.gameObject.AddComponent<GraphicRaycaster>();
        var fejd = FejdStartup.instance;
        // The game's main-menu title is only hidden when the page is not opened over the in-game
        // menu.
        if (!_fromMenu && fejd != null && fejd.m_mainMenu != null && fejd.m_mainMenu.activeSelf)
        {
            // From the main menu, not the world: its title panel is hidden.
            // It stays alive, so Close brings it back.
            _title = fejd.m_mainMenu;
            _title.SetActive(false);
            var dim = Kit.Img(_root, "Dim", null, new Color(0.02f, 0.02f, 0.024f, 0.6f));
            Kit.Fill(dim.rectTransform);
            dim.raycastTarget = true;
        }
        else if (Player.m_localPlayer != null && !Menu.IsVisible())
        {
            // Opened mid-world (Plugins): a darker screen behind the page so it reads
            // over the world.
            var dim = Kit.Img(_root, "Dim", null, new Color(0.02f, 0.02f, 0.024f, 0.86f));
            Kit.Fill(dim.rectTransform); dim.raycastTarget = true;
            // The dim is created after nothing else here but is moved first anyway, keeping it
            // behind everything the page adds.
            dim.transform.SetAsFirstSibling();
        }

        // head — a short left label, no stripe, no rules: settings pages don't box themselves in
        var head = Kit.Text(_root, "Head", (mods ? "Mods" : "PriteVel").ToUpperInvariant(), Fonts.Mono, 12f, Theme.C(t.mute));
        head.characterSpacing = 8;
        Kit.At(head.rectTransform, 420f, 300f, 260f, 18f);

        // sections
        _nav = Kit.At(Kit.Node(_root, "NavView"), 400f, 330f, 280f, 690f);
        _nav.gameObject.AddComponent<RectMask2D>();
        var navHit = _nav.gameObject.AddComponent<Image>();
        navHit.color = new Color(0, 0, 0, 0);
        navHit.raycastTarget = true;
        _nav = Kit.At(Kit.Node(_nav, "Nav"), 20f, 0, 260f, 640f);
        var navScroll = _nav.parent.gameObject.AddComponent<ScrollRect>();
        navScroll.content = _nav; navScroll.horizontal = false;
        navScroll.scrollSensitivity = 1500; navScroll.movementType = ScrollRect.MovementType.Clamped;

        // ??= only fills Pages.T when it is unset, so an earlier theme is kept.
        Pages.T ??= t; // Links.Row's default; the page stamps its own theme
        _search = Pages.Search(_root, mods ? "Search mod settings" : "Search settings", 720f, 262f, 360f,
            q => { _q = q.Trim().ToLowerInvariant(); BuildRows(); });

        // view
        var view = Kit.At(Kit.Node(_root, "View"), 720f, 312f, 800f, 660f);
        Links.Row(_root, 720f, 984f, t);
        view.gameObject.AddComponent<RectMask2D>();
        var viewHit = view.gameObject.AddComponent<Image>();
        viewHit.color = new Color(0, 0, 0, 0);
        viewHit.raycastTarget = true;
        _content = Kit.Node(view, "Content");
        _content.anchorMin = new Vector2(0, 1); _content.anchorMax = new Vector2(1, 1);
        _content.pivot = new Vector2(.5f, 1); _content.anchoredPosition = Vector2.zero;
        var s = view.gameObject.AddComponent<ScrollRect>();
        s.content = _content; s.horizontal = false;
        s.scrollSensitivity = 1500; s.movementType = ScrollRect.MovementType.Clamped;

        BuildNav();
    }

    // ----- lifecycle -----
    internal static void Show(Transform canvas, ThemeData t, bool mods)
    {
        // The previous page is closed first. Close only clears Open when it is the current page,
        // so the assignment below is the one that sticks.
        Open?.Close();
        PlayersPage.Close(); // the one page takes the room; Show is reached from every one
        // The game's settings screen is up over the main menu (the mod list button and
        // Plugins both sit under it). Two pages over one panel is a stack: close the
        // screen first.
        if (Settings.instance != null) Settings.instance.OnBack();
        Open = new ConfigPage(canvas, t, mods);
    }

    // Selects the given section (or mod) and rebuilds the page.
    internal void DevSection(string name) { _sel = name; BuildNav(); }

    internal void Close()
    {
        // Leaving from the main menu puts its title back.
        if (_title != null) _title.SetActive(true);
        // Destroying the root removes the whole canvas, including the controls and listeners built
        // by BuildNav and BuildRows.
        if (_root != null) UnityEngine.Object.Destroy(_root.gameObject);
        if (Open == this) Open = null;
    }

    // ----- data -----
    IEnumerable<(string owner, ConfigFile cfg)> Sources()
    {
        if (!_modsMode) yield return ("PriteVel", Plugin.Instance.Config);
        else
            foreach (var p in Chainloader.PluginInfos.Values.OrderBy(p => p.Metadata.Name))
                if (p.Instance != null && p.Instance.Config != null && p.Instance.Config.Count > 0)
                    yield return (p.Metadata.Name, p.Instance.Config);
    }

    List<(string group, List<ConfigEntryBase> entries)> Groups()
    {
        // The sources are materialized once, so the plugin list is enumerated a single time per
        // build.
        var all = Sources().ToList();
        // While searching, the page becomes a flat results list across every section;
        // in mods mode each group is named "Owner · Section".
        if (_q.Length > 0)
        {
            // GroupBy keeps first-seen order, so results follow source and entry order.
            return all.SelectMany(x => x.cfg.Entries().Where(Matches).Select(e =>
                    (g: (_modsMode ? x.owner + " · " : "") + e.Definition.Section, e)))
                .GroupBy(x => x.g)
                .Select(g => (g.Key, g.Select(x => x.e).ToList())).ToList();
        }
        if (_modsMode)
        {
            // No match yields a default tuple whose cfg is null, which gives an empty list.
            var one = all.FirstOrDefault(x => x.owner == _sel);
            return one.cfg == null ? new List<(string, List<ConfigEntryBase>)>()
                : one.cfg.Entries().GroupBy(e => e.Definition.Section)
                    .Select(g => (g.Key, g.ToList())).ToList();
        }
        // A null _sel shows every section. BuildNav normally sets it first.
        return Plugin.Instance.Config.Entries()
            .Where(e => _sel == null || e.Definition.Section == _sel)
            .GroupBy(e => e.Definition.Section)
            .Select(g => (g.Key, g.ToList())).ToList();
    }

    // What the search box filters by — name, key, section and description.
    bool Matches(ConfigEntryBase e) => Nice(e.Definition.Key).ToLowerInvariant().Contains(_q)
        || e.Definition.Key.ToLowerInvariant().Contains(_q)
        || e.Definition.Section.ToLowerInvariant().Contains(_q)
        || (e.Description?.Description ?? "").ToLowerInvariant().Contains(_q);

    // ----- layout -----
    void BuildNav()
    {
        // The children are destroyed before rebuilding, but Destroy is deferred to the end of the
        // frame, so old and new objects exist together until then.
        foreach (Transform c in _nav) UnityEngine.Object.Destroy(c.gameObject);
        var opts = _modsMode
            ? Sources().Select(s => s.owner).ToList()
            : Plugin.Instance.Config.Entries().Select(e => e.Definition.Section).Distinct().ToList();
        // A selection that no longer exists, such as a mod with no entries left, falls back to the
        // first option. An empty list leaves it null.
        if (_sel == null || !opts.Contains(_sel)) _sel = opts.FirstOrDefault();
        float y = 0, px = _modsMode ? 20f : 26f, row = _modsMode ? 34f : 44f;
        foreach (var o in opts)
        {
            bool sel = o == _sel;
            // The selected entry takes the accent colour, and the rest are dimmed white.
            var tx = Kit.Text(_nav, o, o, Fonts.Bold, px, sel ? Theme.C(_t.accent) : new Color(1, 1, 1, .78f));
            Kit.At(tx.rectTransform, 0, y, 260f, row);
            tx.alignment = TextAlignmentOptions.Left; tx.overflowMode = TextOverflowModes.Ellipsis;
            tx.raycastTarget = true;
            var b = tx.gameObject.AddComponent<Button>();
            string name = o;
            b.onClick.AddListener(() => { _sel = name; BuildNav(); });
            if (sel)
            {
                var m = Kit.Img(_nav, "Mark", null, Theme.C(_t.accent));
                Kit.At(m.rectTransform, -16f, y + row / 2f - 3f, 7f, 7f);
                m.rectTransform.localEulerAngles = new Vector3(0, 0, 45);
            }
            y += row;
        }
        // back — just a word. No box: the page has no chrome of that kind.
        var back = Kit.Text(_nav, "Back", "Back", Fonts.Bold, 20f, Theme.C(_t.dim));
        Kit.At(back.rectTransform, 0, y + 18f, 80f, 30f);
        back.alignment = TextAlignmentOptions.Left;
        back.raycastTarget = true;
        back.gameObject.AddComponent<Button>().onClick.AddListener(Close);
        var hint = Kit.Text(_nav, "Esc", "Esc", Fonts.Mono, 12f, Theme.C(_t.mute));
        Kit.At(hint.rectTransform, Kit.W(back) + 12f, y + 18f, 60f, 30f);
        hint.alignment = TextAlignmentOptions.Left;
        // The height covers the Back row, which starts at y + 18 and is 30 tall, plus a margin.
        _nav.sizeDelta = new Vector2(260f, y + 60f);
        BuildRows();
    }

    void BuildRows()
    {
        foreach (Transform c in _content) UnityEngine.Object.Destroy(c.gameObject);
        float y = 0;
        foreach (var (group, list) in Groups())
        {
            // section header in the Norse font, with a thin accent line underneath
            var gt = Kit.Text(_content, "Group", group, Fonts.Norse, 28f, Color.white);
            Kit.At(gt.rectTransform, 0, y + 12f, 800f, 30f);
            var rule = Kit.Img(_content, "Line", null, new Color(.13f, .84f, .49f, .45f));
            Kit.At(rule.rectTransform, 0, y + 46f, 240f, 1f);
            y += 58f;
            foreach (var e in list) y = Row(e, y); // the list is the design; chunking it hid that
        }
        // y stays 0 only when Groups returned nothing.
        if (y == 0)
        {
            var note = Kit.Text(_content, "None",
                _q.Length > 0 ? "No setting matches that." : "This mod has no settings to change.",
                Fonts.Medium, 15f, Theme.C(_t.mute));
            Kit.At(note.rectTransform, 0, 16f, 600f, 24f);
            y = 60f;
        }
        // 40 units of padding below the last row so it can scroll fully into view.
        _content.sizeDelta = new Vector2(0, y + 40f);
    }

    // ----- setting row: label, description, control on the right -----
    // A setting the server enforces shows its value as a read-only readout with a note.
    float Row(ConfigEntryBase e, float y)
    {
        var note = e.Description?.Description ?? "";
        bool locked = Sync.ReadOnly(e);
        var inert = locked ? "Set by the server while you're on it. Your own value comes back when you leave." : Inert(e);
        if (inert != null)
            note = $"<color=#{ColorUtility.ToHtmlStringRGB(Theme.C(_t.stamina))}>{inert}</color>" + (note.Length > 0 ? "\n" + note : "");
        float h = 44f;
        var label = Kit.Text(_content, "Label", Nice(e.Definition.Key), Fonts.Medium, 16f);
        Kit.At(label.rectTransform, 0, y + 6f, 470f, 22f);
        if (note.Length > 0)
        {
            var desc = Kit.Text(_content, "Desc", note, Fonts.Medium, 12.5f, Theme.C(_t.dim));
            desc.textWrappingMode = TextWrappingModes.Normal;
            var edged = Fonts.Edged(Fonts.Medium);
            if (edged != null) desc.fontSharedMaterial = edged; // the Med Gothic edge works at small sizes, not just headers
            // Height is the wrapped text height at 440 wide, rounded up. For ph = 30 the row
            // height is 28 + 30 + 12 = 70.
            float ph = Mathf.Ceil(desc.GetPreferredValues(note, 440f, 0).y);
            Kit.At(desc.rectTransform, 0, y + 28f, 440f, ph);
            h = 28f + ph + 12f;
        }
        if (locked)
        {
            // No editor for a locked value: nothing takes the click, so the readout can't
            // look like a half-working version of the setting's usual control.
            string value = e.BoxedValue is bool b ? (b ? "On" : "Off") : e.BoxedValue?.ToString() ?? "";
            var readout = Kit.Text(_content, "Server", value, Fonts.Mono, 14f, Theme.C(_t.dim));
            readout.alignment = TextAlignmentOptions.Right;
            // The control is centred vertically in the row: for h = 70 it sits at y + 19.
            Kit.At(readout.rectTransform, 580f, y + (h - 32f) / 2f, 220f, 32f);
        }
        else
        {
            Editor(e, y + (h - 32f) / 2f);
        }
        // Rows are separated by a 4-unit gap.
        return y + h + 4f;
    }

    // Why this row does nothing right now, or null if it does something. Only the handful of
    // settings another manager bans are marked — greying everything "while AzuEPI is on" would
    // dim most of the mod, and without a definition to compare the honest floor is this list.
    static string Inert(ConfigEntryBase e)
    {
        if (!Azu.Drives) return null;
        if (e == ExtraRows.Extra)
            return "AzuEPI is installed and manages your inventory rows (its Extra Inventory Rows setting): this one does nothing.";
        string key = e.Definition.Key;
        if (e.Definition.Section == "Keys" && (key.StartsWith("FoodSlot") || key.StartsWith("ToolSlot") || key.StartsWith("MeadSlot")))
            return "AzuEPI is installed: there are no Food / Tools / Meads rows. Its quick slots use its own keys (its Quick Slot Hotkeys).";
        return null;
    }

    /// <summary>
    /// A space goes before a capital that follows a lowercase letter: "MaxStackSize" becomes "Max
    /// Stack Size". Runs of capitals stay joined, so "UIScale" is unchanged.
    /// </summary>
    static string Nice(string key) => Regex.Replace(key, "(?<=[a-z])([A-Z])", " $1");

    void Editor(ConfigEntryBase e, float y)
    {
        var t = e.SettingType; var range = e.Description?.AcceptableValues;
        if (t == typeof(bool)) { Switch(e, y); return; }
        if (t.IsEnum && t != typeof(KeyCode)) { Options(e, Enum.GetNames(t), y); return; }
        // List checks come before the slider, so an int with a fixed list of values gets a picker,
        // not a slider.
        if (range is AcceptableValueList<string> list) { Options(e, list.AcceptableValues, y); return; }
        // This is reflection over any other AcceptableValueList<T>. A range type has no
        // AcceptableValues property, so it falls through to the slider check.
        if (range?.GetType().GetProperty("AcceptableValues")?.GetValue(range) is Array arr) // any AcceptableValueList<T>
        { Options(e, arr.Cast<object>().Select(o => o.ToString()!).ToList(), y); return; }
        if ((t == typeof(int) || t == typeof(float)) && range != null) { Slider(e, range, y); return; }
        // Key types are checked after the list and range cases. Anything unmatched falls back to
        // the serialized text field.
        if (t == typeof(KeyboardShortcut) || t == typeof(KeyCode)) { KeyCapture(e, y); return; }
        Text(e, y);
    }

    // --- toggle: knob right and track in the accent colour when on ---
    void Switch(ConfigEntryBase e, float y)
    {
        bool on = (bool)e.BoxedValue;
        var (trk, _) = Kit.Box(_content, "Switch", Theme.C(on ? _t.accent : _t.raised), Theme.C(on ? _t.accent : _t.line2), 11);
        Kit.At(trk.rectTransform, 754f, y + 5f, 46f, 24f);
        var knob = Kit.Img(trk.rectTransform, "Knob", Kit.Circle(), Color.white, false);
        Kit.At(knob.rectTransform, on ? 24f : 3f, 3f, 18f, 18f);
        trk.raycastTarget = true;
        // The current value is read at click time, not the captured `on`, so the toggle flips
        // whatever is stored now.
        trk.gameObject.AddComponent<Button>().onClick.AddListener(() => { e.BoxedValue = !(bool)e.BoxedValue; BuildRows(); });
    }

    // --- segmented picker: up to 5 visible options ---
    void Options(ConfigEntryBase e, IList<string> opts, float y)
    {
        // More than five options would not fit as segments, so they become a single click-to-cycle
        // box.
        if (opts.Count > 5) { Cycle(e, opts, y); return; }
        float x = 800f, sel = 2f;
        var val = e.BoxedValue.ToString();
        // The options are laid out right to left from x = 800, so the last option sits at the
        // right edge and the list still reads in order left to right.
        for (int i = opts.Count - 1; i >= 0; i--)
        {
            var o = opts[i]; bool on = o == val;
            var tx = Kit.Text(_content, "Opt", Nice(o), Fonts.Medium, 12.5f,
                on ? new Color(.06f, .06f, .07f) : Theme.C(_t.dim));
            tx.alignment = TextAlignmentOptions.Center;
            float w = Kit.W(tx) + 20f; x -= w + sel;
            var box = Kit.Panel(_content, "OptBg", on ? Color.white : Theme.C(_t.raised), 8f);
            Kit.At(box.rectTransform, x, y + 2f, w, 30f);
            // The background is created after its label. Moving it to the label's sibling index
            // draws it underneath the text instead of over it.
            box.transform.SetSiblingIndex(tx.transform.GetSiblingIndex());
            Kit.At(tx.rectTransform, x, y + 2f, w, 30f);
            box.raycastTarget = true;
            string v = o;
            box.gameObject.AddComponent<Button>().onClick.AddListener(() => { Set(e, v); BuildRows(); });
        }
    }

    void Cycle(ConfigEntryBase e, IList<string> opts, float y)
    {
        // A stored value missing from the list gives IndexOf -1, clamped to 0. Clicking then moves
        // to the second option. idx is read at build time, and every click rebuilds, so it stays
        // current.
        var val = e.BoxedValue.ToString(); int idx = Mathf.Max(0, opts.IndexOf(val));
        var (box, _) = Kit.Box(_content, "Cycle", Theme.C(_t.raised), Theme.C(_t.line2));
        Kit.At(box.rectTransform, 580f, y, 220f, 32f);
        var tx = Kit.Text(box.rectTransform, "V", $"‹  {Nice(val)}  ›", Fonts.Medium, 13f);
        tx.alignment = TextAlignmentOptions.Center; Kit.Fill(tx.rectTransform);
        box.raycastTarget = true;
        // The index wraps, so the last option cycles back to the first. With 6 options, index 5
        // goes to (5+1)%6 = 0.
        box.gameObject.AddComponent<Button>().onClick.AddListener(() => { Set(e, opts[(idx + 1) % opts.Count]); BuildRows(); });
    }

    // --- capsule slider with an accent fill ---
    void Slider(ConfigEntryBase e, AcceptableValueBase range, float y)
    {
        bool isInt = e.SettingType == typeof(int);
        float lo = Convert.ToSingle(range.GetType().GetProperty("MinValue")!.GetValue(range));
        float hi = Convert.ToSingle(range.GetType().GetProperty("MaxValue")!.GetValue(range));
        float cur = Convert.ToSingle(e.BoxedValue);
        var track = Kit.Panel(_content, "Track", new Color(1, 1, 1, .12f), 3f);
        Kit.At(track.rectTransform, 470f, y + 13f, 260f, 6f);
        var fill = Kit.Panel(track.rectTransform, "Fill", Theme.C(_t.accent), 3f).rectTransform;
        // InverseLerp clamps to 0..1, so a stored value outside the range shows an empty or full
        // bar. lo == hi gives 0.
        fill.anchorMin = Vector2.zero; fill.anchorMax = new Vector2(Mathf.InverseLerp(lo, hi, cur), 1);
        fill.offsetMin = fill.offsetMax = Vector2.zero;
        var num = Kit.Text(_content, "Value", isInt ? ((int)cur).ToString() : cur.ToString("0.##"), Fonts.Mono, 13f);
        num.alignment = TextAlignmentOptions.Right;
        Kit.At(num.rectTransform, 740f, y, 60f, 32f);
        var s = track.gameObject.AddComponent<Slider>();
        // The value is set before the listener is added, so building the slider never writes back
        // to the setting.
        s.minValue = lo; s.maxValue = hi; s.wholeNumbers = isInt; s.value = cur; s.fillRect = fill;
        s.transition = Selectable.Transition.None;
        track.raycastTarget = true;
        // Dragging only updates the number and the setting, without rebuilding rows, so the slider
        // being dragged is not destroyed mid-drag.
        s.onValueChanged.AddListener(v =>
        {
            num.text = isInt ? ((int)v).ToString() : v.ToString("0.##");
            // wholeNumbers already snaps v for int settings, so the cast only changes its type.
            e.BoxedValue = isInt ? (object)(int)v : v;
        });
    }

    // --- key: a value box. Click, then press: held modifiers count (ctrl+e), a bare
    // modifier doesn't — it only arms the next press. Esc backs out.
    void KeyCapture(ConfigEntryBase e, float y)
    {
        var (box, _) = Kit.Box(_content, "Key", Theme.C(_t.raised), Theme.C(_t.line2));
        Kit.At(box.rectTransform, 620f, y, 180f, 32f);
        var tx = Kit.Text(box.rectTransform, "V", KeyName(e), Fonts.Mono, 12.5f);
        tx.alignment = TextAlignmentOptions.Center; Kit.Fill(tx.rectTransform);
        box.raycastTarget = true;
        box.gameObject.AddComponent<Button>().onClick.AddListener(() =>
        {
            _listening = e; _listenLabel = tx;
            tx.text = "Press a key…"; tx.color = Theme.C(_t.accent);
        });
    }

    static string KeyName(ConfigEntryBase e) => e.BoxedValue is KeyboardShortcut s ? (s.MainKey == KeyCode.None ? "Not set" : s.ToString()) : e.BoxedValue.ToString();

    // --- free text: an editable field, so paths are typeable ---
    void Text(ConfigEntryBase e, float y)
    {
        var (box, _) = Kit.Box(_content, "Field", Theme.C(_t.raised), Theme.C(_t.line2));
        Kit.At(box.rectTransform, 520f, y, 280f, 32f);
        // A view over text that outgrows the box: never reflow, clip at the padding,
        // reveal on caret.
        var vp = Kit.Fill(Kit.Node(box.rectTransform, "Area"));
        vp.offsetMin = new Vector2(10f, 4f); vp.offsetMax = new Vector2(-10f, -4f);
        vp.gameObject.AddComponent<RectMask2D>();
        var tx = Kit.Text(vp, "Text", "", Fonts.Mono, 12.5f);
        Kit.Fill(tx.rectTransform);
        tx.alignment = TextAlignmentOptions.Left;
        var f = box.gameObject.AddComponent<TMP_InputField>();
        f.textViewport = vp;
        f.textComponent = tx; f.fontAsset = Fonts.Mono; f.pointSize = 12.5f;
        f.text = e.GetSerializedValue();
        Kit.Caret(f); // one caret asset everywhere
        // The field is always rewritten from the stored value. A rejected entry reverts, and an
        // accepted one shows its normalized serialized form.
        f.onEndEdit.AddListener(s => { try { e.SetSerializedValue(s); } catch (Exception ex) { Log.Warn($"{e.Definition.Key}: {ex.Message}"); } f.text = e.GetSerializedValue(); });
    }

    static void Set(ConfigEntryBase e, string value)
    {
        // Text is parsed with BepInEx's TOML converter into the setting's type. On failure the
        // value is left unchanged and only a warning is logged.
        try { e.BoxedValue = TomlTypeConverter.ConvertToValue(value, e.SettingType); }
        catch (Exception ex) { Log.Warn($"{e.Definition.Key}: {ex.Message}"); }
    }
    // Esc is read here only where the in-game menu doesn't exist; elsewhere the game's
    // own Esc handling comes first. While a key is being captured, the next key press
    // becomes the setting's value.
    internal void Tick()
    {
        // Opened over the game's menu: once that menu is gone, so is this page.
        if (_fromMenu && !Menu.IsVisible()) { Close(); return; }

        if (_listening != null)
        {
            // This check runs before the key scan, so Esc cancels the capture rather than becoming
            // the bound key.
            if (Menu.instance == null && ZInput.GetKeyDown(KeyCode.Escape, true)) { Escape(); return; }
            // Every KeyCode is polled each frame while capturing. The first key found pressed this
            // frame wins, in enum order.
            foreach (KeyCode k in Enum.GetValues(typeof(KeyCode)))
            {
                // Mouse buttons are skipped, so clicking around the page while a capture is armed
                // never binds a mouse button.
                if (k == KeyCode.None || k >= KeyCode.Mouse0 && k <= KeyCode.Mouse6) continue;
                var isMod = k == KeyCode.LeftControl || k == KeyCode.RightControl
                  || k == KeyCode.LeftShift || k == KeyCode.RightShift
                  || k == KeyCode.LeftAlt || k == KeyCode.RightAlt;
                // This also skips every key not pressed this frame. Pressing only Ctrl leaves the
                // capture waiting.
                if (!Input.GetKeyDown(k) || isMod) continue; // a bare modifier arms, not fires
                // Held modifiers ride along — ctrl+e. GetKey, not GetKeyDown: taking ctrl
                // first is the ordinary way to say it.
                var mods = new List<KeyCode>();
                // Only the left-hand Ctrl, Shift and Alt are recorded as modifiers, so a held
                // right-hand modifier is left out of the saved shortcut.
                foreach (var m in new[] { KeyCode.LeftControl, KeyCode.LeftShift, KeyCode.LeftAlt })
                    if (Input.GetKey(m)) mods.Add(m);
                // A plain KeyCode setting takes the bare key, and any held modifiers are dropped.
                // Only KeyboardShortcut keeps them, e.g. Ctrl held + E gives Ctrl+E.
                if (_listening.SettingType == typeof(KeyCode)) _listening.BoxedValue = k;
                else _listening.BoxedValue = new KeyboardShortcut(k, mods.ToArray());
                // Clearing _listening before the rebuild makes the row redraw with the new key
                // name instead of "Press a key…".
                _listening = null; BuildRows(); return;
            }
            return;
        }

        if (Menu.instance == null && ZInput.GetKeyDown(KeyCode.Escape, true)) Escape();
    }

    // One step back per press: drop a key capture, then clear the search, then close.
    internal void Escape()
    {
        // The rebuild drops the capture's accent label and restores the stored key name.
        if (_listening != null) { _listening = null; BuildRows(); return; } // release the grab
        // A typed search is cleared first.
        if (_q.Length > 0) { _search.text = ""; _search.DeactivateInputField(); return; }
        Close();
    }
}
