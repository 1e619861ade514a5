using HarmonyLib;
using System;
using System.Linq;

namespace PriteVel
{
    // BEFORE THE GAME RE-EQUIPS THE INVENTORY, the worn utilities and rings go back into the
    // mod's equipment row.
    [HarmonyPatch(typeof(Player), "EquipInventoryItems")]
    internal static class ModSlotReclaimPatch
    {
        [HarmonyPrefix]
        static void Prefix(Player __instance)
        {
            if (__instance != Player.m_localPlayer || SlotHost.Other) return;
            var inv = ModSlots.For(__instance);
            if (inv == null) return;
            int reclaimed = 0;
            // Copied to a list because Put removes items from the bag during the loop.
            foreach (var it in __instance.GetInventory().GetAllItems().Where(i => i.m_equipped).ToList())
            {
                int slot = Array.IndexOf(ModSlots.Utility, it.m_shared.m_name);
                if (slot < 0 && ModSlots.RingsOn && ModSlots.IsRing(it))
                    slot = inv.GetItemAt(2, 0) == null ? 2 : inv.GetItemAt(3, 0) == null ? 3 : -1;
                if (slot >= 0 && inv.GetItemAt(slot, 0) == null)
                {
                    // unflagged for Put's own unequip guard - flagged again if it did not move.
                    it.m_equipped = false;
                    if (ModSlots.Put(__instance, it, slot, 0)) reclaimed++; else it.m_equipped = true;
                }
            }
            if (reclaimed > 0) Log.Info($"mod slots: {reclaimed} worn item(s) back into their slots (worn together under another mod)");
        }
    }
}
