using BepInEx.Bootstrap;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PriteVel
{
    /// <summary>
    ///   Restyles Valheim's own pause menu from the picked theme:
    ///     - a full-screen dim replaces the stock wash and ornament;
    ///     - the vanilla entries are re-set in the theme's fonts, left-aligned, and tint to
    ///       the accent on hover;
    ///     - a logo, a mono head line and a world card are added;
    ///     - the quit and log-out confirmations are restyled as cards.
    ///   Every change goes through the ledger, so Restore puts the vanilla menu back.
    /// </summary>
    internal static class MenuStyle
    {
        private static readonly Ledger _l = new Ledger();

        internal static void Apply(ThemeData t)
        {
            var m = Menu.instance;
            // Nothing is touched and nothing is recorded when the menu or its root is missing; the
            // earlier restyle stays in place.
            if (m == null || m.m_root == null) return;
            // Undo any earlier apply first, so the restore is always current.
            Restore();
            // Only the menu recorded here is ticked; AppliedTo compares against it, so it must be
            // set before any early return below leaves a half-applied menu.
            _for = m;

            var root = m.m_root.Find("Menu") as RectTransform;
            // Returning here after Restore leaves the vanilla menu intact, since no ledger step
            // has been taken yet.
            if (root == null) return;
            // the stock wash and ornament are hidden
            _l.Off(root.Find("darken")?.GetComponent<Graphic>());
            _l.Off(root.Find("ornament")?.GetComponent<Graphic>());

            // the full-screen dim behind the menu
            var dim = Kit.Img(m.m_root, "elrivia-dim", null, new Color(0.024f, 0.027f, 0.031f, 0.84f), true);
            _l.Own(dim);
            Kit.Fill(dim.rectTransform);
            // First sibling keeps the dim behind every menu child, so it never covers the entries
            // or the card.
            dim.transform.SetAsFirstSibling();

            _l.Rect(root, r => { r.pivot = new Vector2(0,1); r.anchorMin = r.anchorMax = new Vector2(0,1);
                r.anchoredPosition = new Vector2(140, -300); });

            var entries = root.Find("MenuEntries") as RectTransform;
            if (entries == null) return;
            // Entries are stacked DOWN from the top-left.
            _l.Rect(entries, r => {
                r.pivot = new Vector2(0,1); r.anchorMin = r.anchorMax = new Vector2(0,1);
                r.anchoredPosition = Vector2.zero; });
            var vlg = entries.GetComponent<VerticalLayoutGroup>();
            if (vlg != null)
            {
                // The old alignment and spacing are captured before the change, so the undo
                // closure puts back exactly these values.
                var align = vlg.childAlignment; var sp = vlg.spacing;
                _l.Do(() => { vlg.childAlignment = TextAnchor.UpperLeft; vlg.spacing = 6; },
                     () => { if (vlg != null) { vlg.childAlignment = align; vlg.spacing = sp; } });
            }
            MenuEntries.Add(m, _l, t);

            // the mono head line: world name and day, filled by the tick
            _head = Kit.Text(root, "elrivia-menuhead", "", Fonts.Mono, 12f, t.mute.C());
            _l.Own(_head);
            _head.characterSpacing = 8;
            _head.rectTransform.anchorMin = _head.rectTransform.anchorMax = new Vector2(0,1);
            _head.rectTransform.pivot = new Vector2(0,1);
            _head.rectTransform.anchoredPosition = new Vector2(2, 26);
            _head.rectTransform.sizeDelta = new Vector2(500, 18);
            // vanilla's last-save label is hidden; the world card carries the save state instead
            _l.Off(entries.Find("LastTimeSaved")?.GetComponent<Graphic>());

            // the world card: label, name, stat rows and the crest
            BuildWorldCard(m.m_root, t);

            // the logo, top left
            var lp = Kit.Img(m.m_root, "elrivia-logo", StartLogo.Sprite ?? Kit.Icon("Logo2_menu_highres"), Color.white, false);
            _l.Own(lp);
            lp.preserveAspect = true;
            lp.rectTransform.pivot = new Vector2(0,1);
            lp.rectTransform.anchorMin = lp.rectTransform.anchorMax = new Vector2(0,1);
            lp.rectTransform.anchoredPosition = new Vector2(106, -70);
            lp.rectTransform.sizeDelta = new Vector2(380, 150);

            StyleConfirm(m.m_root.Find("ExitConfirm"),   t);
            StyleConfirm(m.m_root.Find("LogoutConfirm"), t);

            foreach (Transform child in entries)
            {
                // the entries' corner knots are hidden
                _l.Hide(child.Find("LeftKnot")?.gameObject);
                _l.Hide(child.Find("RightKnot")?.gameObject);

                var tx = child.Find("Text")?.GetComponent<TMP_Text>();
                // A child with no "Text" label but its own text component is restyled as a plain
                // mono line and gets none of the row treatment below.
                if (tx == null) { var direct = child.GetComponent<TMP_Text>(); if (direct != null) _l.Txt(direct, Fonts.Mono, 13f, t.mute.C()); continue; }
                // LEFT-aligned rows: the entry pivots on its left edge and the label aligns left
                _l.Rect((RectTransform)child, r => r.pivot = new Vector2(0, r.pivot.y));
                var al = tx.alignment; _l.Do(() => tx.alignment = TextAlignmentOptions.MidlineLeft, () => { if (tx != null) tx.alignment = al; });
                bool foot = child.name == "Logout" || child.name == "Exit";
                // The accent lives in the hover tint; the footer rows are smaller and dimmer.
                _l.Txt(tx, Fonts.Bold, foot ? 26f : 40f, foot ? t.dim.C() : Color.white);
                // the entry's animator is switched off so it does not fight the restyle
                var anim = child.GetComponent<Animator>();
                // Only an enabled animator is recorded, so Restore never switches on one that
                // vanilla had off.
                if (anim != null && anim.enabled) _l.Do(() => anim.enabled = false, () => { if (anim != null) anim.enabled = true; });

                // the label becomes the button's tint target, lit in the accent on hover and press
                var btn = child.GetComponent<Button>();
                if (btn != null)
                {
                    var tg = btn.targetGraphic; var tr = btn.transition; var cl = btn.colors;
                    // Starting from the default block keeps the default disabled colour and colour
                    // multiplier; only the listed states are themed.
                    var cb = ColorBlock.defaultColorBlock;
                    cb.normalColor = Color.white; cb.highlightedColor = t.accent.C(); cb.selectedColor = Color.white;
                    cb.pressedColor = t.accent.C(); cb.fadeDuration = 0.12f;
                    // The label becomes the tint target, so the hover colour falls on the text and
                    // not on any backing image.
                    _l.Do(() => { btn.targetGraphic = tx; btn.transition = Selectable.Transition.ColorTint;
                                  btn.colors = cb; },
                         () => { if (btn != null) { btn.targetGraphic = tg; btn.transition = tr; btn.colors = cl; } });
                }
                // entries that lay out their children get the hover lift
                var hl = child.GetComponent<HorizontalLayoutGroup>();
                // The lift captures the layout group's current left padding at Init, so it must be
                // added after the layout is settled and before any hover.
                if (hl != null) _l.Added(child.gameObject.AddComponent<MenuLift>()).Init(hl);

                // the stock outline is switched off
                var ol = tx.GetComponent<Outline>();
                // Only an enabled outline is recorded, which keeps Restore from enabling one that
                // was off.
                if (ol != null && ol.enabled)
                {
                    _l.Do(() => ol.enabled = false, () => { if (ol != null) ol.enabled = true; });
                }
            }
        }

        // The card sits right-aligned in the lower field of the menu root.
        private static void BuildWorldCard(Transform root, ThemeData t)
        {
            var card = Kit.Box(root, "elrivia-worldcard", t.glass.C(), t.glassLine.C(), 12).Item1;
            _l.Own(card);
            card.rectTransform.pivot = new Vector2(1, 0);
            card.rectTransform.anchorMin = card.rectTransform.anchorMax = new Vector2(1, 0);
            card.rectTransform.anchoredPosition = new Vector2(-60, 150);
            card.rectTransform.sizeDelta = new Vector2(320, 186);
            // content inside the panel: head, name, stats, crest
            var label = Kit.Text(card.rectTransform, "Label", "WORLD", Fonts.Mono, 10.5f, t.mute.C()); label.characterSpacing = 8;
            Kit.At(label.rectTransform, 18, 16, 280, 14);
            _cardTitle = Kit.Text(card.rectTransform, "Name", "", Fonts.Bold, 20f, Color.white);
            Kit.At(_cardTitle.rectTransform, 18, 32, 284, 28); _cardTitle.overflowMode = TextOverflowModes.Ellipsis;
            // the stat rows below the name: day, players, save state, mods and the join code
            _cardBody = Kit.Text(card.rectTransform, "Rows", "", Fonts.Medium, 12.5f, t.mute.C());
            _cardBody.richText = true;
            _cardBody.lineSpacing = 22;
            Kit.At(_cardBody.rectTransform, 18, 72, 284, 100);
            // The crest is anchored to the card's top-right corner and pushed 70 left and 20 above
            // it.
            MenuEntries.Splash(card.rectTransform, new Vector2(1,1), new Vector2(-70, 20), true);
        }

        // A confirmation becomes a card: a full-screen raycast blocker, a mono head, the vanilla
        // caption in bold, a sub line filled by the tick and two restyled buttons.
        private static void StyleConfirm(Transform conf, ThemeData t)
        {
            var dialog = conf != null ? conf.Find("dialog") as RectTransform : null;
            if (dialog == null) return;
            // The medieval sheet frame and whatever backs it.
            _l.Off(dialog.Find("border (1)")?.GetComponent<Graphic>());
            _l.Off(dialog.Find("Image")?.GetComponent<Graphic>());

            // A zero size delta with the dialog's anchors lets the confirmation span its anchored
            // area, which the full-screen blocker then fills.
            _l.Rect(conf as RectTransform, r => { r.anchoredPosition = Vector2.zero; r.sizeDelta = Vector2.zero; });

            // the full-screen blocker: a transparent image that still catches raycasts
            var dim = Kit.Img(conf, "elrivia-dim", null, new Color(0,0,0,0), true);
            _l.Own(dim);
            Kit.Fill(dim.rectTransform);
            dim.transform.SetAsFirstSibling();
            // The blocker is fully transparent yet catches raycasts, so clicks outside the card
            // never reach the menu underneath.
            dim.raycastTarget = true;

            // the card: 520 x 260, anchored top-left
            _l.Rect(dialog, r => { r.pivot = new Vector2(0,1); r.anchorMin = r.anchorMax = new Vector2(0,1);
                r.anchoredPosition = new Vector2(420, -300); r.sizeDelta = new Vector2(520, 260); });

            bool quit = conf.name == "ExitConfirm";
            var head = Kit.Text(dialog, "elrivia-head", quit ? "QUIT" : "LOG OUT", Fonts.Mono, 12f, t.mute.C());
            _l.Own(head); head.characterSpacing = 8;
            Place(head.rectTransform, 0, 0, 260, 18);
            // the caption is the "Exit" child, or "Quit" where there is none
            var body = dialog.Find("Exit")?.GetComponent<TMP_Text>() ?? dialog.Find("Quit")?.GetComponent<TMP_Text>();
            if (body != null)
            {
                _l.Txt(body, Fonts.Bold, 26f, Color.white);
                _l.Align(body, TextAlignmentOptions.TopLeft);
                _l.Rect(body.rectTransform, r => Place(r, 0, 30, 520, 34));
            }
            // the sub line states what the choice costs; the tick fills it
            var sub = Kit.Text(dialog, "elrivia-sub", "", Fonts.Medium, 13f, t.dim.C());
            _l.Own(sub); sub.textWrappingMode = TextWrappingModes.Normal;
            Place(sub.rectTransform, 0, 70, 440, 40);
            // Keyed by dialog name; Tick picks the sub line's wording from this key, so
            // "ExitConfirm" must match the child name.
            _confirmSubs[conf.name] = sub;
            Btn(dialog.Find("Button_yes"), quit ? "Quit" : "Log out",
                120, t.health.C(), t);
            Btn(dialog.Find("Button_no"), "Cancel",
                164, new Color(1,1,1,0.78f), t);
        }

        private static readonly System.Collections.Generic.Dictionary<string, TextMeshProUGUI> _confirmSubs
            = new System.Collections.Generic.Dictionary<string, TextMeshProUGUI>();

        // ---- Fixed-panel composition helpers ----

        private static void Place(RectTransform r, float x, float y, float w, float h)
        {
            r.pivot = new Vector2(0, 1); r.anchorMin = r.anchorMax = new Vector2(0, 1);
            // y counts downward from the top edge, so it is negated: y 30 becomes an anchored y of
            // -30.
            r.anchoredPosition = new Vector2(x, -y); r.sizeDelta = new Vector2(w, h);
        }

        // A confirm button: its images are cleared, its own transition switched off, the vanilla
        // label hidden and replaced by a themed one that slides on hover.
        private static void Btn(Transform b, string label, float y, Color color, ThemeData t)
        {
            if (b == null) return;
            var rt = (RectTransform)b;
            // The yes button sits at y 120 and the no button at 164, each 40 high, giving a 4-unit
            // gap between them.
            _l.Rect(rt, r => Place(r, 0, y, 260, 40));

            // Inactive children are included, so plates hidden now are cleared too and come back
            // with their own colours.
            foreach (var plate in b.GetComponentsInChildren<Image>(true))
            { var c0 = plate.color; _l.Do(() => plate.color = Color.clear, () => { if (plate != null) plate.color = c0; }); }

            var sel = b.GetComponent<Selectable>();
            if (sel != null)
            { var tr = sel.transition; _l.Do(() => sel.transition = Selectable.Transition.None, () => { if (sel != null) sel.transition = tr; }); }

            var vanilla = b.GetComponentInChildren<TMP_Text>();
            _l.Off(vanilla);
            var warm = Kit.Text(b, "elrivia-label", label, Fonts.Bold, 26f, color);
            _l.Own(warm);
            warm.alignment = TextAlignmentOptions.MidlineLeft; Kit.Fill(warm.rectTransform);
            _l.Added(b.gameObject.AddComponent<TextLift>()).Label = warm.rectTransform;
        }

        // The last-save text, read from vanilla's LastTimeSaved label.
        private static string Ago(Menu m)
        {
            var all = m != null && m.m_root != null ? m.m_root.GetComponentsInChildren<TMP_Text>(true) : null;
            // With no menu the lookup runs on an empty array and returns "".
            if (all == null) all = new TMP_Text[0];
            foreach (var tx in all)
                if (tx.name == "LastTimeSaved")
                    return (tx.text ?? "").Replace("Last save:", "Last save").Trim();
            return "";
        }

        // True while the quit or log-out dialog is showing.
        private static bool Confirming() =>
            _for != null && ((_for.m_quitDialog   != null && _for.m_quitDialog.gameObject.activeInHierarchy)
                          || (_for.m_logoutDialog != null && _for.m_logoutDialog.gameObject.activeInHierarchy));

        internal static void Tick()
        {
            // The <pos=110> tag puts every value at the same horizontal offset, lining the values
            // up in a column.
            string Row(string r, string v) => r + "<pos=110><color=#FFFFFF>" + v + "</color>";

            // the world card hides while a config page, the settings, the players page or a
            // confirmation is open
            if (_cardTitle != null)
            {
                var panel = _cardTitle.transform.parent.gameObject;
                bool show = ConfigPage.Open == null && Settings.instance == null
                         && !PlayersPage.Open && !Confirming();
                // SetActive is called only when the state changes, avoiding a hierarchy change
                // every frame.
                if (panel.activeSelf != show) panel.SetActive(show);
            }
            var m = _for;
            // The card visibility above runs every frame; the text refresh below runs at most
            // twice a second and only while the menu is shown.
            if (m == null || !Menu.IsVisible() || Time.unscaledTime < _nextTick) return;
            // Unscaled time keeps the refresh going while the game is paused and timeScale is
            // zero.
            _nextTick = Time.unscaledTime + 0.5f;

            var z = ZNet.instance; var env = EnvMan.instance;
            string world = (z != null ? z.GetWorldName() : null) ?? "";
            int day      = env != null ? env.GetDay() : 0;
            float frac   = env != null ? env.GetDayFraction() : 0f;
            // The day fraction gives both parts: at 0.5, hours = 12 and minutes = 720 mod 60 = 0,
            // so "12:00"; at 0.26, "06:14".
            string clock = string.Format("{0:00}:{1:00}", (int)(frac * 24f), (int)(frac * 1440f) % 60);
            // Without a network instance the count falls back to 1, the local player.
            int players  = z != null ? z.GetNrOfPlayers() : 1;
            if (_head != null) _head.text = string.Format("{0} · DAY {1}", world.ToUpperInvariant(), day);

            string ago = Ago(m);

            var entries = m.m_root.Find("Menu/MenuEntries") as RectTransform;
            // The layout is rebuilt by force so the entries settle before the card and head line
            // are read or shown.
            if (entries != null) UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(entries);
            if (_cardTitle != null) _cardTitle.text = world;
            if (_cardBody != null)
            {
                string code = ZPlayFabMatchmaking.JoinCode;
                _cardBody.text = Row("Day", day + " · " + clock) + "\n"
                    + Row("Players", players + " online") + "\n"
                    + Row("Saved", ago.Replace("Last save", "").Trim()) + "\n"
                    + Row("Mods", Chainloader.PluginInfos.Count + " installed")
                    + (string.IsNullOrEmpty(code) ? "" : "\n" + Row("Join code", code));
                // the card's height follows the number of rows
                int lines = string.IsNullOrEmpty(code) ? 4 : 5;
                ((RectTransform)_cardBody.transform.parent).sizeDelta = new Vector2(320, 72 + lines * 22 + 14);
            }

            // the confirmations: each states its own reason for the choice
            foreach (var kv in _confirmSubs)
                if (kv.Value != null) kv.Value.text = (kv.Key == "ExitConfirm"
                    ? "Your character and world are saved first."
                    : "You go back to character select. The world keeps running for the others.")
                      + (ago.Length > 0 ? " " + ago + "." : "");
        }

        // ---- Restore: the ledger undoes every step ----
        internal static void Restore()
        {
            // The ledger undoes every recorded step, including destroying owned objects and the
            // added lift components.
            _l.Undo();
            _for = null;
            // The subs belonged to the destroyed tree; clearing them keeps Tick from writing into
            // stale entries.
            _confirmSubs.Clear();
            _cardBody = null; _cardTitle = null; _head = null;   // destroyed with the card tree
        }
        internal static bool AppliedTo(Menu m) => _for == m && m != null;
        private static Menu  _for;
        private static TextMeshProUGUI _head, _cardTitle, _cardBody;
        private static float _nextTick;
    }

    /// <summary>
    ///   The hover gesture on a restyled confirm button: the label slides right and grows slightly.
    /// </summary>
    internal class TextLift : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        internal RectTransform Label;
        /// <summary>A graphic that turns to Over while pointed at, and back to its own colour.</summary>
        internal Graphic Tint;
        internal Color Over = Color.white;
        private bool  _over;
        private float _k;
        private Color _rest;
        private Graphic _restOf;
        private Vector2 _home;
        private RectTransform _homeOf;

        public void OnPointerEnter(PointerEventData _) => _over = true;
        public void OnPointerExit(PointerEventData _)  => _over = false;
        private void OnDisable() { _over = false; _k = 0f; Apply(); }

        private void Update()
        {
            float target = _over ? 1f : 0f;
            // Dividing by 0.14 makes a full 0-to-1 move take 0.14 seconds, whatever the frame
            // rate.
            float k = Mathf.MoveTowards(_k, target, Time.unscaledDeltaTime / 0.14f);
            // Apply runs only while k is still moving, so an idle button writes nothing to its
            // transform.
            if (k != _k) { _k = k; Apply(); }
        }

        private void Apply()
        {
            if (Label == null) return;
            // Smoothstep: 3k² − 2k³ starts and ends flat; at k 0.5 the ease is 0.5, so the label
            // is 3 right and scaled 1.02.
            float ease = _k * _k * (3 - 2 * _k);
            // The label's own place is taken the first time it is seen, while still at rest, and
            // the lift is measured from there.
            if (_homeOf != Label) { _homeOf = Label; _home = Label.anchoredPosition; }
            Label.anchoredPosition = _home + new Vector2(6 * ease, 0);
            Label.localScale = Vector3.one * (1 + 0.04f * ease);
            if (Tint == null) return;
            // The tint's own colour is taken the first time it is seen, while still at rest.
            if (_restOf != Tint) { _restOf = Tint; _rest = Tint.color; }
            Tint.color = Color.Lerp(_rest, Over, ease);
        }
    }

    /// <summary>A theme colour from its hex string, as in <c>t.mute.C()</c>.</summary>
    internal static class HexColour
    {
        internal static Color C(this string hex) => Theme.C(hex);
    }

    /// <summary>
    ///   The hover lift on a menu entry: its left padding grows and it scales up slightly,
    ///   on pointer hover or on keyboard/gamepad selection.
    /// </summary>
    internal class MenuLift : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        private HorizontalLayoutGroup _hl;
        private int _pad0;
        private bool _over;
        private float _k;

        internal void Init(HorizontalLayoutGroup hl)
        {
            // The starting padding is kept so the lift adds on top of it and OnDestroy can put it
            // back.
            _hl = hl; _pad0 = hl.padding.left;
        }

        public void OnPointerEnter(PointerEventData _) => _over = true;
        public void OnPointerExit(PointerEventData _)  => _over = false;
        /// <summary>
        /// Disabling drops the lift at once, so a hidden menu never reopens with an entry still
        /// raised.
        /// </summary>
        private void OnDisable() { _over = false; _k = 0f; Apply(); }

        // return the entry to the padding and scale captured at Init
        private void OnDestroy()
        {
            if (_hl == null) return;
            _hl.padding.left = _pad0;
            // Scale goes back to one, not to a captured value; this assumes the entry started
            // unscaled.
            transform.localScale = Vector3.one;
            UnityEngine.UI.LayoutRebuilder.MarkLayoutForRebuild((RectTransform)transform);
        }

        private void Update()
        {
            // Pointer wins over stale EventSystem selection: after a mouse click the
            // entry remains currentSelectedGameObject but is not actually hovered.
            var es = EventSystem.current;
            // A selection alone lifts the entry only while the mouse is not in use, so it lifts on
            // keyboard or gamepad navigation.
            bool on = _over || (es != null && es.currentSelectedGameObject == gameObject && !ZInput.IsMouseActive());
            float target = on ? 1f : 0f;
            float k = Mathf.MoveTowards(_k, target, Time.unscaledDeltaTime / 0.14f);
            if (k != _k) { _k = k; Apply(); }
        }

        private void Apply()
        {
            if (_hl == null) return;
            float ease = _k * _k * (3 - 2 * _k);
            // Padding is whole units: the full lift adds 6 to the captured padding, and mid-way
            // about 3.
            _hl.padding.left = _pad0 + Mathf.RoundToInt(6 * ease);
            transform.localScale = Vector3.one * (1 + 0.04f * ease);
            // Changing padding does not dirty the layout by itself, so a rebuild is requested for
            // the row to move.
            UnityEngine.UI.LayoutRebuilder.MarkLayoutForRebuild((RectTransform)transform);
        }
    }
}
