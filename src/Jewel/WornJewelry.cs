using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PriteVel.Jewel;

/// A ring or amulet put on the manager's way moves into the character menu instead of the line
/// at the bottom of the inventory. The game keeps exactly one list of equipped gear, so rather
/// than adding a second list we shrink theirs: the item leaves the inventory when it is put on,
/// and a storage that is saved and loaded with the player is added to what the inventory reports
/// as equipped, so every place that asks what is being worn finds it.
internal static class WornJewelry
{
    // --------------------------------------------------------------- the storage

    static readonly AccessTools.FieldRef<Inventory, List<ItemDrop.ItemData>> Items = AccessTools.FieldRefAccess<Inventory, List<ItemDrop.ItemData>>("m_inventory");
    static readonly AccessTools.FieldRef<Inventory, float> TotalWeight = AccessTools.FieldRefAccess<Inventory, float>("m_totalWeight");
    static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DraggedItem = AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");

    // The custom data is how anything saving beside the game puts its state in the one save file.
    static readonly AccessTools.FieldRef<Player, Dictionary<string, string>> CustomData = AccessTools.FieldRefAccess<Player, Dictionary<string, string>>("m_customData");

    /// <summary>
    /// Saves carry this key, so changing it leaves jewelry already saved unread.
    /// </summary>
    const string SaveKey = "JewelcraftingElriviaPatch.worn";
    const string HarmonyId = "elrivia.ui.jewelcrafting.worn";
    const string StorageName = "Worn jewelry";
    /// <summary>
    /// Two by one gives room for exactly two items; a third fails to go in, and Stow then leaves it
    /// in the inventory.
    /// </summary>
    const int StorageWidth = 2, StorageHeight = 1;
    const string InventoryFull = "$inventory_full";
    const float DropDistance = 1f, DropHeight = 1f;

    static Action<InventoryGui, ItemDrop.ItemData, Inventory, int> setupDrag;

    static Player owner;
    static Inventory storage;

    // Gear taken off while another piece is being put on, held until that changeover finishes so a
    // ring can swap over for another without the one being removed landing in the inventory first.
    static readonly List<ItemDrop.ItemData> waiting = new List<ItemDrop.ItemData>();

    // Set while a saved item is put back on during load; that equip is the game restoring, not the
    // manager choosing, so it must not be diverted to the menu the way a live put-on is.
    static Player restoring;
    static bool equippingJewelry;

    static bool patched;

    // -------------------------------------------------------------- patching

    internal static bool Setup()
    {
        // Setup can be called again; once the patches are in, it reports success without patching
        // twice.
        if (patched) return true;
        var drag = AccessTools.Method(typeof(InventoryGui), "SetupDragItem", new[] { typeof(ItemDrop.ItemData), typeof(Inventory), typeof(int) });
        var equip = AccessTools.Method(typeof(Humanoid), nameof(Humanoid.EquipItem));
        var unequip = AccessTools.Method(typeof(Humanoid), nameof(Humanoid.UnequipItem));
        var equipped = AccessTools.Method(typeof(Inventory), nameof(Inventory.GetEquippedItems));
        var weight = AccessTools.Method(typeof(Inventory), "UpdateTotalWeight");
        var save = AccessTools.Method(typeof(Player), nameof(Player.Save));
        var load = AccessTools.Method(typeof(Player), nameof(Player.Load));
        var tombstone = AccessTools.Method(typeof(Player), "CreateTombStone");
        var unequipAll = AccessTools.Method(typeof(Humanoid), nameof(Humanoid.UnequipAllItems));
        // All or nothing: if any one method is missing, none is patched, so the storage is never
        // half wired.
        if (drag == null || equip == null || unequip == null || equipped == null || weight == null
            || save == null || load == null || tombstone == null || unequipAll == null) return false;

        // The game's own drag setup, called by hand to start or end a drag.
        setupDrag = AccessTools.MethodDelegate<Action<InventoryGui, ItemDrop.ItemData, Inventory, int>>(drag, null, true);

        var harmony = new Harmony(HarmonyId);
        // Postfixes at priority 0 run after postfixes at Harmony's default 400, so other mods see
        // the item still in the inventory before it is stowed.
        harmony.Patch(equip, prefix: Hook(nameof(BeforeEquip)), postfix: Hook(nameof(AfterEquip), 0));
        harmony.Patch(unequip, postfix: Hook(nameof(AfterUnequip), 0));
        harmony.Patch(equipped, postfix: Hook(nameof(AddWornToEquipped)));
        harmony.Patch(weight, postfix: Hook(nameof(AddWornWeight)));
        harmony.Patch(save, prefix: Hook(nameof(BeforeSave)));
        harmony.Patch(load, postfix: Hook(nameof(AfterLoad)));
        harmony.Patch(tombstone, prefix: Hook(nameof(BeforeGrave)));
        harmony.Patch(unequipAll, postfix: Hook(nameof(AfterUnequipAll), 0));
        patched = true;
        return true;
    }

    static HarmonyMethod Hook(string name, int priority = 400)
    {
        return new HarmonyMethod(typeof(WornJewelry), name) { priority = priority };
    }

    static Inventory StorageFor(Player player)
    {
        // One storage per player: a different player gets a fresh, empty one, and the waiting list
        // is dropped with the old one.
        if (owner != player || storage == null)
        {
            owner = player;
            storage = new Inventory(StorageName, null, StorageWidth, StorageHeight);
            waiting.Clear();
        }
        return storage;
    }

    static bool IsOurs(Player player) { return player != null && owner == player && storage != null; }

    static bool Tracks(Humanoid wearer, out Player player)
    {
        player = wearer as Player;
        // Only the local player, or the player whose save is being restored, and only while the
        // slots are managed.
        return player != null && (player == Player.m_localPlayer || player == restoring) && JewelSlots.Managing;
    }

    // ------------------------------------------------------- putting it on

    /// A click on a slot of the manager's card. The game treats that card as any other inventory,
    /// so the drag and the put-on are driven by hand the way the game itself would have done them.
    internal static void Click(string slot, Func<string, ItemDrop.ItemData, string> refusal)
    {
        var player = Player.m_localPlayer;
        var gui = InventoryGui.instance;
        if (player == null || gui == null || !InventoryGui.IsVisible() || setupDrag == null) return;

        var carried = DraggedItem(gui);
        if (carried != null)
        {
            PutOn(player, gui, slot, carried, refusal);
            return;
        }
        TakeOff(player, gui, slot);
    }

    static void PutOn(Player player, InventoryGui gui, string slot, ItemDrop.ItemData item, Func<string, ItemDrop.ItemData, string> refusal)
    {
        if (!JewelSlots.Fits(slot, item))
        {
            player.Message(MessageHud.MessageType.Center, refusal(slot, item));
            return;
        }
        // The order matters: the item must be carried, the equip must succeed, and it must end up
        // in a jewelry slot.
        if (!player.GetInventory().ContainsItem(item) || !player.EquipItem(item) || !JewelSlots.IsWorn(player, item))
        {
            Log.Warn("The game wouldn't put " + item.m_shared.m_name + " on.");
            player.Message(MessageHud.MessageType.Center, refusal(slot, item));
            return;
        }
        // The drag has to end or the item keeps following the cursor with nothing to show for it.
        setupDrag(gui, null, null, 1);
    }

    static void TakeOff(Player player, InventoryGui gui, string slot)
    {
        var worn = JewelSlots.WornIn(player, slot);
        if (worn == null) return;
        var inventory = player.GetInventory();
        // Checked before unequipping, so a removal never ends on the ground just because the
        // inventory was full.
        if (!inventory.HaveEmptySlot())
        {
            player.Message(MessageHud.MessageType.Center, InventoryFull);
            return;
        }
        player.UnequipItem(worn);
        // Only if it landed in the inventory; GiveBack may have dropped it instead.
        if (inventory.ContainsItem(worn)) setupDrag(gui, worn, inventory, worn.m_stack);
    }

    // --------------------------------------------------------- equipping

    static void BeforeEquip(Humanoid __instance, ItemDrop.ItemData __0)
    {
        // Set in the prefix so any unequip the equip triggers knows a changeover is under way.
        equippingJewelry = Tracks(__instance, out _) && JewelSlots.IsJewelry(__0);
    }

    static void AfterEquip(Humanoid __instance, ItemDrop.ItemData __0, bool __result)
    {
        var changeover = equippingJewelry;
        // Cleared first, even when the wearer isn't tracked, so no later equip sees a stale flag.
        equippingJewelry = false;
        if (!Tracks(__instance, out var player)) return;

        if (__result && JewelSlots.IsWorn(player, __0)) Stow(player, __0);
        // After Stow: the slot the new piece freed is what the piece it replaced comes back into.
        if (changeover) ReturnWaiting(player);
    }

    static void Stow(Player player, ItemDrop.ItemData item)
    {
        var inventory = player.GetInventory();
        if (!inventory.ContainsItem(item)) return;
        // Stored first and removed only once stored, so on failure the item stays in the inventory
        // and is never in neither.
        if (!StorageFor(player).AddItem(item)) return;
        inventory.RemoveItem(item);
    }

    static void AfterUnequip(Humanoid __instance, ItemDrop.ItemData __0)
    {
        if (__0 == null || !(__instance is Player player) || !IsOurs(player)) return;
        // Still worn, or never stored here: not ours to hand back.
        if (JewelSlots.IsWorn(player, __0) || !storage.ContainsItem(__0)) return;

        storage.RemoveItem(__0);
        __0.m_equipped = false;

        // During a changeover it waits until the new piece has left the inventory.
        if (equippingJewelry) waiting.Add(__0);
        else GiveBack(player, __0);
    }

    static void AfterUnequipAll(Humanoid __instance)
    {
        if (!(__instance is Player player) || !IsOurs(player)) return;
        // A copy, because items are removed from the storage inside the loop.
        foreach (var left in new List<ItemDrop.ItemData>(storage.GetAllItems()))
            if (!JewelSlots.IsWorn(player, left)) { storage.RemoveItem(left); left.m_equipped = false; GiveBack(player, left); }
    }

    static void ReturnWaiting(Player player)
    {
        foreach (var left in waiting) GiveBack(player, left);
        waiting.Clear();
    }

    /// What an item that could not be worn goes back as, so nothing taken off is lost for want of room.
    static void GiveBack(Player player, ItemDrop.ItemData item)
    {
        var inventory = player.GetInventory();
        // On a full inventory the item is dropped one unit in front and one above the player
        // rather than lost.
        if (inventory.HaveEmptySlot() && inventory.AddItem(item)) return;
        var body = player.transform;
        ItemDrop.DropItem(item, item.m_stack, body.position + body.forward * DropDistance + Vector3.up * DropHeight, body.rotation);
        player.Message(MessageHud.MessageType.TopLeft, InventoryFull);
    }

    // ----------------------------------------------- everything that asks

    /// Anything that asks what is equipped finds the jewelry too: the game's own refresh and any
    /// mod reading the same list.
    static void AddWornToEquipped(Inventory __instance, List<ItemDrop.ItemData> __result)
    {
        // Only the owner's own inventory; chests and other inventories are left as they are.
        if (!IsOurs(owner) || __instance != owner.GetInventory()) return;
        foreach (var item in storage.GetAllItems())
            if (JewelSlots.IsWorn(owner, item) && !__result.Contains(item)) __result.Add(item);
    }

    static void AddWornWeight(Inventory __instance)
    {
        if (!IsOurs(owner) || __instance != owner.GetInventory()) return;
        // Every stored item counts toward the player's weight, as it would if it were carried.
        foreach (var item in storage.GetAllItems()) TotalWeight(__instance) += item.GetWeight();
    }

    // -------------------------------------------------------------- keeping

    static void BeforeSave(Player __instance)
    {
        var fields = CustomData(__instance);
        if (fields == null || !IsOurs(__instance)) return;
        // An empty storage removes the key, so an old list is not loaded again.
        if (storage.NrOfItems() == 0) { fields.Remove(SaveKey); return; }
        var package = new ZPackage();
        storage.Save(package);
        // Custom data holds only strings, hence base64.
        fields[SaveKey] = package.GetBase64();
    }

    /// Writes itself back onto the player once their items are in: what fits goes back on, the rest
    /// is given back to the player, so a save is never lost to a ring that doesn't fit.
    static void AfterLoad(Player __instance)
    {
        var fields = CustomData(__instance);
        // No key means nothing to restore, and the storage is left untouched.
        if (fields == null || !fields.TryGetValue(SaveKey, out var data)) return;

        var saved = StorageFor(__instance);
        // Emptied first so loading twice does not double the items.
        saved.RemoveAll();
        saved.Load(new ZPackage(data));

        // Lets Tracks accept this player before it is the local one; the finally clears it even if
        // an equip throws.
        restoring = __instance;
        try
        {
            // A copy, because PutBackOn takes each item out of the storage.
            foreach (var item in new List<ItemDrop.ItemData>(saved.GetAllItems()))
                PutBackOn(__instance, item);
        }
        finally { restoring = null; }
    }

    static void PutBackOn(Player player, ItemDrop.ItemData item)
    {
        var inventory = player.GetInventory();
        // Off the storage for the moment; putting it on refills the storage through the patches.
        storage.RemoveItem(item);
        // Added straight to the item list, so no free slot is needed; a successful equip stows it
        // again.
        Items(inventory).Add(item);
        if (!JewelSlots.Managing || !player.EquipItem(item, triggerEquipEffects: false) || !JewelSlots.IsWorn(player, item))
        {
            // Taken out of the list before GiveBack so it is not in the inventory twice.
            Items(inventory).Remove(item);
            GiveBack(player, item);
        }
    }

    static void BeforeGrave(Player __instance)
    {
        if (!IsOurs(__instance)) return;
        // Moved into the inventory before the grave is made, so death returns them with the rest.
        foreach (var item in new List<ItemDrop.ItemData>(storage.GetAllItems()))
        {
            storage.RemoveItem(item);
            GiveBack(__instance, item);
        }
    }
}
