using System;
using UnityEngine;

namespace PriteVel
{
    // Rearrange the game's own HUD: hide whole hint blocks, and dock the food
    // timers onto the bottom-left hints.
    internal static class HudLayout
    {
        /// <summary>
        /// Indices into GetWorldCorners, which lists corners clockwise from bottom-left.
        /// </summary>
        private const int BottomLeft = 0;
        private const int TopLeft = 1;

        // Horizontal distance between neighbouring food timers.
        private const float FoodTimerPitch = 54f;
        /// <summary>
        /// Moves under 0.01 units are skipped, so float noise does not rewrite the row's position
        /// every frame.
        /// </summary>
        private const float SmallestMoveSquared = 0.0001f;

        private static readonly Vector3[] corners = new Vector3[4];

        private static RectTransform movedRow;
        private static Vector2 rowPosition, rowAnchorMin, rowAnchorMax;

        internal static void AfterHud(HudView hud)
        {
            try
            {
                // Hide only ever switches blocks off; clearing hide leaves the block as it is.
                Hide(hud.HintsLeft, !Extras.ShowLeftHints.Value);
                Hide(hud.HintsRight, !Extras.ShowRightHints.Value);
                Hide(hud.HintsPlace, !Extras.ShowRightHints.Value);

                PlaceFood(hud, hud.HintsLeft);
            }
            catch (Exception e)
            {
                // Failures are logged and not rethrown. No setting is switched off, so the next
                // HUD update tries again.
                Log.Warn("HUD layout failed: " + e.Message);
            }
        }

        private static void Hide(RectTransform rect, bool hide)
        {
            if (hide && rect != null && rect.gameObject.activeSelf)
                rect.gameObject.SetActive(false);
        }

        // Dock the food timers onto the bottom-left hints when that is the chosen place,
        // and put the row back where it was otherwise.
        private static void PlaceFood(HudView hud, RectTransform hints)
        {
            RectTransform row = hud.FoodRow;
            if (row == null)
                return;

            if (Extras.FoodPosition.Value != Extras.FoodPlace.BottomLeft || hints == null)
            {
                // This row was never moved, so there is nothing to put back.
                if (movedRow != row)
                    return;
                row.anchorMin = rowAnchorMin;
                row.anchorMax = rowAnchorMax;
                row.anchoredPosition = rowPosition;
                movedRow = null;
                return;
            }

            // The rest pose is captured once per row instance, and captured again if the HUD
            // supplies a new row.
            if (movedRow != row)
            {
                movedRow = row;
                rowPosition = row.anchoredPosition;
                rowAnchorMin = row.anchorMin;
                rowAnchorMax = row.anchorMax;
            }

            // Active timers stack left to right on one line.
            int slot = 0;
            foreach (RectTransform timer in hud.FoodTimers)
            {
                if (timer == null || !timer.gameObject.activeSelf)
                    continue;
                // Only active timers take a slot. Example: the third active timer sits at x = 108.
                Vector2 at = new Vector2(slot * FoodTimerPitch, 0f);
                if (timer.anchoredPosition != at)
                    timer.anchoredPosition = at;
                slot++;
            }

            // Above the hints block's top-left corner, plus the gap, while it shows;
            // at its bottom-left corner when it is hidden.
            hints.GetWorldCorners(corners);
            bool block = hints.gameObject.activeSelf;
            Vector3 anchor = block ? corners[TopLeft] : corners[BottomLeft];
            if (block && row.parent != null)
                anchor += row.parent.TransformVector(new Vector3(0f, Extras.FoodGap.Value, 0f));

            // Move the row's bottom-left corner there, ignoring depth.
            row.GetWorldCorners(rowCorners);
            // A pure world-space shift leaves the row's anchors untouched while it is docked.
            Vector3 shift = anchor - rowCorners[BottomLeft];
            shift.z = 0f;
            if (shift.sqrMagnitude > SmallestMoveSquared)
                row.position += shift;
        }

        private static readonly Vector3[] rowCorners = new Vector3[4];
    }
}
