using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using PriteVel;
using static Jewelcrafting.GemStones;

namespace PriteVel.Jewel
{
    /// <summary>
    ///     A second row of category chips at Jewelcrafting's gemcutter, in
    ///     the crafting window itself: which of the shard, simple, advanced and
    ///     perfect gem recipes are listed. Shown instead of the ordinary chips
    ///     only at the gemcutter, and not while the socketing tab is open.
    /// </summary>
    internal static class GemTiers
    {
        /// <summary>
        /// Chip indices follow Labels: 0 All, 1 Shards, then 2 onward for tiers upward from the
        /// lowest.
        /// </summary>
        private const int AllChip = 0;

        private const int ShardChip = 1;

        private const int FirstTierChip = 2;

        /// <summary>Where the item isn't one the gem table names.</summary>
        private const int NoTier = -1;

        private static bool active;
        private static bool failed;

        /// <summary>Whether the crafting window is currently carrying this
        ///     panel's lists.</summary>
        internal static bool Active => active;

        private static readonly string[] Labels = { "All", "Shards", "Simple", "Advanced", "Perfect" };

        /// <summary>The lowest tier in Jewelcrafting's gem table, found on
        ///     first use.</summary>
        private static int lowestTier = int.MinValue;

        /// <summary>Takes the row down if it ever gets into trouble.</summary>
        internal static void Fail(Exception e)
        {
            if (failed)
            {
                return;
            }

            failed = true;
            Log.Warn("The gem tier filter at the gemcutter failed and is turned off: " + e);

            try
            {
                // Switch(false) puts the ordinary labels back and resets the filter.
                Switch(false);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>Shows and hides the row as the crafting window and the player's
        ///     station change. Cheap at rest.</summary>
        internal static void Tick()
        {
            if (failed)
            {
                return;
            }

            var inventoryGui = InventoryGui.instance;

            if (inventoryGui == null || !InventoryGui.IsVisible())
            {
                return;
            }

            // Needs the setting on, a gemcutter in front of the player, the craft tab, and the
            // socket tab closed.
            var wanted = Extras.JewelGemTiers.Value && GemCategory.AtGemcutter()
                && inventoryGui.InCraftTab() && !SocketTabOpen();

            if (wanted != active)
            {
                Switch(wanted);
            }
        }

        private static void Switch(bool on)
        {
            active = on;
            // Chip indices mean different things in each row, so every switch goes back to All and
            // clears Sub.
            CraftFilter.Cat = AllChip;
            CraftFilter.Sub = null;
            CraftFilter.UseLabels(on ? Labels : null);
            CraftFilter.Reapply();
        }

        /// <summary>Whether a recipe belongs under one of this row's chips, by the
        ///     tier of the gem it makes.</summary>
        internal static bool Matches(Recipe recipe, int chip)
        {
            if (chip == AllChip)
            {
                return true;
            }

            if (recipe == null || recipe.m_item == null)
            {
                return false;
            }

            try
            {
                if (chip == ShardChip)
                {
                    return IsShard(recipe.m_item);
                }

                var tier = Tier(recipe.m_item);

                // For example, with a lowest tier of 1, a tier-3 gem gives 2, which is chip 4,
                // Perfect.
                return tier != NoTier && tier == chip - FirstTierChip;
            }
            catch (Exception)
            {
                // Any error from Jewelcrafting's tables leaves the recipe unmatched.
                return false;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool SocketTabOpen()
        {
            return AddSocketAddingTab.tab != null && AddSocketAddingTab.TabOpen();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool IsShard(ItemDrop item)
        {
            foreach (var shard in Jewelcrafting.GemStoneSetup.shardColors.Values)
            {
                if (shard != null && shard.name == item.name)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        ///     The gem item's own tier, relative to the lowest the table holds.
        ///     NoTier where the item isn't one the table names.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int Tier(ItemDrop item)
        {
            var gems = Jewelcrafting.GemStoneSetup.GemInfos;

            if (lowestTier == int.MinValue)
            {
                // An empty table leaves int.MaxValue here, which is harmless since no lookup can
                // then succeed.
                lowestTier = int.MaxValue;

                foreach (var info in gems.Values)
                {
                    lowestTier = Math.Min(lowestTier, info.Tier);
                }
            }

            return !gems.TryGetValue(item.m_itemData.m_shared.m_name, out var entry)
                ? NoTier
                : entry.Tier - lowestTier;
        }
    }
}
