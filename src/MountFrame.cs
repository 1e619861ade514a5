using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel
{
    /// Fixed mount readout — portrait, state, health/stamina bars — for the tamed creature you're riding.
    internal sealed class MountFrame
    {
        private const float W = 270f, H = 80f, X = -235f;
        private const float Top = -14f;
        /// <summary>Where the frame rests when shown (its top-left corner, as Kit.At takes it).</summary>
        private readonly Vector2 _home;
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

        internal MountFrame(Transform parent, ThemeData t) : this(parent, t, new Vector2(X, Top)) { }

        /// <summary>A frame resting at <paramref name="at"/>, the top-left corner in the parent's space.</summary>
        internal MountFrame(Transform parent, ThemeData t, Vector2 at)
        {
            _t = t;
            _home = at;
            _root = Kit.At(Kit.Node(parent, "MountFrame"), at.x, at.y, W, H);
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
            // Hidden until the player rides, but still pickable in Layout Mode.
            Layout.Apply("mount", _root, 1f, true, false, null, true);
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
                // At e = 0 the panel sits 60 px left of its resting place; at e = 1 it is there.
                _root.anchoredPosition = new Vector2(_home.x - (1f - e) * 60f, -_home.y);    // glide in from 60px outboard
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
            var trophy = EnemyBars.Trophy(c);                         // none for some tames, so the letter stands in
            _pic.sprite = trophy;
            _pic.enabled = trophy != null;
            _letter.text = trophy == null && nm.Length > 0 ? nm.Substring(0, 1) : "";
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
