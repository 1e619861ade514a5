/*
 * Restores worn gear after a death and opens the player's own tombstone on contact. MarkWorn tags
 * equipped items with a custom-data key as the tombstone is created; when a take-all from a
 * tombstone is granted, Reequip strips that key from every tagged item and puts the wanted ones
 * back on. Tick polls around the player, at most twice a second, and opens the first own tombstone
 * it finds. The two instant patches replace the queued equip and unequip of the local player with
 * immediate calls.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PriteVel;

// Returning from a grave: the gear worn at death is marked as the tombstone is made, and
// once the local player has taken everything back out of their tombstone the marked
// pieces are put back on. Walking into one's own tombstone opens it.
[HarmonyPatch]
internal static class Graves
{
    internal const string Mark = "elrivia.eq";
    private static float _next;
    private static readonly AccessTools.FieldRef<Character, float> SwimTimer = AccessTools.FieldRefAccess<Character, float>("m_swimTimer");
    /// <summary>
    /// Reused buffer for overlap queries; contacts beyond 32 in one query are not seen.
    /// </summary>
    private static readonly Collider[] _hits = new Collider[32];

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Player), "CreateTombStone")]
    private static void MarkWorn(Player __instance)
    {
        if (__instance != Player.m_localPlayer) return;
        foreach (var item in __instance.GetInventory().GetAllItems())
        {
            // Clearing the key on unequipped items drops any tag left from an earlier death, so
            // only this death's gear is restored.
            if (item.m_equipped) item.m_customData[Mark] = "1";
            else item.m_customData.Remove(Mark);
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Container), "RPC_TakeAllResponse")]
    private static void Reequip(Container __instance, bool granted)
    {
        var player = Player.m_localPlayer;
        if (!granted || player == null || __instance.GetComponent<TombStone>() == null) return;

        var swim = SwimTimer(player);
        // The original value is put back in finally, so it is restored even if something in the
        // loop throws.
        SwimTimer(player) = 999f;
        try
        {
            foreach (var item in player.GetInventory().GetAllItems().Where(i => i.m_customData.ContainsKey(Mark)).ToList())
            {
                item.m_customData.Remove(Mark);
                // The tag is removed before any check, so items skipped here are not retried on a
                // later take-all.
                if (!Cfg.GraveReequip.Value || !Wanted(item) || player.IsItemEquiped(item)) continue;
                try
                {
                    player.EquipItem(item, false);
                }
                catch (Exception e)
                {
                    Log.Warn("grave: putting " + item.m_shared.m_name + " back on failed (" + e.Message + "); left in the bag");
                }
            }
        }
        finally
        {
            SwimTimer(player) = swim;
        }
        ModSlots.Restore(player);
    }

    private static bool Wanted(ItemDrop.ItemData it)
    {
        var what = Cfg.GraveReequipWhat.Value;
        if (what == Cfg.Regear.All) return true;
        switch (it.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Helmet:
            case ItemDrop.ItemData.ItemType.Chest:
            case ItemDrop.ItemData.ItemType.Legs:
            case ItemDrop.ItemData.ItemType.Hands:
            case ItemDrop.ItemData.ItemType.Shoulder:
            case ItemDrop.ItemData.ItemType.Utility:
            case ItemDrop.ItemData.ItemType.Trinket:
                return true;
        }
        // Any non-armour item, a bow or a consumable included, counts only under ArmourAndWeapons.
        return what == Cfg.Regear.ArmourAndWeapons;
    }

    private static bool Mine(TombStone t)
    {
        var view = t.GetComponent<ZNetView>();
        // A tombstone is mine when its stored owner id matches the local profile's player id; an
        // invalid view counts as not mine.
        return view != null && view.IsValid() && Game.instance != null
            && view.GetZDO().GetLong(ZDOVars.s_owner, 0L) == Game.instance.GetPlayerProfile().GetPlayerID();
    }

    internal static void Tick()
    {
        if (!Cfg.GraveTouch.Value || Time.time < _next) return;
        _next = Time.time + 0.5f;
        var player = Player.m_localPlayer;
        if (player == null || player.IsDead() || player.InPlaceMode() || InventoryGui.IsVisible()) return;

        // The sphere has radius 1.6 and is centred half a unit above the player's position.
        var count = Physics.OverlapSphereNonAlloc(player.transform.position + Vector3.up * 0.5f, 1.6f, _hits);
        for (var i = 0; i < count; i++)
        {
            var tomb = _hits[i] != null ? _hits[i].GetComponentInParent<TombStone>() : null;
            if (tomb == null || !Mine(tomb)) continue;
            tomb.Interact(player, false, false);
            // After a tombstone is opened, the next scan waits 1.5 seconds instead of 0.5.
            _next = Time.time + 1.5f;
            return;
        }
    }
}

/// <summary>Equipping skips the queued action and happens at once.</summary>
[HarmonyPatch(typeof(Player), "QueueEquipAction")]
internal static class InstantEquipPatch
{
    private static bool Prefix(Player __instance, ItemDrop.ItemData item)
    {
        if (item == null || __instance != Player.m_localPlayer || !Cfg.InstantEquip.Value) return true;
        // Returning false skips the game's queue entirely; null items, other players or the
        // setting turned off fall through to it.
        __instance.EquipItem(item, true);
        return false;
    }
}

/// <summary>Unequipping skips the queued action and happens at once.</summary>
[HarmonyPatch(typeof(Player), "QueueUnequipAction")]
internal static class InstantUnequipPatch
{
    private static bool Prefix(Player __instance, ItemDrop.ItemData item)
    {
        if (item == null || __instance != Player.m_localPlayer || !Cfg.InstantEquip.Value) return true;
        __instance.UnequipItem(item, true);
        return false;
    }
}
