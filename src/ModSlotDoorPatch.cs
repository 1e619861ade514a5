using HarmonyLib;
using UnityEngine;

namespace PriteVel
{
    // THE DOORS ASK THE SLOTS TOO - a key held in the mod's slots opens its door, and a key in
    // the vanilla inventory still does.
    [HarmonyPatch(typeof(Door), "HaveKey")]
    internal static class ModSlotDoorPatch
    {
        [HarmonyPostfix]
        static void Postfix(Door __instance, Humanoid player, ref bool __result)
        {
            // A key the game already found, a door with no key, or any other player is left to the
            // game's answer.
            if (__result || __instance.m_keyItem == null || !(player is Player p) || p != Player.m_localPlayer) return;
            var inv = ModSlots.For(p);
            // Also true when the key lies in a mead or equipment row.
            __result = inv != null && inv.HaveItem(__instance.m_keyItem.m_itemData.m_shared.m_name, true);
        }
    }
}
