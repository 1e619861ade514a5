using UnityEngine;
using UnityEngine.UI;

namespace PriteVel
{
    // Rarity tint behind the icon, clipped to the cell; stays off without a rarity mod
    internal sealed class RarityBg
    {
        private readonly Image _bg, _line;
        private readonly Color _plain;
        internal RarityBg(RectTransform cell, Image icon, Image line, int radius)
        {
            _line = line;
            // Kept so the border can go back to its own colour when an item has no rarity.
            _plain = line != null ? line.color : Color.clear;
            // Rounded mask the size of the cell
            var clip = Kit.Panel(cell, "RarityClip", Color.white, radius);
            Kit.Fill(clip.rectTransform, 1f);
            clip.raycastTarget = false;
            // The mask's own graphic is hidden, so only its rounded shape clips the tint.
            clip.gameObject.AddComponent<Mask>().showMaskGraphic = false;
            // Placed just under the icon
            if (icon != null && icon.transform.parent == cell)
                clip.transform.SetSiblingIndex(icon.transform.GetSiblingIndex());
            _bg = Kit.Img(clip.rectTransform, "Rarity", null, Color.clear, false);
            Kit.Fill(_bg.rectTransform, 0f);
            _bg.raycastTarget = false;
            _bg.enabled = false;
        }
        internal void Set(ItemDrop.ItemData it)
        {
            // Null item, no rarity mod or no colour leaves sc null, and the tint stays off.
            var sc = it != null && Epic.On ? Epic.Color(Epic.TipData(it, it.m_quality)) : null;
            Color c = default;
            // A colour string that fails to parse also turns the tint off.
            var ok = sc != null && ColorUtility.TryParseHtmlString(sc, out c);
            _bg.enabled = ok;
            if (ok)
            {
                // The rarity mod's background sprite in full colour where present; a rounded rect at 30% alpha otherwise
                var magic = Epic.MagicBg();
                // Sliced is needed for the rounded rect to stretch without distorting its corners;
                // the rarity sprite is drawn as is.
                _bg.sprite = magic != null ? magic : Kit.Rounded(8);
                _bg.type = magic != null ? Image.Type.Simple : Image.Type.Sliced;
                _bg.color = magic != null ? c : new Color(c.r, c.g, c.b, 0.3f);
            }
            // The border takes the rarity colour at 85%, or its own colour without one
            if (_line != null) _line.color = ok ? new Color(c.r, c.g, c.b, 0.85f) : _plain;
        }
    }
}
