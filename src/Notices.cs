using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PriteVel
{
    // Drives the notice widgets each frame and shifts the stock top-left message and unlock list
    // down below the achievement column.
    internal static class Notices
    {
        /// <summary>
        /// Reads MessageHud's private unlock list directly, without copying it.
        /// </summary>
        private static readonly AccessTools.FieldRef<MessageHud, List<GameObject>> Unlocks =
            AccessTools.FieldRefAccess<MessageHud, List<GameObject>>("m_unlockMessages");

        /// <summary>
        /// Each rect's position before the first shift. Every later shift is measured from it, so
        /// shifts never add up.
        /// </summary>
        private static readonly Dictionary<RectTransform, Vector2> _home = new Dictionary<RectTransform, Vector2>();
        private static RectTransform _topLeft;

        // Gives the rect its own canvas, sorted above the rest of the HUD.
        internal static void OnTop(RectTransform rt)
        {
            Canvas c = rt.gameObject.AddComponent<Canvas>();
            c.overrideSorting = true;
            // An own canvas with override sorting draws above stock HUD canvases with lower
            // orders, whatever the hierarchy order.
            c.sortingOrder = 30500;
        }

        internal static void Tick()
        {
            MessageHud hud = MessageHud.instance;
            Canvas canvas = Root.Canvas;
            if (hud == null || canvas == null) return;
            float achBottom = Deeds.AchHud.Bottom;
            // A 10 px gap under the achievement column. With no column showing, the stock
            // positions stay.
            float push = achBottom > 0f ? achBottom + 10f : 0f;

            // Climbs to the child directly under "TopLeftMessage". If no such ancestor exists the
            // result stays null and the search runs again next frame.
            if (_topLeft == null && hud.m_messageText != null)
            {
                Transform t = hud.m_messageText.transform;
                while (t.parent != null && t.parent.name != "TopLeftMessage") t = t.parent;
                _topLeft = t.parent != null ? (RectTransform)t : null;
            }
            // The unlock cards stack in that column, so the top-left message moves below them.
            Shift(_topLeft, (push > 0f ? push : 0f) + UnlockCards.Height, canvas);

            // Unlock entries get only the achievement push and not the card height.
            List<GameObject> unlocks = Unlocks(hud);
            if (unlocks != null)
                foreach (GameObject go in unlocks)
                    if (go != null) Shift((RectTransform)go.transform, push, canvas);

            // Drop entries for rects Unity has destroyed.
            if (_home.Count > 8)
            {
                var dead = new List<RectTransform>();
                foreach (RectTransform rt in _home.Keys) if (rt == null) dead.Add(rt);
                foreach (RectTransform rt in dead) _home.Remove(rt);
            }

            SkillBanner.Tick();
            PickupFloat.Tick();
            // With no achievement column the cards still start 22 px from the top.
            UnlockCards.Tick(push > 0f ? push : 22f);
            BiomeBanner.Tick();
            CenterPill.Tick();
            ActionToast.Tick();
        }

        // Absolute positioning, not accumulation — recomputed from a stored home every frame.
        private static void Shift(RectTransform rt, float downDesign, Canvas canvas)
        {
            if (rt == null || rt.parent == null) return;
            if (!_home.TryGetValue(rt, out Vector2 home)) { home = rt.anchoredPosition; _home[rt] = home; }
            // Design px → this rect's own pixels, via the ratio of the two lossy scales.
            float ratio = canvas.transform.lossyScale.y / rt.parent.lossyScale.y;
            Vector2 want = home - new Vector2(0f, downDesign * ratio);
            // A 0.1 px tolerance avoids rewriting the position, and dirtying layout, every frame.
            if ((rt.anchoredPosition - want).sqrMagnitude > 0.01f) rt.anchoredPosition = want;
        }

        internal static void Restore()
        {
            // Puts every live rect back at its home before the table is dropped; destroyed rects
            // are skipped.
            foreach (var kv in _home) if (kv.Key != null) kv.Key.anchoredPosition = kv.Value;
            _home.Clear();
            _topLeft = null;
            SkillBanner.Destroy();
            PickupFloat.Destroy();
            BiomeBanner.Destroy();
            CenterPill.Destroy();
            ActionToast.Destroy();
            UnlockCards.Destroy();
        }
    }
}
