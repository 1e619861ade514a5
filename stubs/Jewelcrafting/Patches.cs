// Stands in for Jewelcrafting's equipment patches: a necklace or ring is worn in its own slot (Visual) while that slot's setting is on.
using HarmonyLib;

namespace Jewelcrafting
{
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
    internal static class WearInOwnSlot
    {
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            bool neck = Visual.IsNeckItem(item) && Jewelcrafting.necklaceSlot?.Value == Jewelcrafting.Toggle.On;
            bool finger = Visual.IsFingerItem(item) && Jewelcrafting.ringSlot?.Value == Jewelcrafting.Toggle.On;
            Visual v = neck || finger ? Visual.Of(__instance) : null;
            if (v == null) return true;
            ItemDrop.ItemData worn = neck ? v.equippedNeckItem : v.equippedFingerItem;
            if (worn == item) { __result = true; return false; }
            if (!__instance.GetInventory().ContainsItem(item)) { __result = false; return false; }
            if (worn != null) __instance.UnequipItem(worn);
            if (neck) v.equippedNeckItem = item;
            else v.equippedFingerItem = item;
            item.m_equipped = true;
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
    internal static class TakeOffOwnSlot
    {
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item)
        {
            if (item == null) return true;
            Visual v = Visual.Of(__instance);
            if (v == null || (v.equippedNeckItem != item && v.equippedFingerItem != item)) return true;
            if (v.equippedNeckItem == item) v.equippedNeckItem = null;
            if (v.equippedFingerItem == item) v.equippedFingerItem = null;
            item.m_equipped = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipAllItems))]
    internal static class TakeOffAll
    {
        [HarmonyPriority(Priority.First)]
        private static void Postfix(Humanoid __instance)
        {
            Visual v = Visual.Of(__instance);
            if (v == null) return;
            if (v.equippedNeckItem != null) { v.equippedNeckItem.m_equipped = false; v.equippedNeckItem = null; }
            if (v.equippedFingerItem != null) { v.equippedFingerItem.m_equipped = false; v.equippedFingerItem = null; }
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.IsItemEquiped))]
    internal static class WornCounts
    {
        private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (__result || item == null) return;
            Visual v = Visual.Of(__instance);
            __result = v != null && (v.equippedNeckItem == item || v.equippedFingerItem == item);
        }
    }
}
