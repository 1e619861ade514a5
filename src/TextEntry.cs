/*
 * Reskins the game's shared text-entry panel and keeps its header, hints and layout in step with
 * what is being named. Tick runs every frame. It rebuilds the skin whenever TextInput hands over a
 * different panel object, calls Opened when the panel becomes active, and calls Changed whenever
 * the typed text differs from the copy last seen. Every stock component it alters goes through _l
 * with a way to revert it, and every node it adds is handed to _l. A later Build, or Restore, can
 * then call _l.Undo to return the panel to stock before anything new is applied.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel
{
    /// <summary>
    /// The text-entry overlay: the one dialog the game shares for renaming things,
    /// signs and portals. Replaces only its own panel's skin; the window, its input
    /// and the save path stay stock.
    /// </summary>
    static class TextEntry
    {
        /// <summary>
        /// Reads TextInput's private m_queuedSign, the receiver the open dialog will write to;
        /// Opened uses it to tell signs, portals and tameables apart.
        /// </summary>
        static readonly AccessTools.FieldRef<TextInput, TextReceiver>
            Queued = AccessTools.FieldRefAccess<TextInput, TextReceiver>("m_queuedSign");

        /// <summary>
        /// The panel is fixed at 460 wide, so the content column is 460 - 2*16 = 428.
        /// </summary>
        const float W = 460, Pad = 16, Inner = W - 2 * Pad;
        static readonly Ledger _l = new();
        static readonly List<(TMP_Text, string)> _labels = new();
        static readonly List<string> _tags = new(); // other portals' names, for the live tag check

        /// <summary>
        /// The panel object the current skin was built on; Tick compares against it to detect a
        /// replaced panel.
        /// </summary>
        static GameObject _for;
        static ThemeData _t;
        static RectTransform _panel, _field, _ok, _cancel;
        static RectTransform _head, _meta, _preview, _foot, _knot, _shadow, _chip;
        static Image _icon;
        static TMP_Text _title, _sub, _hint, _count, _sign;
        static TMP_InputField _input;
        static TMP_Text _topic;
        static bool _open, _isSign;
        static int _kind; // 0 rename, 1 sign, 2 portal, 3 tame
        /// <summary>
        /// Last input text seen by Tick; null forces the next Tick to call Changed.
        /// </summary>
        static string _text;
        static string _tag; // portal tag being typed

        /// <summary>
        /// Order matters: Build must run before Opened so the header fields exist, and _open keeps
        /// the previous frame's activeSelf, so Opened fires only on the inactive-to-active edge.
        /// </summary>
        internal static void Tick(ThemeData t)
        {
            var ti = TextInput.instance;
            var go = ti != null ? ti.m_panel : null;
            if (go == null) { _open = false; return; }
            if (go != _for) Build(ti, t);
            bool show = go.activeSelf;
            if (show && !_open) Opened(ti);
            _open = show;
            if (!show || _input == null) return;
            if (_input.text != _text) { _text = _input.text; Changed(); }
        }

        static void Build(TextInput ti, ThemeData t)
        {
            // Reverts whatever an earlier Build applied and drops the Layout hook before
            // reapplying, so a new panel never gets the skin twice or a second Knots.Changed
            // subscription.
            _l.Undo();
            Knots.Changed -= Layout;
            _labels.Clear();
            _for = ti.m_panel;
            _t = t;
            _open = false;
            _text = null;
            var panel = ti.m_panel.transform;
            _panel = (RectTransform)panel;
            _l.Img(panel.GetComponent<Image>(), Kit.Rounded(12), new Color(0.063f, 0.063f, 0.071f, 0.97f));
            var line = Kit.Img(panel, "elrivia-line", Kit.Ring(12), new Color(1, 1, 1, 0.14f));
            _l.Own(line);
            Kit.Fill(line.rectTransform, 0);
            // Earlier siblings draw first, so the outline goes behind the panel's content; the
            // shadow moved to first afterwards ends up behind the outline too.
            line.transform.SetAsFirstSibling();
            var shadow = Kit.Img(panel, "elrivia-shadow", Kit.Glow(), new Color(0, 0, 0, 0.45f));
            _l.Own(shadow);
            _shadow = shadow.rectTransform;
            _shadow.SetAsFirstSibling();
            _l.Rect(_panel, r => r.sizeDelta = new Vector2(W, r.sizeDelta.y));
            _topic = ti.m_topic;
            // The topic is shrunk to zero scale rather than disabled; Opened still reads its text
            // for the generic rename title.
            _l.Rect(_topic != null ? _topic.rectTransform : null,
                r => r.localScale = Vector3.zero);
            _l.Hide(panel.Find("help_Text")?.gameObject);

            _head = Kit.Node(panel, "elrivia-head");
            _l.Own(_head);
            var tile = Kit.Box(_head, "Tile", new Color(0.173f, 0.173f, 0.196f, 0.85f),
                new Color(0, 0, 0, 0), 8);
            Kit.At((RectTransform)tile.Item1.rectTransform, 0, 0, 34, 34);
            _icon = Kit.Img(tile.Item1.rectTransform, "I", null, Theme.C(t.dim), false);
            _icon.preserveAspect = true;
            Kit.At(_icon.rectTransform, 8, 8, 18, 18);
            _title = Kit.Text(_head, "Title", "", Fonts.Norse, 20, Color.white);
            _title.characterSpacing = 5;
            _title.overflowMode = TextOverflowModes.Ellipsis;
            Kit.At(_title.rectTransform, 44, -1, 384, 23);
            _sub = Kit.Text(_head, "Sub", "", Fonts.Medium, 12, Theme.C(t.mute));
            _sub.overflowMode = TextOverflowModes.Ellipsis;
            Kit.At(_sub.rectTransform, 44, 22, 384, 16);

            _field = panel.Find("TextField") as RectTransform;
            _input = _field != null ? _field.GetComponent<TMP_InputField>() : null;
            if (_field != null)
            {
                _l.Img(_field.GetComponent<Image>(), Kit.Rounded(9), new Color(0, 0, 0, 0.35f));
                var glow = Kit.Img(_field, "elrivia-glow", Kit.Ring(12), new Color(0.133f, 0.839f, 0.494f, 0.12f));
                _l.Own(glow);
                Kit.Fill(glow.rectTransform, -3);
                glow.transform.SetAsFirstSibling();
                var ring = Kit.Img(_field, "elrivia-ring", Kit.Ring(9), Theme.C(t.accent));
                _l.Own(ring);
                Kit.Fill(ring.rectTransform, 0);
                _l.Rect(_field.Find("Text Area") as RectTransform,
                    r => { r.offsetMin = new Vector2(12, 0); r.offsetMax = new Vector2(-12, 0); });
                foreach (var m in _field.GetComponentsInChildren<TMP_Text>(true))
                    _l.Txt(m, Fonts.Medium, 15, m.name == "Placeholder" ? Theme.C(t.mute) : Color.white,
                        FontStyles.Normal);
                if (_input != null)
                {
                    // The caret's current colour, width and custom flag are captured before the
                    // change so the revert action can put them back; the revert also checks for a
                    // destroyed input.
                    var inp = _input;
                    var col = inp.caretColor;
                    int wid = inp.caretWidth;
                    bool custom = inp.customCaretColor;
                    _l.Do(() => { inp.customCaretColor = true; inp.caretColor = Theme.C(t.accent); inp.caretWidth = 2; },
                        () => { if (inp != null) { inp.customCaretColor = custom; inp.caretColor = col; inp.caretWidth = wid; } });
                }
            }

            _meta = Kit.Node(panel, "elrivia-meta");
            _l.Own(_meta);
            _hint = Kit.Text(_meta, "Hint", "", Fonts.Mono, 11.5f, Theme.C(t.mute));
            // Rich text is off here so the sign hint's literal tags such as <b> show as typed.
            _hint.richText = false;
            _hint.overflowMode = TextOverflowModes.Ellipsis;
            Kit.Fill(_hint.rectTransform, 0);
            _hint.alignment = TextAlignmentOptions.Left;
            _count = Kit.Text(_meta, "Count", "", Fonts.Mono, 11.5f, Theme.C(t.mute));
            Kit.Fill(_count.rectTransform, 0);
            _count.alignment = TextAlignmentOptions.Right;

            _preview = Kit.Node(panel, "elrivia-preview");
            _l.Own(_preview);
            var pl = Kit.Img(_preview, "Line", Kit.Ring(9), new Color(1, 1, 1, 0.14f));
            Kit.Fill(pl.rectTransform, 0);
            // RectMask2D clips the sign chip to the preview box when the text is long.
            _preview.gameObject.AddComponent<RectMask2D>();
            var lab = Kit.Text(_preview, "L", "Preview", Fonts.Medium, 12.5f, Theme.C(t.dim));
            lab.alignment = TextAlignmentOptions.Left;
            Kit.At(lab.rectTransform, 10, 0, 60, 36);
            _chip = Kit.Panel(_preview, "Sign", new Color(0.231f, 0.165f, 0.11f), 4).rectTransform;
            _sign = Kit.Text(_chip, "T", "", Fonts.Norse, 16, new Color(0.914f, 0.843f, 0.69f));
            _sign.characterSpacing = 4;
            _sign.richText = true;
            _sign.overflowMode = TextOverflowModes.Ellipsis;
            _sign.alignment = TextAlignmentOptions.Left;

            _foot = Kit.Node(panel, "elrivia-foot");
            _l.Own(_foot);
            float fx = 0;
            // Cap and Label each return the x where the next piece starts, chaining the footer
            // left to right: key cap, "save ·", key cap, "cancel".
            fx = Cap(_foot, "Enter", fx); fx = Label(_foot, "save ·", fx);
            fx = Cap(_foot, "Esc", fx); Label(_foot, "cancel", fx);
            _ok = panel.Find("OK") as RectTransform;
            _cancel = panel.Find("Cancel") as RectTransform;
            Button(_ok, "Save", Theme.C(t.accent), new Color(0.024f, 0.082f, 0.051f));
            Button(_cancel, "Cancel", new Color(0.173f, 0.173f, 0.196f, 0.8f), Color.white);

            _knot = Knots.DialogTop(_panel, 10f, Theme.C(t.accent));
            _l.Own(_knot);
            Knots.Changed += Layout;
        }

        static float Cap(Transform parent, string key, float x)
        {
            var box = Kit.Box(parent, "Key", new Color(0.173f, 0.173f, 0.196f, 0.9f),
                new Color(1, 1, 1, 0.18f), 5);
            var t = Kit.Text(box.Item1.rectTransform, "K", key, Fonts.Mono, 10.5f, Color.white);
            t.alignment = TextAlignmentOptions.Bottom;
            Kit.Fill(t.rectTransform, 0);
            // A key cap is its text width plus 10; with 4 after it the next item starts at x + w +
            // 4.
            float w = Kit.W(t) + 10;
            Kit.At(box.Item1.rectTransform, x, 8, w, 17);
            return x + w + 4;
        }
        static float Label(Transform parent, string s, float x)
        {
            var t = Kit.Text(parent, "L", s, Fonts.Medium, 12, Theme.C(_t.dim));
            t.alignment = TextAlignmentOptions.Left;
            float w = Kit.W(t);
            Kit.At(t.rectTransform, x, 0, w + 2, 33);
            return x + w + 6;
        }
        static void Button(RectTransform b, string label, Color fill, Color ink)
        {
            if (b == null) return;
            // A missing button is skipped, and Layout also tolerates null _ok and _cancel.
            _l.Img(b.GetComponent<Image>(), Kit.Rounded(9), fill);
            var tx = b.Find("Text")?.GetComponent<TMP_Text>();
            if (tx != null)
            {
                _l.Txt(tx, Fonts.Bold, 13, ink, FontStyles.Normal);
                var was = tx.text;
                _l.Do(() => tx.text = label, () => { if (tx != null) tx.text = was; });
                // Each button text is recorded with its label, and Opened writes the label again
                // every time the dialog opens.
                _labels.Add((tx, label));
            }
        }

        static void Opened(TextInput ti)
        {
            // The kind is chosen in a fixed order: a Sign first, then a portal, then a tameable,
            // otherwise a plain rename titled from the stock topic or "Enter text".
            var obj = Queued(ti);
            var mb = obj as MonoBehaviour;
            _isSign = obj is Sign;
            _tag = null;
            _tags.Clear();
            string icon = "rename";
            string title, sub = "";
            if (_isSign) { icon = "sign"; title = "Write on the sign"; sub = "Everyone passing by can read it"; _kind = 1; }
            else if (obj is TeleportWorld)
            {
                icon = "rename"; title = "Name this portal"; sub = "Portals with the same name connect"; _kind = 2;
                // Lists the names of every other portal, leaving out the one being edited; a null
                // name is stored as "" so Changed can compare it.
                foreach (var p in UnityEngine.Object.FindObjectsByType<TeleportWorld>(FindObjectsSortMode.None))
                    if (p != mb) _tags.Add(p.GetText() ?? "");
            }
            else if (obj is Tameable)
            {
                var c = mb != null ? mb.GetComponent<Character>() : null;
                icon = "paw";
                // Uses the creature's localized name when it has a Character component; otherwise
                // it falls back to "companion".
                title = "Name your " + (c != null ? Localization.instance.Localize(c.m_name) : "companion");
                sub = "Shown over its head to everyone";
                _kind = 3;
            }
            else
            {
                title = _topic != null && _topic.text.Length > 0 ? _topic.text : "Enter text";
                _kind = 0;
            }
            _icon.sprite = Kit.Icon(icon);
            _title.text = title;
            _sub.text = sub;
            // An empty subtitle is hidden.
            _sub.gameObject.SetActive(sub.Length > 0);
            foreach (var (tx, label) in _labels)
                if (tx != null) tx.text = label;
            // Clearing _text makes the next Tick call Changed even when the field already holds
            // text, so the count and hints are refreshed on open.
            _text = null;
            Layout();
        }

        static void Changed()
        {
            string s = _text ?? "";
            int limit = _input.characterLimit;
            // With a limit of 20 and 20 typed characters this shows "20 / 20" in the ember colour;
            // with no limit (0) only the length is shown.
            _count.text = limit > 0 ? $"{s.Length} / {limit}" : s.Length.ToString();
            _count.color = Theme.C(limit > 0 && s.Length >= limit ? _t.ember : _t.mute);
            if (_kind == 1)
            {
                _hint.text = "Rich text: <b>, <color>, <size>";
                // The preview turns the two-character sequence backslash-n into a space and shows
                // a single space when the text is empty.
                _sign.text = s.Length > 0 ? s.Replace("\\n", " ") : " ";
                // The chip is the text width plus 20, capped at 348; the text sits 10 in from the
                // chip's left edge, 20 narrower.
                float cw = Mathf.Min(348, Kit.W(_sign) + 20);
                Kit.At(_chip, 70, 6, cw, 24);
                Kit.At(_sign.rectTransform, 10, 0, cw - 20, 24);
            }
            else if (_kind == 2)
            {
                // The tag is compared after trimming, as an exact match. Two other portals named
                // "home" give "2 portals already use "home"" in the mute colour. Exactly one match
                // gives the accent colour.
                string tag = s.Trim();
                int same = 0;
                foreach (var o in _tags) if (o == tag) same++;
                _hint.text = tag.Length == 0 ? "Type a name to pair it with another portal"
                    : same == 0 ? $"No other portal near uses \"{tag}\" yet"
                    : $"{same} portal{(same == 1 ? "" : "s")} already use{(same == 1 ? "s" : "")} \"{tag}\"";
                _hint.color = Theme.C(same == 1 ? _t.accent : _t.mute);
            }
            else _hint.text = "";
        }

        /// <summary>
        /// Stacks the sections from a running y offset. Knots off, no sign: head at 16, field at
        /// 66, meta at 120, foot and buttons at 147, panel height 196. With knots and the sign
        /// preview: 34, 84, 138, preview at 165, foot at 213, height 262.
        /// </summary>
        static void Layout()
        {
            // Unsubscribes itself if the panel was cleared, since Knots.Changed can still fire
            // after Restore.
            if (_panel == null) { Knots.Changed -= Layout; return; }
            float y = Pad + (Knots.On ? 18f : 0f);
            Kit.At(_head, Pad, y, Inner, 38); y += 50;
            if (_field != null) Kit.At(_field, Pad, y, Inner, 42);
            y += 54;
            Kit.At(_meta, Pad, y, Inner, 17); y += 27;
            _preview.gameObject.SetActive(_isSign);
            if (_isSign) { Kit.At(_preview, Pad, y, Inner, 36); y += 48; }
            Kit.At(_foot, Pad, y, Inner, 33);
            // Each button is its text width plus 32, at least 64. Save is right-aligned at 460 -
            // 16 - okW, and Cancel sits 8 to its left.
            float okW = _ok != null ? Mathf.Max(64, Kit.W(_ok.Find("Text")?.GetComponent<TMP_Text>()) + 32) : 0;
            float cancW = _cancel != null ? Mathf.Max(64, Kit.W(_cancel.Find("Text")?.GetComponent<TMP_Text>()) + 32) : 0;
            if (_ok != null) Kit.At(_ok, W - Pad - okW, y, okW, 33);
            if (_cancel != null) Kit.At(_cancel, W - Pad - okW - 8 - cancW, y, cancW, 33);
            y += 49;
            _panel.sizeDelta = new Vector2(W, y);
            Kit.At(_shadow, -16, -2, W + 32, y + 32);
            if (_knot != null) _knot.anchoredPosition = new Vector2(0, -10f);
        }

        /// <summary>
        /// Reverts every recorded change and clears the cached panel. The next Tick that finds a
        /// panel therefore rebuilds it from scratch.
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
