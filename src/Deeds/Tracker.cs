/*
 * Builds two HUD elements under one parent: a top-left panel listing pinned deeds that are not yet
 * earned, with their progress, and a top-centre stack of banners for newly earned deeds. A Harmony
 * prefix removes the game's own unlock popup while banners are enabled. AchHud is driven by
 * calling Tick each frame, which moves the tracker below the flags strip, handles the collapse
 * hotkey, then runs TickTracker and TickBanners. TickTracker rebuilds its cards only when a state
 * key changes, and TickBanners releases deeds queued by Show one at a time, stacks them and fades
 * them out. The static Bottom publishes how much height the tracker occupies.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PriteVel.Deeds
{
    // ══════════════════════════════════════════════════════════════════════
    //  PINNED TRACKER + EARNED BANNERS
    //  A progress panel at the top-left shows the deeds you've pinned.
    //  Every newly earned deed gets a banner over the HUD, in place of the
    //  game's own unlock popup.
    // ══════════════════════════════════════════════════════════════════════

    [HarmonyPatch(typeof(AchievementUnlockPopup), "Start")]
    static class VanillaUnlockPopupOff
    {
        /// <summary>
        /// Returning false skips the original Start after the popup object is destroyed; with
        /// banners off, returning true lets the game's popup run unchanged.
        /// </summary>
        static bool Prefix(AchievementUnlockPopup __instance)
        {
            if (!Cfg.Banners.Value) return true;
            Object.Destroy(__instance.gameObject);
            return false;
        }
    }

    sealed class AchHud
    {
        /// <summary>
        /// Cards currently built; the whole set is destroyed and rebuilt whenever the tracker key
        /// changes.
        /// </summary>
        readonly List<Card> _cards = new List<Card>();
        /// <summary>
        /// Deeds waiting for a banner, released no faster than one per Gap seconds.
        /// </summary>
        readonly Queue<Deed> _queue = new Queue<Deed>();
        /// <summary>
        /// Banners on screen, newest at index 0, including leaving ones until their fade has
        /// finished.
        /// </summary>
        readonly List<Banner> _live = new List<Banner>();
        readonly ThemeData _t;
        readonly RectTransform _tracker;
        readonly RectTransform _banners;
        readonly TextMeshProUGUI _count;
        /// <summary>
        /// Key of the last built card set; null forces a rebuild the next time the tracker is
        /// shown.
        /// </summary>
        string _shownKey;
        /// <summary>
        /// Unscaled time before which the next queued banner must wait.
        /// </summary>
        float _nextArrival;

        /// <summary>
        /// Set by TickTracker: 0 when hidden, 48 when collapsed, otherwise 22 plus the stacked card
        /// heights, e.g. one 49-high card gives y = 32 + 49 + 6 = 87 and Bottom = 109.
        /// </summary>
        internal static float Bottom; // deeds panel height currently occupied
        internal AchHud(Transform parent, ThemeData t)
        {
            _t = t;
            // ── tracker panel ──
            _tracker = Kit.Node(parent, "Tracker");
            // Pivot and anchors at the top-left corner make anchoredPosition an offset from the
            // parent's top-left, with negative y going down.
            _tracker.pivot = _tracker.anchorMax = _tracker.anchorMin = new Vector2(0, 1);
            _tracker.anchoredPosition = new Vector2(24, -22);
            _tracker.sizeDelta = new Vector2(300, 400);

            // collapse toggle: bare header strip, label + count.
            var hdr = Kit.At(Kit.Node(_tracker, "Header"), 0, 0, 300, 26);
            // The fully transparent image exists only as a raycast target, so the Button can
            // receive clicks anywhere on the header.
            var hb = hdr.gameObject.AddComponent<Image>(); hb.color = new Color(0, 0, 0, 0);
            hb.raycastTarget = true;
            // Flips the same config value as the hotkey; TickTracker sees the change through the
            // "f" prefix of its key and rebuilds.
            hdr.gameObject.AddComponent<Button>().onClick.AddListener(()
                => { Cfg.TrackerCollapsed.Value = !Cfg.TrackerCollapsed.Value; });
            TMP_Text ttl = Kit.Text(hdr, "Title", "ACHIEVEMENTS", Fonts.Mono, 11, Color.white);
            ttl.characterSpacing = 12;
            Kit.At(ttl.rectTransform, 4, 0, 160, 26); ttl.alignment = TextAlignmentOptions.MidlineLeft;
            var badge = Kit.Box(hdr, "Count", Theme.C(t.accent), Theme.C(t.accent), 5);
            Kit.At(badge.Item1.rectTransform, 150, 5, 22, 16);
            _count = Kit.Text(badge.Item1.rectTransform, "N", "", Fonts.Mono, 10, new Color(0.02f, 0.08f, 0.05f));
            Kit.Fill(_count.rectTransform); _count.alignment = TextAlignmentOptions.Center;

            // ── banner stage ──
            _banners = Kit.Node(parent, "Banners");
            // Anchored at top-centre, so banners hang down from a point 96 units below the
            // parent's top edge.
            _banners.pivot = _banners.anchorMax = _banners.anchorMin = new Vector2(0.5f, 1);
            _banners.anchoredPosition = new Vector2(0, -96); _banners.sizeDelta = new Vector2(560, 420);
        }

        /// <summary>
        /// With banners disabled the deed is dropped, not held for later.
        /// </summary>
        internal void Show(Deed d) { if (Cfg.Banners.Value) _queue.Enqueue(d); }

        internal void Tick()
        {
            // a shown flags strip pushes the tracker down below it
            float want = -22 - (CheatFlags.Shown > 0 ? CheatFlags.Shown + 6 : 0);
            // With CheatFlags.Shown at 30, want is -22 - 36 = -58; at 0 it stays -22. Only y is
            // rewritten, and only when it differs.
            if (_tracker != null && !Mathf.Approximately(_tracker.anchoredPosition.y, want))
                _tracker.anchoredPosition = new Vector2(_tracker.anchoredPosition.x, want);
            // collapse hotkey, ignored while typing or while a menu is open
            var hk = HotKeys.Tracker?.Value ?? new KeyboardShortcut(KeyCode.U);
            // Falls back to U when HotKeys.Tracker is null; a MainKey of None disables the hotkey
            // entirely.
            if (hk.MainKey != KeyCode.None && hk.IsDown()
                && !Typing.Active && !InventoryGui.IsVisible()
                && !Menu.IsVisible() && !Console.IsVisible() && !TextInput.IsVisible() && !Minimap.IsOpen()
                && (Chat.instance == null || !Chat.instance.HasFocus()))
                Cfg.TrackerCollapsed.Value = !Cfg.TrackerCollapsed.Value;
            TickTracker();
            TickBanners();
        }

        /// <summary>
        /// Resolves each tracked id against Model.All in tracked order, dropping unknown ids and
        /// earned deeds; before Model.Ready the list is empty, which hides the panel.
        /// </summary>
        void TickTracker()
        {
            // tracked list keeps its own order; earned deeds drop off
            var pinned = Model.Ready
                ? Model.Tracked.Select(id => Model.All.FirstOrDefault(d => d.A.m_id == id))
                    .Where(d => d != null && !d.IsEarned).ToList()
                : new List<Deed>();
            // Hidden when nothing is pinned, while the inventory or store is open, or when the
            // tracker is turned off in config.
            bool show = pinned.Count > 0
                && !InventoryGui.IsVisible() && !StoreGui.IsVisible()
                && Cfg.Tracker.Value;
            if (_tracker.gameObject.activeSelf != show) _tracker.gameObject.SetActive(show);
            // Clearing _shownKey makes the cards rebuild when the panel reappears, even if the key
            // is unchanged.
            if (!show) { Bottom = 0; _shownKey = null; return; }

            bool collapsed = Cfg.TrackerCollapsed.Value;
            // progress is live, so the key carries counts. icon landing late
            // or the collapse flip also triggers a rebuild
            string key = (collapsed ? "f" : "") + string.Join("|", pinned.Select(d =>
                d.A.m_id + ":" + d.Done + ":" + d.Criteria.Sum(c => Mathf.Min(c.Have, c.Need))
                + (d.A.m_icon != null && d.A.m_icon.texture != null ? "" : "?")));
            // For a collapsed tracker holding one deed with id a, one criterion done, capped haves
            // summing to 7 and no icon texture yet, the key is "fa:1:7?".
            if (key == _shownKey) return;
            _shownKey = key;
            // The count badge is updated even when collapsed, since the header stays visible.
            _count.text = pinned.Count.ToString();

            foreach (var c in _cards) Object.Destroy(c.Root.gameObject);
            _cards.Clear();
            // Collapsed shows only the header, so no cards are built and Bottom is fixed at 48.
            if (collapsed) { Bottom = 48; return; }

            // Cards start 32 below the tracker's top, just under the header, and each one adds its
            // height plus a 6 gap.
            float y = 32;
            foreach (var d in pinned)
            {
                var card = new Card(_tracker, d, y, _t);
                _cards.Add(card);
                y += card.Height + 6;
            }
            Bottom = 22 + y;
        }

        /* One row per pinned deed: icon + name + overall progress, then a
           thin line for each criterion still to go. A single count criterion
           shows its have/need in the bar instead of lines. */
        sealed class Card
        {
            internal readonly RectTransform Root;
            internal readonly float Height;
            internal Card(Transform parent, Deed d, float y, ThemeData t)
            {
                // Height example: five unmet criteria give 3 lines plus a "+2 more" line, so lines
                // = 4 and Height = 40 + 64 + 6 + 9 = 119; with no lines it is 49.
                var todo = d.Criteria.Where(c => !c.Met).ToList();
                // A single criterion with Need of 1 is not treated as single and goes through the
                // done/total path.
                bool single = d.Criteria.Count == 1 && d.Criteria[0].Need > 1;
                int lines = single ? 0 : Mathf.Min(todo.Count, 3) + (todo.Count > 3 ? 1 : 0);
                Height = 40 + lines * 16 + (lines > 0 ? 6 : 0) + 9;

                var bg = Kit.Panel(parent, "Card", new Color(0.055f, 0.055f, 0.063f, 0.55f), 10);
                Root = Kit.At(bg.rectTransform, 0, y, 300, Height);

                // rounded mask so the square accent strip follows the card's corners
                var clip = Kit.Img(Root, "EdgeClip", Kit.Rounded(10), Color.white, true);
                clip.type = Image.Type.Sliced; Kit.Fill(clip.rectTransform); clip.raycastTarget = false;
                // showMaskGraphic false hides the white rounded image itself while it still clips
                // the accent strip.
                clip.gameObject.AddComponent<Mask>().showMaskGraphic = false;
                var edge = Kit.Img(clip.rectTransform, "Edge", null, Theme.C(t.accent), true);
                Kit.At(edge.rectTransform, 0, 0, 4, Height); edge.raycastTarget = false;

                var ic = Kit.Img(Root, "Icon", d.A.m_icon, Color.white);
                Kit.At(ic.rectTransform, 10, 8, 22, 22); ic.preserveAspect = true;

                var name = Kit.Text(Root, "Name", d.Name, Fonts.Bold, 13.5f, Color.white);
                Kit.At(name.rectTransform, 40, 8, 180, 22);
                name.alignment = TextAlignmentOptions.MidlineLeft;
                name.overflowMode = TextOverflowModes.Ellipsis;

                // Single shows the capped count, e.g. Have 12 and Need 10 give "10/10"; otherwise
                // it shows met criteria over total, e.g. "2/5".
                string prog = single
                    ? $"{Mathf.Min(d.Criteria[0].Have, d.Criteria[0].Need):0}/{d.Criteria[0].Need:0}"
                    : $"{d.Done}/{d.Criteria.Count}";
                var pr = Kit.Text(Root, "Progress", prog, Fonts.Mono, 11, Theme.C(t.accent));
                Kit.At(pr.rectTransform, 220, 8, 70, 22); pr.alignment = TextAlignmentOptions.MidlineRight;

                // a single count criterion fills the bar by its own have/need
                float frac = single
                    ? Mathf.Clamp01(d.Criteria[0].Have / Mathf.Max(1, d.Criteria[0].Need))
                    : (d.Criteria.Count > 0 ? (float)d.Done / d.Criteria.Count : 0);
                var track = Kit.Panel(Root, "Bar", new Color(1, 1, 1, 0.12f), 2);
                Kit.At(track.rectTransform, 40, 34, 250, 3);
                // At zero progress no fill is created, so only the dim track shows.
                if (frac > 0)
                {
                    var fill = Kit.Panel(track.rectTransform, "Fill", Theme.C(t.accent), 2).rectTransform;
                    // Anchors stretch the fill over the first frac of the track's width, and zero
                    // offsets keep it exactly that size.
                    fill.anchorMin = Vector2.zero; fill.anchorMax = new Vector2(frac, 1);
                    fill.offsetMin = fill.offsetMax = Vector2.zero;
                }

                float ly = 44;
                // Only the first three unmet criteria are drawn, 16 apart, with a capped have/need
                // count beside any criterion whose Need exceeds 1.
                foreach (var c in todo.Take(3))
                {
                    var dot = Kit.Img(Root, "Dot", Kit.Circle(), new Color(1, 1, 1, 0.6f));
                    Kit.At(dot.rectTransform, 40, ly + 5, 5, 5);
                    var lt = Kit.Text(Root, "Line", c.Label, Fonts.Medium, 12, new Color(1, 1, 1, 0.82f));
                    Kit.At(lt.rectTransform, 52, ly, 190, 16); lt.overflowMode = TextOverflowModes.Ellipsis;
                    if (c.Need > 1)
                    {
                        var n = Kit.Text(Root, "N", $"{Mathf.Min(c.Have, c.Need):0}/{c.Need:0}", Fonts.Mono, 10.5f, Theme.C(t.mute));
                        Kit.At(n.rectTransform, 240, ly, 50, 16); n.alignment = TextAlignmentOptions.MidlineRight;
                    }
                    ly += 16;
                }
                // The overflow line takes the fourth slot, matching the extra line counted into
                // Height.
                if (!single && todo.Count > 3)
                {
                    var more = Kit.Text(Root, "More", $"+{todo.Count - 3} more", Fonts.Medium, 11.5f, Theme.C(t.mute));
                    Kit.At(more.rectTransform, 52, ly, 190, 16);
                }
            }
        }

        // ── earned banner ────────────────────────────────────────────────

        const float Gap = 0.9f, Life = 5.2f, Fade = 0.7f;
        /// <summary>
        /// Caps banners that are not already leaving; extra ones are pushed out rather than
        /// refused.
        /// </summary>
        const int MaxBanners = 4;

        void TickBanners()
        {
            // Unscaled time keeps arrivals, lifetimes and fades running while the game's time
            // scale is changed.
            float now = Time.unscaledTime;
            if (_queue.Count > 0 && now >= _nextArrival)
            {
                var b = new Banner(_banners, _queue.Dequeue(), _t, now);
                // The newest banner goes on top and every older one switches to the compact
                // layout.
                _live.Insert(0, b);
                foreach (var older in _live.Skip(1)) older.MakeCompact();
                // The oldest non-leaving banner starts its fade but stays in _live until Gone, so
                // it keeps its slot while fading.
                if (_live.Count(x => !x.Leaving) > MaxBanners) _live.Last(x => !x.Leaving).Leave(now);
                _nextArrival = now + Gap;
            }
            // Each banner starts leaving once it is older than Life (5.2 s).
            foreach (var b in _live)
                if (!b.Leaving && now - b.Born > Life) b.Leave(now);

            // restack top→bottom; y is lerped per banner so entrances glide
            float ty = 0;
            // One full banner above one compact one gives target offsets of 0 and 112, and a third
            // banner would sit at 184.
            for (int i = 0; i < _live.Count; i++)
            {
                var b = _live[i];
                b.Tick(now, ty);
                ty += b.Height + 8;
            }
            // Iterating backwards keeps RemoveAt from skipping the next banner.
            for (int i = _live.Count - 1; i >= 0; i--)
                if (_live[i].Gone(now)) { Object.Destroy(_live[i].Root.gameObject); _live.RemoveAt(i); }
        }

        /// <summary>
        /// Cards and banners are children of these two roots, so they are destroyed along with
        /// them.
        /// </summary>
        internal void Destroy()
        {
            if (_tracker != null) Object.Destroy(_tracker.gameObject);
            if (_banners != null) Object.Destroy(_banners.gameObject);
        }

        sealed class Banner
        {
            internal readonly RectTransform Root;
            internal readonly float Born;
            /// <summary>
            /// _leftAt stays -1 until Leave records the time the fade began.
            /// </summary>
            internal bool Leaving => _leftAt >= 0;
            /// <summary>
            /// Matches the root heights set in the constructor and in MakeCompact, so restacking
            /// stays in step with the layout.
            /// </summary>
            internal float Height => _compact ? 64 : 104;
            readonly CanvasGroup _cg;
            readonly RectTransform _desc, _label, _ptsLabel, _icon, _name, _pts;
            bool _compact;
            /// <summary>
            /// _y is the downward distance from the stage top; NaN marks a banner that has not been
            /// ticked yet.
            /// </summary>
            float _leftAt = -1, _y = float.NaN;

            internal Banner(Transform parent, Deed d, ThemeData t, float now)
            {
                Born = now;
                var bg = Kit.Box(parent, "Banner", new Color(0.075f, 0.080f, 0.078f, 0.94f), new Color(0.13f, 0.84f, 0.49f, 0.45f), 16).Item1;
                Root = bg.rectTransform; Root.pivot = Root.anchorMax = Root.anchorMin = new Vector2(0.5f, 1);
                Root.sizeDelta = new Vector2(560, 104);
                // Starts invisible and never blocks raycasts, so banners cannot catch clicks meant
                // for the HUD below.
                _cg = Root.gameObject.AddComponent<CanvasGroup>(); _cg.blocksRaycasts = false; _cg.alpha = 0;

                // icon in an emerald ring
                var ringBg = Kit.Box(Root, "Ring", new Color(0.13f, 0.84f, 0.49f, 0.16f), Theme.C(t.accent), 12).Item1;
                _icon = Kit.At(ringBg.rectTransform, 14, 14, 76, 76);
                var ic = Kit.Img(_icon, "Icon", d.A.m_icon, Color.white);
                Kit.Fill(ic.rectTransform, 12); ic.preserveAspect = true;

                var label = Kit.Text(Root, "Label", "ACHIEVEMENT EARNED", Fonts.Mono, 10.5f, Theme.C(t.accent));
                label.characterSpacing = 10;
                _label = Kit.At(label.rectTransform, 108, 20, 300, 14);
                var name = Kit.Text(Root, "Name", d.Name, Fonts.Bold, 22, Color.white);
                _name = Kit.At(name.rectTransform, 108, 36, 330, 30);
                name.overflowMode = TextOverflowModes.Ellipsis;

                var desc = Kit.Text(Root, "Desc", d.Desc, Fonts.Medium, 13, Theme.C(t.dim));
                _desc = Kit.At(desc.rectTransform, 108, 66, 330, 18);
                desc.overflowMode = TextOverflowModes.Ellipsis;

                // point worth, right side, behind a thin separator
                var sep = Kit.Img(Root, "Sep", null, Theme.C(t.line2), true);
                Kit.At(sep.rectTransform, 458, 26, 1, 52);
                var pts = Kit.Text(Root, "Points", "+" + d.Points, Fonts.Bold, 26, Theme.C(t.accent));
                pts.alignment = TextAlignmentOptions.Center;
                _pts = Kit.At(pts.rectTransform, 466, 24, 80, 32);
                var ptsLabel = Kit.Text(Root, "PointsLabel", "points", Fonts.Medium, 11, Theme.C(t.mute));
                ptsLabel.alignment = TextAlignmentOptions.Center;
                _ptsLabel = Kit.At(ptsLabel.rectTransform, 466, 56, 80, 16);
            }
            /// <summary>
            /// Repeat calls do nothing; the separator is found by its child name "Sep", so that
            /// name must not change.
            /// </summary>
            internal void MakeCompact()
            {
                if (_compact) return;
                _compact = true;
                Root.sizeDelta = new Vector2(492, 64);
                Kit.At(_icon, 10, 8, 48, 48);
                _label.gameObject.SetActive(false); _ptsLabel.gameObject.SetActive(false);
                Kit.At(_name, 72, 9, 300, 24); _name.GetComponent<TMP_Text>().fontSize = 16f;
                Kit.At(_desc, 72, 33, 300, 18); _desc.GetComponent<TMP_Text>().fontSize = 12f;
                Kit.At(_pts, 410, 16, 70, 32); _pts.GetComponent<TMP_Text>().fontSize = 18f;
                Kit.At(Root.Find("Sep").GetComponent<RectTransform>(), 402, 14, 1, 36);
            }

            /// <summary>
            /// Only the first call counts, so repeated Leave calls do not restart the fade.
            /// </summary>
            internal void Leave(float now) { if (_leftAt < 0) _leftAt = now; }
            /// <summary>
            /// True once Fade (0.7 s) has passed since leaving began, at which point TickBanners
            /// destroys the banner.
            /// </summary>
            internal bool Gone(float now) => _leftAt >= 0 && now - _leftAt > Fade;

            internal void Tick(float now, float targetY)
            {
                // On its first tick a banner starts 24 above its target, so it glides down into
                // place.
                if (float.IsNaN(_y)) _y = targetY - 24;
                // 1 - exp(-14·dt) makes the easing independent of frame rate; at 60 fps it closes
                // about 21% of the remaining gap each frame.
                _y = Mathf.Lerp(_y, targetY, 1 - Mathf.Exp(-14f * Time.unscaledDeltaTime));

                // Fades in over 0.35 s while scaling from 0.94 to 1.
                float a = Mathf.Clamp01((now - Born) / 0.35f);
                float s = Mathf.Lerp(0.94f, 1f, a);
                if (_leftAt >= 0)
                {
                    float f = Mathf.Clamp01((now - _leftAt) / Fade);
                    // While leaving, alpha falls to zero, scale shrinks by up to 4%, and the
                    // banner is nudged further down each frame.
                    a *= 1 - f; s *= 1 - 0.04f * f; _y += 8 * f * Time.unscaledDeltaTime * 4;
                }
                _cg.alpha = a; Root.localScale = new Vector3(s, s, 1);
                // Negated because the root hangs from the top anchor, where growing _y must move
                // it down.
                Root.anchoredPosition = new Vector2(0, -_y);
            }
        }
    }
}
