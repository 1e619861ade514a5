using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using PriteVel;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel.Jewel
{
    /// <summary>
    ///     A Gems chip in the crafting window's row, which narrows the list to
    ///     Jewelcrafting's gem recipes. There only while the gemcutter is the
    ///     station in front of the player.
    /// </summary>
    internal static class GemCategory
    {
        /// <summary>Past CraftFilter's own categories.</summary>
        internal const int Index = 100;

        /// <summary>Jewelcrafting's gemcutter, by prefab name.</summary>
        private const string GemcutterTable = "op_transmution_table";

        private const string Label = "Gems";
        private const string OtherCategory = "Other";
        private const float ChipGap = 6f;

        private static Image gemsBg;
        private static TextMeshProUGUI gemsText;
        /// <summary>
        /// Tracks the chip's visibility so Show only acts on a change.
        /// </summary>
        private static bool shown;
        private static bool failed;

        /// <summary>Off for good once anything has failed.</summary>
        private static bool Active => JewelSupport.Ready && !failed && Extras.JewelGemsCategory.Value;

        /// <summary>True while the filter is on the Gems lists.</summary>
        internal static bool Selected => Active && CraftFilter.Cat == Index;

        /// <summary>
        /// Only the first failure is logged and acted on. Clean-up errors are swallowed so Fail
        /// never throws from a caller's catch.
        /// </summary>
        internal static void Fail(Exception e)
        {
            if (failed)
            {
                return;
            }

            failed = true;
            Log.Warn("The Gems category in the crafting window failed and is turned off: " + e);

            try
            {
                if (gemsBg != null)
                {
                    gemsBg.gameObject.SetActive(false);
                }

                if (gemsText != null)
                {
                    gemsText.gameObject.SetActive(false);
                }

                shown = false;
                CraftFilter.LayChips();

                // Steps the filter off Gems, which no longer has a chip.
                if (CraftFilter.Cat == Index)
                {
                    CraftFilter.Cat = 0;
                    CraftFilter.Reapply();
                }
            }
            catch (Exception)
            {
            }
        }

        internal static void AfterBuild(RectTransform c, ThemeData t)
        {
            // Cleared even when inactive, so no reference to an earlier row survives.
            gemsBg = null;
            gemsText = null;
            shown = false;

            if (!Active)
            {
                return;
            }

            try
            {
                var chips = CraftFilter.Chips;
                RectTransform last = null;

                // The rightmost chip, by anchored x.
                foreach (var chip in chips)
                {
                    if (chip.Item1 == null)
                    {
                        continue;
                    }

                    var rect = chip.Item1.rectTransform;

                    if (last == null || rect.anchoredPosition.x > last.anchoredPosition.x)
                    {
                        last = rect;
                    }
                }

                if (last == null)
                {
                    return;
                }

                // Off to the right of the configured row, so none of its lefts shift.
                var x = last.anchoredPosition.x + last.sizeDelta.x + ChipGap;
                (gemsBg, gemsText) = CraftFilter.AddChip(c, Label, ref x, t, Select);

                if (gemsBg == null || gemsText == null)
                {
                    return;
                }

                // Added under Index, so CraftFilter lays it out and tracks it like the other
                // chips.
                chips.Add((gemsBg, gemsText, Index));
                shown = true;
                // Laid out as shown first; Show then hides it if the player isn't at the
                // gemcutter.
                CraftFilter.LayChips();

                // Set the chip to where the player stands now.
                Show(AtGemcutter() && !GemTiers.Active);
            }
            catch (Exception e)
            {
                Fail(e);
            }
        }

        private static void Select()
        {
            CraftFilter.Cat = Index;
            CraftFilter.Reapply();
        }

        private static void Show(bool visible)
        {
            // Returns at once when nothing changed, so calling it every tick costs next to
            // nothing.
            if (gemsBg == null || visible == shown)
            {
                return;
            }

            shown = visible;
            gemsBg.gameObject.SetActive(visible);
            gemsText.gameObject.SetActive(visible);
            CraftFilter.LayChips();

            // Nothing to show it by any more, so step off rather than sit there
            // filtering to lists the window has just stopped loading.
            if (!visible && CraftFilter.Cat == Index)
            {
                CraftFilter.Cat = 0;
                CraftFilter.Reapply();
            }
        }

        /// <summary>Shows the chip while the crafting window is open at a gemcutter
        ///     and the gem-tier row isn't in use.</summary>
        internal static void Tick()
        {
            if (failed || gemsBg == null)
            {
                return;
            }

            if (InventoryGui.instance == null || !InventoryGui.IsVisible())
            {
                return;
            }

            // The setting is read on each tick, so turning it off hides the chip on the next one.
            Show(Extras.JewelGemsCategory.Value && AtGemcutter() && !GemTiers.Active);
        }

        /// <summary>Whether the station in front of the player is the gemcutter.</summary>
        internal static bool AtGemcutter()
        {
            var player = Player.m_localPlayer;
            var station = player != null ? player.GetCurrentCraftingStation() : null;

            return station != null
                && Utils.GetPrefabName(station.gameObject) == GemcutterTable;
        }

        /// <summary>Whether a gem recipe is to be left out of the Other category
        ///     while the Gems chip is shown.</summary>
        internal static bool HiddenFromOther(Recipe recipe)
        {
            // Gem recipes only leave Other while the Gems chip is there to find them by.
            if (!Active || !shown)
            {
                return false;
            }

            var cat = CraftFilter.Cat;
            var cats = CraftFilter.Cats;

            return cat >= 0 && cat < cats.Length && cats[cat] == OtherCategory && IsGem(recipe);
        }

        /// <summary>Whether a recipe makes one of Jewelcrafting's gems, merged
        ///     gems, shards or uncut gems, by the item it turns out.</summary>
        internal static bool IsGem(Recipe recipe)
        {
            if (recipe == null || recipe.m_item == null)
            {
                return false;
            }

            try
            {
                // Any error from Jewelcrafting's tables counts as not a gem.
                return JewelGem(recipe.m_item);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Out of line so Jewelcrafting's types are only resolved when a gem check actually runs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool JewelGem(ItemDrop item)
        {
            var name = item.name;

            // Cut gems are keyed by shared item name; merged gems, uncut gems and shards are
            // matched by prefab name.
            if (Jewelcrafting.GemStoneSetup.GemInfos.ContainsKey(item.m_itemData.m_shared.m_name))
            {
                return true;
            }

            if (Jewelcrafting.MergedGemStoneSetup.mergedGemContents.ContainsKey(name))
            {
                return true;
            }

            foreach (var uncut in Jewelcrafting.GemStoneSetup.uncutGems.Values)
            {
                if (uncut != null && uncut.name == name)
                {
                    return true;
                }
            }

            foreach (var shard in Jewelcrafting.GemStoneSetup.shardColors.Values)
            {
                if (shard != null && shard.name == name)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
