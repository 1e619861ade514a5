using HarmonyLib;
using UnityEngine;

// Discovery patches: attribute each new recipe, building piece, material or crafting
// station the *local player* learns to the moment it was written.
namespace PriteVel
{
    // Player.AddKnown* are patched with a Prefix + Postfix pair that share __state:
    // the prefix decides whether this call is a new discovery, the postfix reports it.
    [HarmonyPatch]
    internal static class UnlockPatches
    {
        // Recipe: an AddKnownRecipe whose recipe the player already knows is not a
        // discovery and is not logged.
        [HarmonyPrefix, HarmonyPatch(typeof(Player), nameof(Player.AddKnownRecipe))]
        private static void RecipePre(Player __instance, Recipe recipe, out bool __state)
        {
            // The known check has to run in the prefix, because after the original method runs the
            // recipe always reads as known. A null recipe or item counts as no discovery.
            __state = recipe != null && recipe.m_item != null
                                     && __instance == Player.m_localPlayer
                                     && !__instance.IsRecipeKnown(recipe.m_item.m_itemData.m_shared.m_name);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.AddKnownRecipe))]
        private static void RecipePost(Recipe recipe, bool __state)
        {
            // __state is false for other players and for repeat calls, so only first-time local
            // recipes reach OnRecipe.
            if (__state)
            {
                Unlocks.OnRecipe(recipe);
            }
        }

        // Building piece: same shape.
        [HarmonyPrefix, HarmonyPatch(typeof(Player), nameof(Player.AddKnownPiece))]
        private static void PiecePre(Player __instance, Piece piece, out bool __state)
        {
            // Pieces are checked through IsRecipeKnown by their m_name, so the prefix must run
            // before the piece is recorded.
            __state = piece != null
                && __instance == Player.m_localPlayer
                && !__instance.IsRecipeKnown(piece.m_name);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.AddKnownPiece))]
        private static void PiecePost(Piece piece, bool __state)
        {
            if (__state) {
                Unlocks.OnPiece(piece);
            }
        }

        // Material: gates are the local player and a material not already known. The
        // item key is set as the cause for the duration of the write.
        [HarmonyPrefix, HarmonyPatch(typeof(Player), nameof(Player.AddKnownItem))]
        private static void ItemPre(Player __instance, ItemDrop.ItemData item, out bool __state)
        {
            // This decides in advance whether the postfix reports, so the prefix and postfix
            // always agree about the same call.
            __state = item != null && __instance == Player.m_localPlayer && !__instance.IsMaterialKnown(item.m_shared.m_name);
            if (__state) Unlocks.Cause(Unlocks.ItemKey(item));
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.AddKnownItem))]
        private static void ItemPost(ItemDrop.ItemData item, bool __state)
        {
            if (!__state) return;
            // The cause is cleared before OnItem runs, so it only covers the write done by the
            // original method.
            Unlocks.Cause(null);
            Unlocks.OnItem(item);
        }

        // Station: the prefix sets the station's localized m_name as the cause,
        // and the postfix clears it again.
        [HarmonyPrefix, HarmonyPatch(typeof(Player), nameof(Player.AddKnownStation))]
        private static void StationPre(Player __instance, CraftingStation station)
        {
            // No __state is kept here, so a station the player already knows still sets the cause
            // for the write.
            if (__instance == Player.m_localPlayer && station != null) {
                Unlocks.Cause(station.m_name); 
            }
        }
        [HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.AddKnownStation))]
        private static void StationPost()
        {
            // This runs on every call, including other players, and clearing a cause that was
            // never set leaves it null.
            Unlocks.Cause(null);
        }
    }
}
