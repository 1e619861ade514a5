/*
 * Builds and runs two HUD pieces under one parent: a collapsible tracker panel in the top-left
 * listing the deeds the player tracks, and a column of banners at top centre announcing completed
 * deeds. The owner calls Tick each frame, which moves the tracker clear of the cheat strip,
 * handles the toggle hotkey, rebuilds the tracker cards only when a summary key of the tracked
 * deeds changes, publishes the tracker's foot in Bottom, and animates the banners. Show only
 * queues a deed; TickBanners releases queued deeds one per Gap, compacts older banners, caps how
 * many stay and destroys faded ones. A Harmony prefix removes the game's own unlock popup while
 * banners are enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel.Deeds
{
    // Tracker panel top-left of the HUD listing the tracked deeds with their steps, and banner
    // popups when a deed is completed.
    internal sealed class AchHud
    {
        /// <summary>
        /// Separate root nodes on the same parent, so the tracker and the banner column are
        /// positioned, laid out and hidden independently.
        /// </summary>
        private readonly RectTransform _tracker, _banners;
        private readonly TextMeshProUGUI _count;
        /// <summary>
        /// The cards currently built inside the tracker; they are destroyed and rebuilt as a whole
        /// whenever _shownKey changes.
        /// </summary>
        private readonly List<Card> _cards = new List<Card>();
        /// <summary>
        /// Summary of what the cards currently show; null forces a rebuild the next time the
        /// tracker is visible.
        /// </summary>
        private string _shownKey;
        private readonly ThemeData _t;

        /// <summary>
        /// The header's pieces are laid out left to right from the measured title width, so the
        /// count, the key box and the header's own width all follow the title text.
        /// </summary>
        internal AchHud(Transform parent, ThemeData t)
        {
            _t = t;
            _tracker = Kit.Node(parent, "Tracker");
            _tracker.anchorMin = _tracker.anchorMax = _tracker.pivot = new Vector2(0, 1);
            _tracker.anchoredPosition = new Vector2(24, -22);
            _tracker.sizeDelta = new Vector2(300, 400);
            MinimalBuilt = true;
            _tracker.anchoredPosition = new Vector2(28, -26);
            // The whole header is a button that flips the same collapse setting the hotkey flips.
            var bar = Kit.Panel(_tracker, "Header", new Color(0.047f, 0.051f, 0.055f, 0.46f), 17);
            bar.raycastTarget = true;
            bar.gameObject.AddComponent<Button>()
                .onClick.AddListener(() => { Cfg.TrackerCollapsed.Value = !Cfg.TrackerCollapsed.Value; });
            Kit.At(Kit.Img(bar.rectTransform, "Dot", Kit.Circle(), Theme.C(t.accent)).rectTransform, 12, 14, 6, 6);
            var title = Kit.Text(bar.rectTransform, "Title", "Goals", Fonts.Medium, 13,
                new Color(0.949f, 0.949f, 0.941f));
            title.alignment = TextAlignmentOptions.MidlineLeft;
            // Everything to the right is offset from 28 + tw: with a 40-wide title the count sits
            // at 78, the key box at 96, and the header is 96 + keyW + 8 wide.
            float tw = Kit.W(title);
            Kit.At(title.rectTransform, 28, 0, tw + 2, 34);
            _count = Kit.Text(bar.rectTransform, "N", "", Fonts.Mono, 12, new Color(0.788f, 0.800f, 0.78f));
            _count.alignment = TextAlignmentOptions.MidlineLeft;
            Kit.At(_count.rectTransform, 28 + tw + 10, 0, 24, 34);
            // Falls back to U when no tracker hotkey is configured, the same default Tick uses.
            var key = HudView.Short(HotKeys.Tracker?.Value ??
                new BepInEx.Configuration.KeyboardShortcut(KeyCode.U));
            var keyBox = Kit.Box(bar.rectTransform, "Key", new Color(1, 1, 1, 0.10f), new Color(1, 1, 1, 0.10f),
                5).Item1;
            var keyText = Kit.Text(keyBox.rectTransform, "K", key, Fonts.Mono, 10.5f,
                new Color(0.847f, 0.855f, 0.839f));
            keyText.alignment = TextAlignmentOptions.Center;
            Kit.Fill(keyText.rectTransform);
            // The key box is the key text width plus 10 of padding, but never narrower than 20.
            float keyW = Mathf.Max(20, Kit.W(keyText) + 10);
            Kit.At(keyBox.rectTransform, 28 + tw + 10 + 18, 7, keyW, 20);
            Kit.At(bar.rectTransform, 0, 0, 28 + tw + 10 + 18 + keyW + 8, 34);
            _banners = Kit.Node(parent, "Banners");
            _banners.anchorMin = _banners.anchorMax = _banners.pivot = new Vector2(0.5f, 1);
            _banners.anchoredPosition = new Vector2(0, -96);
            _banners.sizeDelta = new Vector2(560, 420);
            // Both roots are handed to Layout only after their default anchors, positions and
            // sizes are set.
            Layout.Apply("tracker", _tracker);
            Layout.Apply("banners", _banners, baseScale: 1f);
            // Registers BannerSample under the "banners" layout entry, with a flag for showing or
            // hiding the sample.
            Layout.SampleFor("banners", BannerSample);
            return;
        }

        // Designer sample: one banner-shaped card, where "Banners" sits — anchored to its top
        // centre exactly like a real one flying in, so nudging its corner behaves the same.
        private RectTransform _bannerSample;
        /// <summary>
        /// Any existing sample is destroyed first, so turning it on twice never leaves two, and
        /// turning it off only destroys. The sample uses the same 560 by 104 size and top-centre
        /// anchoring as a full Banner.
        /// </summary>
        private void BannerSample(bool on)
        {
            if (_bannerSample != null)
            {
                UnityEngine.Object.Destroy(_bannerSample.gameObject);
                _bannerSample = null;
            }
            if (!on || _banners == null) return;
            var t = Plugin.Instance.ThemeData;
            var card = Kit.Box(_banners, "elrivia-sample-banner",
                new Color(0.047f, 0.051f, 0.055f, 0.72f), Theme.C(t.glassLine), 12).Item1;
            _bannerSample = card.rectTransform;
            _bannerSample.anchorMin = _bannerSample.anchorMax = _bannerSample.pivot = new Vector2(0.5f, 1f);
            _bannerSample.anchoredPosition = Vector2.zero;
            _bannerSample.sizeDelta = new Vector2(560, 104);
            var k = Kit.Text(_bannerSample, "Kind", "ACHIEVEMENT", Fonts.Mono, 10, Theme.C(t.accent));
            k.characterSpacing = 8;
            Kit.At(k.rectTransform, 24, 18, 400, 16);
            Kit.At(Kit.Text(_bannerSample, "Name", "The Toughest Viking", Fonts.Norse, 26, Color.white).rectTransform,
                24, 38, 500, 34);
            Kit.At(Kit.Text(_bannerSample, "Desc", "Where achievement banners show", Fonts.Medium, 13,
                Theme.C(t.dim)).rectTransform, 24, 72, 500, 18);
        }

        // Banners waiting to show, oldest first, and those on screen, newest first.
        private readonly Queue<Deed> _queue = new Queue<Deed>();
        /// <summary>
        /// Index 0 is the newest banner; TickBanners stacks them top-down in this order.
        /// </summary>
        private readonly List<Banner> _live = new List<Banner>();
        /// <summary>
        /// Unscaled time before which no queued deed is released; it starts at 0, so the first
        /// completion shows at once.
        /// </summary>
        private float _nextArrival;

        // Completed deeds queue up and fly in one at a time.
        internal void Show(Deed d) { if (Cfg.Banners.Value) _queue.Enqueue(d); }

        // Staggers: each banner waits this long before the next one flies out, so a batch of
        // completions doesn't arrive all at once.
        private const float Gap = 0.9f;
        // How long a banner stays, and how long it takes to fade instead of popping away.
        private const float Life = 5.2f, Fade = 0.7f;
        // Hard cap on banners on screen — past this the oldest finish early.
        private const int MaxBanners = 4;

        /// <summary>
        /// Selects the header-related metrics: a 34-high collapsed foot and cards starting at 44,
        /// against 26 and 32 otherwise.
        /// </summary>
        internal readonly bool MinimalBuilt;
        // The tracker's foot while it's showing, 0 otherwise.
        internal static float Bottom;
        // The foot measured from the tracker's top, 0 while hidden.
        private float _foot;

        /// <summary>
        /// Order matters: the tracker's top is settled before TickTracker recomputes _foot, and
        /// Bottom is derived from both. With a 20-high cheat badge, ty = -26 - 26 = -52, so Bottom
        /// = _foot + 52.
        /// </summary>
        internal void Tick()
        {
            // The CHEAT badge pushes the tracker down a touch so it never overlaps that strip.
            // The top is the one the constructor sets (26 down), so Bottom counts the push too.
            float ty = -26f - (CheatFlags.Shown > 0 ? CheatFlags.Shown + 6f : 0f);
            // Only writes the position when it actually changed rather than every frame.
            if (_tracker != null && !Mathf.Approximately(_tracker.anchoredPosition.y, ty))
                _tracker.anchoredPosition = new Vector2(_tracker.anchoredPosition.x, ty);
            var key = HotKeys.Tracker?.Value ??
                      new BepInEx.Configuration.KeyboardShortcut(KeyCode.U);
            // The hotkey is ignored when unbound and whenever a text field, menu, inventory,
            // console or open map could be receiving the key.
            if (key.MainKey != KeyCode.None && key.IsDown()
                && !Typing.Active && !InventoryGui.IsVisible() && !Menu.IsVisible()
                && !Console.IsVisible() && !TextInput.IsVisible() && !Minimap.IsOpen())
            {
                // Chat focus is checked separately because the chat instance may not exist yet.
                bool chat = Chat.instance != null && Chat.instance.HasFocus();
                if (!chat) Cfg.TrackerCollapsed.Value = !Cfg.TrackerCollapsed.Value;
            }
            TickTracker();
            Bottom = _foot > 0 ? _foot - ty : 0;
            TickBanners();
        }

        /// <summary>
        /// The live list keeps the order of Model.Tracked and drops ids with no matching deed and
        /// deeds already earned; it is empty until Model is Ready.
        /// </summary>
        private void TickTracker()
        {
            var live = Model.Ready
                ? Model.Tracked.Select(id => Model.All.FirstOrDefault(d => d.A.m_id == id))
                    .Where(d => d != null && !d.IsEarned).ToList()
                : new List<Deed>();
            // The tracker hides when nothing is left to track, while the inventory or store is
            // open, or when the tracker setting is off.
            bool show = live.Count > 0 && !InventoryGui.IsVisible() && !StoreGui.IsVisible()
                && Cfg.Tracker.Value;
            if (_tracker.gameObject.activeSelf != show) _tracker.gameObject.SetActive(show);
            // Hiding clears _shownKey so the cards are rebuilt the next time the panel appears.
            if (!show) { _foot = 0; _shownKey = null; return; }
            bool min = Cfg.TrackerCollapsed.Value;
            // The key folds in the collapse flag and, per deed, its id, steps done, the clamped
            // sum of progress, and a "?" while its icon texture is missing, so cards rebuild when
            // progress moves or an icon loads. Collapsed with one deed "X", 2 steps done and 7
            // progress gives "fX:2:7".
            string key = (min ? "f" : "") + string.Join("|", live.Select(d => d.A.m_id + ":" + d.Done + ":"
                + d.Criteria.Sum(c => Mathf.Min(c.Have, c.Need)) + ((d.A.m_icon != null && d.A.m_icon.texture != null) ? "" : "?")));
            if (key == _shownKey) return;
            _shownKey = key;
            _count.text = live.Count.ToString();
            // Old cards are destroyed before rebuilding; the count text is updated even when
            // collapsed.
            foreach (var c in _cards) UnityEngine.Object.Destroy(c.Root.gameObject);
            _cards.Clear();
            if (min)
            {
                // Collapsed shows only the header, so its height is the foot.
                _foot = MinimalBuilt ? 34f : 26f;
                return;
            }
            // Cards start below the header and stack with a 6 gap. With one 49-high card, y ends
            // at 44 + 55 = 99, so Bottom = 125 (26 + 99) without the cheat strip.
            float y = MinimalBuilt ? 44f : 32f;
            // Each card is placed at the running y and pushes the next down by its height plus the
            // 6 gap.
            foreach (var d in live)
            {
                var card = new Card(_tracker, d, y, _t);
                _cards.Add(card);
                y += card.Height + 6f;
            }
            _foot = y;
        }

        /// <summary>
        /// Runs on unscaled time, so banners keep arriving and animating while the game is paused
        /// or slowed.
        /// </summary>
        private void TickBanners()
        {
            float now = Time.unscaledTime;
            if (_queue.Count > 0 && now >= _nextArrival)
            {
                var b = new Banner(_banners, _queue.Dequeue(), _t, now);
                _live.Insert(0, b);
                // MakeCompact returns early on banners already compact, so calling it on every
                // older one each arrival is harmless.
                foreach (var older in _live.Skip(1)) older.MakeCompact();
                // Too many on screen: the oldest one gives up early rather than piling up.
                if (_live.Count(x => !x.Leaving) > MaxBanners) _live.Last(x => !x.Leaving).Leave(now);
                _nextArrival = now + Gap;
            }
            // Any banner older than Life starts its fade-out.
            foreach (var b in _live)
                if (!b.Leaving && now - b.Born > Life) b.Leave(now);
            // Each banner's target is the sum of the heights above it plus 8 gaps: a new full
            // banner at 0, the compact one below at 112, the next at 184.
            float y = 0f;
            for (int i = 0; i < _live.Count; i++)
            {
                var b = _live[i];
                b.Tick(now, y);
                y += b.Height + 8f;
            }
            // Walks backwards so RemoveAt does not shift banners still to be checked.
            for (int i = _live.Count - 1; i >= 0; i--)
                if (_live[i].Gone(now)) { UnityEngine.Object.Destroy(_live[i].Root.gameObject);
                    _live.RemoveAt(i); }
        }

        /// <summary>
        /// Cards and banners are children of these two roots, so destroying the roots removes them
        /// too.
        /// </summary>
        internal void Destroy()
        {
            if (_tracker != null) UnityEngine.Object.Destroy(_tracker.gameObject);
            if (_banners != null) UnityEngine.Object.Destroy(_banners.gameObject);
        }

        // One tracked deed: icon, name, count, and its steps (capped, with "+N more").
        private sealed class Card
        {
            internal readonly RectTransform Root;
            internal readonly float Height;

            /// <summary>
            /// Height is 40 for the header row plus 16 per listed line, 6 more when any line shows,
            /// and 9 at the foot. Five open steps list three plus "+2 more", so shown = 4 and
            /// Height = 40 + 64 + 6 + 9 = 119; a single-count deed is 49.
            /// </summary>
            internal Card(Transform parent, Deed d, float y, ThemeData t)
            {
                var open = d.Criteria.Where(c => !c.Met).ToList();
                // A deed with a single step is just a count toward it, so the step list would
                // only repeat the name and its number. Show the progress on a bar.
                bool single = d.Criteria.Count == 1 && d.Criteria[0].Need > 1;
                // Only unmet steps are listed, at most 3, with one extra row reserved for the "+N
                // more" line.
                int shown = single ? 0 : Mathf.Min(open.Count, 3)
                    + (open.Count > 3 ? 1 : 0);
                Height = 40 + shown * 16 + (shown > 0 ? 6 : 0) + 9;
                var bg = Kit.Panel(parent, "Card", new Color(0.055f, 0.055f, 0.063f, 0.55f), 10);
                Root = Kit.At(bg.rectTransform, 0, y, 300, Height);
                // Clip the edge bar to the card's rounded corners.
                var clip = Kit.Img(Root, "EdgeClip", Kit.Rounded(10), Color.white, true);
                clip.type = Image.Type.Sliced;
                Kit.Fill(clip.rectTransform);
                clip.raycastTarget = false;
                clip.gameObject.AddComponent<Mask>().showMaskGraphic = false;
                var edge = Kit.Img(clip.rectTransform, "Edge", null, Theme.C(t.accent), true);
                Kit.At(edge.rectTransform, 0, 0, 4, Height);
                edge.raycastTarget = false;
                var icon = Kit.Img(Root, "Icon", d.A.m_icon, Color.white, false);
                Kit.At(icon.rectTransform, 10, 8, 22, 22);
                icon.preserveAspect = true;
                var name = Kit.Text(Root, "Name", d.Name, Fonts.Bold, 13.5f, Color.white);
                Kit.At(name.rectTransform, 40, 8, 180, 22);
                name.alignment = TextAlignmentOptions.MidlineLeft;
                name.overflowMode = TextOverflowModes.Ellipsis;
                // Single shows the clamped count, so 12 of 10 reads 10/10; otherwise it shows
                // steps done over total steps.
                string count = single
                    ? $"{Mathf.Min(d.Criteria[0].Have, d.Criteria[0].Need):0}/{d.Criteria[0].Need:0}"
                    : $"{d.Done}/{d.Criteria.Count}";
                var progress = Kit.Text(Root, "Progress", count, Fonts.Mono, 11,
                    Theme.C(t.accent));
                Kit.At(progress.rectTransform, 220, 8, 70, 22);
                progress.alignment = TextAlignmentOptions.MidlineRight;
                // Max(1, Need) keeps a zero need from dividing by zero, and a deed with no
                // criteria reads as 0.
                float frac = single
                    ? Mathf.Clamp01(d.Criteria[0].Have / Mathf.Max(1f, d.Criteria[0].Need))
                    : (d.Criteria.Count > 0 ? (float)d.Done / d.Criteria.Count : 0f);
                var bar = Kit.Panel(Root, "Bar", new Color(1, 1, 1, 0.12f), 2f);
                Kit.At(bar.rectTransform, 40, 34, 250, 3);
                // The fill exists only above zero; its right anchor at frac stretches it across
                // that share of the 250-wide bar.
                if (frac > 0f)
                {
                    var fill = Kit.Panel(bar.rectTransform, "Fill",
                        Theme.C(t.accent), 2f).rectTransform;
                    fill.anchorMin = Vector2.zero;
                    fill.anchorMax = new Vector2(frac, 1);
                    fill.offsetMin = fill.offsetMax = Vector2.zero;
                }
                // Step lines start at 44, below the progress bar, and each takes 16.
                float sy = 44f;
                foreach (var c in open.Take(single ? 0 : 3))
                {
                    Kit.At(Kit.Img(Root, "Dot", Kit.Circle(), new Color(1, 1, 1, 0.6f)).rectTransform, 40, sy + 5,
                        5, 5);
                    var line = Kit.Text(Root, "Line", c.Label, Fonts.Medium, 12f, new Color(1, 1, 1, 0.82f));
                    Kit.At(line.rectTransform, 52, sy, 190, 16);
                    line.overflowMode = TextOverflowModes.Ellipsis;
                    // A per-step count is shown only for steps needing more than 1; yes/no steps
                    // show just their label.
                    if (c.Need > 1)
                    {
                        var n = Kit.Text(Root, "N", $"{Mathf.Min(c.Have, c.Need):0}/{c.Need:0}",
                            Fonts.Mono, 10.5f, Theme.C(t.mute));
                        Kit.At(n.rectTransform, 240, sy, 50, 16);
                        n.alignment = TextAlignmentOptions.MidlineRight;
                    }
                    sy += 16;
                }
                // The "+N more" line takes the fourth row that the Height formula reserved.
                if (!single && open.Count > 3)
                {
                    var more = Kit.Text(Root, "More", $"+{open.Count - 3} more", Fonts.Medium,
                        11.5f, Theme.C(t.mute));
                    Kit.At(more.rectTransform, 52, sy, 190, 16);
                }
            }
        }

        // The banner an achievement pops up as.
        private sealed class Banner
        {
            internal readonly RectTransform Root;
            internal readonly float Born;
            private RectTransform _icon, _label, _name, _desc, _pts, _ptsLabel;
            private readonly CanvasGroup _cg;
            /// <summary>
            /// -1 means not leaving; otherwise the unscaled time the fade-out began.
            /// </summary>
            private float _leftAt = -1f;
            /// <summary>
            /// NaN until the first Tick, which then places the banner relative to its first target.
            /// </summary>
            private float _y = float.NaN;
            private bool _compact;

            internal bool Leaving { get { return _leftAt >= 0f; } }
            internal float Height { get { return _compact ? 64f : 104f; } }

            /// <summary>
            /// It starts invisible and ignores raycasts, so it never blocks clicks; Tick fades it
            /// in.
            /// </summary>
            internal Banner(Transform parent, Deed d, ThemeData t, float now)
            {
                Born = now;
                var card = Kit.Box(parent, "Banner", new Color(0.075f, 0.08f, 0.078f, 0.94f),
                    new Color(0.13f, 0.84f, 0.49f, 0.45f), 16);
                Root = card.Item1.rectTransform;
                Root.anchorMin = Root.anchorMax = Root.pivot = new Vector2(0.5f, 1);
                Root.sizeDelta = new Vector2(560, 104);
                _cg = Root.gameObject.AddComponent<CanvasGroup>();
                _cg.blocksRaycasts = false;
                _cg.alpha = 0;

                var ring = Kit.Box(Root, "Ring", new Color(0.13f, 0.84f, 0.49f, 0.16f),
                    Theme.C(t.accent), 12);
                _icon = Kit.At(ring.Item1.rectTransform, 14, 14, 76, 76);
                var icon = Kit.Img(_icon, "Icon", d.A.m_icon, Color.white, false);
                Kit.Fill(icon.rectTransform, 12);
                icon.preserveAspect = true;
                var label = Kit.Text(Root, "Label", "ACHIEVEMENT EARNED", Fonts.Mono, 10.5f,
                    Theme.C(t.accent));
                label.characterSpacing = 10;
                _label = Kit.At(label.rectTransform, 108, 20, 300, 14);
                var name = Kit.Text(Root, "Name", d.Name, Fonts.Bold, 22, Color.white);
                _name = Kit.At(name.rectTransform, 108, 36, 330, 30);
                name.overflowMode = TextOverflowModes.Ellipsis;
                var desc = Kit.Text(Root, "Desc", d.Desc, Fonts.Medium, 13, Theme.C(t.dim));
                _desc = Kit.At(desc.rectTransform, 108, 66, 330, 18);
                desc.overflowMode = TextOverflowModes.Ellipsis;
                Kit.At(Kit.Img(Root, "Sep", null, Theme.C(t.line2), true).rectTransform, 458, 26, 1, 52);
                var pts = Kit.Text(Root, "Points", "+" + d.Points, Fonts.Bold, 26, Theme.C(t.accent));
                pts.alignment = TextAlignmentOptions.Center;
                _pts = Kit.At(pts.rectTransform, 466, 24, 80, 32);
                var points = Kit.Text(Root, "PointsLabel", "points", Fonts.Medium, 11, Theme.C(t.mute));
                points.alignment = TextAlignmentOptions.Center;
                _ptsLabel = Kit.At(points.rectTransform, 466, 56, 80, 16);
            }

            // Earlier banners shrink down to bars: the newest one is the one to read, and with only
            // four on screen at once they have to fit without covering the play area.
            internal void MakeCompact()
            {
                // Runs once per banner; the separator has no field, so it is found by its "Sep"
                // name.
                if (_compact) return;
                _compact = true;
                Root.sizeDelta = new Vector2(492, 64);
                Kit.At(_icon, 10, 8, 48, 48);
                _label.gameObject.SetActive(false);
                _ptsLabel.gameObject.SetActive(false);
                Kit.At(_name, 72, 9, 300, 24);
                _name.GetComponent<TMP_Text>().fontSize = 16;
                Kit.At(_desc, 72, 33, 300, 18);
                _desc.GetComponent<TMP_Text>().fontSize = 12;
                Kit.At(_pts, 410, 16, 70, 32);
                _pts.GetComponent<TMP_Text>().fontSize = 18;
                Kit.At(Root.Find("Sep").GetComponent<RectTransform>(), 402, 14, 1, 36);
            }

            // Two phases: an eased settle into place with a fade and scale in, and a fade-out once
            // it is leaving.
            internal void Leave(float now) { if (_leftAt < 0f) _leftAt = now; }
            /// <summary>
            /// Gone turns true once Fade seconds have passed since Leave; TickBanners then destroys
            /// it.
            /// </summary>
            internal bool Gone(float now) { return _leftAt >= 0f && now - _leftAt > Fade; }

            /// <summary>
            /// _y is a downward distance. The first tick starts 24 above the target, then each
            /// frame closes 1 - exp(-14 dt) of the gap, about 21% at 60 fps, independent of frame
            /// rate. Alpha ramps 0 to 1 over 0.35 s while scale grows from 0.94. Once leaving, k
            /// goes 0 to 1 over Fade: alpha is multiplied by 1 - k, scale shrinks up to 4%, and the
            /// banner drifts down; at k = 0.5 it is half as opaque as before.
            /// </summary>
            internal void Tick(float now, float targetY)
            {
                if (float.IsNaN(_y)) _y = targetY - 24f;
                _y = Mathf.Lerp(_y, targetY, 1f - Mathf.Exp(-14f * Time.unscaledDeltaTime));
                float a = Mathf.Clamp01((now - Born) / 0.35f);
                float scale = Mathf.Lerp(0.94f, 1f, a);
                if (_leftAt >= 0f)
                {
                    float k = Mathf.Clamp01((now - _leftAt) / Fade);
                    a *= 1f - k;
                    scale *= 1f - 0.04f * k;
                    _y += 8f * k * Time.unscaledDeltaTime * 4f;
                }
                _cg.alpha = a;
                Root.localScale = new Vector3(scale, scale, 1f);
                Root.anchoredPosition = new Vector2(0, -_y);
            }
        }

    }

    // The game's own unlock popup would show alongside ours. Killed only while the banners are on.
    [HarmonyPatch(typeof(AchievementUnlockPopup), "Start")]
    internal static class VanillaUnlockPopupOff
    {
        /// <summary>
        /// Returning false skips the popup's own Start and the popup is destroyed; with banners
        /// off, the popup runs normally.
        /// </summary>
        private static bool Prefix(AchievementUnlockPopup __instance)
        {
            if (!Cfg.Banners.Value) return true;
            UnityEngine.Object.Destroy(__instance.gameObject);
            return false;
        }
    }
}
