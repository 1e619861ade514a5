/*
 * Restyles and refills the game's text entry dialog in place, keeping all state in static fields.
 * Tick is polled with the current theme: it calls Build when the game's panel object differs from
 * the one last built for, calls Opened when the panel goes from inactive to active, and calls
 * Changed whenever the input text changes. Build first runs the ledger's Undo, then routes its
 * edits through the ledger so they can be reversed. Opened reads the queued receiver through a
 * Harmony field reference and picks a title, icon and hint mode. Layout stacks the sections and
 * sets the panel height, and also runs whenever Knots.Changed fires, until Restore unhooks it.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace PriteVel
{
    /// <summary>
    /// Lay a finished sheet over the dialog the game shows for naming,
    /// signing, and renaming things.
    ///
    /// The content follows the receiver, because the same dialog serves a
    /// sign, a portal, a tamed creature, and any other rename.
    /// </summary>
    internal static class TextEntry
    {
        /// <summary>
        /// Inner is 460 - 2 * 16 = 428, the width each stacked section gets inside the padding.
        /// </summary>
        private const float W = 460f;
        private const float Pad = 16f;
        private const float Inner = W - Pad * 2f;

        /// <summary>
        /// The panel the current build belongs to; when the game hands out a different panel, Tick
        /// sees the mismatch and rebuilds.
        /// </summary>
        private static GameObject _for;
        private static ThemeData _t;
        private static readonly Ledger _l = new Ledger();

        /// <summary>
        /// Reads TextInput's private m_queuedSign field, which holds the receiver that Opened
        /// inspects to decide the dialog's content.
        /// </summary>
        private static readonly AccessTools.FieldRef<TextInput, TextReceiver> Queued =
            AccessTools.FieldRefAccess<TextInput, TextReceiver>("m_queuedSign");

        private static RectTransform _panel, _field, _ok, _cancel;
        private static RectTransform _head, _meta, _preview, _foot, _knot, _shadow;
        private static RectTransform _chip;
        private static Image _icon;
        private static TextMeshProUGUI _title, _sub, _hint, _count, _sign;
        private static TMP_InputField _input;
        private static TMP_Text _topic;
        private static readonly List<(TMP_Text, string)> _labels = new List<(TMP_Text, string)>();
        /// <summary>
        /// _open holds the panel's activeSelf from the previous Tick, so Opened fires once per
        /// opening and not on every poll.
        /// </summary>
        private static bool _open, _isSign;
        /// <summary>
        /// 0 is a generic rename, 1 a sign, 2 a portal, 3 a tamed creature; Changed has its own
        /// branches only for 1 and 2.
        /// </summary>
        private static int _kind;
        private static string _text, _tag;
        private static readonly List<string> _tags = new List<string>();

        /// <summary>
        /// Build must run before the opening check, so that Opened always writes into widgets
        /// belonging to the current panel.
        /// </summary>
        internal static void Tick(ThemeData t)
        {
            TextInput ti = TextInput.instance;
            GameObject panel = ti != null ? ti.m_panel : null;
            // Clearing _open here means the dialog's next appearance counts as an opening.
            if (panel == null) { _open = false; return; }

            if (panel != _for) Build(ti, t);

            bool open = panel.activeSelf;
            if (open && !_open) Opened(ti);
            _open = open;
            if (!open || _input == null) return;

            // This compares string instances, not contents, which keeps the poll cheap; a null
            // _text therefore forces one Changed call as soon as the field holds any string.
            if (!ReferenceEquals(_input.text, _text))
            {
                _text = _input.text;
                Changed();
            }
        }

        private static void Build(TextInput ti, ThemeData t)
        {
            // Reverts the previous build before starting a new one, and unhooks Layout so the
            // subscription at the end is not added twice.
            _l.Undo();
            Knots.Changed -= Layout;
            _labels.Clear();
            _for = ti.m_panel;
            _t = t;
            _open = false;
            _text = null;

            Transform T = ti.m_panel.transform;
            _panel = (RectTransform)T;

            // Drop the prefab's flat fill for ours.
            _l.Img(T.GetComponent<Image>(), Kit.Rounded(12), new Color(0.063f, 0.063f, 0.071f, 0.97f));

            Image line = Kit.Img(T, "elrivia-line", Kit.Ring(12), new Color(1, 1, 1, 0.14f), true);
            _l.Own(line);
            Kit.Fill(line.rectTransform, 0);
            // Moved to the first sibling so it draws behind the panel's children; the shadow is
            // moved there next, so it ends up behind this line.
            line.transform.SetAsFirstSibling();

            Image sh = Kit.Img(T, "elrivia-shadow", Kit.Glow(), new Color(0, 0, 0, 0.45f), true);
            _l.Own(sh);
            _shadow = sh.rectTransform;
            _shadow.SetAsFirstSibling();

            // Only the width is fixed here; Layout sets the height once it knows which sections
            // are shown.
            _l.Rect(_panel, r => r.sizeDelta = new Vector2(W, r.sizeDelta.y));
            _topic = ti.m_topic;
            _l.Rect(_topic != null ? _topic.rectTransform : null,
                    r => r.localScale = Vector3.zero);
            _l.Hide(T.Find("help_Text")?.gameObject);

            _head = Kit.Node(T, "elrivia-head");
            _l.Own(_head);
            var tile = Kit.Box(_head, "Tile", new Color(0.173f, 0.173f, 0.196f, 0.85f),
                new Color(0, 0, 0, 0), 8);
            Kit.At(tile.Item1.rectTransform, 0, 0, 34, 34);
            _icon = Kit.Img(tile.Item1.rectTransform, "I", null, Theme.C(t.dim), false);
            _icon.preserveAspect = true;
            Kit.At(_icon.rectTransform, 8, 8, 18, 18);

            _title = Kit.Text(_head, "Title", "", Fonts.Norse, 20, Color.white);
            _title.characterSpacing = 5;
            _title.overflowMode = TextOverflowModes.Ellipsis;
            // The title starts at 44, which is the 34-wide tile plus a 10 gap, and is 460 - 44 -
            // 32 = 384 wide.
            Kit.At(_title.rectTransform, 44, -1, W - 44 - Pad * 2, 23);
            _sub = Kit.Text(_head, "Sub", "", Fonts.Medium, 12, Theme.C(t.mute));
            _sub.overflowMode = TextOverflowModes.Ellipsis;
            Kit.At(_sub.rectTransform, 44, 22, W - 44 - Pad * 2, 16);

            // --- The field -------------------------------------------

            _field = T.Find("TextField") as RectTransform;
            _input = _field != null ? _field.GetComponent<TMP_InputField>() : null;
            if (_field != null)
            {
                _l.Img(_field.GetComponent<Image>(), Kit.Rounded(9), new Color(0, 0, 0, 0.35f));

                Image glow = Kit.Img(_field, "elrivia-glow", Kit.Ring(12),
                    new Color(0.133f, 0.839f, 0.494f, 0.12f), true);
                _l.Own(glow);
                Kit.Fill(glow.rectTransform, -3);
                glow.transform.SetAsFirstSibling();

                Image ring = Kit.Img(_field, "elrivia-ring", Kit.Ring(9), Theme.C(t.accent), true);
                _l.Own(ring);
                Kit.Fill(ring.rectTransform, 0);

                // Insets the text area by 12 on both sides so the text does not touch the rounded
                // ring.
                _l.Rect(_field.Find("Text Area") as RectTransform,
                        r => { r.offsetMin = new Vector2(12, 0); r.offsetMax = new Vector2(-12, 0); });
                foreach (TMP_Text tx in _field.GetComponentsInChildren<TMP_Text>(true))
                    _l.Txt(tx, Fonts.Medium, 15,
                        tx.name == "Placeholder" ? Theme.C(t.mute) : Color.white);

                if (_input != null)
                {
                    // The caret settings are captured before being changed so the undo can restore
                    // them; the null check covers a field that was destroyed before the undo runs.
                    var inp = _input;
                    Color cc = inp.caretColor;
                    int cw = inp.caretWidth;
                    bool cu = inp.customCaretColor;
                    _l.Do(() => { inp.customCaretColor = true; inp.caretColor = Theme.C(t.accent); inp.caretWidth = 2; },
                        () => { if (inp != null) { inp.customCaretColor = cu; inp.caretColor = cc; inp.caretWidth = cw; } });
                }
            }

            // --- Hint and count --------------------------------------

            _meta = Kit.Node(T, "elrivia-meta");
            _l.Own(_meta);
            _hint = Kit.Text(_meta, "Hint", "", Fonts.Mono, 11.5f, Theme.C(t.mute));
            // Rich text is off so the sign hint's tag names, such as <b>, show literally instead
            // of being parsed.
            _hint.richText = false;
            _hint.overflowMode = TextOverflowModes.Ellipsis;
            Kit.Fill(_hint.rectTransform, 0);
            _hint.alignment = TextAlignmentOptions.MidlineLeft;
            _count = Kit.Text(_meta, "Count", "", Fonts.Mono, 11.5f, Theme.C(t.mute));
            Kit.Fill(_count.rectTransform, 0);
            _count.alignment = TextAlignmentOptions.MidlineRight;

            // --- Preview (signs only) --------------------------------

            _preview = Kit.Node(T, "elrivia-preview");
            _l.Own(_preview);
            Image pr = Kit.Img(_preview, "Line", Kit.Ring(9), new Color(1, 1, 1, 0.14f), true);
            Kit.Fill(pr.rectTransform, 0);
            // Clips the sign chip to the preview's rounded box.
            _preview.gameObject.AddComponent<RectMask2D>();
            var prev = Kit.Text(_preview, "L", "Preview", Fonts.Medium, 12.5f, Theme.C(t.dim));
            prev.alignment = TextAlignmentOptions.MidlineLeft;
            Kit.At(prev.rectTransform, 10, 0, 60, 36);

            _chip = Kit.Panel(_preview, "Sign", new Color(0.231f, 0.165f, 0.11f), 4).rectTransform;
            _sign = Kit.Text(_chip, "T", "", Fonts.Norse, 16, new Color(0.914f, 0.843f, 0.690f));
            _sign.characterSpacing = 4;
            _sign.richText = true;
            _sign.overflowMode = TextOverflowModes.Ellipsis;
            _sign.alignment = TextAlignmentOptions.MidlineLeft;

            // --- Footer ----------------------------------------------

            _foot = Kit.Node(T, "elrivia-foot");
            _l.Own(_foot);
            // The key caps and labels are placed left to right; each helper returns the x position
            // where the next one starts.
            float bx = 0;
            bx = Cap(_foot, "Enter", bx);
            bx = Label(_foot, "save ·", bx);
            bx = Cap(_foot, "Esc", bx);
            Label(_foot, "cancel", bx);

            _ok = T.Find("OK") as RectTransform;
            _cancel = T.Find("Cancel") as RectTransform;
            Button(_ok, "Save", Theme.C(t.accent), new Color(0.024f, 0.082f, 0.051f));
            Button(_cancel, "Cancel", new Color(0.173f, 0.173f, 0.196f, 0.8f), Color.white);

            _knot = Knots.DialogTop(_panel, 10, Theme.C(t.accent));
            _l.Own(_knot);
            Knots.Changed += Layout;
        }

        /// <summary>
        /// Each cap is as wide as its text plus 10, with a 4 gap after it; for text 30 wide the cap
        /// is 40 wide and the next x is x + 44.
        /// </summary>
        private static float Cap(Transform parent, string key, float x)
        {
            var c = Kit.Box(parent, "Key", new Color(0.173f, 0.173f, 0.196f, 0.9f),
                new Color(1, 1, 1, 0.18f), 5);
            var k = Kit.Text(c.Item1.rectTransform, "K", key, Fonts.Mono, 10.5f, Color.white);
            k.alignment = TextAlignmentOptions.Center;
            Kit.Fill(k.rectTransform, 0);
            float cw = Kit.W(k) + 10;
            Kit.At(c.Item1.rectTransform, x, 8, cw, 17);
            return x + cw + 4;
        }

        /// <summary>
        /// Each label gets 2 extra width and leaves a 6 gap, so text 50 wide moves the next x on by
        /// 56.
        /// </summary>
        private static float Label(Transform parent, string s, float x)
        {
            var tx = Kit.Text(parent, "L", s, Fonts.Medium, 12, Theme.C(_t.dim));
            tx.alignment = TextAlignmentOptions.MidlineLeft;
            float wd = Kit.W(tx);
            Kit.At(tx.rectTransform, x, 0, wd + 2, 33);
            return x + wd + 6;
        }

        /// <summary>
        /// A missing button is skipped. Labelled buttons are recorded in _labels, and Opened writes
        /// their labels again on each opening.
        /// </summary>
        private static void Button(RectTransform b, string label, Color fill, Color ink)
        {
            if (b == null) return;
            _l.Img(b.GetComponent<Image>(), Kit.Rounded(9), fill);
            TMP_Text tx = b.Find("Text")?.GetComponent<TMP_Text>();
            if (tx != null)
            {
                _l.Txt(tx, Fonts.Bold, 13, ink);
                string was = tx.text;
                _l.Do(() => tx.text = label, () => { if (tx != null) tx.text = was; });
                _labels.Add((tx, label));
            }
        }

        // ---------------------------------------------------------
        // Reading what has opened

        private static void Opened(TextInput ti)
        {
            // The receiver is read at the moment of opening, because the same dialog serves every
            // kind of target.
            TextReceiver r = Queued(ti);
            var mb = r as MonoBehaviour;
            _isSign = r is Sign;
            _tag = null;
            _tags.Clear();

            string icon = "rename", what, why = "";
            if (_isSign)
            {
                icon = "sign"; what = "Write on the sign";
                why = "Everyone passing by can read it";
                _kind = 1;
            }
            else if (r is TeleportWorld)
            {
                icon = "rename"; what = "Name this portal";
                why = "Portals with the same name connect";
                _kind = 2;
                // Records the names of every other portal found, with a null name stored as an
                // empty string. Changed compares the typed name against this list, which is taken
                // once per opening.
                foreach (TeleportWorld p in UnityEngine.Object.FindObjectsByType<TeleportWorld>(FindObjectsSortMode.None))
                    if (p != mb) _tags.Add(p.GetText() ?? "");
            }
            else if (r is Tameable)
            {
                Character c = mb != null ? mb.GetComponent<Character>() : null;
                icon = "paw";
                what = "Name your " + (c != null ? Localization.instance.Localize(c.m_name) : "companion");
                why = "Shown over its head to everyone";
                _kind = 3;
            }
            else
            {
                // A generic rename falls back to the game's own topic text, and to "Enter text"
                // when that text is empty.
                what = _topic != null && _topic.text.Length > 0 ? _topic.text : "Enter text";
                _kind = 0;
            }

            _icon.sprite = Kit.Icon(icon);
            _title.text = what;
            _sub.text = why;
            // The subtitle is hidden when there is no reason line, which is always the case for
            // generic renames.
            _sub.gameObject.SetActive(why.Length > 0);

            foreach ((TMP_Text tx, string s) in _labels)
                if (tx != null) tx.text = s;

            // Clearing _text makes the next Tick call Changed, so the count and hint are filled
            // for the new receiver.
            _text = null;
            Layout();
        }

        private static void Changed()
        {
            string t = _text ?? "";
            // A characterLimit of 0 means no limit, so only the bare length is shown; with a limit
            // of 20, a length of 20 shows "20 / 20" in the ember colour.
            int lim = _input.characterLimit;

            _count.text = lim > 0 ? t.Length + " / " + lim : t.Length.ToString();
            _count.color = Theme.C(lim > 0 && t.Length >= lim ? _t.ember : _t.mute);

            if (_kind == 1)
            {
                _hint.text = "Rich text: <b>, <color>, <size>";
                // A literal backslash-n sequence is shown as a space on the one-line chip; an
                // empty text becomes a single space.
                _sign.text = t.Length > 0 ? t.Replace("\\n", " ") : " ";
                // The chip is the text width plus 20, capped at 460 - 32 - 80 = 348, and starts at
                // 70, just past the "Preview" label at 10 + 60.
                float cw = Mathf.Min(W - Pad * 2 - 80, Kit.W(_sign) + Pad + 4);
                Kit.At(_chip, 70, 6, cw, 24);
                Kit.At(_sign.rectTransform, 10, 0, cw - 20, 24);
            }
            else if (_kind == 2)
            {
                // The comparison uses the trimmed text and is exact. If two other portals are
                // named "home", the hint reads "2 portals already use "home"" in the muted colour;
                // only exactly one match gets the accent colour.
                string trim = t.Trim();
                int taken = 0;
                foreach (string other in _tags) if (other == trim) taken++;
                _hint.text = trim.Length == 0 ? "Type a name to pair it with another portal"
                    : taken == 0 ? "No other portal near uses \"" + trim + "\" yet"
                    : taken + " portal" + (taken == 1 ? "" : "s") + " already use" + (taken == 1 ? "s" : "")
                      + " \"" + trim + "\"";
                _hint.color = Theme.C(taken == 1 ? _t.accent : _t.mute);
            }
            else
            {
                _hint.text = "";
            }
        }

        /// <summary>
        /// Stacks the sections from the top. With knots off and no preview, y runs 16, 66, 120,
        /// 147, and the footer ends at 147 + 33 + 16 = 196, which becomes the panel height; knots
        /// add 18, and a sign preview adds 48.
        /// </summary>
        private static void Layout()
        {
            // After Restore the panel is null, so a late Knots.Changed call unhooks Layout and
            // does nothing else.
            if (_panel == null) { Knots.Changed -= Layout; return; }
            float knot = Knots.On ? 18f : 0;
            float y = Pad + knot;

            Kit.At(_head, Pad, y, Inner, 38);
            y += 38 + 12;
            if (_field != null) Kit.At(_field, Pad, y, Inner, 42);
            y += 42 + 12;
            Kit.At(_meta, Pad, y, Inner, 17);
            y += 17 + 10;

            _preview.gameObject.SetActive(_isSign);
            if (_isSign)
            {
                Kit.At(_preview, Pad, y, Inner, 36);
                y += 36 + 12;
            }

            Kit.At(_foot, Pad, y, Inner, 33);
            // Each button is at least 64 wide, or its text width plus 32. Save is right-aligned
            // and Cancel sits 8 to its left, on the same row as the key hints.
            float bw = _ok != null ? Mathf.Max(64,
                Kit.W(_ok.Find("Text")?.GetComponent<TMP_Text>()) + 32) : 0;
            float cw2 = _cancel != null ? Mathf.Max(64,
                Kit.W(_cancel.Find("Text")?.GetComponent<TMP_Text>()) + 32) : 0;
            if (_ok != null) Kit.At(_ok, W - Pad - bw, y, bw, 33);
            if (_cancel != null) Kit.At(_cancel, W - Pad - bw - 8 - cw2, y, cw2, 33);
            y += 33 + Pad;

            _panel.sizeDelta = new Vector2(W, y);
            // The shadow reaches 16 past each side and covers the new height plus 32.
            Kit.At(_shadow, -16, -2, W + 32, y + 32);

            if (_knot != null) _knot.anchoredPosition = new Vector2(0, -10);
        }

        /// <summary>
        /// Unhooks Layout, reverts every ledger change and forgets the panel, so the next Tick that
        /// finds a dialog builds from scratch.
        /// </summary>
        internal static void Restore()
        {
            Knots.Changed -= Layout;
            _l.Undo();
            _for = null;
            _panel = null;
            _input = null;
            _open = false;
            _tags.Clear();
            _labels.Clear();
        }
    }
}
