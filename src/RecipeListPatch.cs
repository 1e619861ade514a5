/*
 * Before the inventory panel builds its recipe list, it gives the filter the player's current
 * crafting station and the full list, then removes in place each recipe the filter rejects.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace PriteVel
{
    // Filters the recipe list when the inventory panel refreshes.
    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
    static class RecipeListPatch
    {
        static void Prefix(List<Recipe> recipes)
        {
            Player p = Player.m_localPlayer;
            // With no local player, the list is left unfiltered.
            if (p == null) return;
            CraftFilter.NewStation(p.GetCurrentCraftingStation());
            // Runs before RemoveAll, so the filter sees every recipe, including the ones it then
            // rejects.
            CraftFilter.Seen(recipes);
            recipes.RemoveAll(r => !CraftFilter.Matches(r, p));
        }
    }
}
