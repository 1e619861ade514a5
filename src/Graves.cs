using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PriteVel;
using UnityEngine;

namespace PriteVel;

/// <summary>Keep what was worn at death: the items worn when the grave is made are marked, and taking
/// all from the grave puts them straight back on.</summary>
[HarmonyPatch]
internal static class Graves
{
    /// <summary>Marks the items that were worn when the local player's grave was made.</summary>
    internal const string Mark = "elrivia.eq";

    // The next time the area around the player is looked at for its grave.
    static float _next;

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Player), "CreateTombStone")]
    static void MarkWorn(Player __instance)
    {
        // Only the local player's gear is marked.
        if (__instance != Player.m_localPlayer)
            return;
        foreach (ItemDrop.ItemData it in __instance.GetInventory().GetAllItems())
            if (it.m_equipped)
                it.m_customData[Mark] = "1";
            else
                it.m_customData.Remove(Mark);
    }

    // After taking all from a grave, the marked items go back on.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Container), "RPC_TakeAllResponse")]
    static void Reequip(Container __instance, bool granted)
    {
        Player p = Player.m_localPlayer;
        // Only a granted take-all from a tombstone counts; other containers are left alone.
        if (!granted || p == null || __instance.GetComponent<TombStone>() == null)
            return;
        // The swim timer is held high while things are put back on, and restored afterwards.
        float hold = SwimTimer(p);
        SwimTimer(p) = 999f;
        // The finally puts the timer back even if equipping throws.
        try
        {
            // The marked items are copied to a list before equipping starts.
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems().Where(i => i.m_customData.ContainsKey(Mark)).ToList())
            {
                // The mark goes before any check, so a skipped item never carries it to a later
                // grave.
                it.m_customData.Remove(Mark);
                if (!Cfg.GraveReequip.Value || !Wanted(it) || p.IsItemEquiped(it))
                    continue;
                // No equip effects while gear goes back on.
                try { p.EquipItem(it, false); }
                catch (System.Exception e) { Log.Warn("grave: putting " + it.m_shared.m_name + " back on failed (" + e.Message + "); left in the bag"); }
            }
        }
        finally { SwimTimer(p) = hold; }
        // Runs after every granted grave take-all, whether or not anything went back on.
        ModSlots.Restore(p);
    }

    static bool Wanted(ItemDrop.ItemData it)
    {
        Cfg.Regear what = Cfg.GraveReequipWhat.Value;
        if (what == Cfg.Regear.Everything)
            return true;
        var t = it.m_shared.m_itemType;
        // Armour pieces, utility and trinkets always count; any other item only under
        // ArmourAndWeapons.
        return t is ItemDrop.ItemData.ItemType.Helmet or ItemDrop.ItemData.ItemType.Chest
            or ItemDrop.ItemData.ItemType.Legs or ItemDrop.ItemData.ItemType.Hands
            or ItemDrop.ItemData.ItemType.Shoulder or ItemDrop.ItemData.ItemType.Utility
            or ItemDrop.ItemData.ItemType.Trinket
            ? true
            : what == Cfg.Regear.ArmourAndWeapons;
    }

    static bool Mine(TombStone t)
    {
        ZNetView nv = t.GetComponent<ZNetView>();
        // The grave's owner must match the current profile's player ID; a grave with no owner
        // reads 0.
        return nv != null && nv.IsValid() && Game.instance != null && nv.GetZDO().GetLong(ZDOVars.s_owner, 0) == Game.instance.GetPlayerProfile().GetPlayerID();
    }

    /// <summary>Open the player's own grave when the player walks up to it.</summary>
    internal static void Tick()
    {
        if (!Cfg.GraveTouch.Value || Time.time < _next)
            return;
        _next = Time.time + 0.5f;
        Player p = Player.m_localPlayer;
        if (p == null || p.IsDead() || p.InPlaceMode() || InventoryGui.IsVisible())
            return;
        // A 1.6-unit sphere half a unit above the feet; past 32 colliders, the rest go unseen.
        int n = Physics.OverlapSphereNonAlloc(p.transform.position + Vector3.up * 0.5f, 1.6f, _hits);
        for (int i = 0; i < n; i++)
        {
            // The collider can sit on a child of the tombstone.
            var t = _hits[i] != null ? _hits[i].GetComponentInParent<TombStone>() : null;
            if (t == null || !Mine(t)) continue;
            // Only the first of the player's own graves found is opened.
            t.Interact(p, false, false);
            _next = Time.time + 1.5f; // a longer wait before the next look
            return;
        }
    }

    static readonly AccessTools.FieldRef<Character, float> SwimTimer = AccessTools.FieldRefAccess<Character, float>("m_swimTimer");
    static readonly Collider[] _hits = new Collider[32];
}

/// <summary>Equip and unequip at once, without the queued action.</summary>
[HarmonyPatch(typeof(Player), "QueueEquipAction")]
internal static class InstantEquipPatch
{
    static bool Prefix(Player __instance, ItemDrop.ItemData item)
    {
        // Other players, null items and the setting off fall through to the queued action.
        if (item == null || __instance != Player.m_localPlayer || !Cfg.InstantEquip.Value)
            return true;
        __instance.EquipItem(item, triggerEquipEffects: true);
        // False skips the queued action, since the item is already equipped.
        return false;
    }
}

[HarmonyPatch(typeof(Player), "QueueUnequipAction")]
internal static class InstantUnequipPatch
{
    static bool Prefix(Player __instance, ItemDrop.ItemData item)
    {
        if (item == null || __instance != Player.m_localPlayer || !Cfg.InstantEquip.Value)
            return true;
        // False skips the queued action, since the item is already unequipped.
        __instance.UnequipItem(item, triggerEquipEffects: true);
        return false;
    }
}
