using HarmonyLib;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel
{
    // UpdateGui is the last thing the game does with the element list each refresh,
    // so the grid is restyled after it.
    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui))]
    internal static class InventoryGridPatch
    {
        private static readonly AccessTools.FieldRef<InventoryGrid, List<InventoryElement>> Elements =
            AccessTools.FieldRefAccess<InventoryGrid, List<InventoryElement>>("m_elements");

        private static void Postfix(InventoryGrid __instance)
        {
            InventoryStyle.StyleGrid(__instance);

            var gui = InventoryGui.instance;
            var theme = Plugin.Instance?.ThemeData;

            // Key captions for the special rows, on the player's grid only.
            if (gui != null && __instance == gui.m_playerGrid
                && SpecialRows.Keys != null && theme != null)
            {
                foreach (var el in Elements(__instance))
                {
                    int row = el.Position.y - SpecialRows.Start;
                    int col = el.Position.x;
                    // Only a block of three rows from SpecialRows.Start and six columns gets
                    // captions, and this keeps row and col inside it before Keys is indexed.
                    if (SpecialRows.On && row >= 0 && row < SpecialRows.Count && col < SpecialRows.Width)
                    {
                        HudView.CapOn((RectTransform)el.transform, HudView.Short(SpecialRows.Keys[row, col].Value), theme);
                        var kc = el.transform.Find("elrivia-kc") as RectTransform;
                        if (kc != null && kc.anchoredPosition.y != 20f)
                            kc.anchoredPosition = new Vector2(0f, 20f);
                    }
                }
            }

            // Show only the count, without the "/max" part.
            foreach (var el in Elements(__instance))
            {
                var count = el.m_amount;
                if (count == null || !count.enabled) continue;
                string t = count.text;
                int slash = t.IndexOf('/');
                // "12/50" becomes "12". Text with no slash, or starting with one, is left as it
                // is.
                if (slash > 0) count.text = t.Substring(0, slash);
            }
        }
    }

    // The button state is only true on the frame the key was pressed, so it's sampled
    // every Update.
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Update))]
    internal static class InventoryTabKey
    {
        private static void Prefix()
        {
            // As a prefix, this sets TabDown before the game's own Update code runs in the same
            // frame.
            InventoryStyle.TabDown = ZInput.GetButtonDown("Inventory");
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
    internal static class InventoryKeepCharacter
    {
        /// <summary>
        /// Returning false from a Harmony prefix skips the original Hide, so the inventory stays
        /// open whenever KeepOpen returns true.
        /// </summary>
        private static bool Prefix() => !InventoryStyle.KeepOpen();
    }
}
