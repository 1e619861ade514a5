using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

namespace PriteVel;

// Sort, merge, and moving items between the bag and nearby storage.
//
// ToChests sends each free bag item to a nearby chest that already holds an item of that
// name (or is assigned to it), trying assigned chests first. Restock is the reverse: it pulls
// from nearby chests whatever shares a name with a stackable item already in the bag.
// Only chests within Cfg.StackRange that the player may open, that pass the ward check and
// are not on a ship or cart count.
//
// Sort merges partial stacks, then lays the free items out from the second row on, by
// category, name or weight. Locked slots, the hotbar, equipped items and the special rows
// stay where they are. Locks are kept on the player as "x.y" pairs; a slot marked as a
// favourite by the other inventory mod counts as locked too.
internal static class InvActions
{
    internal const string LockKey = "elrivia.locks";
    private static Player _locksFor;
    internal static int SortMode;
    internal static readonly HashSet<int> Locks = new HashSet<int>();
    private static readonly AccessTools.FieldRef<Container, ZNetView> NView = AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
    private static readonly Func<Container, long, bool> Access =
        AccessTools.MethodDelegate<Func<Container, long, bool>>(AccessTools.Method(typeof(Container), "CheckAccess"));
    internal static string[] SortModes = { "Category", "Name", "Weight" };

    internal static bool Locked(int x, int y)
    {
        Sync();
        // A slot is stored as y * 128 + x, so x must stay below 128; for example (3, 2) becomes
        // 259.
        return Locks.Contains(y * 128 + x) || Azu.Favourite(Player.m_localPlayer?.GetInventory(), x, y);
    }

    internal static bool LockedItem(ItemDrop.ItemData it)
    {
        var player = Player.m_localPlayer;
        return it != null && player != null && player.GetInventory().ContainsItem(it) && Locked(it.m_gridPos.x, it.m_gridPos.y);
    }

    private static void Sync()
    {
        var player = Player.m_localPlayer;
        // Locks are reloaded only when the local player object changes, so switching characters
        // never carries the previous character's locks over.
        if (player == _locksFor) return;
        _locksFor = player;
        Locks.Clear();
        // Saved text is a comma list of "x.y" pairs; malformed pairs are skipped without error.
        if (player == null || !player.m_customData.TryGetValue(LockKey, out var saved)) return;
        foreach (var pair in saved.Split(','))
        {
            var parts = pair.Split('.');
            if (parts.Length == 2 && int.TryParse(parts[0], out var x) && int.TryParse(parts[1], out var y))
                Locks.Add(y * 128 + x);
        }
    }

    internal static void ToggleLock(int x, int y)
    {
        Sync();
        var player = Player.m_localPlayer;
        if (player == null) return;
        var key = y * 128 + x;
        // Remove returning false means the slot was unlocked, so it is added; the set is then
        // written back so it persists.
        if (!Locks.Remove(key)) Locks.Add(key);
        player.m_customData[LockKey] = string.Join(",", Locks.Select(v => (v % 128) + "." + (v / 128)));
    }

    /// <summary>
    /// Row 0 is the hotbar and is left out unless hotbar is true; special rows and locked slots are
    /// never free.
    /// </summary>
    private static bool Free(Inventory inv, ItemDrop.ItemData it, bool hotbar = false) =>
        it != null && !it.m_equipped && (hotbar || it.m_gridPos.y >= 1)
        && it.m_gridPos.y < SpecialRows.Start && !Locked(it.m_gridPos.x, it.m_gridPos.y);

    private static List<Container> Nearby(Player p)
    {
        var list = new List<Container>();
        var range = Cfg.StackRange.Value;
        foreach (var chest in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
        {
            if (chest == null || chest.GetInventory() == null) continue;
            // Distance is compared squared to avoid a square root; a range of 5 allows
            // sqrMagnitude up to 25.
            if ((chest.transform.position - p.transform.position).sqrMagnitude > range * range) continue;
            var view = NView(chest);
            if (view == null || !view.IsValid() || !Access(chest, p.GetPlayerID()) || !Stock.Ward(chest)
                || chest.GetComponentInParent<Ship>() != null || chest.GetComponentInParent<Vagon>() != null) continue;
            // A chest owned by someone else is skipped while in use; otherwise ownership is taken
            // so this client may change its contents.
            if (!view.IsOwner())
            {
                if (chest.IsInUse()) continue;
                view.ClaimOwnership();
            }
            list.Add(chest);
        }
        return list;
    }

    private static int Move(Inventory from, Inventory to, List<ItemDrop.ItemData> items)
    {
        var moved = 0;
        foreach (var item in items)
        {
            // An item is removed from the source only after the target accepted it, so an item the
            // target cannot take stays where it was.
            if (!to.AddItem(item)) continue;
            from.RemoveItem(item);
            moved++;
        }
        return moved;
    }

    internal static int ToChests(Player p)
    {
        var inv = p.GetInventory();
        var moved = 0;
        // Chests with an assignment sort first (key 0), so assigned chests get first pick.
        foreach (var chest in Nearby(p).OrderBy(x => ChestAssign.Of(x).Length <= 0 ? 1 : 0))
        {
            var names = new HashSet<string>(chest.GetInventory().GetAllItems().Select(i => i.m_shared.m_name));
            var shared = ChestAssign.SharedName(chest);
            if (shared != null) names.Add(shared);
            moved += Move(inv, chest.GetInventory(), inv.GetAllItems()
                .Where(i => Free(inv, i) && names.Contains(i.m_shared.m_name) && ChestAssign.Allows(chest, i)).ToList());
        }
        return moved;
    }

    internal static int Restock(Player p)
    {
        var inv = p.GetInventory();
        var moved = 0;
        // Only stackable kinds are restocked, so single gear such as tools is never pulled from
        // chests.
        var mine = new HashSet<string>(inv.GetAllItems().Where(i => i.m_shared.m_maxStackSize > 1).Select(i => i.m_shared.m_name));
        foreach (var chest in Nearby(p))
            moved += Move(chest.GetInventory(), inv, chest.GetInventory().GetAllItems().Where(i => mine.Contains(i.m_shared.m_name)).ToList());
        return moved;
    }

    internal static bool Merge(Player p)
    {
        var inv = p.GetInventory();
        var changed = false;
        var items = inv.GetAllItems().Where(i => Free(inv, i, true) && i.m_shared.m_maxStackSize > 1).ToList();
        for (var t = 0; t < items.Count; t++)
        {
            // The inner loop stops once the target is full or was emptied and set to null as a
            // source. Only later stacks are sources: an earlier one already took what it could,
            // so pulling from it again would only swap the partial stack back and forth.
            for (var s = t + 1; s < items.Count && items[t] != null && items[t].m_stack < items[t].m_shared.m_maxStackSize; s++)
            {
                var target = items[t];
                var source = items[s];
                if (t == s || source == null || source.m_shared.m_name != target.m_shared.m_name
                    || source.m_quality != target.m_quality || source.m_worldLevel != target.m_worldLevel) continue;
                var n = Mathf.Min(target.m_shared.m_maxStackSize - target.m_stack, source.m_stack);
                target.m_stack += n;
                source.m_stack -= n;
                changed |= n > 0;
                if (source.m_stack <= 0)
                {
                    inv.RemoveItem(source);
                    // A spent source is nulled in the list rather than removed, so the indices
                    // stay valid for both loops.
                    items[s] = null;
                }
            }
        }
        return changed;
    }

    internal static void Sort(Player p)
    {
        Merge(p);
        var inv = p.GetInventory();
        // The hotbar is merged but not laid out: Merge passes hotbar true, while this list does
        // not.
        var items = inv.GetAllItems().Where(i => Free(inv, i)).ToList();
        var slots = new List<Vector2i>();
        for (var y = 1; y < SpecialRows.Start; y++)
        {
            for (var x = 0; x < inv.GetWidth(); x++)
            {
                if (Locked(x, y)) continue;
                var at = inv.GetItemAt(x, y);
                // Slots held by a non-free item, such as an equipped one, are not offered, so such
                // items keep their place.
                if (at == null || items.Contains(at)) slots.Add(new Vector2i(x, y));
            }
        }

        IOrderedEnumerable<ItemDrop.ItemData> order = SortMode switch
        {
            1 => items.OrderBy(i => Localization.instance.Localize(i.m_shared.m_name)),
            2 => items.OrderByDescending(i => i.GetWeight(-1)),
            _ => items.OrderBy(Kind).ThenBy(i => Localization.instance.Localize(i.m_shared.m_name)),
        };
        var n = 0;
        foreach (var item in order) item.m_gridPos = slots[n++];
        // Changed is called by reflection so the game refreshes the grid and saves after positions
        // are set directly.
        AccessTools.Method(typeof(Inventory), "Changed").Invoke(inv, new object[] { false, false });
    }

    private static int Kind(ItemDrop.ItemData i)
    {
        switch (i.m_shared.m_itemType)
        {
            case ItemType.OneHandedWeapon:
            case ItemType.TwoHandedWeapon:
            case ItemType.TwoHandedWeaponLeft:
            case ItemType.Bow:
            case ItemType.Shield:
            case ItemType.Ammo:
                return 0;
            case ItemType.Helmet:
            case ItemType.Chest:
            case ItemType.Legs:
            case ItemType.Hands:
            case ItemType.Shoulder:
            case ItemType.Utility:
            case ItemType.Trinket:
                return 1;
            case ItemType.Tool:
            case ItemType.Torch:
                return 2;
            case ItemType.Consumable:
                return 3;
            default:
                return 4;
        }
    }

    internal static void Say(string s)
    {
        MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, s, 0, null, false, true);
    }
}
