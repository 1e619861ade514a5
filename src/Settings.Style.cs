using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Valheim.SettingsGui;

namespace PriteVel
{
    // every row wears its description, sections carry a heading and an
    // emerald rule, the search lives in the header, and a row you have
    // changed says so with a dot. The pages are Valheim's own settings
    // widgets and none of their behaviour is rebuilt here - they still
    // save and apply the way they always did.
    internal static class SettingsStyle
    {
        private const float RowH = 48f;
        private const float DescRowH = 64f;
        private static Settings _for;
        private static string _q = "";
        private static readonly List<R> _rows = new List<R>();

        internal static void Tick()
        {
            Settings s = Settings.instance;
            // Everything below is built once per Settings instance. When the game makes a new one,
            // or drops it to null, the query and every cached page, tab and tooltip are cleared so
            // nothing points at destroyed widgets.
            if (s != _for)
            {
                _for = s;
                _q = ""; _pages.Clear(); _tabs.Clear(); _tips.Clear(); _nudged.Clear();
                if (s != null) Build(s, Plugin.Instance.ThemeData);
            }
            if (s == null) return;

            Menu m = Menu.instance;
            // When the settings screen is a child of the main menu and that menu is hidden, or its
            // quit or logout dialog is open, the settings screen is closed through the game's own
            // OnBack. It is not left floating above the dialog.
            if (m != null && s.transform.IsChildOf(m.transform) &&
                (!m.m_root.gameObject.activeSelf || m.m_quitDialog.gameObject.activeSelf ||
                 m.m_logoutDialog.gameObject.activeSelf)) { s.OnBack(); return; }

            ThemeData t = Plugin.Instance.ThemeData;
            // while a query is typed, each tab shows how many rows on its page
            // match, in the accent colour when there are hits
            foreach (var tab in _tabs)
            {
                bool on = tab.Sel != null && tab.Sel.activeSelf;
                tab.Text.color = on ? Theme.C(t.accent) : new Color(1, 1, 1, 0.78f);
                tab.Mark.enabled = on;
                int hits = 0;
                // Hits are counted only while a query is typed. A page belongs to a tab when its
                // row column sits under the page transform the TabHandler gave for that tab.
                if (_q.Length > 0) foreach (var pg in _pages)
                    if (tab.Page != null && pg.Col.IsChildOf(tab.Page))
                        foreach (var row in pg.Rows)
                            if (row.Shown(_q)) hits++;
                // With the query "vsync" and two matching rows on a tab, the text becomes
                // "Graphics 2" with a smaller number in the accent colour. With no hits, the
                // number is shown in the muted colour.
                string want = _q.Length > 0
                    ? tab.Name + " <size=55%><color=#" + UnityEngine.ColorUtility.ToHtmlStringRGB(Theme.C(hits > 0 ? t.accent : t.mute)) + ">" + hits + "</color></size>"
                    : tab.Name;
                // The text is written only when it differs, so a tab is not re-meshed every frame.
                if (tab.Text.text != want) tab.Text.text = want;
            }
            // the tooltip's mount is widened to 300 and grown downward to fit the
            // topic above the description; the first time it shows it is nudged right
            foreach (var tip in _tips)
            {
                if (tip.Mount == null) continue;
                if (!tip.Mount.gameObject.activeInHierarchy)
                {
                    // A hidden mount is dropped from the nudged set, so the next time it appears
                    // it is nudged again. This keeps the shift from building up across showings.
                    _nudged.Remove(tip.Mount);
                    continue;
                }
                // HashSet.Add returns true only on the first add, so the 30-unit shift to the
                // right happens once per showing.
                if (_nudged.Add(tip.Mount))
                    ((RectTransform)tip.Mount.parent).anchoredPosition += new Vector2(30f, 0f);
                const float width = 300f;
                // The description wraps at 280, which is the 300 width less 10 on each side. A
                // description 40 high gives a mount 36 + 40 + 12 = 88 tall.
                float bht = tip.Desc.GetPreferredValues(tip.Desc.text, width - 20f, 0).y;
                float bh = 36f + bht + 12f;
                // Within half a unit in both axes the layout is already right, and the anchors are
                // left alone.
                if (Mathf.Abs(tip.Mount.sizeDelta.y - bh) < 0.5f && Mathf.Abs(tip.Mount.sizeDelta.x - width) < 0.5f) continue;
                tip.Mount.sizeDelta = new Vector2(width, bh);
                tip.Topic.rectTransform.anchorMin = new Vector2(0, 1);
                tip.Topic.rectTransform.anchorMax = Vector2.one;
                tip.Topic.rectTransform.pivot = new Vector2(0.5f, 1);
                // The topic takes the band from 12 to 30 below the mount's top edge.
                tip.Topic.rectTransform.offsetMin = new Vector2(10, -30);
                tip.Topic.rectTransform.offsetMax = new Vector2(-10, -12);
                tip.Desc.rectTransform.anchorMin = new Vector2(0, 1);
                tip.Desc.rectTransform.anchorMax = Vector2.one;
                tip.Desc.rectTransform.pivot = new Vector2(0.5f, 1);
                // The description starts 36 below the top and runs down bht, which leaves 12 under
                // it.
                tip.Desc.rectTransform.offsetMin = new Vector2(10, -36 - bht);
                tip.Desc.rectTransform.offsetMax = new Vector2(-10, -36);
            }

            // the layout is rebuilt only when the query or the set of shown rows changes
            foreach (var pg in _pages)
            {
                // Hidden pages are skipped. Their signature stays stale until they are shown, and
                // then they are stacked once.
                if (!pg.Col.gameObject.activeInHierarchy) continue;
                // The signature is the query followed by one digit per row, for example "fov" +
                // "0110". Any change in the query or in row visibility re-runs Stack.
                string sig = _q;
                foreach (var row in pg.Rows) sig += row.Shown(_q) ? "1" : "0";
                if (sig != pg.Shown) { pg.Shown = sig; Stack(pg); }
                foreach (var row in pg.Rows)
                    if (row.Dot != null && row.Value != null)
                        row.Dot.enabled = row.Value() != row.Start;
            }
        }

        internal static void Restore()
        {
            if (Settings.instance != null) Settings.instance.OnBack();
            // Setting _for to null makes the next Tick rebuild against whatever instance exists.
            _for = null; _pages.Clear(); _tabs.Clear();
        }

        private static void Build(Settings s, ThemeData t)
        {
            // other pages that share these controls are closed first
            ConfigPage.Open?.Close();
            PlayersPage.Close();
            RectTransform root = (RectTransform)s.transform;
            Off(root.GetComponent<Image>());
            // restore the scale and let the panel fill the screen instead
            root.localScale = Vector3.one;
            RectTransform panel = root.Find("Panel") as RectTransform;
            if (panel == null) return;
            Off(panel.GetComponent<Image>());
            panel.anchorMin = Vector2.zero; panel.anchorMax = Vector2.one;
            panel.offsetMax = panel.offsetMin = Vector2.zero;

            Transform oldT = panel.Find("Title");
            if (oldT != null) oldT.gameObject.SetActive(false);
            Off(panel.Find("HeaderLine")?.GetComponent<Image>());
            var label = Kit.Text(panel, "elrivia-head", "SETTINGS", Fonts.Mono, 12, Theme.C(t.mute));
            label.characterSpacing = 8;
            Kit.At(label.rectTransform, 420, 300, 260, 18);

            RectTransform tabs = panel.Find("TabButtons") as RectTransform;
            float y = 0;
            if (tabs != null)
            {
                var lg = tabs.GetComponent<HorizontalLayoutGroup>();
                if (lg != null) lg.enabled = false;
                Kit.At(tabs, 420, 330, 260, 400);
                foreach (Transform tab in tabs)
                {
                    if (!tab.gameObject.activeSelf) continue;
                    Off(tab.GetComponent<Image>());
                    Transform sel = tab.Find("Selected");
                    Off(sel?.GetComponent<Image>());
                    TMP_Text tx = tab.GetComponentInChildren<TMP_Text>();
                    if (tx == null) continue;
                    // Only the first text of each tab is kept. Every other text under the tab,
                    // including inactive ones, is switched off.
                    foreach (TMP_Text o in tab.GetComponentsInChildren<TMP_Text>(true)) if (o != tx) Off(o);
                    Kit.At((RectTransform)tab, 0, y, 260, 44);
                    Style(tx, Fonts.Bold, 26f, Color.white, TextAlignmentOptions.Left);
                    Kit.Fill(tx.rectTransform); tx.textWrappingMode = TextWrappingModes.NoWrap;
                    // the current tab gets an accent diamond at its leading edge
                    var mark = Kit.Img(tab, "elrivia-mark", null, Theme.C(t.accent), true);
                    Kit.At(mark.rectTransform, -16, 19, 7, 7);
                    mark.rectTransform.localEulerAngles = new Vector3(0, 0, 45);
                    Transform pg = null;
                    var th = tabs.GetComponent<TabHandler>();
                    // A tab's page is found by matching its button transform in the TabHandler. If
                    // several match, the last one wins.
                    if (th != null) foreach (var tb in th.m_tabs)
                        if (tb.m_button != null && tb.m_button.transform == tab) pg = tb.m_page;
                    var lz = tx.GetComponent<Localize>();
                    // Localize is turned off so it cannot overwrite the count appended to the tab
                    // text. The tab name is localized once and stored.
                    if (lz != null) lz.enabled = false;
                    _tabs.Add((sel == null ? null : sel.gameObject, tx, mark, Localization.instance.Localize(tx.text), pg));
                    y += 44;
                }
            }

            // The Save and Back buttons sit 348 below the last tab. Back sits 34 under Save, with
            // the "Esc" hint beside it.
            y += 348;
            NavButton(panel.Find("Ok"), "Save", Theme.C(t.accent), y, t);
            NavButton(panel.Find("Back"), "Back", Theme.C(t.dim), y + 34, t);
            var esc = Kit.Text(panel, "elrivia-esc", "Esc", Fonts.Mono, 12, Theme.C(t.mute));
            Kit.At(esc.rectTransform, 482, y + 34, 60, 30);
            esc.alignment = TextAlignmentOptions.Left;
            // the search sits last in the panel so it draws above the rest
            Transform sw = Kit.At(Kit.Node(panel, "elrivia-search"), 0, 0, 1920, 1080);
            sw.SetAsLastSibling();
            // An existing Pages theme is kept. This one is set only when none is set yet.
            Pages.T = Pages.T ?? t;
            // The query is trimmed and lower-cased. Shown lower-cases what it searches, so
            // matching ignores case. A null query becomes empty, which shows every row.
            Pages.Search(sw, "Search settings", 720, 262, 360, q => { _q = (q ?? "").Trim().ToLowerInvariant(); });

            RectTransform content = panel.Find("TabContent") as RectTransform;
            if (content == null) return;
            Off(content.GetComponent<Image>());
            content.anchorMin = Vector2.zero; content.anchorMax = Vector2.one;
            content.offsetMax = content.offsetMin = Vector2.zero;
            foreach (Transform child in content)
            {
                RectTransform ct = (RectTransform)child;
                ct.anchorMin = Vector2.zero; ct.anchorMax = Vector2.one;
                ct.offsetMax = ct.offsetMin = Vector2.zero;
                Off(child.GetComponent<Image>());
                Page(ct, t);
            }
        }

        // descriptions and sections come from the book, so nothing here is asked
        // to recognise the game's text.
        private static void Page(RectTransform page, ThemeData t)
        {
            // the gamepad page keeps the game's layout and is only moved into place
            if (page.GetComponent<GamepadSettings>() != null)
            {
                foreach (Transform c in page)
                {
                    if (Skip(c)) continue;
                    Kit.At((RectTransform)c, 720, 262, 800, 640);
                }
                return;
            }

            // the game's tooltip is kept and restyled; its mount grows downward
            // from its top anchor (see Tick).
            foreach (Transform c in page)
            {
                if (c.name != "SettingsTooltip") continue;
                var bg = c.Find("Background") as RectTransform;
                if (bg == null) continue;
                TMP_Text topic = bg.Find("Topic")?.GetComponent<TMP_Text>();
                if (topic == null) continue;
                TMP_Text tip = bg.Find("Text")?.GetComponent<TMP_Text>();
                if (tip == null) continue;
                Style(topic, Fonts.Bold, 14f, Color.white, TextAlignmentOptions.TopLeft);
                Style(tip, Fonts.Medium, 12.5f, Theme.C(t.dim), TextAlignmentOptions.TopLeft);
                tip.textWrappingMode = TextWrappingModes.Normal;
                _tips.Add((bg, topic, tip));
                c.SetAsLastSibling();
            }

            var controls = new List<Transform>();
            // The children are copied to a list first, because the view added next becomes a child
            // and Walk moves controls out of the page while looping.
            foreach (Transform c in page) controls.Add(c);

            // one scroll view for the whole tab instead of one per section
            RectTransform view = Kit.At(Kit.Node(page, "elrivia-view"), 700, 312, 820, 710);
            view.gameObject.AddComponent<RectMask2D>();
            var bandImg = view.gameObject.AddComponent<Image>(); bandImg.color = Color.clear;
            RectTransform content = Kit.Node(view, "Content");
            content.anchorMin = new Vector2(0, 1); content.anchorMax = Vector2.one;
            content.pivot = new Vector2(0.5f, 1); content.anchoredPosition = Vector2.zero;
            ScrollRect scroll = view.gameObject.AddComponent<ScrollRect>();
            scroll.content = content; scroll.horizontal = false; scroll.scrollSensitivity = 1500f;
            scroll.movementType = ScrollRect.MovementType.Clamped;

            // _rows and _used are per page. Build relies on them starting empty for each page.
            _rows.Clear(); _used.Clear();
            // The key rows' buttons leave their rows here, so each KeySetting is pointed at its
            // button's new row once they are built.
            var keys = KeyBinds.Before(page);
            foreach (Transform c in controls) { if (!Skip(c)) Walk(c, content, t); }
            KeyBinds.After(page, keys);

            // a page with no collected rows keeps the game's layout
            if (_rows.Count == 0)
            {
                // Destroy takes effect at the end of the frame, and the untouched originals stay
                // visible.
                UnityEngine.Object.Destroy(view.gameObject);
                return;
            }

            // the originals, emptied of their controls, are hidden
            foreach (Transform c in controls) { if (!Skip(c) && !_used.Contains(c)) c.gameObject.SetActive(false); }

            var pg = new P { Col = content };
            // Sections are collected without duplicates and then ordered by the book. Rows with
            // the same section name share one heading.
            foreach (R row in _rows) if (!pg.Sections.Contains(row.Section)) pg.Sections.Add(row.Section);
            // sections follow the book's order
            pg.Sections.Sort((a, b) => Book.Order(a).CompareTo(Book.Order(b)));
            for (int i = 0; i < pg.Sections.Count; i++)
            {
                // a heading and a rule under it per section; the first is
                // larger and brighter
                var head = Kit.Text(content, "Section", pg.Sections[i], Fonts.Bold,
                    i == 0 ? 22f : 17f, i == 0 ? Color.white : Theme.C(t.dim));
                head.alignment = TextAlignmentOptions.MidlineLeft;
                Image rule = Kit.Img(content, "Line", null,
                    new Color(0.13f, 0.84f, 0.49f, i == 0 ? 0.45f : 0.22f), true);
                // Heads is keyed by section name, so each name maps to exactly one heading and one
                // rule.
                pg.Heads[pg.Sections[i]] = (head, rule);
            }
            // rows are kept in the book's order
            pg.Rows.AddRange(_rows);
            pg.Rows.Sort((a, b) => a.Order.CompareTo(b.Order));
            _pages.Add(pg);
        }

        private static bool Skip(Transform c)
        {
            string n = c.name;
            // Anything named "elrivia-" was created here. Skipping it stops a second walk from
            // wrapping our own nodes.
            return n.Contains("Dialog") || n.Contains("Tooltip") || n.StartsWith("Dev") ||
                   n == "KeyHint" || n.StartsWith("elrivia-"); // ours already
        }

        // every control becomes one row: the control keeps its own behaviour and just
        // gets restyled. A button with a label is a key binding, one without is an
        // action. Slider wins before Toggle, Stepper, Dropdown and Button.
        private static void Walk(Transform t, RectTransform col, ThemeData th)
        {
            // _used holds controls already moved into rows and labels already taken. Either would
            // otherwise be found again when a walk goes through their new parent.
            if (Skip(t) || _used.Contains(t)) return;
            if (t.GetComponent<Slider>() != null) { Row(t, Label(t), col, th, Kind.Slider); return; }
            if (t.GetComponent<Toggle>() != null) { Row(t, Label(t), col, th, Kind.Toggle); return; }
            if (t.GetComponent("GuiStepper") != null) { Row(t, Label(t), col, th, Kind.Stepper); return; }
            if (t.GetComponent<TMP_Dropdown>() != null) { Row(t, Label(t), col, th, Kind.Dropdown); return; }
            // A button whose Label lookup finds text becomes a key binding. A button with none
            // becomes an action.
            if (t.GetComponent<Button>() != null) { TMP_Text bt = Label(t); Row(t, bt, col, th, bt != null ? Kind.Key : Kind.Action); return; }
            var ch = new List<Transform>();
            foreach (Transform c in t) ch.Add(c);
            foreach (Transform c in ch) Walk(c, col, th);
        }

        // a button or dropdown carries its own text, so its own "Label" child is not
        // taken; otherwise that child is the label, else a free "Label" beside it
        private static TMP_Text Label(Transform ctl)
        {
            // Controls that draw their own text never give up their "Label" child. For them only a
            // sibling "Label" under the parent counts, and only one not already taken by another
            // row.
            bool owns = ctl.GetComponent<Button>() != null || ctl.GetComponent<TMP_Dropdown>() != null;
            Transform lb = ctl.Find("Label");
            if (lb != null && !owns) return lb.GetComponent<TMP_Text>();
            // labelled by the parent beside it
            Transform ph = ctl.parent != null ? ctl.parent.Find("Label") : null;
            return ph != null && ph != ctl && !_used.Contains(ph) ? ph.GetComponent<TMP_Text>() : null;
        }

        private static void Row(Transform ctl, TMP_Text label, RectTransform col, ThemeData t, Kind kind)
        {
            RectTransform r = Kit.Node(col, "Row " + ctl.name);
            // The row mirrors whether the control was active at build time. Stack then sets its
            // final visibility.
            r.gameObject.SetActive(ctl.gameObject.activeSelf);

            if (label != null)
            {
                _used.Add(label.transform);
                label.transform.SetParent(r, false);
                Style(label, Fonts.Medium, 16f, Color.white, TextAlignmentOptions.Left);
                // Slider labels are narrower, 380, to leave room for the track and its value
                // readout on the right.
                Kit.At(label.rectTransform, 0, 0, kind == Kind.Slider ? 380 : 520, 48);
                label.textWrappingMode = TextWrappingModes.Normal;
                label.enabled = true;
            }
            // a dropdown with no label is named after its holder
            if (label == null && kind == Kind.Dropdown)
            {
                Transform p = ctl.parent;
                while (p != null && (p.name == "Resolutions" || p.name == "Anchor")) p = p.parent;
                var lb = Kit.Text(r, "Label", p != null ? p.name : ctl.name, Fonts.Medium, 16f, Color.white);
                lb.alignment = TextAlignmentOptions.Left;
                Kit.At(lb.rectTransform, 0, 0, 520, 48);
            }
            // an action has no label of its own; its button child carries
            // the action's name
            if (kind == Kind.Action)
            {
                TMP_Text bt = ctl.GetComponentInChildren<TMP_Text>(true);
                if (bt != null) { var lb = Kit.Text(r, "Label", bt.text, Fonts.Medium, 16f, Color.white);
                    lb.alignment = TextAlignmentOptions.Left; Kit.At(lb.rectTransform, 0, 0, 520, 48); }
            }

            // The key is read before the control is reparented, because Key looks at the control's
            // original parent.
            string key = Key(ctl, kind);
            _used.Add(ctl);
            ctl.SetParent(r, false);
            RectTransform rt = (RectTransform)ctl;
            // The control is anchored and pivoted at the row's right-middle, so an
            // anchoredPosition of zero puts it against the row's right edge.
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(1, 0.5f);
            LayoutElement le = ctl.GetComponent<LayoutElement>();
            if (le != null) le.ignoreLayout = true; // the parent's grid would undo the placement

            switch (kind)
            {
                case Kind.Toggle: Switch(ctl.GetComponent<Toggle>(), t); break;
                case Kind.Slider: SliderLook(ctl.GetComponent<Slider>(), t); break;
                case Kind.Stepper: rt.anchoredPosition = Vector2.zero; rt.sizeDelta = new Vector2(260, 34); StepperLook(rt, t); break;
                case Kind.Dropdown: rt.anchoredPosition = Vector2.zero; rt.sizeDelta = new Vector2(260, 34); Raised(ctl.GetComponent<Image>(), t); ForTexts(ctl, 14f); ListRows(ctl.GetComponent<TMP_Dropdown>(), t); break;
                case Kind.Key: rt.anchoredPosition = Vector2.zero; rt.sizeDelta = new Vector2(160, 34); Raised(ctl.GetComponent<Image>(), t); ForTexts(ctl, 13f, Fonts.Mono); break;
                case Kind.Action: { TMP_Text bt = ctl.GetComponentInChildren<TMP_Text>(true);
                    if (bt != null) Off(bt);
                    // An action's own text is used when it is at most 10 characters. Longer text
                    // gives way to "Reset", "Delete" or "Open", chosen from the control's name.
                    var w = Kit.Text(ctl, "elrivia-word", bt != null && bt.text.Length <= 10 ? bt.text : (ctl.name.StartsWith("Reset") ? "Reset" : ctl.name.StartsWith("Delete") ? "Delete" : "Open"), Fonts.Medium, 13f, Color.white);
                    w.alignment = TextAlignmentOptions.Center; Kit.Fill(w.rectTransform);
                    rt.anchoredPosition = Vector2.zero; rt.sizeDelta = new Vector2(96, 32); Raised(ctl.GetComponent<Image>(), t); break; }
            }
            // The number of rows collected so far on this page is passed along with the key and
            // kind.
            var (section, desc, order) = Book.Find(key, kind, _rows.Count);
            R row = new R { Ctl = ctl.gameObject, Row = r, Label = r.Find("Label")?.GetComponent<TMP_Text>(), Section = section, Desc = desc, Order = order, Value = ValueOf(ctl, kind) };
            // Start stays null for rows with no value reader, and those rows never get a dot.
            row.Start = row.Value?.Invoke();
            if (row.Label != null)
            {
                if (desc.Length > 0)
                {
                    // With a description the label moves up into a 24-high band at 9, and the
                    // description sits below it at 33. This fills the 64-high row.
                    Kit.At(row.Label.rectTransform, 0, 9, kind == Kind.Slider ? 380 : 520, 24);
                    var d = Kit.Text(r, "Desc", desc, Fonts.Medium, 12.5f, Theme.C(t.mute));
                    Kit.At(d.rectTransform, 0, 33, kind == Kind.Slider ? 380 : 470, 22);
                    d.overflowMode = TextOverflowModes.Ellipsis;
                }
                if (row.Value != null)
                {
                    row.Dot = Kit.Img(r, "Changed", Kit.Circle(), Theme.C(t.ember), false);
                    // The dot sits 14 left of the row's origin, centred on the label: 18 down with
                    // a description, 21 down without.
                    Kit.At(row.Dot.rectTransform, -14, desc.Length > 0 ? 18 : 21, 6, 6);
                    row.Dot.enabled = false;
                }
            }
            _rows.Add(row);
        }

        // what the row matches the book on: the control's name, except that a
        // dropdown takes its nearest holder past the Resolutions and Anchor
        // wrappers, and a bare Stepper or Button takes its parent's name
        private static string Key(Transform ctl, Kind kind)
        {
            if (kind == Kind.Dropdown)
            {
                Transform p = ctl.parent;
                while (p != null && (p.name == "Resolutions" || p.name == "Anchor")) p = p.parent;
                return p != null ? p.name : ctl.name;
            }
            // A control named just "Stepper" or "Button" carries no meaning itself, so the row is
            // keyed by its holder's name.
            return ctl.name == "Stepper" || ctl.name == "Button" ? ctl.parent.name : ctl.name;
        }

        enum Kind { Toggle, Slider, Stepper, Dropdown, Key, Action }

        // what the control says right now, for the changed dot and nothing else -
        // the game still owns the value and its save
        private static Func<string> ValueOf(Transform ctl, Kind kind)
        {
            switch (kind)
            {
                case Kind.Toggle: { Toggle c = ctl.GetComponent<Toggle>(); return () => c.isOn ? "1" : "0"; }
                // Three decimals are kept, so float noise below a thousandth does not light the
                // dot. Both 0.50004 and 0.5 read "0.5".
                case Kind.Slider: { Slider c = ctl.GetComponent<Slider>(); return () => c.value.ToString("0.###"); }
                case Kind.Dropdown: { TMP_Dropdown c = ctl.GetComponent<TMP_Dropdown>(); return () => c.value.ToString(); }
                // A stepper or key binding is compared by its displayed text. Without any text
                // there is no reader, and so no dot.
                case Kind.Stepper: case Kind.Key: { TMP_Text c = ctl.GetComponentInChildren<TMP_Text>(true); return c == null ? (Func<string>)null : () => c.text; }
                default: return null;
            }
        }

        // only the sections with a visible match keep a heading, and an emptied page
        // says so instead of leaving a blank panel under the tabs. Rows sit 48 apart,
        // 64 when they carry a description.
        private static void Stack(P pg)
        {
            float y = 0;
            bool first = true;
            // All rows are hidden first. Only rows in a section with a visible match are switched
            // back on below.
            foreach (R r in pg.Rows) r.Row.gameObject.SetActive(false);
            foreach (string sec in pg.Sections)
            {
                (TMP_Text h, Image rule) = pg.Heads[sec];
                bool any = false;
                // A section keeps its heading only if at least one of its rows is shown under the
                // current query.
                foreach (R r in pg.Rows) if (r.Section == sec && r.Shown(_q)) { any = true; break; }
                h.gameObject.SetActive(any);
                rule.gameObject.SetActive(any);
                if (!any) continue;
                if (!first) y += 14; // space between groups
                // The first shown section has a heading 34 high and y moves on 38. Later ones have
                // 28 and 32, after a 14 gap. The rule follows, then 8 more. The first rows
                // therefore start at 46.
                Kit.At(h.rectTransform, 20, y, 800, first ? 34 : 28);
                y += first ? 38 : 32;
                Kit.At(rule.rectTransform, 20, y, 240, 1);
                y += 8;
                first = false;
                foreach (R r in pg.Rows)
                {
                    if (r.Section != sec || !r.Shown(_q)) continue;
                    r.Row.gameObject.SetActive(true);
                    float rh = r.Desc.Length > 0 ? DescRowH : RowH;
                    Kit.At(r.Row, 20, y, 800, rh);
                    y += rh;
                }
            }
            // When a query hides every row, the first heading is reused to say so. The else branch
            // puts its section name back once anything matches or the query is cleared.
            if (first && _q.Length > 0 && pg.Heads.Count > 0)
            {
                TMP_Text h0 = pg.Heads[pg.Sections[0]].Head;
                h0.gameObject.SetActive(true);
                h0.text = "Nothing here matches “" + _q + "”";
                Kit.At(h0.rectTransform, 20, 0, 800, 34);
            }
            // otherwise the first heading gets its section name back
            else if (pg.Sections.Count > 0) pg.Heads[pg.Sections[0]].Head.text = pg.Sections[0];
            // The column's height is the stacked total plus 40, so the last row can scroll fully
            // into view.
            pg.Col.sizeDelta = new Vector2(0, y + 40); // room under the last row
        }

        // the toggle is redrawn as a switch: a rounded track and a round knob,
        // animated by SwitchLook
        private static void Switch(Toggle tg, ThemeData t)
        {
            RectTransform rt = (RectTransform)tg.transform; rt.anchoredPosition = Vector2.zero; rt.sizeDelta = new Vector2(46, 24);
            // Every image of the original toggle is switched off, and only the new track and knob
            // are drawn.
            foreach (Image im in tg.GetComponentsInChildren<Image>(true)) Off(im);
            // the track starts in the raised colour; SwitchLook tints it when on
            var track = Kit.Panel(rt, "elrivia-track", Theme.C(t.raised), 12);
            Kit.Fill(track.rectTransform); track.raycastTarget = true;
            var knob = Kit.Img(track.rectTransform, "Knob", Kit.Circle(), Color.white, false);
            // The toggle's own checkmark graphic and colour transition are removed, so only
            // SwitchLook changes the look when the state flips.
            tg.targetGraphic = track; tg.graphic = null; tg.transition = Selectable.Transition.None;
            tg.gameObject.AddComponent<SwitchLook>().Init(tg, track, knob.rectTransform, Theme.C(t.accent), new Color(1, 1, 1, 0.14f));
        }

        private static void SliderLook(Slider s, ThemeData t)
        {
            RectTransform rt = (RectTransform)s.transform;
            // The track is shifted 170 left of the row's right edge. The value readout sits 14
            // past the track's right end in a 156-wide box, which fits inside that gap.
            rt.anchoredPosition = new Vector2(-170, 0); rt.sizeDelta = new Vector2(220, 24);
            if (s.transform.Find("Background") is RectTransform bg)
            {
                // The track and the fill area are squeezed to the middle fifth of the slider's
                // height, forming a thin bar.
                bg.anchorMin = new Vector2(0, 0.4f); bg.anchorMax = new Vector2(1, 0.6f); bg.offsetMax = bg.offsetMin = Vector2.zero;
                // only the hue and the corners change
                var track = bg.GetComponent<Image>(); track.sprite = Kit.Rounded(3);
                track.type = Image.Type.Sliced; track.color = new Color(1, 1, 1, 0.12f);
            }
            if (s.transform.Find("Fill Area") is RectTransform fa)
            {
                fa.anchorMin = new Vector2(0, 0.4f); fa.anchorMax = new Vector2(1, 0.6f); fa.offsetMax = fa.offsetMin = Vector2.zero;
            }
            if (s.fillRect != null)
            {
                s.fillRect.offsetMax = s.fillRect.offsetMin = Vector2.zero;
                var fill = s.fillRect.GetComponent<Image>();
                if (fill != null) { fill.sprite = Kit.Rounded(3); fill.type = Image.Type.Sliced; fill.color = Theme.C(t.accent); }
            }
            if (s.handleRect != null)
            {
                s.handleRect.sizeDelta = new Vector2(14, 0);
                var knob = s.handleRect.GetComponent<Image>();
                if (knob != null) { knob.sprite = Kit.Circle(); knob.type = Image.Type.Simple;
                    knob.color = Color.white; knob.preserveAspect = true; } // a round thumb, not a square one
            }
            RectTransform info = (s.transform.Find("Info") ?? s.transform.Find("Value")) as RectTransform;
            if (info != null)
            {
                info.anchorMin = info.anchorMax = new Vector2(1, 0.5f); info.pivot = new Vector2(0, 0.5f);
                info.anchoredPosition = new Vector2(14, 0); info.sizeDelta = new Vector2(156, 40);
            }
            foreach (TMP_Text o in s.GetComponentsInChildren<TMP_Text>(true))
                if (o.name == "Value") { Style(o, Fonts.Mono, 12.5f, Color.white, TextAlignmentOptions.Left); o.textWrappingMode = TextWrappingModes.Normal; o.overflowMode = TextOverflowModes.Overflow; }
        }

        // the stepper is three plain pieces: two arrow buttons flanking a readout
        private static void StepperLook(RectTransform st, ThemeData t)
        {
            foreach (string s in new[] { "Left", "Right" })
            {
                RectTransform b = st.Find(s) as RectTransform;
                if (b == null) continue;
                b.sizeDelta = new Vector2(34, 34);
                Raised(b.GetComponent<Image>(), t); ForTexts(b, 16f);
            }
            RectTransform v = st.Find("Value") as RectTransform;
            if (v != null)
            {
                // The readout is inset 38 on each side, which clears the 34-wide arrows plus a 4
                // gap.
                v.offsetMin = new Vector2(38, 0); v.offsetMax = new Vector2(-38, 0);
                var iv = v.GetComponent<Image>();
                if (iv != null) { iv.sprite = Kit.Rounded(8);
                    iv.type = Image.Type.Sliced; iv.color = new Color(0, 0, 0, 0.3f); }
                ForTexts(v, 14f);
            }
        }

        // Back and Ok already exist - they are re-placed, re-coated and their key
        // hints hidden instead of being re-created
        private static void NavButton(Transform b, string label, Color c, float y, ThemeData t)
        {
            if (b == null) return;
            Kit.At((RectTransform)b, 420, y, 80, 30);
            Transform hint = b.Find("KeyHint");
            if (hint != null) hint.gameObject.SetActive(false);
            foreach (TMP_Text o in b.GetComponentsInChildren<TMP_Text>(true))
                if (o.transform.parent == b) Off(o);
            var l = Kit.Text(b, "elrivia-label", label, Fonts.Bold, 20, c);
            l.alignment = TextAlignmentOptions.Left; Kit.Fill(l.rectTransform);
            l.raycastTarget = true;
            Off(b.GetComponent<Image>());
        }

        // the open list is built from the template's item, so the item is
        // restyled: rounded background with hover colours, a soft checkmark and
        // a left-aligned label
        private static void ListRows(TMP_Dropdown dd, ThemeData t)
        {
            Transform item = dd != null && dd.template != null ? dd.template.Find("Viewport/Content/Item") : null;
            if (item == null) return;
            var bg = item.Find("Item Background")?.GetComponent<Image>();
            var ck = item.Find("Item Checkmark")?.GetComponent<Image>();
            if (bg != null)
            {
                bg.sprite = Kit.Rounded(6);
                bg.type = Image.Type.Sliced; bg.color = Color.white;
                var tg = item.GetComponent<Toggle>();
                if (tg != null)
                {
                    var cb = ColorBlock.defaultColorBlock;
                    cb.normalColor = Color.clear;
                    cb.highlightedColor = Theme.C(t.raised2);
                    cb.selectedColor = Theme.C(t.raised2);
                    cb.pressedColor = Theme.C(t.raised);
                    cb.colorMultiplier = 1; cb.fadeDuration = 0.06f;
                    tg.targetGraphic = bg; tg.colors = cb;
                }
            }
            if (ck != null) { ck.sprite = Kit.Rounded(6); ck.type = Image.Type.Sliced;
                ck.color = Theme.C(t.accentSoft); }
            var il = item.Find("Item Label")?.GetComponent<TMP_Text>();
            if (il != null)
            {
                il.alignment = TextAlignmentOptions.Left; il.color = Color.white;
                il.overflowMode = TextOverflowModes.Overflow;
            }
            RectTransform rt = (RectTransform)item;
            // Every entry in the open list is 28 high, whatever height the template had.
            rt.sizeDelta = new Vector2(rt.sizeDelta.x, 28);
        }

        // vanilla Button and Image provide the raised plane; the theme only supplies
        // the colours
        private static void Raised(Image i, ThemeData t)
        {
            if (i == null) return;
            i.sprite = Kit.Rounded(8); i.type = Image.Type.Sliced;
            i.color = Theme.C(t.raised);
            Selectable s = i.GetComponent<Selectable>();
            if (s == null) return;
            var cb = ColorBlock.defaultColorBlock;
            // With ColorBlock multipliers above one, the raised colour is brightened on hover and
            // selection. Pressing dims it to 85%.
            cb.highlightedColor = new Color(1.25f, 1.25f, 1.25f);
            cb.pressedColor = new Color(0.85f, 0.85f, 0.85f);
            cb.selectedColor = new Color(1.12f, 1.12f, 1.12f);
            cb.disabledColor = new Color(1, 1, 1, 0.4f); cb.colorMultiplier = 1; cb.fadeDuration = 0.08f;
            s.targetGraphic = i; s.transition = Selectable.Transition.ColorTint; s.colors = cb;
        }

        private static void ForTexts(Transform root, float size, TMP_FontAsset font = null)
        {
            foreach (TMP_Text o in root.GetComponentsInChildren<TMP_Text>(true))
            {
                Style(o, font ?? Fonts.Medium, size, Color.white, TextAlignmentOptions.Center);
                // Only direct children are stretched to fill the control with a 4 inset. Deeper
                // texts keep their own rectangles.
                if (o.transform.parent == root) Kit.Fill(o.rectTransform, 4);
                o.overflowMode = TextOverflowModes.Ellipsis;
                o.textWrappingMode = TextWrappingModes.NoWrap;
            }
        }

        private static void Style(TMP_Text tx, TMP_FontAsset f, float size, Color c, TextAlignmentOptions a)
        {
            tx.font = f; tx.fontSize = size; tx.enableAutoSizing = false;
            tx.color = c; tx.alignment = a; tx.fontStyle = FontStyles.Normal;
        }

        private static void Off(Behaviour b) { if (b != null) b.enabled = false; }

        private sealed class R
        {
            internal GameObject Ctl;
            internal RectTransform Row;
            internal TMP_Text Label;
            internal Image Dot;
            internal string Section;
            internal string Desc;
            internal string Start;
            internal int Order;
            internal Func<string> Value;
            internal bool Shown(string q)
            {
                // A row whose control is missing or inactive is never shown, even with an empty
                // query.
                if (Ctl == null || !Ctl.activeSelf) return false;
                if (q.Length == 0) return true;
                // The query is matched against the label, the description and the section
                // together, so typing a section name shows all of that section's rows.
                return ((Label != null ? Label.text : "") + " " + Desc + " " + Section)
                    .ToLowerInvariant().Contains(q);
            }
        }

        private sealed class P
        {
            internal RectTransform Col;
            internal string Shown;
            internal readonly List<R> Rows = new List<R>();
            internal readonly Dictionary<string, (TMP_Text Head, Image Rule)> Heads = new Dictionary<string, (TMP_Text, Image)>();
            internal readonly List<string> Sections = new List<string>();
        }

        private static readonly List<P> _pages = new List<P>();
        private static readonly List<(GameObject Sel, TMP_Text Text, Image Mark, string Name, Transform Page)> _tabs = new List<(GameObject, TMP_Text, Image, string, Transform)>();
        private static readonly HashSet<Transform> _used = new HashSet<Transform>();
        private static readonly HashSet<RectTransform> _nudged = new HashSet<RectTransform>();
        private static readonly List<(RectTransform Mount, TMP_Text Topic, TMP_Text Desc)> _tips = new List<(RectTransform, TMP_Text, TMP_Text)>();
    }
}
