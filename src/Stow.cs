using System;
using HarmonyLib;
using UnityEngine;

namespace PriteVel
{
    // Putting an item away, in one order all three places: first slot that fits a whole stack, else
    // lift it off onto your back, else drop it at your feet -- and SAY the drop, once, grouped,
    // because losing items without a word is the worst behaviour in Valheim.

    internal static class Stow
    {
        internal enum Where { Bag, Hold, Feet }

        private static int _dropped;
        private static float _saidAt;

        internal static Where Put(Player p, Inventory from, ItemDrop.ItemData it)
        {
            var inv = p.GetInventory();
            var free = AzuHold.Free(inv, Azu.Drives ? Azu.NormalRows : SpecialRows.Start);
            // An x below zero means no slot was found.
            if (free.x >= 0)
            {
                // Already in this bag: only the grid position moves, and Changed is raised by
                // hand.
                if (from == inv) { it.m_gridPos = free; Changed(inv); return Where.Bag; }
                // If AddItem fails, the item falls through to the hold.
                if (inv.AddItem(it, free)) { from.RemoveItem(it); return Where.Bag; }
            }
            // The item is unequipped before it leaves the bag.
            if (p.IsItemEquiped(it)) p.UnequipItem(it, false);
            if (AzuHold.Hold(p, it)) { from.RemoveItem(it); return Where.Hold; }
            from.RemoveItem(it);
            ItemDrop.DropItem(it, it.m_stack, p.transform.position + p.transform.forward * 0.5f + Vector3.up, Quaternion.identity);
            // Drops within a second of the first are one group: each shows the message again with
            // the group's count, in place of the last.
            if (Time.unscaledTime - _saidAt > 1f)
            {
                _saidAt = Time.unscaledTime;
                _dropped = 0;
            }
            _dropped++;
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                $"{_dropped} item(s) had no room and were dropped at your feet", 0, null, false, true);
            return Where.Feet;
        }

        // Inventory.Changed is private, so it is reached by name.
        private static readonly Action<Inventory> Changed = inv
            => AccessTools.Method(typeof(Inventory), "Changed").Invoke(inv, new object[] { false, false });
    }
}
