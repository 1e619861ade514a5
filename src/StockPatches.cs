/*
 * Harmony patches on Player that let the local player craft and build with items counted and taken
 * through Stock, not from the inventory alone. The crafting check and the resource spending are
 * prefixes that replace the original when Stock.On is set. The build check is a postfix that can
 * only turn a false result into true. Stock.Building is set around placement updates and around
 * the build check, then restored afterwards.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel {
  [HarmonyPatch(typeof(Player))]
  static class StockPatches {
    // Crafting: ingredients are counted from the stock (chests and carried items), not just the inventory.
    [HarmonyPrefix, HarmonyPatch(nameof(Player.HaveRequirementItems))]
    static bool HaveRequirementItems(Player __instance, Recipe piece, bool discover, int qualityLevel, int amount, ref bool __result) {
      // Discovery checks, other players and Stock being off all fall through to the game's own
      // method.
      if (discover || __instance != Player.m_localPlayer || !Stock.On) return true;
      CraftingStation station = __instance.GetCurrentCraftingStation();
      foreach (Piece.Requirement req in piece.m_resources) {
        if (req.m_resItem == null) continue;
        // With a station, only requirements matching its upgrade state count; without one, upgrade
        // requirements are skipped. ConsumeResources uses the same filter, so the check and the
        // spending agree.
        if (station && station.m_upgrader != req.m_upgraderResource) continue;
        if (!station && req.m_upgraderResource) continue;
        // Example: 2 per craft at this quality level and an amount of 3 need 6 in stock.
        int need = req.GetAmount(qualityLevel) * amount;
        int have = Stock.Count(__instance, req.m_resItem.m_itemData.m_shared.m_name);
        if (piece.m_requireOnlyOneIngredient) { if (have >= need) { __result = true; return false; } }
        else if (have < need) { __result = false; return false; }
      }
      // Reaching here means no early return. For one-of recipes nothing sufficed, so the result is
      // false; otherwise every ingredient passed, so it is true. A recipe with no resources gives
      // false for one-of and true otherwise.
      __result = !piece.m_requireOnlyOneIngredient;
      return false;
    }
    // Build menu: can build if chests + carried cover the kit, with the station in reach or a world that needs none. Per piece, not the whole build.
    [HarmonyPostfix, HarmonyPatch(nameof(Player.HaveRequirements), typeof(Piece), typeof(Player.RequirementMode))]
    static void HaveRequirementsPiece(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result) {
      // Only a false result is revisited; known-checks, other players, the build option being off
      // and a missing piece all leave it as it is.
      if (__result || mode == Player.RequirementMode.IsKnown || __instance != Player.m_localPlayer || !Cfg.BuildFromChests.Value || !piece) return;
      bool was = Stock.Building; Stock.Building = true;
      try {
        foreach (Piece.Requirement req in piece.m_resources) {
          if (req.m_resItem == null || req.m_amount <= 0) continue;
          int have = Stock.Count(__instance, req.m_resItem.m_itemData.m_shared.m_name);
          // CanAlmostBuild needs at least one of each item, while other modes need the full
          // amount; any shortfall returns and keeps the result false.
          if (mode == Player.RequirementMode.CanAlmostBuild ? have <= 0 : have < req.m_amount) return;
        }
        if (piece.m_craftingStation && mode == Player.RequirementMode.CanBuild
            && !CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, __instance.transform.position)
            && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench)) return;
        if (piece.m_dlc.Length > 0 && !DLCMan.instance.IsDLCInstalled(piece.m_dlc)) return;
        __result = true;
      } finally { Stock.Building = was; }
    }
    [HarmonyPrefix, HarmonyPatch(nameof(Player.UpdatePlacement))] static void PlacePre() => Stock.Building = true;
    [HarmonyPostfix, HarmonyPatch(nameof(Player.UpdatePlacement))] static void PlacePost() => Stock.Building = false;

    // Spend the kit from the stock, after Epic Loot's own prefix.
    [HarmonyPrefix, HarmonyPatch(nameof(Player.ConsumeResources))]
    [HarmonyAfter("randyknapp.mods.epicloot")]
    static bool ConsumeResources(Player __instance, Piece.Requirement[] requirements, int qualityLevel, int itemQuality, int multiplier) {
      // HarmonyAfter makes this prefix run after Epic Loot's; returning false stops the original
      // from also taking items from the inventory.
      if (__instance != Player.m_localPlayer || !Stock.On) return true;
      CraftingStation station = __instance.GetCurrentCraftingStation();
      foreach (Piece.Requirement req in requirements) {
        if (req.m_resItem == null) continue;
        if (station && station.m_upgrader != req.m_upgraderResource) continue;
        if (!station && req.m_upgraderResource) continue;
        int amount = req.GetAmount(qualityLevel) * multiplier;
        // The crafted item's quality is passed on to Stock.Remove along with the item name and
        // count.
        if (amount > 0) Stock.Remove(__instance, req.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality);
      }
      return false;
    }
  }
}
