using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel
{
    /// Top-right minimap panel — day/time/world-clock, biome, coordinates, wind.
    /// The minimap itself is the game's own Minimap, moved into the cutout "hole" this panel leaves for it
    /// (see VanillaMinimap).
    internal sealed class MinimapFrame
    {
        private const float W = 190f, Map = 174f, Pad = 8f;
        private readonly RectTransform _root, _hole;
        private readonly TextMeshProUGUI _biome, _coords, _day;
        private readonly RectTransform _windArrow;
        private readonly Image[] _bars = new Image[5];
        /// <summary>
        /// _cx starts at int.MinValue, so the first Tick always writes the coordinates.
        /// </summary>
        private int _cx = int.MinValue, _cz;
        private int _dayN = -1, _min = -1, _windN = -1, _real = -2;
        /// <summary>
        /// -1 is not a real biome, so the first Tick always writes the biome name.
        /// </summary>
        private Heightmap.Biome _biomeShown = (Heightmap.Biome)(-1);
        private readonly Image _panelLine, _panelFill;
        private readonly ThemeData _t;
        private Material[] _mat0;
        private int _panel = -1, _windPanel = -1;

        internal MinimapFrame(Transform parent, ThemeData t)
        {
            _t = t;
            var (line, fill) = Kit.Box(parent, "Minimap", Theme.C(t.glass), Theme.C(t.glassLine), 12f);
            _root = line.rectTransform;
            _panelLine = line; _panelFill = fill;
            _root.pivot = _root.anchorMax = _root.anchorMin = new Vector2(1, 1);
            _root.anchoredPosition = new Vector2(-28f, -24f);
            _root.sizeDelta = new Vector2(W, Map + Pad * 2 + 46);
            _hole = Kit.At(Kit.Node(_root, "MapArea"), Pad, Pad, Map, Map);

            float y = Map + Pad + 6;              // text block under the map
            _biome = Kit.Text(_root, "Biome", "", Fonts.Bold, 13, Theme.C(t.text));
            Kit.At(_biome.rectTransform, 8, y, 110, 18);
            _biome.alignment = TextAlignmentOptions.Left;

            _coords = Kit.Text(_root, "Coords", "", Fonts.Mono, 11, Theme.C(t.dim));
            Kit.At(_coords.rectTransform, 92, y, 90, 18);
            _coords.alignment = TextAlignmentOptions.Right;
            y += 22;

            _day = Kit.Text(_root, "Day", "", Fonts.Mono, 11, Theme.C(t.dim));
            Kit.At(_day.rectTransform, Pad, y, 118, 18);
            _day.alignment = TextAlignmentOptions.Left;
            _day.enableAutoSizing = true; _day.fontSizeMin = 8; _day.fontSizeMax = 11;  // with the world clock appended

            var arrow = Kit.At(Kit.Node(_root, "Wind"), 130, y + 3, 12, 12);
            var ai = Kit.IconImg(arrow, "arrow-up", Theme.C(t.dim), 14);
            Kit.At(ai.rectTransform, -1, -1, 14, 14);
            arrow.pivot = new Vector2(.5f, .5f);
            arrow.anchoredPosition += new Vector2(6, -6);
            _windArrow = arrow;

            for (int i = 0; i < 5; i++)
            {
                float bh = 4 + i * 2;
                _bars[i] = Kit.Panel(_root, "Bar" + i, Theme.C(t.mute), 2f);
                Kit.At(_bars[i].rectTransform, 148 + i * 7, y + 15 - bh, 4, bh);
            }
        }

        private void TickPanel()
        {
            // _panel holds 1 for framed mode, 0 for transparent mode and -1 before the first call,
            // so the first call always applies a mode.
            int want = Cfg.MinimapPanel != null && Cfg.MinimapPanel.Value ? 1 : 0;
            if (want == _panel) return;
            _panel = want;
            _panelLine.color = want == 1 ? Theme.C(_t.glassLine) : Color.clear;
            _panelFill.color = want == 1 ? Theme.C(_t.glass) : Color.clear;
            bool vio = want == 0;
            // Each text keeps the shared material it started with.
            foreach (var (tm2, font, hi) in new[] { (_biome, Fonts.Bold, false), (_coords, Fonts.Mono, true), (_day, Fonts.Mono, true) })
            {
                // The first material each text used is cached and put back on every mode switch,
                // so a material swapped in elsewhere does not carry over between modes.
                if (_mat0 == null) _mat0 = new Material[3];
                int mi = tm2 == _biome ? 0 : tm2 == _coords ? 1 : 2;
                if (_mat0[mi] == null) _mat0[mi] = tm2.fontSharedMaterial;
                tm2.fontSharedMaterial = _mat0[mi];
                tm2.color = vio ? Color.white : Theme.C(hi ? _t.dim : _t.text);
            }
            // Shadow under the numbers in transparent mode. UI Outline can't do one: it builds a fresh
            // vertex list per letter, and this part is dirty every frame — it showed as a visible hitch.
            // Instead copies of each number tucked under it.
            if (_shades.Count == 0)
            {
                foreach (TextMeshProUGUI lbl in new[] { _biome, _coords, _day })
                foreach (Vector2 o in new[] { new Vector2(1.2f, -1.2f), new Vector2(-1f, -1f), new Vector2(1f, 1f), new Vector2(-1f, 1f) })
                {
                    // The copy is made at the label's sibling index, which places it before the
                    // label so the label draws over its shadow.
                    var go = UnityEngine.Object.Instantiate(lbl.gameObject, lbl.transform.parent);
                    go.name = lbl.name + "-shade";
                    var tt = go.GetComponent<TextMeshProUGUI>();
                    tt.color = new Color(0f, 0f, 0f, .85f);
                    tt.raycastTarget = false;
                    ((RectTransform)go.transform).anchoredPosition = lbl.rectTransform.anchoredPosition + o;
                    go.transform.SetSiblingIndex(lbl.transform.GetSiblingIndex());
                    var tag = go.AddComponent<TextShade>();
                    tag.Src = lbl; tag.Me = tt;
                    _shades.Add(go);
                }
            }
            foreach (var go in _shades) if (go != null) go.SetActive(vio);
            foreach (var b in _bars) if (b != null) b.color = vio ? Color.white : Theme.C(_t.mute);
            var wArrow = _windArrow.GetComponentInChildren<Image>();
            if (wArrow != null) wArrow.color = vio ? Color.white : Theme.C(_t.dim);
            // The bars and the wind arrow get one dark copy each, offset (1, -1), built once like
            // the text shades.
            if (_windShades.Count == 0)
                foreach (var src in _bars.Cast<Image>().Append(wArrow))   // skip missing images
                {
                    if (src == null) continue;
                    var go = UnityEngine.Object.Instantiate(src.gameObject, src.transform.parent);
                    go.name = src.name + "-shade";
                    var cc = go.GetComponent<Image>();
                    cc.color = new Color(0f, 0f, 0f, .7f);
                    cc.raycastTarget = false;
                    ((RectTransform)go.transform).anchoredPosition = src.rectTransform.anchoredPosition + new Vector2(1, -1);
                    go.transform.SetSiblingIndex(src.transform.GetSiblingIndex());
                    _windShades.Add(go);
                }
            foreach (var go in _windShades) if (go != null) go.SetActive(vio);
        }

        /// Marks text that shows in both panel modes so its shadow copies can track it in LateUpdate.
        private sealed class TextShade : MonoBehaviour
        {
            internal TMP_Text Src, Me;

            /// <summary>
            /// Runs in LateUpdate so a text or size change made during Update shows on the copy in
            /// the same frame.
            /// </summary>
            private void LateUpdate()
            {
                if (Src == null || Me == null) return;
                // Values are compared before assignment, because assigning text or size marks the
                // TMP mesh dirty.
                if (Me.text != Src.text) Me.text = Src.text;
                if (Me.fontSize != Src.fontSize) Me.fontSize = Src.fontSize;
            }
        }

        private readonly List<GameObject> _shades = new List<GameObject>(), _windShades = new List<GameObject>();

        /// Hide the whole panel while something else needs the screen.
        internal void Tick(Player p)
        {
            TickPanel();
            var m = Minimap.instance;
            // Hide while a menu, config page or the inventory is open — they cover the panel's corner.
            bool covered = Menu.IsVisible() || ConfigPage.Open != null || InventoryGui.IsVisible();
            bool showing = m != null && m.m_smallRoot != null && m.m_smallRoot.activeInHierarchy && !covered;

            if (m != null && m.m_smallRoot != null)
            {
                // The vanilla small map is faded with a CanvasGroup rather than deactivated, so
                // m_smallRoot stays active and the showing test below still reads its real state.
                var g = m.m_smallRoot.GetComponent<CanvasGroup>() ?? m.m_smallRoot.AddComponent<CanvasGroup>();
                float want = covered ? 0f : 1f;
                // Raycasts are blocked only while the map is visible, so a hidden map cannot take
                // clicks meant for the menu above it.
                if (g.alpha != want) { g.alpha = want; g.blocksRaycasts = !covered; }
            }
            if (_root.gameObject.activeSelf != showing) _root.gameObject.SetActive(showing);
            if (!showing) return;

            Vector3 pp = p.transform.position;
            // Coordinates are rounded to whole units and the text is rebuilt only when one of them
            // changes.
            int cx = Mathf.RoundToInt(pp.x), cz = Mathf.RoundToInt(pp.z);
            if (cx != _cx || cz != _cz) { _cx = cx; _cz = cz; _coords.text = cx + ", " + cz; }

            Heightmap.Biome b = p.GetCurrentBiome();
            if (b != _biomeShown) { _biomeShown = b; _biome.text = Localization.instance.Localize("$biome_" + b.ToString().ToLowerInvariant()); }

            var env = EnvMan.instance;
            if (env != null)
            {
                int day = env.GetDay();
                // Day fraction times 1440 gives minutes since midnight; for example 0.5 gives 720,
                // shown as 12:00.
                int mins = Mathf.FloorToInt(env.GetDayFraction() * 1440f);
                // realKey is -1 when the real clock is off, otherwise real minutes since midnight,
                // so the text is rebuilt only once per real minute or when the setting is toggled.
                int realKey = (int)Cfg.RealClock.Value == 0 ? -1 : (int)(DateTime.Now.Hour * 60 + DateTime.Now.Minute);
                // The text is rebuilt only when the day, game minute or real minute changes, which
                // keeps string allocation out of most frames.
                if (day != _dayN || mins != _min || realKey != _real)
                {
                    _dayN = day; _min = mins; _real = realKey;
                    var now = DateTime.Now;
                    string real = realKey < 0 ? "" : Cfg.RealClock.Value == Cfg.Clock.H24 ? $" · {now:HH:mm}" : $" · {now:h:mm tt}";
                    _day.text = $"Day {day} · {mins / 60:00}:{mins % 60:00}{real}";
                }
                // Wind direction is turned into a screen rotation: the yaw of LookRotation(wind)
                // is negated because UI z-rotation runs counter-clockwise while yaw runs
                // clockwise, so an east wind (yaw 90) gives z = -90 and the up-arrow points right.
                Vector3 wind = env.GetWindDir();
                _windArrow.localEulerAngles = new Vector3(0, 0, -Quaternion.LookRotation(wind).eulerAngles.y);
                // Intensity 0..1 maps to 0..5 lit bars rounded up, so any wind above zero lights
                // at least one bar; for example 0.41 gives ceil(2.05) = 3.
                int n = Mathf.Clamp(Mathf.CeilToInt(env.GetWindIntensity() * 5), 0, 5);
                // Bars are also repainted when the panel mode changes, because TickPanel paints
                // them with a flat colour that ignores the wind count.
                if (n != _windN || _panel != _windPanel)
                {
                    _windN = n; _windPanel = _panel;
                    for (int i = 0; i < 5; i++) _bars[i].color = _panel == 0 ? (i < n ? Color.white : new Color(0, 0, 0, .4f)) : Theme.C(i < n ? _t.text : _t.mute);
                }
            }
        }

        /// Screen rect for the minimap image; null while the panel is hidden.
        internal RectTransform Hole => _root.gameObject.activeInHierarchy ? _hole : null;

        internal void Destroy() { if (_root != null) UnityEngine.Object.Destroy(_root.gameObject); }
    }

    /// Vanilla minimap moved INTO the hole via its own rects (no scissoring: base-game shaders shared by
    /// pins/borders don't consume stencil, so a Mask clip would leak outside the frame).
    /// Everything else on the small map — background, circles, wind marker — is hidden; the
    /// original rects are saved and restored when the hole goes away.
    internal static class VanillaMinimap
    {
        private struct Saved { public RectTransform Rt; public Vector2 AMin, AMax, Pivot, Pos, Size; }
        private static readonly List<Saved> _moved = new List<Saved>();
        private static readonly List<Graphic> _off = new List<Graphic>();
        private static Minimap _for;

        internal static void Tick(RectTransform hole)
        {
            var m = Minimap.instance;
            // A missing Minimap instance means the game object is gone, so the saved state is
            // dropped without any restore.
            if (m == null) { _moved.Clear(); _off.Clear(); _for = null; return; }

            if (hole == null) { if (_for != null) Restore(); return; }
            var mapRt = m.m_mapImageSmall.rectTransform;

            // Set-up runs once for each Minimap instance; a new instance first restores whatever
            // the old one changed.
            if (_for != m)
            {
                Restore(); _for = m;
                foreach (var rt in new[] { mapRt, m.m_pinRootSmall, m.m_pinNameRootSmall })
                {
                    if (rt == null) continue;
                    // Pin roots that are children of the map image already move with it; moving
                    // them as well would offset them twice.
                    if (rt != mapRt && rt.IsChildOf(mapRt)) continue;   // pins are map children — don't double-nest
                    _moved.Add(new Saved { Rt = rt, AMin = rt.anchorMin, AMax = rt.anchorMax, Pivot = rt.pivot,
                                           Pos = rt.anchoredPosition, Size = rt.sizeDelta });
                }
                // Hide all small-map decorations (background, circles, cloud, wind marker, etc.)
                foreach (var g in m.m_smallRoot.GetComponentsInChildren<Graphic>(true))
                {
                    var t = g.transform;
                    bool inSmall =
                        t.IsChildOf(mapRt) ||
                        (m.m_pinRootSmall != null && t.IsChildOf(m.m_pinRootSmall)) ||
                        (m.m_pinNameRootSmall != null && t.IsChildOf(m.m_pinNameRootSmall)) ||
                        (m.m_smallMarker != null && t.IsChildOf(m.m_smallMarker));
                    if (m.m_windMarker != null && t.IsChildOf(m.m_windMarker)) inSmall = false;  // the frame shows its own wind readout
                    // Graphics that are already disabled are left out of the list, so Restore does
                    // not turn on something the game had off.
                    if (inSmall || !g.enabled) continue;
                    g.enabled = false; _off.Add(g);
                }
            }

            // Fit the map into the hole: rects live in the minimap's parent space.
            hole.GetWorldCorners(_c);
            foreach (var s in _moved)
            {
                var par = (RectTransform)s.Rt.parent;
                Vector2 lo = par.InverseTransformPoint(_c[0]), hi = par.InverseTransformPoint(_c[2]);
                // The anchors and pivot are centred so that localPosition is the hole's centre and
                // sizeDelta equals the hole's size.
                s.Rt.anchorMin = s.Rt.anchorMax = s.Rt.pivot = new Vector2(.5f, .5f);
                s.Rt.localPosition = (lo + hi) / 2f;
                s.Rt.sizeDelta = hi - lo;
            }
            foreach (var g in _off) if (g != null && g.enabled) g.enabled = false;   // vanilla keeps re-enabling itself

            var tex = m.m_mapImageSmall;
            // Hide the map image while a menu or config page covers the corner.
            bool cutout = Menu.IsVisible() || ConfigPage.Open != null;
            // The image is written only when its state differs from what is wanted.
            if (tex != null && tex.enabled == cutout) tex.enabled = !cutout;
        }

        internal static void Restore()
        {
            foreach (var s in _moved)
                if (s.Rt != null)
                {
                    s.Rt.anchorMin = s.AMin; s.Rt.anchorMax = s.AMax; s.Rt.pivot = s.Pivot;
                    s.Rt.anchoredPosition = s.Pos; s.Rt.sizeDelta = s.Size;
                }
            foreach (var g in _off) if (g != null) g.enabled = true;
            if (Minimap.instance != null && Minimap.instance.m_mapImageSmall != null)
                Minimap.instance.m_mapImageSmall.enabled = true;
            // Clearing _for makes the next Tick with a hole save the rects again.
            _moved.Clear(); _off.Clear(); _for = null;
        }

        private static readonly Vector3[] _c = new Vector3[4];
    }

    /// Fixed mount readout — portrait, state, health/stamina bars — for the tamed creature you're riding.
    internal sealed class MountFrame
    {
        private const float W = 270f, H = 80f, X = -235f;
        private const float Top = -14f;
        private readonly RectTransform _root, _badge;
        private readonly RectTransform _hpFill, _stFill;
        private readonly CanvasGroup _group;
        private readonly Image _pic;
        private readonly TextMeshProUGUI _name, _state, _letter, _hp, _st;
        private readonly ThemeData _t;
        private Character _for;
        /// <summary>
        /// _a moves linearly; the ease-out curve is applied when it is read.
        /// </summary>
        private float _a;            // 0 hidden .. 1 shown — eased so the panel slides in/out instead of popping
        private readonly Image[] _stars = new Image[2];
        private int _hpC = -1, _hpM = -1, _stC = -1, _stM = -1, _hungry = -1;

        internal MountFrame(Transform parent, ThemeData t)
        {
            _t = t;
            _root = Kit.At(Kit.Node(parent, "MountFrame"), X, Top, W, H);
            _group = _root.gameObject.AddComponent<CanvasGroup>();
            _group.blocksRaycasts = false;       // clicks pass straight through to the world
            _group.alpha = 0f;
            Kit.Fill(Kit.Box(_root, "Frame", new Color(.078f, .078f, .086f, .82f), new Color(1f, 1f, 1f, .16f), 12.0f).Item1.rectTransform, 0f);

            // Portrait: the trophy when there is one, else a letter on dark leather.
            var port = Kit.At(Kit.Node(_root, "Portrait"), 12f, 12f, 56f, 56f);
            var ring = Kit.Img(port, "Ring", Kit.Circle(), Theme.C(t.accent));
            Kit.Fill(ring.rectTransform, -1f);
            var fill = Kit.Img(port, "Fill", Kit.Circle(), new Color32(58, 40, 24, 255));
            Kit.Fill(fill.rectTransform, 1.5f);
            _pic = Kit.Img(port, "Pic", null, Color.white);
            _pic.preserveAspect = true;
            Kit.Fill(_pic.rectTransform, 8f);
            _letter = Kit.Text(port, "Letter", "", Fonts.Norse, 22f, Color.white);
            _letter.alignment = TextAlignmentOptions.Center;
            Kit.Fill(_letter.rectTransform, 0f);

            // Level: up to two stars on a tab at the portrait's corner — the portrait alone has no way to show level.
            var badgeBg = Kit.Box(_root, "Level", Theme.C(t.raised), Theme.C(t.line2), 9f).Item1;
            _badge = badgeBg.rectTransform;
            for (int i = 0; i < 2; i++)
            {
                var star = Kit.Img(_badge, "Star", Kit.Icon("craft_icon_32"), Theme.C(t.stamina));
                star.preserveAspect = true;
                Kit.At(star.rectTransform, 4f + i * 12f, 3f, 12f, 12f);
                var halo = Kit.Img(star.rectTransform, "Inner", Kit.Icon("craft_icon"), Theme.C(t.stamina));
                halo.preserveAspect = true;
                Kit.Fill(halo.rectTransform, 1.2f);
                _stars[i] = star;
            }

            _name = Kit.Text(_root, "Name", "", Fonts.Norse, 17f, Color.white);
            _name.characterSpacing = 3f;             // Norse caps want room to breathe
            _name.alignment = TextAlignmentOptions.Left;
            Kit.At(_name.rectTransform, 78f, 10f, W - 90f, 20f);
            _state = Kit.Text(_root, "State", "", Fonts.Medium, 11f, Theme.C(t.stamina));
            _state.alignment = TextAlignmentOptions.Left;
            Kit.At(_state.rectTransform, 78f, 11f, H, 20f);  // right part re-set after name width is measured

            _hpFill = Bar(_root, 78f, 36f, W - 90f, Theme.C(t.health));
            _stFill = Bar(_root, 78f, 49f, W - 90f, Theme.C(t.stamina));

            _hp = Kit.Text(_root, "HP", "", Fonts.Mono, 10.5f, new Color(1, 1, 1, .9f));
            _hp.alignment = TextAlignmentOptions.Left;
            Kit.At(_hp.rectTransform, 78f, 58f, 90f, 14f);
            _st = Kit.Text(_root, "ST", "", Fonts.Mono, 10.5f, new Color(1, 1, 1, .9f));
            _st.alignment = TextAlignmentOptions.Right;
            Kit.At(_st.rectTransform, W - 12f - 90f, 58f, 90f, 14f);

            _root.gameObject.SetActive(false);
        }

        private static RectTransform Bar(RectTransform parent, float x, float y, float w, Color c)
        {
            var track = Kit.At(Kit.Panel(parent, "Track", new Color(0, 0, 0, .55f), 4f).rectTransform, x, y, w, 8f);
            var fill = Kit.Panel(track, "Fill", c, 4f).rectTransform;
            fill.anchorMin = Vector2.zero; fill.anchorMax = Vector2.one;
            fill.offsetMin = fill.offsetMax = Vector2.zero;
            return fill;
        }

        internal void Tick(Player p)
        {
            var sadle = p != null ? p.GetDoodadController() as Sadle : null;
            var c = sadle != null ? sadle.GetCharacter() : null;   // null when not riding
            // Show is called again only for a different creature; _for is cleared once the
            // fade-out is complete.
            if (c != null && c != _for) Show(c);
            // Fade toward shown/hidden instead of switching.
            float want = c != null ? 1f : 0f;
            if (_a != want)
            {
                // At 4 per second a full slide takes 0.25 s, and unscaled time keeps it moving
                // while the game is paused.
                _a = Mathf.MoveTowards(_a, want, Time.unscaledDeltaTime * 4f);    // ~0.25s slide each way
                if (_root.gameObject.activeSelf != _a > 0f) _root.gameObject.SetActive(_a > 0f);
                // This is a quadratic ease-out; for example _a = 0.5 gives e = 0.75.
                float e = 1f - (1f - _a) * (1f - _a);                              // ease-out: fast start, gentle settle
                _group.alpha = e;
                // At e = 0 the panel sits 60 px left of X; at e = 1 it is at X.
                _root.anchoredPosition = new Vector2(X - (1f - e) * 60f, -Top);    // glide in from 60px outboard
                if (_a <= 0f) _for = null;                                          // next mount re-shows even the same creature
            }
            if (c == null) return;
            Num(_hp, c.GetHealth(), c.GetMaxHealth(), ref _hpC, ref _hpM, _hpFill);
            Num(_st, sadle.GetStamina(), sadle.GetMaxStamina(), ref _stC, ref _stM, _stFill);
            var tame = sadle.GetTameable();
            // -1 means the creature has no Tameable, 1 means hungry and 0 means fed; the state
            // text changes only when this value changes.
            int hungry = tame == null ? -1 : tame.IsHungry() ? 1 : 0;
            if (hungry != _hungry)
            {
                _hungry = hungry;
                _state.text = hungry < 0 ? "" : hungry == 1 ? "Hungry" : "Fed";
                _state.color = Theme.C(hungry == 1 ? _t.stamina : _t.accent);
            }
        }

        private static void Num(TMPro.TMP_Text t, float cur, float max, ref int shownC, ref int shownM, RectTransform fill)
        {
            // The bar width is the fraction cur/max clamped to 0..1; a max of zero or less gives
            // an empty bar.
            fill.anchorMax = new Vector2(max > 0f ? Mathf.Clamp01(cur / max) : 0f, 1f);
            // Values are rounded up, so a creature with 0.3 health still shows 1 rather than 0.
            int c = Mathf.CeilToInt(cur), m = Mathf.CeilToInt(max);
            if (c != shownC || m != shownM) { shownC = c; shownM = m; t.text = c + " / " + m; }
        }

        private void Show(Character c)
        {
            _for = c;
            // Resetting the cached values to -1 forces every readout to redraw for the new
            // creature.
            _hpC = _hpM = _stC = _stM = _hungry = -1;
            // Name and portrait letter share the Norse font.
            _name.font = _letter.font = Fonts.Norse;
            var m = Fonts.Shadowed(Fonts.Norse);
            if (m != null) _name.fontSharedMaterial = m;
            string nm = Kit.Plain(Localization.instance.Localize(c.GetHoverName()));
            _name.text = nm;
            // Let the state sit right of the name, capped so a long name doesn't push it out of the frame.
            float nw = Mathf.Min(Mathf.Ceil(Kit.W(_name)), 120f);
            Kit.At(_state.rectTransform, _name.rectTransform.anchoredPosition.x + nw + 8f, 11f, H, 20f);
            var rt = EnemyBars.Trophy(c);                             // none for some tames, so the letter stands in
            _pic.sprite = rt;
            _pic.enabled = rt != null;
            _letter.text = rt == null && nm.Length > 0 ? nm.Substring(0, 1) : "";
            // Levels 1..3 become 0..2 stars, and anything outside that range is clamped.
            int lvl = Mathf.Clamp(c.GetLevel() - 1, 0, 2);          // vanilla levels run 1..3; only ★★/★★★ are worth showing
            _badge.gameObject.SetActive(lvl > 0);
            for (int i = 0; i < 2; i++) _stars[i].gameObject.SetActive(i < lvl);
            // For example, two stars give a width of 8 + 24 = 32; the badge's right edge stays at
            // x = 72.
            float bw = 8f + lvl * 12f;                                 // inset 4 + 12px slots
            Kit.At(_badge, 72f - bw, 54f, bw, 18f);
        }

        internal void Destroy() { if (_root != null) UnityEngine.Object.Destroy(_root.gameObject); }
    }
}
