using System.Diagnostics.CodeAnalysis;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel
{
    // the cheat indicator: WHICH of the game's own powers are active - god mode, ghost, fly, no-cost,
    // devcommands - none of them announces itself, so this strip does
    // - poll at 4 Hz, repaint on CHANGES ONLY, hidden at rest
    // - every flag carries the same rune cross and its name; a thin divider separates neighbours
    // - ENGLISH names for every flag (no lookup)
    // - at rest this node is INACTIVE, so the rest state costs nothing
    internal sealed class CheatFlags
    {
        private const float Mid = 43;
        private const float Right = 300;
        private const float FlagH = 18;     // per-flag height
        private const float PadX = 4;       // the tray's inset rim
        private const float PadTop = 4;
        private const float PadBot = 5;
        private readonly RectTransform _root;
        private readonly RectTransform _clip;
        private readonly RectTransform _foot;    // the ember line under the row
        private readonly RectTransform[] _flags = new RectTransform[Names.Length];
        private readonly Image[] _dividers = new Image[Names.Length];
        private readonly float[] _w = new float[Names.Length];
        private readonly TextMeshProUGUI[] _texts = new TextMeshProUGUI[Names.Length];
        /// <summary>
        /// -1 matches no mask of these five flags, so the first poll always paints.
        /// </summary>
        private int _mask = -1;
        private float _next;
        internal readonly RectTransform Box;
        private static readonly string[] Names = { "God", "Ghost", "Fly", "No cost", "Devcommands" };
        /// <summary>
        /// It is static, so other code can read the strip height without holding this instance.
        /// </summary>
        internal static float Shown; // height of the strip while up, 0 at rest
        internal CheatFlags(Transform parent, ThemeData t)
        {
            var peachy = Theme.C(t.ember);
            Box = Kit.Fill(Kit.Node(parent, "CheatFlags"));
            _root = Kit.Node(Box, "Strip");
            _root.anchorMin = _root.anchorMax = _root.pivot = new Vector2(0, 1);
            _root.anchoredPosition = new(24, 0);
            var glow = Kit.Img(_root, "Glow", Kit.Glow(), new(peachy.r, peachy.g, peachy.b, 0.05f), true).rectTransform;
            glow.anchorMin = Vector2.zero; glow.anchorMax = Vector2.one;
            glow.offsetMin = new Vector2(-8, -12); glow.offsetMax = new Vector2(8, 0);
            _clip = Kit.Fill(Kit.Node(_root, "Clip"));
            var tray = Kit.Panel(_clip, "Strip", new Color(0.067f, 0.067f, 0.075f, 0.86f), 6).rectTransform; // the strip's dark plate
            tray.anchorMin = Vector2.zero; tray.anchorMax = Vector2.one;
            // The plate reaches 12 px above the top edge, past the strip's own rect.
            tray.offsetMin = new Vector2(-2, -2); tray.offsetMax = new Vector2(2, 12);
            _foot = Kit.Img(_clip, "Foot", null, new Color(peachy.r, peachy.g, peachy.b, 0.85f), true).rectTransform; // bottom-ANCHORED
            _foot.anchorMin = new Vector2(0, 0); _foot.anchorMax = new Vector2(1, 0); _foot.pivot = new Vector2(0.5f, 0);
            _foot.offsetMin = new Vector2(5, 0); _foot.offsetMax = new Vector2(-5, 1.5f); // held off the tray's rim
            for (int i = 0; i < Names.Length; i++)
            {
                var row = _flags[i] = Kit.Node(_clip, "Flag-" + Names[i]);
                // the mark, then the word
                Kit.At(Kit.IconImg(row, "rune-cross", peachy, 10).rectTransform, 10, 4, 10, 10);
                var text = _texts[i] = Kit.Text(row, "Text", Names[i].ToUpperInvariant(), Fonts.Norse, 13f, (Color)new Color32(244, 226, 216, 255));
                text.characterSpacing = 10;
                text.alignment = TextAlignmentOptions.MidlineLeft;
                _dividers[i] = Kit.Img(row, "Divider", null, new Color(1, 1, 1, 0.12f), true);
                Kit.At(_dividers[i].rectTransform, 0, 0, 1, FlagH);
                row.gameObject.SetActive(false);
            }
            _root.gameObject.SetActive(false); // resting state: no strip
        }
        internal RectTransform Strip => _root;
        internal void Tick()
        {
            // Unscaled time keeps the poll running while the game clock is paused or slowed.
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 0.25f; // 4 hz: the flips are deliberate, never missed by a quarter second
            var p = Player.m_localPlayer;
            int mask = 0;
            // Without a local player the mask stays 0 and the strip hides.
            if (p != null)
            {
                if (p.InGodMode()) mask |= 1 << 0;
                if (p.InGhostMode()) mask |= 1 << 1;
                if (p.IsDebugFlying()) mask |= 1 << 2;
                if (p.NoCostCheat()) mask |= 1 << 3;
                if (Terminal.m_cheat) mask |= 1 << 4;
            }
            if (mask == _mask) return;
            _mask = mask;
            // widths are measured lazily: on the first powered frame, or again when the font changed
            if (_texts[0].font != Fonts.Norse || _w[0] <= 0f) Fit();
            _root.gameObject.SetActive(mask != 0);
            // This is reset before the early return, so a hidden strip reports 0.
            Shown = 0;
            if (mask == 0) return;
            float x = PadX;
            bool first = true;
            for (int i = 0; i < _flags.Length; i++)
            {
                bool on = (mask & (1 << i)) != 0;
                _flags[i].gameObject.SetActive(on);
                if (!on) continue;
                Kit.At(_flags[i], x, PadTop, _w[i], FlagH);
                _dividers[i].enabled = !first; // the first visible flag carries NO divider
                first = false;
                x += _w[i]; // adjacent, NO gap: the divider line IS what separates them
            }
            // For example, two flags 66 wide give x = 136, a width of 140 and a height of 4 + 18 +
            // 5 = 27.
            _root.sizeDelta = new Vector2(x + PadX, PadTop + FlagH + PadBot);
            Shown = _root.sizeDelta.y;
        }
        // a name's width is READ from the font, not designed
        private void Fit()
        {
            for (int i = 0; i < _texts.Length; i++)
            {
                var tmp = _texts[i];
                tmp.font = Fonts.Norse;
                // The width is rounded up to whole pixels, so a name is never clipped by a
                // fraction.
                float w = Mathf.Ceil(Kit.W(tmp));
                // The text starts at 26, clear of the 10-wide cross placed at x 10.
                Kit.At(tmp.rectTransform, 26, 0, w + 4, FlagH);
                _w[i] = 26 + w + 10; // icon + text + trailing pad
            }
        }
    }
}
