// Stands in for Fate Woven's ValheimWildcard.UI.HudBar: its ability bar on the HUD, placed at its own spot plus the offset the player set.
using UnityEngine;
using UnityEngine.UI;

namespace ValheimWildcard.UI
{
    public static class HudBar
    {
        public const string BarName = "WildcardAbilityBar";
        private const int Slots = 4;
        private const float SlotSize = 48f;
        private static readonly Vector2 Home = new Vector2(0f, 140f);

        /// <summary>Where the player has moved the bar.</summary>
        public class Placement
        {
            public Vector2 Offset;
        }

        private static RectTransform _bar;

        /// <summary>The player's placement, read from the settings.</summary>
        private static Placement Move => new Placement
        {
            Offset = FateWovenPlugin.barOffsetX != null ? new Vector2(FateWovenPlugin.barOffsetX.Value, FateWovenPlugin.barOffsetY.Value) : Vector2.zero
        };

        internal static void Build()
        {
            if (_bar != null || Hud.instance == null || Hud.instance.m_rootObject == null) return;
            var bar = new GameObject(BarName, typeof(RectTransform));
            bar.transform.SetParent(Hud.instance.m_rootObject.transform, false);
            _bar = (RectTransform)bar.transform;
            _bar.anchorMin = _bar.anchorMax = new Vector2(0.5f, 0f);
            _bar.sizeDelta = new Vector2(Slots * SlotSize, SlotSize);
            for (int i = 0; i < Slots; i++)
            {
                var slot = new GameObject("Ability" + i, typeof(RectTransform));
                slot.transform.SetParent(_bar, false);
                var rect = (RectTransform)slot.transform;
                rect.anchorMin = rect.anchorMax = new Vector2(0f, 0.5f);
                rect.sizeDelta = new Vector2(SlotSize, SlotSize);
                rect.anchoredPosition = new Vector2((i + 0.5f) * SlotSize, 0f);
                slot.AddComponent<Image>();
            }
            Place();
        }

        /// <summary>Puts the bar at its own spot plus the player's offset.</summary>
        internal static void Place()
        {
            if (_bar != null) _bar.anchoredPosition = Home + Move.Offset;
        }

        internal static void Remove()
        {
            if (_bar != null) Object.Destroy(_bar.gameObject);
            _bar = null;
        }
    }
}
