/*
 * Builds one hidden strip in the constructor with a node per flag, each of which is label, icon
 * and divider. Tick polls the local player at most every quarter second of unscaled time and packs
 * the active cheats into a bit mask. It redoes the layout only when that mask changes, placing the
 * active flags left to right. The resulting strip height is published in the static Shown. Fit
 * measures the label widths again the first time and whenever the Norse font asset has changed.
 */
using System;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// The flags strip: cheat status at the top left of its parent.
// Order: God, Ghost, Fly, No Cost, Devcommands.
namespace PriteVel
{
    // Sits 24 px in from the left, growing right; each active flag adds its own width.
    internal sealed class CheatFlags
    {
        private const float Mid = 43f; // hud-mid x
        private const float Right = 300f; // hud-mid right edge (HUD width 600)
        private const float FlagH = 18f;
        private const float PadX = 4f, PadTop = 4f, PadBot = 5f;
        private readonly RectTransform _root, _clip, _foot;
        /// <summary>
        /// These four arrays are indexed by bit position, so entry i belongs to Names[i] and to bit
        /// 1 &lt;&lt; i.
        /// </summary>
        private readonly RectTransform[] _flags = new RectTransform[5];
        private readonly Image[] _dividers = new Image[5];
        private readonly float[] _w = new float[5];
        private readonly TextMeshProUGUI[] _texts = new TextMeshProUGUI[5];
        /// <summary>
        /// -1 never equals a real mask (0 to 31), so the first Tick always lays out the strip, even
        /// when no cheat is on.
        /// </summary>
        private int _mask = -1;
        private float _next;
        internal readonly RectTransform Box;

        /// <summary>
        /// Static, so the last instance to change its mask decides the value.
        /// </summary>
        internal static float Shown; // height of the flags box, origin to bottom (0 hidden)

        internal CheatFlags(Transform parent, ThemeData t)
        {
            var ember = Theme.C(t.ember);
            // Node wrapper so a fade tween on Strip never stomps the positioning anchors.
            Box = Kit.Fill(Kit.Node(parent, "CheatFlags"));
            _root = Kit.Node(Box, "Strip");
            _root.anchorMin = _root.anchorMax = _root.pivot = new Vector2(0f, 1f);
            _root.anchoredPosition = new Vector2(24f, 0f);
            // Ember halo round the box
            var glow = Kit.Img(_root, "Glow", Kit.Glow(), Theme.A(ember, 0.05f), true).rectTransform;
            glow.anchorMin = Vector2.zero; glow.anchorMax = Vector2.one;
            // The glow reaches 8 px past each side and 12 px below the strip.
            glow.offsetMin = new Vector2(-8f, -12f); glow.offsetMax = new Vector2(8f, 0f);
            // Dark panel, its top edge pushed up past the strip
            _clip = Kit.Fill(Kit.Node(_root, "Clip"));
            var panel = Kit.Panel(_clip, "Strip", new Color(0.067f, 0.067f, 0.075f, 0.86f), 6f);
            var pr = ((Graphic)panel).rectTransform;
            pr.anchorMin = Vector2.zero; pr.anchorMax = Vector2.one;
            pr.offsetMin = new Vector2(-2f, -2f); pr.offsetMax = new Vector2(2f, 12f);
            _foot = ((Graphic)Kit.Img(_clip, "Foot", null, Theme.A(ember, 0.85f), true)).rectTransform;
            _foot.anchorMin = new Vector2(0f, 0f); _foot.anchorMax = new Vector2(1f, 0f);
            _foot.pivot = new Vector2(0.5f, 0f);
            // A 1.5 px ember line along the bottom, inset 5 px on each side.
            _foot.offsetMin = new Vector2(PadX + 1f, 0f); _foot.offsetMax = new Vector2(-(PadX + 1f), 1.5f);
            for (int i = 0; i < Names.Length; i++)
            {
                var f = _flags[i] = Kit.Node(_clip, "Flag-" + Names[i]);
                // Rune icon ahead of the label.
                Kit.At(Kit.IconImg(f, "rune-cross", ember, 10f).rectTransform, 10f, PadTop, 10f, 10f);
                var x = _texts[i] = Kit.Text(f, "Text", Names[i].ToUpperInvariant(), Fonts.Norse, 13f, new Color32(244, 226, 216, 255));
                x.characterSpacing = 10f;
                x.alignment = TextAlignmentOptions.MidlineLeft;
                _dividers[i] = Kit.Img(f, "Divider", null, new Color(1f, 1f, 1f, 0.12f), true);
                // A 1 px rule at the flag's left edge. Tick hides it on whichever visible flag
                // comes first.
                Kit.At(_dividers[i].rectTransform, 0f, 0f, 1f, FlagH);
                f.gameObject.SetActive(false);
            }
            _root.gameObject.SetActive(false);
        }

        internal void Tick()
        {
            // Unscaled time keeps polling going while the game's time scale is 0.
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 0.25f;
            var p = Player.m_localPlayer;
            int mask = 0;
            // With no local player the mask stays 0, which hides the strip and zeroes Shown.
            if (p != null)
            {
                if (p.InGodMode()) mask |= 1 << 0;
                if (p.InGhostMode()) mask |= 1 << 1;
                if (p.IsDebugFlying()) mask |= 1 << 2;
                if (p.NoCostCheat()) mask |= 1 << 3;
                // Bit 4 reflects the global terminal cheat state rather than the player.
                if (Terminal.m_cheat) mask |= 1 << 4;
            }
            if (mask == _mask) return;
            _mask = mask;
            // Fit runs only on a mask change, so a font swap shows up the next time a flag
            // toggles.
            if (_texts[0].font != Fonts.Norse || _w[0] <= 0f) Fit();
            _root.gameObject.SetActive(mask != 0);
            Shown = 0f;
            if (mask == 0) return;
            // Flags start 4 px in. For example, with God and Fly on, God sits at x 4, Fly at 4 +
            // _w[0], and the strip is 4 + _w[0] + _w[2] + 4 wide and 27 tall.
            float x = PadX;
            int number = 0;
            for (int i = 0; i < _flags.Length; i++)
            {
                bool on = (mask & (1 << i)) != 0;
                _flags[i].gameObject.SetActive(on);
                if (on)
                {
                    Kit.At(_flags[i], x, PadTop, _w[i], FlagH);
                    _dividers[i].enabled = number > 0;
                    number++;
                    x += _w[i];
                }
            }
            _root.sizeDelta = new Vector2(x + PadX, FlagH + PadTop + PadBot);
            Shown = _root.sizeDelta.y;
        }

        // Sets each label in the Norse font and measures its flag width.
        private void Fit()
        {
            for (int i = 0; i < _texts.Length; i++)
            {
                var t = _texts[i];
                t.font = Fonts.Norse;
                // Text width is rounded up to whole pixels. The 26 px lead clears the icon, which
                // sits at 10 and is 10 wide. Text 30 px wide gives a 34 px label rect and a 66 px
                // flag.
                float tw = Mathf.Ceil(Kit.W(t));
                Kit.At(t.rectTransform, 26f, 0f, tw + 4f, FlagH);
                _w[i] = 26f + tw + 10f;
            }
        }

        /// <summary>
        /// The order fixes which bit each flag owns in Tick.
        /// </summary>
        private static readonly string[] Names = { "God", "Ghost", "Fly", "No cost", "Devcommands" };
    }
}
