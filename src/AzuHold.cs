using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace PriteVel
{
    /// <summary>
    /// The hold: an 8x8 pocket kept in the character's custom data, where items go
    /// that do not fit in the bag. Tick moves them back into free bag cells as
    /// room appears.
    /// </summary>
    internal static class AzuHold
    {
        internal const string Key = "elrivia.hold";
        internal const string AzuLayout = "AzuEPI.SlotLayout";

        static Inventory _hold;
        static Player _for;
        static float _next;

        internal static Inventory For(Player p)
        {
            if (p == null) return null;
            // One hold is cached for one player; asking for another player rebuilds it and drops
            // the previous one unsaved.
            if (_for == p && _hold != null) return _hold;
            _for = p;
            _hold = new Inventory("ElriviaHold", null, 8, 8);
            // A saved hold that cannot be read is left untouched in the save;
            // the hold is unavailable then.
            if (p.m_customData.TryGetValue(Key, out var h) && h.Length > 0)
                try { _hold.Load(new ZPackage(h)); }
                catch (Exception e)
                {
                    Log.Warn("hold: the saved hold could not be read, left as it is: " + e.Message);
                    // Both are cleared so the next ask tries loading again; the unreadable data
                    // stays in m_customData.
                    _hold = null; _for = null;
                    return null;
                }
            return _hold;
        }

        internal static void Save(Player p)
        {
            if (p == null || p != _for || _hold == null) return;
            // An empty hold leaves no key in the save.
            if (_hold.NrOfItems() == 0) { p.m_customData.Remove(Key); return; }
            var pkg = new ZPackage();
            _hold.Save(pkg);
            p.m_customData[Key] = Convert.ToBase64String(pkg.GetArray());
        }

        /// <summary>Characters already migrated in this run.</summary>
        static readonly HashSet<long> _done = new();

        /// <summary>
        /// First load of a character with AzuEPI: our slot tags are removed, items
        /// past the normal rows move into free bag cells, our own extra-slot items
        /// move into the bag, and what does not fit goes into the hold.
        /// </summary>
        /// <param name="rows">The number of normal bag rows the save was written with.</param>
        internal static void Migrate(Player p, int rows)
        {
            // Runs at most once per character ID per run, even if the load is repeated.
            if (!Azu.Drives || p == null || !_done.Add(p.GetPlayerID())) return;
            var bag = p.GetInventory();
            int tags = 0, moved = 0, held = 0;
            foreach (var it in bag.GetAllItems())
                if (it.m_customData.Remove("elrivia.slot")) tags++;
            // Only a save AzuEPI has not written to yet is migrated.
            bool fresh = !p.m_customData.Keys.Any(k => k.StartsWith("AzuEPI"));
            if (fresh)
            {
                // Items past the normal rows, equipped ones first, move into free
                // bag cells; what does not fit goes to the hold.
                foreach (var it in bag.GetAllItems().Where(i => i.m_gridPos.y >= rows).ToArray()
                             .OrderBy(i => !i.m_equipped ? 1 : 0))
                {
                    var f = Free(bag, rows);
                    // An equipped item with nowhere free makes way: a plain bag
                    // item goes to the hold instead.
                    if (f.x < 0 && it.m_equipped && MakeWay(p, bag, rows) is var w && w.x >= 0)
                    { f = w; held++; }
                    // The item already sits in this bag, so moving it only needs a new grid
                    // position.
                    if (f.x >= 0) { it.m_gridPos = f; moved++; continue; }
                    if (Hold(p, it)) { bag.RemoveItem(it); held++; }
                }
                var mods = ModSlots.For(p);
                if (mods != null)
                {
                    // Our own extra slots move into the bag; utilities stay equipped.
                    foreach (var it in mods.GetAllItems().Where(i => i.m_gridPos.y == 0).OrderBy(i => i.m_gridPos.x).ToArray())
                    {
                        bool util = Array.IndexOf(ModSlots.Utility, it.m_shared.m_name) >= 0;
                        var f = Free(bag, rows);
                        if (f.x < 0 && util && MakeWay(p, bag, rows) is var w && w.x >= 0) { f = w; held++; }
                        // Set before AddItem so a utility lands already equipped; reset below if
                        // it ends up in the hold.
                        it.m_equipped = util;
                        if (f.x >= 0 && bag.AddItem(it, f)) { mods.RemoveItem(it); moved++; }
                        else { it.m_equipped = false; if (Hold(p, it)) { mods.RemoveItem(it); held++; } }
                    }
                }
            }
            if (tags + moved + held > 0)
                Log.Info($"AzuEPI: first load of this character with it: {tags} save tag(s) removed, " +
                         $"{moved} item(s) moved into the bag, {held} into the hold");
        }

        /// <summary>A swappable item out of a true bag row into the hold, freeing its cell ((-1,-1) if there is none, or no hold).</summary>
        static Vector2i MakeWay(Player p, Inventory inv, int rows)
        {
            // Row 0 and locked cells are never cleared; the last free-standing item, bottom-right
            // first, is the one pushed out.
            var it = inv.GetAllItems().Where(i => !i.m_equipped && i.m_gridPos.y >= 1 && i.m_gridPos.y < rows &&
                                                  !InvActions.Locked(i.m_gridPos.x, i.m_gridPos.y))
                .OrderByDescending(i => i.m_gridPos.y).ThenByDescending(i => i.m_gridPos.x).FirstOrDefault();
            if (it == null) return new Vector2i(-1, -1);
            var at = it.m_gridPos;
            // The item is only removed from the bag after the hold has taken it, so a full or
            // missing hold loses nothing.
            if (!Hold(p, it)) return new Vector2i(-1, -1);
            inv.RemoveItem(it);
            return at;
        }
        internal static bool Hold(Player p, ItemDrop.ItemData it)
        {
            var h = For(p);
            if (h == null) return false;
            // Items in the hold are never equipped.
            it.m_equipped = false;
            return h.AddItem(it);
        }
        internal static Vector2i Free(Inventory inv, int rows)
        {
            for (int k = 1; k <= rows; k++)
            {
                // Rows are scanned 1..rows-1 and row 0 last: with rows 4 the order is 1, 2, 3, 0.
                int y = k % rows;
                for (int x = 0; x < inv.GetWidth(); x++)
                    if (inv.GetItemAt(x, y) == null && !InvActions.Locked(x, y)) return new Vector2i(x, y);
            }
            return new Vector2i(-1, -1);
        }

        /// <summary>Every two seconds: what the hold keeps goes back into free bag cells, with a reminder now and then for what is left.</summary>
        internal static void Tick()
        {
            var p = Player.m_localPlayer;
            if (p == null || Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 2f;
            var h = For(p);
            if (h == null || h.NrOfItems() == 0) return;
            var bag = p.GetInventory();
            // Row 0 is filled last.
            int rows = Azu.Drives ? Azu.NormalRows : SpecialRows.Start;
            foreach (var it in h.GetAllItems().ToArray())
            {
                var f = Free(bag, rows);
                // No free cell is left for any item, so the rest wait for the next tick.
                if (f.x < 0) break;
                if (bag.AddItem(it, f)) h.RemoveItem(it);
            }
            int left = h.NrOfItems();
            // The reminder shows at most once every 120 s while items are left.
            if (left > 0 && Time.unscaledTime - _said > 120f)
            {
                _said = Time.unscaledTime;
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft,
                    $"{left} item(s) wait in PriteVel's hold: make room in your bag and they come back");
            }
        }
        static float _said;

        internal static void Remove()
        {
            var p = Player.m_localPlayer;
            // The hold is written back only for the player it belongs to before the cache is
            // dropped.
            if (p != null && p == _for) Save(p);
            _hold = null; _for = null;
        }
    }

    /// <summary>Before AzuEPI: migrates the local player's bag on its first load with it.</summary>
    [HarmonyPatch(typeof(Player), "EquipInventoryItems")]
    static class AzuMigratePatch
    {
        /// <summary>
        /// Runs ahead of AzuEPI so the bag is migrated before AzuEPI sees this character's items.
        /// </summary>
        [HarmonyPriority(800), HarmonyBefore(Azu.Guid)]
        static void Prefix(Player __instance)
        {
            if (__instance != Player.m_localPlayer || !Azu.Drives) return;
            int rows = 4;
            if (__instance.TryGetUniqueKeyValue("invrows", out var r) && int.TryParse(r, out var ra)) rows = ra;
            // The saved row count is kept within 1..9 before AzuEPI's extra rows are added; with
            // no saved value the vanilla 4 is used.
            AzuHold.Migrate(__instance, Mathf.Clamp(rows, 1, 9) + Azu.ExtraRows);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Save))]
    static class AzuHoldSavePatch
    {
        static void Prefix(Player __instance)
        {
            // Written into custom data just before the player save so the hold is saved with it.
            if (__instance == Player.m_localPlayer) AzuHold.Save(__instance);
        }
    }
}
