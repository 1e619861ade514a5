/*
 * Swaps the game's legacy Text labels for TextMeshPro copies. Convert attaches a LegacyText to
 * each eligible label under a root, and Take builds the copy as a child and hides the label. Every
 * LateUpdate then hides the label again if needed and mirrors its enabled state, text and colour
 * onto the copy, with the colour mapped onto the current theme by Themed. Live tracks the
 * instances so Release can restore each label's colour and shadows and destroy the copies.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel
{
    // LegacyText hides the game's own Text label (alpha 0) and shows a TMP copy over it in
    // the same place, so whatever reads the original label keeps working.
    internal sealed class LegacyText : MonoBehaviour
    {
        /// <summary>
        /// Instances add themselves at the end of Take and leave in OnDestroy.
        /// </summary>
        private static readonly List<LegacyText> Live = new List<LegacyText>();
        private const string CopyName = "elrivia-text";
        private const string TitleFont = "Norse";
        private const float SizeScale = 0.85f;
        private const float VividSaturation = 0.35f;
        private const float WarmHueFrom = 0.04f;
        private const float WarmHueTo = 0.2f;
        private const float BrightValue = 0.85f;
        private const float DimValue = 0.55f;
        private const float DarkValue = 0.3f;

        private Text _source;
        private TextMeshProUGUI _copy;
        private Shadow[] _effects;
        /// <summary>
        /// _real is the label's colour as the game set it and _hidden the same with alpha 0; a
        /// label colour differing from _hidden means the game has recoloured it.
        /// </summary>
        private Color _real;
        private Color _hidden;
        /// <summary>
        /// Last values pushed to the copy, so Sync only writes when something changed.
        /// </summary>
        private string _shownText;
        private Color _shownReal;
        /// <summary>
        /// Set when the label's font name contains Norse; it selects the Norse font and the theme's
        /// text colour.
        /// </summary>
        private bool _title;

        // Raised for every copy made.
        internal static event Action<TMP_Text> Made;

        internal static void Convert(GameObject root)
        {
            // Nothing is converted until Fonts.Medium has been loaded.
            if (root == null || Fonts.Medium == null)
                return;
            // Inactive objects are included; labels whose component is disabled, or that already
            // have a LegacyText, are skipped.
            foreach (Text label in root.GetComponentsInChildren<Text>(true))
            {
                if (!label.enabled || label.GetComponent<LegacyText>() != null)
                    continue;
                // Labels inside an input field are left alone.
                if (label.GetComponentInParent<InputField>(true) != null)
                    continue;
                label.gameObject.AddComponent<LegacyText>().Take(label);
            }
        }

        internal static void Release()
        {
            foreach (LegacyText text in Live.ToArray())
                if (text != null)
                    text.PutBack();
            Live.Clear();
        }

        private void Take(Text label)
        {
            _source = label;
            _real = label.color;
            _title = label.font != null && label.font.name.Contains(TitleFont);
            // Shadows on the hidden label are turned off while the copy shows.
            _effects = GetComponents<Shadow>();
            foreach (Shadow shadow in _effects)
                shadow.enabled = false;
            TMP_FontAsset asset = _title ? Fonts.Norse : Fonts.Medium;
            // Font size is scaled by 0.85, so a 20 point label gives a 17 point copy.
            _copy = Kit.Text(label.transform, CopyName, label.text, asset, label.fontSize * SizeScale, label.color);
            Kit.Fill(_copy.rectTransform, 0f);
            _copy.alignment = Align(label.alignment);
            _copy.textWrappingMode = label.horizontalOverflow == HorizontalWrapMode.Wrap ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
            _copy.overflowMode = TextOverflowModes.Overflow;
            _copy.richText = label.supportRichText;
            _copy.raycastTarget = false;
            // Hide records the real colour before zeroing alpha; _shownText is cleared so the
            // first Sync always writes the text.
            Hide();
            _shownText = null;
            Sync();
            Live.Add(this);
            Made?.Invoke(_copy);
        }

        private void LateUpdate()
        {
            if (_source == null || _copy == null)
                return;
            // Catches the game setting a new colour: it becomes the real colour and the label is
            // hidden again.
            if (_source.color != _hidden)
                Hide();
            Sync();
        }

        private void Hide()
        {
            _real = _source.color;
            _hidden = new Color(_real.r, _real.g, _real.b, 0f);
            _source.color = _hidden;
        }

        private void Sync()
        {
            if (_copy.enabled != _source.enabled)
                _copy.enabled = _source.enabled;
            if (_shownText != _source.text)
            {
                _shownText = _source.text;
                _copy.text = _shownText;
            }
            // The themed colour is recomputed only when the real colour changes.
            if (_shownReal != _real)
            {
                _shownReal = _real;
                _copy.color = Themed(_real, _title);
            }
        }

        private void PutBack()
        {
            if (_source != null)
                _source.color = _real;
            if (_effects != null)
                foreach (Shadow shadow in _effects)
                    if (shadow != null)
                        shadow.enabled = true;
            if (_copy != null)
                Destroy(_copy.gameObject);
            // Destroy waits for the end of the frame: switched off now, so this frame's LateUpdate
            // does not hide the label again.
            enabled = false;
            Destroy(this);
        }

        private void OnDestroy()
        {
            Live.Remove(this);
        }

        // Dark colours stay, titles take the theme's text colour, vivid colours keep their hue unless warm (then the accent),
        // and the rest map to the theme's text, dim or mute shade by brightness.
        private static Color Themed(Color colour, bool title)
        {
            ThemeData theme = Plugin.Instance.ThemeData;
            // Example: (0.9, 0.9, 0.9) has saturation 0 and value 0.9, above 0.85, so it becomes
            // theme.text; orange (1, 0.5, 0) has hue about 0.083 and saturation 1, in the warm
            // range, so it becomes theme.accent; any value below 0.3 is kept as it is, titles
            // included.
            Color.RGBToHSV(colour, out float hue, out float saturation, out float value);
            Color result;
            if (value < DarkValue)
                result = colour;
            else if (title)
                result = Theme.C(theme.text);
            else if (saturation > VividSaturation)
                result = hue >= WarmHueFrom && hue <= WarmHueTo ? Theme.C(theme.accent) : colour;
            else if (value > BrightValue)
                result = Theme.C(theme.text);
            else if (value > DimValue)
                result = Theme.C(theme.dim);
            else
                result = Theme.C(theme.mute);
            // The theme colour's alpha is replaced by the label's own.
            result.a = colour.a;
            return result;
        }

        private static TextAlignmentOptions Align(TextAnchor anchor)
        {
            switch (anchor)
            {
                case TextAnchor.UpperLeft: return TextAlignmentOptions.TopLeft;
                case TextAnchor.UpperCenter: return TextAlignmentOptions.Top;
                case TextAnchor.UpperRight: return TextAlignmentOptions.TopRight;
                case TextAnchor.MiddleLeft: return TextAlignmentOptions.MidlineLeft;
                case TextAnchor.MiddleCenter: return TextAlignmentOptions.Midline;
                case TextAnchor.MiddleRight: return TextAlignmentOptions.MidlineRight;
                case TextAnchor.LowerLeft: return TextAlignmentOptions.BottomLeft;
                case TextAnchor.LowerCenter: return TextAlignmentOptions.Bottom;
                case TextAnchor.LowerRight: return TextAlignmentOptions.BottomRight;
                default: return TextAlignmentOptions.Midline;
            }
        }
    }
}
