/*
 * Harmony postfix that runs after InventoryGrid.UpdateGui and restyles the grid. On the player's
 * own grid it puts key caps on slots in three special rows of six columns, then it cuts each
 * visible amount label down to the part before its first slash.
 */
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace PriteVel
{
    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui))]
    internal static class InventoryGridPatch
    {
        /// <summary>
        /// Reads the private m_elements list so the postfix can walk the grid's slots.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGrid, List<InventoryElement>> Elements
            = AccessTools.FieldRefAccess<InventoryGrid, List<InventoryElement>>("m_elements");

        private static void Postfix(InventoryGrid __instance)
        {
            InventoryStyle.StyleGrid(__instance);
            InventoryGui gui = InventoryGui.instance;
            ThemeData theme = Plugin.Instance?.ThemeData;

            // On the player's own grid the special rows get their key labels.
            if (gui != null && __instance == gui.m_playerGrid
                && SpecialRows.Keys != null && theme != null)
            {
                foreach (InventoryElement element in Elements(__instance))
                {
                    // Example: with Start 5, a slot at y 6 maps to row 1. Rows outside 0 to 2 and
                    // columns 6 and up are skipped, which keeps Keys[row, column] within 3 by 6.
                    int row = element.Position.y - SpecialRows.Start;
                    int column = element.Position.x;
                    if (!SpecialRows.On || row < 0 || row >= 3 || column >= 6) continue;
                    HudView.CapOn((RectTransform)element.transform,
                        HudView.Short(SpecialRows.Keys[row, column].Value), theme);
                }
            }

            // Shows only the amount, without the maximum after the slash.
            foreach (InventoryElement element in Elements(__instance))
            {
                TMP_Text text = element.m_amount;
                if (text == null || !text.enabled) continue;
                string amount = text.text;
                int slash = amount.IndexOf('/');
                // "12/20" becomes "12". Because the check is slash > 0, text that starts with a
                // slash or has no slash stays unchanged.
                if (slash > 0) text.text = amount.Substring(0, slash);
            }
        }
    }
}
