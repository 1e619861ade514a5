/*
 * Restyles a Unity server-browser panel in place, recording each change with a Ledger so that
 * Restore can undo them all when the panel closes. Opening arms a flag. Tick then polls at most
 * every 0.1 s of unscaled time, finds the panel and styles it once through Style. On later polls
 * it styles tabs and server rows as they appear, using their instance IDs in _done so that none is
 * styled twice. The TabHover and KeepText components run every frame on the game's objects and
 * read the static _pill and _hoverTab fields that this class sets.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using PriteVel;

namespace Elrivia.Campfire
{
    // Restyles the game's server browser. Every change goes through the ledger
    // so the panel can be put back as it was when it closes.
    internal static class ServerBrowser
    {
        /// <summary>
        /// Receives every reversible change made below; Restore calls its Undo.
        /// </summary>
        private static readonly Ledger _l = new Ledger();
        /// <summary>
        /// Instance IDs of tabs and rows already handled. HashSet.Add returns false for an ID it
        /// already holds, and Tick relies on that to skip them.
        /// </summary>
        private static readonly HashSet<int> _done = new HashSet<int>();

        // Tabs and rows do not exist yet when the panel opens. Remember each
        // when it appears, so it is styled once.
        private static readonly List<(Button Btn, TMP_Text Label, Image Img)> _tabs =
            new List<(Button, TMP_Text, Image)>();
        /// <summary>
        /// Each row's "selected" highlight object paired with its name label; a row is added only
        /// when it has a "selected" child.
        /// </summary>
        private static readonly List<(GameObject Hi, TMP_Text Name)> _rows =
            new List<(GameObject, TMP_Text)>();

        /// <summary>
        /// Set by Opening and cleared by Tick once the panel closes; without it Tick only checks
        /// for closing.
        /// </summary>
        private static bool _want;
        private static Transform _join;          // the live JoinPanel
        private static ServerListGui _gui;       // its script, for the rows
        private static Button _connect;
        private static TMP_Text _connectText;
        private static TMP_Text _topic;
        /// <summary>
        /// Unscaled time before which Tick skips its work, so polling continues even while
        /// Time.timeScale is 0.
        /// </summary>
        private static float _next;
        /// <summary>
        /// The rounded sprite last given to a tab in Tab; TabHover puts it back every frame.
        /// </summary>
        private static Sprite _pill;

        // The tab under the cursor; TabHover lights only that one.
        private static Button _hoverTab;

        internal static void Opening() => _want = true;

        /// <summary>
        /// The close check comes before the flag and throttle checks, so a cached panel that goes
        /// inactive is restored on the very next tick.
        /// </summary>
        internal static void Tick()
        {
            if (_join != null && !_join.gameObject.activeInHierarchy) { Restore(); _want = false; return; }
            if (!_want || !Module.Screen || Time.unscaledTime < _next) return;
            // For example, a poll at 5.00 s sets the next one to 5.10 s, and calls in between
            // return here.
            _next = Time.unscaledTime + 0.1f;

            // Style runs only while no panel is cached; a missing or inactive panel is simply
            // retried on the next poll.
            if (_join == null)
            {
                Transform j = Find();
                if (j == null || !j.gameObject.activeInHierarchy) return;
                Style(j);
            }

            // Only active direct children whose names start with ServerListTab count as tabs.
            foreach (Transform c in _join)
            {
                if (c.name.StartsWith("ServerListTab") && c.gameObject.activeSelf &&
                    _done.Add(c.GetInstanceID()))
                    Tab(c);
            }
            // Rows are the active children of the gui's list root. A row already in _done is
            // skipped even if the game changes its content.
            if (_gui != null && _gui.m_serverListRoot != null)
                foreach (Transform c in _gui.m_serverListRoot)
                    if (c.gameObject.activeSelf && _done.Add(c.GetInstanceID()))
                        Row(c);

            // Re-express the label colours every poll so they follow the
            // buttons' interactable state.
            foreach (var t in _tabs)
            {
                // Unity's == null is also true for destroyed objects, so tabs the game has removed
                // are skipped.
                if (t.Btn == null || t.Label == null) continue;
                // An interactable tab label is drawn in "dim" and a non-interactable one in
                // SegInk.
                t.Label.color = t.Btn.interactable ? CampfireUi.C("dim") : CampfireUi.SegInk;
            }
            if (_connect != null && _connectText != null)
                _connectText.color = _connect.interactable ? CampfireUi.Ink : CampfireUi.C("mute");
        }

        /// <summary>
        /// Looks for "Panel/JoinPanel" under the start-game panel, falls back to the server list
        /// panel, and returns null when neither exists. Transform.Find returns a real null, so ??
        /// works here.
        /// </summary>
        private static Transform Find()
        {
            var f = FejdStartup.instance;
            if (f == null || f.m_startGamePanel == null) return null;
            Transform j = f.m_startGamePanel.transform.Find("Panel/JoinPanel");
            // Without a JoinPanel, fall back to the stand-alone server list panel.
            return j ?? (f.m_serverListPanel != null ? f.m_serverListPanel.transform : null);
        }

        /// <summary>
        /// Undoes the ledger first, while the cached objects are still referenced, then clears the
        /// IDs and lists so that a reopened panel is styled from scratch. _want, _next and _pill
        /// are left as they are.
        /// </summary>
        internal static void Restore()
        {
            _l.Undo();
            _done.Clear(); _tabs.Clear(); _rows.Clear();
            _join = null; _gui = null; _connect = null; _connectText = null; _topic = null;
            _hoverTab = null;
        }

        /// <summary>
        /// Caches the panel and its ServerListGui, which Tick needs for the rows, then restyles the
        /// panel's fixed children once. Tabs and rows are handled later by Tick.
        /// </summary>
        private static void Style(Transform join)
        {
            _join = join;
            _gui = join.GetComponent<ServerListGui>();

            // The parent's own Host and Join objects are hidden and its "bkg" graphics are turned
            // off, so only the restyled panel shows.
            Transform parent = join.parent;
            if (parent != null)
            {
                _l.Hide(parent.Find("Host")?.gameObject);
                _l.Hide(parent.Find("Join")?.gameObject);
                foreach (Transform t in parent)
                    if (t.name.StartsWith("bkg"))
                        _l.Off(t.GetComponent<Graphic>());
            }

            // The panel's own backgrounds: thin strips go, the large one becomes glass.
            foreach (Transform t in join)
            {
                Image i = t.GetComponent<Image>();
                if (t.name != "bkg" || i == null) continue;
                // Only children named exactly "bkg" are affected. One 4 units tall is switched
                // off, while one 300 units tall becomes rounded glass with an outline.
                if (((RectTransform)t).sizeDelta.y < 10f) _l.Off(i);
                else { _l.Img(i, ElriviaLook.Rounded(14), CampfireUi.C("glass"), Image.Type.Sliced); Line(t, CampfireUi.C("glassLine"), 14); }
            }

            // Our own card behind everything on the panel, a little larger than it.
            Image card = _l.Own(ElriviaLook.Img(join, ElriviaLook.Rounded(14), CampfireUi.C("glass"), "elrivia-card"));
            // The card is stretched to the panel's corners, and the offsets below grow it by 24 on
            // each side, 40 below and 64 above. Because it is a raycast target, clicks on that
            // margin land on the card.
            card.type = Image.Type.Sliced;
            card.raycastTarget = true;
            var cr = card.rectTransform;
            cr.anchorMin = Vector2.zero;
            cr.anchorMax = Vector2.one;
            cr.offsetMin = new Vector2(-24f, -40f);
            cr.offsetMax = new Vector2(24f, 64f);
            // UGUI draws the first sibling first, so the card sits behind every other child.
            card.transform.SetAsFirstSibling();
            Line(card.transform, CampfireUi.C("glassLine"), 14);

            // A KeepText component pins the title to "Find servers" every frame. It is already
            // added, so the ledger entry has an empty apply step and its undo destroys the
            // component and restores the old text.
            Transform topic = join.Find("topic");
            var title = topic?.GetComponent<TMP_Text>();
            if (title != null)
            {
                _l.Txt(title, ElriviaLook.Font("title"), 30f, CampfireUi.White, FontStyles.Normal);
                // Read before KeepText runs, so it holds the game's own title.
                string was = title.text;
                var keep = topic.gameObject.AddComponent<KeepText>();
                keep.T = "Find servers";
                _l.Do(() => { }, () =>
                {
                    if (keep != null) UnityEngine.Object.Destroy(keep);
                    if (title != null) title.text = was;
                });
            }

            _l.Txt(join.Find("serverCount")?.GetComponent<TMP_Text>(), ElriviaLook.Font("mono"), 13f, CampfireUi.C("mute"), FontStyles.Normal);

            // The rows and their frame.
            _l.Img(join.Find("ServerList")?.GetComponent<Image>(), ElriviaLook.Rounded(10),
                new Color(0f, 0f, 0f, 0.22f), Image.Type.Sliced);

            Transform scroll = join.Find("ServerListScroll");
            if (scroll != null)
            {
                _l.Img(scroll.GetComponent<Image>(), ElriviaLook.Rounded(4),
                    new Color(1f, 1f, 1f, 0.05f), Image.Type.Sliced);
                _l.Img(scroll.Find("Sliding Area/Handle")?.GetComponent<Image>(), ElriviaLook.Rounded(4),
                    new Color(1f, 1f, 1f, 0.28f), Image.Type.Sliced);
            }

            Field(join.Find("FilterField"));
            foreach (string n in new[] { "Refresh", "FavoriteButton", "RemoveButton", "MoveUpButton", "MoveDownButton" })
                Quiet(join.Find(n), icon: true);

            Quiet(join.Find("Add server"), icon: false);
            Quiet(join.Find("Back"), icon: false);

            // This "Join" is the panel's own connect button, not the parent's "Join" hidden above.
            Transform go = join.Find("Join");
            if (go != null)
            {
                _connect = go.GetComponent<Button>();
                Tint(go, CampfireUi.C("accent"), CampfireUi.C("raised2"), ElriviaLook.Rounded(10));
                _connectText = go.Find("Text")?.GetComponent<TMP_Text>();
                _l.Txt(_connectText, ElriviaLook.Font("bold"), 16f, CampfireUi.Ink, FontStyles.Normal);
                // Disabling the game's tinters stops them from overriding the colour block that
                // Tint sets.
                NoTinters(go);
                // Fixes the height at 48 and keeps the current width.
                _l.Rect((RectTransform)go, r => r.sizeDelta = new Vector2(r.sizeDelta.x, 48f));
            }

            // The game's help object is hidden and a single centred warning line is added in its
            // place, owned by the ledger.
            Transform help = join.Find("Server help");
            if (help != null)
            {
                // Replace the game's help text with a short warning line.
                _l.Hide(help.gameObject);
                TextMeshProUGUI note = _l.Own(ElriviaLook.Text(join,
                    "Joining an online server puts your character at risk: a separate character is safer.",
                    "medium", 12.5f, CampfireUi.C("mute"), TextAlignmentOptions.Center));
                note.name = "elrivia-note";
                CampfireUi.At(note.rectTransform, 0.5f, 0f, 0f, -6f, 540f, 20f);
            }
        }

        /// <summary>
        /// If the tab has no Button this returns, but its ID is already in _done, so Tick never
        /// retries it.
        /// </summary>
        private static void Tab(Transform c)
        {
            Button b = c.GetComponent<Button>();
            TMP_Text t = c.GetComponentInChildren<TMP_Text>();
            if (b == null) return;

            Image img = c.GetComponent<Image>();
            _l.Img(img, _pill = ElriviaLook.Rounded(8), CampfireUi.White, Image.Type.Sliced);
            // TabHover drives the colour itself, so the button's own transition is off.
            var tr0 = b.transition;
            var shown = b.targetGraphic;
            // Setting the transition to None stops the Button from tinting the image.
            // CrossFadeColor to white with 0 duration clears any tint already applied. The undo
            // step also resets targetGraphic to its earlier value.
            _l.Do(() => { b.transition = Selectable.Transition.None; img.CrossFadeColor(Color.white, 0f, true, true); }, () =>
            {
                if (b != null) { b.transition = tr0; b.targetGraphic = shown; }
            });
            // TabHover handles hover colour itself and is destroyed on undo.
            var hv = c.gameObject.AddComponent<TabHover>();
            hv.B = b;
            hv.I = img;
            _l.Do(() => { }, () =>
            {
                if (hv != null) UnityEngine.Object.Destroy(hv);
            });

            _l.Txt(t, ElriviaLook.Font("medium"), 14f, CampfireUi.C("dim"), FontStyles.Normal);
            NoTinters(c);
            // Recorded so that Tick can recolour the label as the tab's interactable state
            // changes.
            _tabs.Add(new(b, t, img));
        }

        /// <summary>
        /// The row background is made white with a transparent normal colour, so it stays invisible
        /// until hover or press tints it.
        /// </summary>
        private static void Row(Transform c)
        {
            Button b = c.GetComponent<Button>();
            Image bg = c.Find("bkg")?.GetComponent<Image>();
            if (b != null && bg != null)
            {
                _l.Img(bg, ElriviaLook.Rounded(8), CampfireUi.White, Image.Type.Sliced);
                var hover = ColorBlock.defaultColorBlock;
                hover.normalColor = CampfireUi.NoColor;
                hover.highlightedColor = CampfireUi.C("raised");
                hover.pressedColor = CampfireUi.C("raised2");
                hover.selectedColor = CampfireUi.NoColor;
                hover.fadeDuration = 0.06f;
                Transition(b, bg, hover);
            }

            // The selection highlight keeps whatever visibility the game gives it; only its shape
            // and colour change.
            Transform sel = c.Find("selected");
            _l.Img(sel?.GetComponent<Image>(), ElriviaLook.Rounded(8), CampfireUi.C("accentSoft"), Image.Type.Sliced);

            // Falls back to the row's first TMP_Text when there is no "name" child.
            TMP_Text n = c.Find("name")?.GetComponent<TMP_Text>() ?? c.GetComponentInChildren<TMP_Text>();
            _l.Txt(n, ElriviaLook.Font("bold"), 14.5f, CampfireUi.White, FontStyles.Normal);
            _l.Txt(c.Find("modifiers")?.GetComponent<TMP_Text>(), ElriviaLook.Font("medium"), 12f, CampfireUi.C("mute"), FontStyles.Normal);
            var ver = c.Find("version")?.GetComponent<TMP_Text>();
            _l.Txt(ver, ElriviaLook.Font("mono"), 12f, CampfireUi.C("mute"), FontStyles.Normal);
            _l.Txt(c.Find("players")?.GetComponent<TMP_Text>(), ElriviaLook.Font("medium"), 13f, CampfireUi.C("dim"), FontStyles.Normal);
            // Soften the badges so the server name leads.
            foreach (string a in new[] { "crossplay", "Private", "PVP", "UPNP" })
                Dim(c.Find(a), 0.35f);
            // Status is faded to 0.5 and the badges above to 0.35.
            Dim(c.Find("status"), 0.5f);
            if (sel != null) _rows.Add(new(sel.gameObject, n));
        }

        /// <summary>
        /// Styles the search box. Its placeholder is muted, pinned to "Search servers" and set at
        /// once so the text shows before KeepText's first LateUpdate.
        /// </summary>
        private static void Field(Transform f)
        {
            if (f == null) return;
            Image img = f.GetComponent<Image>();
            _l.Img(img, ElriviaLook.Rounded(9), CampfireUi.C("raised"), Image.Type.Sliced);
            Line(f, CampfireUi.LineSoft, 9);
            foreach (TMP_Text t in f.GetComponentsInChildren<TMP_Text>(true))
            {
                _l.Txt(t, ElriviaLook.Font("medium"), 14f, t.name == "Placeholder" ? CampfireUi.C("mute") : CampfireUi.White, FontStyles.Normal);
                _l.Align(t, TextAlignmentOptions.MidlineLeft);
                if (t.name == "Placeholder") { string was = t.text; var keep = t.gameObject.AddComponent<KeepText>(); keep.T = "Search servers"; _l.Do(() => t.text = "Search servers", () =>
                { if (keep != null) UnityEngine.Object.Destroy(keep); if (t != null) t.text = was; }); }
            }
        }

        // Secondary buttons: raised fill, a soft outline, dim icons or white labels.
        private static void Quiet(Transform b, bool icon)
        {
            // Icon buttons get their "Image" child tinted dim; other buttons get their "Text"
            // child styled white.
            if (b == null) return;
            Tint(b, CampfireUi.C("raised"), CampfireUi.C("raised2"), ElriviaLook.Rounded(8));
            Line(b, CampfireUi.C("line2"), 8);
            NoTinters(b);
            if (icon)
            {
                var i = b.Find("Image")?.GetComponent<Image>();
                if (i != null) TintImg(i, CampfireUi.C("dim"));
            }
            else _l.Txt(b.Find("Text")?.GetComponent<TMP_Text>(), ElriviaLook.Font("medium"), 14f, CampfireUi.White, FontStyles.Normal);
        }

        // Paint the button's Image white and express its states as a colour block.
        private static void Tint(Transform b, Color fill, Color off, Sprite s)
        {
            // The Image is painted white because UGUI multiplies the graphic's colour by the tint,
            // so the colour block below gives the real colour. For example, an RGB of 0.4 becomes
            // 0.46 when highlighted and 0.34 when pressed; alpha is scaled too.
            Button btn = b.GetComponent<Button>();
            Image img = b.GetComponent<Image>();
            if (img == null) return;
            _l.Img(img, s, CampfireUi.White, Image.Type.Sliced);
            // Without a Button there are no state colours, so the fill is set directly on the
            // image.
            if (btn == null) { Color c0 = img.color; _l.Do(() => img.color = fill, () => { if (img != null) img.color = c0; }); return; }
            var cb = ColorBlock.defaultColorBlock;
            cb.normalColor = fill;
            cb.highlightedColor = fill * 1.15f;
            cb.pressedColor = fill * 0.85f;
            cb.selectedColor = fill;
            cb.disabledColor = off;
            cb.fadeDuration = 0.08f;
            Transition(btn, img, cb);
        }
        private static void Transition(Button b, Graphic target, ColorBlock cb)
        {
            // Snapshots all four settings before changing them; spriteState is not altered but is
            // still restored on undo.
            Graphic tg0 = b.targetGraphic; Selectable.Transition tr0 = b.transition; ColorBlock cb0 = b.colors; SpriteState ss0 = b.spriteState;
            _l.Do(() => { b.targetGraphic = target; b.transition = Selectable.Transition.ColorTint; b.colors = cb; }, () =>
            {
                if (b != null) { b.targetGraphic = tg0; b.transition = tr0; b.colors = cb0; b.spriteState = ss0; }
            });
        }
        // Disable the game's own text/image tinters on a control.
        private static void NoTinters(Transform b)
        {
            // Also searches inactive children. Only tinters that are currently enabled get
            // disabled, so undo re-enables exactly those.
            foreach (MonoBehaviour m in b.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (m == null || !((m is ButtonTextColor) || (m is ButtonImageColor))) continue;
                if (!m.enabled) continue;
                _l.Do(() => m.enabled = false, () => { if (m != null) m.enabled = true; });
            }
        }
        /// <summary>
        /// Objects that already have a CanvasGroup are left alone, and there is nothing to undo for
        /// them. The added group's alpha fades the whole subtree, while blocksRaycasts keeps it
        /// clickable.
        /// </summary>
        private static void Dim(Transform t, float a)
        {
            if (t == null) return;
            CanvasGroup g = t.GetComponent<CanvasGroup>();
            if (g != null) return;
            g = t.gameObject.AddComponent<CanvasGroup>();
            g.alpha = a;
            g.blocksRaycasts = true;
            _l.Do(() => { }, () => { if (g != null) UnityEngine.Object.Destroy(g); });
        }

        // Recolour an image, keeping its own alpha.
        private static void TintImg(Image i, Color c) { Color c0 = i.color; c.a = c0.a; _l.Do(() => i.color = c, () => { if (i != null) i.color = c0; }); }

        // A rounded outline stretched over the box.
        private static void Line(Transform box, Color c, int radius)
        {
            // When no ring sprite is available, the box simply gets no outline.
            Sprite ring = ElriviaLook.Ring(radius);
            if (ring == null) return;
            Image line = _l.Own(ElriviaLook.Img(box, ring, c, "elrivia-line"));
            line.type = Image.Type.Sliced;
            CampfireUi.Fill(line.rectTransform, 0f);
        }
        /// <summary>
        /// Fetches the text component lazily and rewrites it in LateUpdate, after the frame's
        /// Updates, whenever it differs from T.
        /// </summary>
        private sealed class KeepText : MonoBehaviour { internal string T; private TMP_Text _x; private void LateUpdate() { if (_x == null) _x = GetComponent<TMP_Text>(); if (_x != null && _x.text != T) _x.text = T; } }

        /// <summary>
        /// Repaints the tab each frame: white when not interactable, "raised" brightened by 1.25
        /// when it is the hovered tab, and plain "raised" otherwise.
        /// </summary>
        private sealed class TabHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
        {
            internal Button B;
            internal Image I;

            private void LateUpdate()
            {
                if (B == null || I == null) return;
                // An Image draws overrideSprite in place of sprite when one is set, so any
                // override other than the pill is cleared.
                if (I.sprite != ServerBrowser._pill) I.sprite = ServerBrowser._pill;
                if (I.overrideSprite != ServerBrowser._pill) I.overrideSprite = null;
                I.color = (!B.interactable) ? CampfireUi.White
                    : (ServerBrowser._hoverTab == B ? CampfireUi.C("raised") * 1.25f : CampfireUi.C("raised"));
            }

            public void OnPointerEnter(PointerEventData e) => ServerBrowser._hoverTab = B;
            /// <summary>
            /// The hover is cleared only if it still belongs to this tab, so a later enter on
            /// another tab is not undone.
            /// </summary>
            public void OnPointerExit(PointerEventData e) { if (ServerBrowser._hoverTab == B) ServerBrowser._hoverTab = null; }
        }
    }
}
