/*
 * Replaces the local player's pickup message with a floating "+amount" and item icon that rises
 * beside the character on the HUD canvas. The Harmony prefix hands each qualifying pickup to
 * PickupFloat.Show, which builds an invisible node and records it in the shared live list. Tick,
 * run every frame from Notices.Tick, projects a point 1.5 units above the player into canvas
 * space, then places, fades and scales each float along an arc by its age and removes the ones
 * that have expired. Destroy removes every live float at once.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel
{
    // Your own pickup drifts up out of your character instead of the stock pickup message.
    [HarmonyPatch(typeof(Character), nameof(Character.ShowPickupMessage))]
    internal static class PickupMessagePatch
    {
        /// <summary>
        /// Returning false skips the stock message; any other character, a null item, the setting
        /// turned off or no canvas yet returns true and leaves the stock message in place.
        /// </summary>
        private static bool Prefix(Character __instance, ItemDrop.ItemData item, int amount)
        {
            if (__instance != Player.m_localPlayer || item == null || !Cfg.PickupFloat.Value || Root.Canvas == null)
                return true;
            PickupFloat.Show(item.GetIcon(), amount);
            return false;
        }
    }

    // Loot above your head, so it's read where you were looking rather than in a screen corner.
    internal static class PickupFloat
    {
        /// <summary>
        /// Life is each float's lifetime in seconds and Max is the highest alpha it reaches.
        /// </summary>
        private const float Life = 1.6f, Max = 0.85f;
        private const int MaxLive = 12;

        private sealed class Float
        {
            public RectTransform Rt;
            public CanvasGroup Cg;
            public float Born;
            public float Side;
        }

        private static readonly List<Float> _live = new List<Float>();
        private static float _side = 1f;

        internal static void Show(Sprite icon, int amount)
        {
            // Add always appends, so index 0 is the oldest float and is removed first, keeping at
            // most 12 on screen.
            if (_live.Count >= MaxLive) { Object.Destroy(_live[0].Rt.gameObject); _live.RemoveAt(0); }
            RectTransform rt = Kit.Node(Root.Canvas.transform, "elrivia-pickup");
            Notices.OnTop(rt);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(90f, 32f);
            var cg = rt.gameObject.AddComponent<CanvasGroup>();
            cg.blocksRaycasts = false;
            // Starts hidden; Tick sets the alpha only after it has positioned the node, so it
            // never flashes at the canvas centre.
            cg.alpha = 0f;

            TMPro.TMP_Text num = Kit.Text(rt, "N", "+" + amount, Fonts.Bold, 17f, Color.white);
            num.alignment = TMPro.TextAlignmentOptions.MidlineRight;
            // The number fills the left 42 px and is right-aligned so it sits just before the icon
            // placed at 46.
            Kit.At(num.rectTransform, 0f, 0f, 42f, 32f);
            // The font's own material, so the outline below has a material to draw on.
            num.fontSharedMaterial = num.font.material;
            num.outlineWidth = 0.18f;
            num.outlineColor = new Color32(0, 0, 0, 160);
            if (icon != null)
            {
                Image img = Kit.Img(rt, "I", icon);
                Kit.At(img.rectTransform, 46f, 1f, 30f, 30f);
                img.preserveAspect = true;
            }

            // _side flips before use, so the first float goes left (-1), the next right, and so
            // on.
            _side = -_side;
            // Born uses unscaled time, so floats keep ageing while the game is paused or
            // time-scaled.
            _live.Add(new Float { Rt = rt, Cg = cg, Born = Time.unscaledTime, Side = _side });
        }

        internal static void Tick()
        {
            if (_live.Count == 0) return;
            Player player = Player.m_localPlayer;
            Camera cam = GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : Camera.main;
            RectTransform canvas = (RectTransform)Root.Canvas.transform;
            bool haveAnchor = false;
            Vector2 anchor = Vector2.zero;
            if (player != null && cam != null)
            {
                Vector3 sp = cam.WorldToScreenPoint(player.transform.position + Vector3.up * 1.5f);
                // A positive z means the point is in front of the camera; when it is behind,
                // haveAnchor stays false and the floats age at zero alpha.
                if (sp.z > 0f)
                    haveAnchor = RectTransformUtility.ScreenPointToLocalPointInRectangle(canvas, sp, null, out anchor);
            }

            float now = Time.unscaledTime;
            // Walks backwards so RemoveAt(i) does not skip the next entry.
            for (int i = _live.Count - 1; i >= 0; i--)
            {
                Float f = _live[i];
                float k = (now - f.Born) / Life;
                if (k >= 1f || f.Rt == null)
                {
                    if (f.Rt != null) Object.Destroy(f.Rt.gameObject);
                    _live.RemoveAt(i);
                    continue;
                }
                // Drifts outward on its side, from 40 px at birth to 120 px at the end.
                float x = f.Side * (40f + 80f * k);
                // Rises along a sine over 0 to 0.75π: 30 px at k=0, a peak of 120 at k=2/3, and
                // about 94 at k=1.
                float y = 30f + 90f * Mathf.Sin(k * Mathf.PI * 0.75f);
                f.Rt.anchoredPosition = anchor + new Vector2(x, y);
                // Fades in over the first 12% of life, holds at Max until 55%, then falls linearly
                // to zero; at k=0.775 the alpha is 0.85 × 0.5 = 0.425.
                f.Cg.alpha = haveAnchor ? Max * Mathf.Min(1f, k / 0.12f) * (k > 0.55f ? 1f - (k - 0.55f) / 0.45f : 1f) : 0f;
                // Grows from 0.9 to full size over the same first 12% as the fade-in.
                float s = 0.9f + 0.1f * Mathf.Min(1f, k / 0.12f);
                f.Rt.localScale = new Vector3(s, s, 1f);
            }
        }

        internal static void Destroy()
        {
            foreach (Float f in _live) if (f.Rt != null) Object.Destroy(f.Rt.gameObject);
            _live.Clear();
        }
    }
}
