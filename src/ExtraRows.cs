using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PriteVel
{
    // Inventory rows of our own under Valheim's grid. Their items are saved inside the vanilla rows,
    // their own cell kept in custom data, so a character opened without the mod keeps them.
    internal static class ExtraRows
    {
        internal const string Tag = "elrivia.slot";
        internal static ConfigEntry<int> Extra;
        internal static int Base = 4;
        private static readonly AccessTools.FieldRef<Inventory, List<ItemDrop.ItemData>> Items =
            AccessTools.FieldRefAccess<Inventory, List<ItemDrop.ItemData>>("m_inventory");
        // Inventory.Changed is private.
        private static readonly Action<Inventory> Changed = inv =>
            AccessTools.Method(typeof(Inventory), "Changed").Invoke(inv, new object[] { false, false });

        internal static void Bind(ConfigFile cfg)
        {
            Extra = cfg.Bind("Inventory", "ExtraRows", 2, new ConfigDescription(
                "Rows PriteVel adds under Valheim's own inventory rows. Their items are saved inside the vanilla rows, so the character stays safe without the mod.",
                new AcceptableValueRange<int>(0, 4)));
            Extra.SettingChanged += OnExtraChanged;
        }

        internal static void Unbind()
        {
            if (Extra != null) Extra.SettingChanged -= OnExtraChanged;
            _applied = -1;
        }

        private static bool _busy;
        private static int _applied = -1;
        private static void OnExtraChanged(object _, EventArgs __)
        {
            var p = Player.m_localPlayer;
            // Ignored during its own rollback, before rows were first applied, with no change, or
            // when another host owns the grid.
            if (_busy || p == null || _applied < 0 || Extra.Value == _applied || SlotHost.Other) return;
            var inv = p.GetInventory();
            var oldTop = Base + _applied;
            var newTop = Base + Extra.Value;
            // Four rows sit below the extra rows; e.g. base 4 with 2 extra makes top 6 and total
            // 10.
            var oldTotal = oldTop + SpecialRows.Rows;
            var newTotal = newTop + SpecialRows.Rows;
            var moves = new List<(ItemDrop.ItemData item, Vector2i to)>();
            var stranded = new List<ItemDrop.ItemData>();
            foreach (var it in Items(inv))
            {
                int y = it.m_gridPos.y;
                // Items below the extra rows shift with them by the change in row count, keeping
                // their column.
                if (y >= oldTop && y < oldTotal) moves.Add((it, new Vector2i(it.m_gridPos.x, newTop + (y - oldTop))));
                else if (y >= newTop && y < oldTop) stranded.Add(it);
            }
            // Items in removed rows move to free cells in the rows that stay, and a removal
            // that cannot seat everything is refused rather than dropped on the floor.
            var taken = new HashSet<Vector2i>();
            // Cells already used in rows that stay are marked taken so stranded items never share
            // a cell.
            foreach (var it in Items(inv)) if (it.m_gridPos.y < newTop && it.m_gridPos.y < oldTop && !stranded.Contains(it)) taken.Add(it.m_gridPos);
            var seats = new List<Vector2i>();
            for (int d = 1; d <= newTop && seats.Count < stranded.Count; d++)
            {
                // Rows 1 up to the new top are filled first and row 0 last, as d equal to newTop
                // maps to row 0.
                int y = d < newTop ? d : 0;
                for (int x = 0; x < inv.GetWidth() && seats.Count < stranded.Count; x++)
                {
                    var c = new Vector2i(x, y);
                    if (taken.Contains(c) || InvActions.Locked(x, y)) continue;
                    seats.Add(c);
                }
            }
            if (seats.Count < stranded.Count)
            {
                int lost = stranded.Count - seats.Count;
                Log.Warn($"extra rows: {lost} item(s) in the rows to remove have no free cell; keeping {_applied} extra rows");
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                    $"Make room for {lost} more item(s) before removing rows", 0, Kit.Icon("box"));
                // The busy flag stops this reset from running the handler again.
                _busy = true; Extra.Value = _applied; _busy = false;
                return;
            }
            for (int i = 0; i < stranded.Count; i++) moves.Add((stranded[i], seats[i]));
            // Growing first keeps moved items inside the grid; the second call shrinks it when
            // rows were removed.
            if (newTotal > inv.GetHeight()) inv.SetHeight(newTotal);
            foreach (var (item, to) in moves) { item.m_gridPos = to; }
            inv.SetHeight(newTotal);
            InventoryGui.instance?.SetInventorySize(newTotal);
            _applied = Extra.Value;
            Changed(inv);
            Log.Info($"extra rows: now {_applied}; {moves.Count} item(s) moved with their rows");
        }

        // The character's own rows: the grid's height, or the count saved on this character.
        internal static void Apply()
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            // A host with its own slots keeps the grid to itself.
            if (SlotHost.Other) return;
            // Base is clamped to 1..9; a saved row count on the character overrides the grid
            // height.
            Base = Mathf.Clamp(p.GetInventory().GetHeight(), 1, 9);
            if (p.TryGetUniqueKeyValue("invrows", out var txt) && int.TryParse(txt, out var n))
                Base = Mathf.Clamp(n, 1, 9);
            Grow(p);
        }

        private static void Grow(Player p)
        {
            var inv = p.GetInventory();
            _applied = Extra.Value;
            inv.SetHeight(Base + Extra.Value + SpecialRows.Rows);
            // A grid already open keeps its old height otherwise.
            InventoryGui.instance?.SetInventorySize(Base + Extra.Value + SpecialRows.Rows);
            // Items parked by a save go back to their own cells before rescue, so rescue only sees
            // what is still misplaced.
            int parked = Unpack(inv);
            var hid = Rescue(inv);
            if (parked > 0 || hid > 0)
            {
                Changed(inv);
                Log.Info($"extra rows: {parked} item(s) back in their slots" + (hid > 0 ? $", {hid} rescued from outside the grid" : ""));
            }
        }

        // An item outside the grid, or in a special row it does not fit, gets a free cell:
        // the rows above the special rows first, then a special row that accepts it.
        internal static int Rescue(Inventory inv)
        {
            int n = 0;
            int w = inv.GetWidth(), h = inv.GetHeight();
            foreach (var it in Items(inv).ToArray())
            {
                int ours = it.m_gridPos.y - SpecialRows.Start;
                bool inGrid = it.m_gridPos.x < w && it.m_gridPos.y < h && it.m_gridPos.x >= 0 && it.m_gridPos.y >= 0;
                // An item in a special row is misplaced if the row refuses it or it sits past the
                // row's width.
                bool specialRow = inGrid && ours >= 0 && ours < SpecialRows.Count
                    && (!SpecialRows.Accepts(ours, it) || it.m_gridPos.x >= SpecialRows.RowWidth(ours));
                if (inGrid && !specialRow) continue;
                var to = new Vector2i(-1, -1);
                // A free unlocked cell in the rows above the special rows, the hotbar row last.
                for (int d = 1; d <= SpecialRows.Start && to.x < 0; d++)
                {
                    // d from 1 to Start with modulo makes rows 1..Start-1 first and row 0 last.
                    int y = d % SpecialRows.Start;
                    for (int x = 0; x < w && to.x < 0; x++)
                        if (inv.GetItemAt(x, y) == null && !InvActions.Locked(x, y)) to = new Vector2i(x, y);
                }
                // A special row that accepts the item next.
                for (int i = 0; i < SpecialRows.Count && to.x < 0; i++)
                    for (int x = 0; x < SpecialRows.RowWidth(i) && to.x < 0; x++)
                        if (inv.GetItemAt(x, SpecialRows.Start + i) == null && SpecialRows.Accepts(i, it))
                            to = new Vector2i(x, SpecialRows.Start + i);
                // An item past the width of its special row with no free cell anywhere is dropped
                // rather than left where the grid never shows it.
                if (to.x < 0 && specialRow && ours != 1 && it.m_gridPos.x >= SpecialRows.RowWidth(ours)
                    && Player.m_localPlayer is Player pl && inv == pl.GetInventory())
                {
                    Log.Info($"extra rows: {it.m_shared.m_name} x{it.m_stack} from a closed {(ours == 0 ? "food" : "mead")} slot, bag full: dropped");
                    // Counted only when the drop succeeds.
                    if (pl.DropItem(inv, it, it.m_stack)) n++;
                    continue;
                }
                if (to.x < 0) { if (!inGrid) Log.Warn("extra rows: no room for " + it.m_shared.m_name + " outside the grid; it stays in the inventory list"); continue; }
                it.m_gridPos = to;
                n++;
            }
            return n;
        }

        // Leaving the mod: the vanilla rows come back to their own size and their items with them.
        internal static void Remove()
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            if (SlotHost.Other) return;
            var inv = p.GetInventory();
            int parked = Pack(inv);
            // Shrinks to the vanilla rows after packing; items that could not be packed keep their
            // cells.
            inv.SetHeight(Base);
            InventoryGui.instance?.SetInventorySize(Base);
            Changed(inv);
            if (parked > 0) Log.Warn($"extra rows: {parked} item(s) did not fit in the vanilla rows and stay where they are");
        }

        // Items in our rows move to a free vanilla cell, their own cell kept in custom data;
        // Unpack puts them back. Returns how many found no free cell.
        internal static int Pack(Inventory inv)
        {
            int n = 0;
            var items = Items(inv);
            // Every item at or below Base is packed, the four rows under the extra rows included.
            foreach (var it in items)
                if (it.m_gridPos.y >= Base)
                {
                    var to = FreeVanillaCell(inv);
                    if (to.x < 0) { n++; continue; }
                    // Stored as "x,y" text so it survives a save.
                    it.m_customData[Tag] = it.m_gridPos.x + "," + it.m_gridPos.y;
                    it.m_gridPos = to;
                }
            return n;
        }

        internal static int Unpack(Inventory inv)
        {
            int n = 0;
            foreach (var it in Items(inv))
                if (it.m_customData.TryGetValue(Tag, out var txt))
                {
                    // The tag is removed even when its cell is bad or taken, so a failed restore
                    // leaves the item in its packed cell.
                    it.m_customData.Remove(Tag);
                    var c = txt.Split(',');
                    if (c.Length == 2 && int.TryParse(c[0], out int x) && int.TryParse(c[1], out int y)
                        && x >= 0 && y >= 0 && x < inv.GetWidth() && y < inv.GetHeight()
                        && inv.GetItemAt(x, y) == null)
                    {
                        it.m_gridPos = new Vector2i(x, y);
                        n++;
                    }
                }
            return n;
        }

        private static Vector2i FreeVanillaCell(Inventory inv)
        {
            // Searches from the bottom right upward and keeps row 0 for last; returns (-1, -1)
            // when full.
            for (int y = Base - 1; y >= 1; y--)
                for (int x = inv.GetWidth() - 1; x >= 0; x--)
                    if (inv.GetItemAt(x, y) == null) return new Vector2i(x, y);
            for (int x = inv.GetWidth() - 1; x >= 0; x--)
                if (inv.GetItemAt(x, 0) == null) return new Vector2i(x, 0);
            return new Vector2i(-1, -1);
        }

        internal static int InOurRows(Inventory inv)
        {
            int n = 0;
            foreach (var it in Items(inv)) if (it.m_gridPos.y >= Base) n++;
            return n;
        }
    }

    // The grid size travels with the character: a new character starts at four rows, and one opened
    // before comes back at the height it was at.
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class SpawnRowsPatch
    {
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer || SlotHost.Other) return;
            int rows = __instance.TryGetUniqueKeyValue("invrows", out var txt) && int.TryParse(txt, out var n)
                ? Mathf.Clamp(n, 1, 9) : 4;
            // The vanilla row count is taken up either way, so the special rows start below it.
            ExtraRows.Base = rows;
            // A grid already big enough is left as is, so a returning character keeps its layout.
            if (__instance.GetInventory().GetHeight() >= rows + ExtraRows.Extra.Value + SpecialRows.Rows) return;
            __instance.AddUniqueKeyValue("invrows", rows.ToString());
            ExtraRows.Apply();
            Log.Info($"extra rows: a new character's inventory grown to {__instance.GetInventory().GetHeight()} rows");
        }
    }

    // A new vanilla row count travels with the character in the unique keys; our rows stay below it,
    // items and all.
    [HarmonyPatch(typeof(Player), "SetInventorySize")]
    internal static class SetInventorySizePatch
    {
        private static bool Prefix(Player __instance, int rows)
        {
            // Other players pass through; with no local player yet, this one is treated as local.
            if (Player.m_localPlayer != null && __instance != Player.m_localPlayer) return true;
            rows = Mathf.Clamp(rows, 0, 9);
            ExtraRows.Base = rows;
            // Another slot host keeps vanilla's own resize.
            if (SlotHost.Other) return true;
            __instance.AddUniqueKeyValue("invrows", rows.ToString());
            var inv = __instance.GetInventory();
            inv.SetHeight(rows + ExtraRows.Extra.Value + SpecialRows.Rows);
            InventoryGui.instance?.SetInventorySize(rows + ExtraRows.Extra.Value + SpecialRows.Rows);
            // Items left outside the new height are dropped by the game before parked items are
            // restored.
            __instance.DropInvalidItems();
            ExtraRows.Unpack(inv);
            // Skips the game's own resize, which would cut the grid back to the vanilla rows.
            return false;
        }
    }

    // Items in the extra rows are saved inside the vanilla rows and put back right after the save.
    [HarmonyPatch(typeof(Player), "Save")]
    internal static class PlayerSavePatch
    {
        private static void Prefix(Player __instance, out bool __state)
        {
            __state = false;
            if (__instance != Player.m_localPlayer || SlotHost.Other) return;
            var inv = __instance.GetInventory();
            int mine = ExtraRows.InOurRows(inv);
            // Nothing to pack means nothing to restore, so the postfix stays idle.
            if (mine == 0) return;
            var parked = ExtraRows.Pack(inv);
            __state = true;
            Log.Info($"save: {mine - parked} item(s) from the extra rows saved inside the vanilla rows" + (parked > 0 ? $", {parked} did not fit" : ""));
            if (parked > 0)
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft,
                    $"{parked} item(s) in PriteVel's extra rows have no free vanilla slot. Without the mod they would drop at login: make room.", 0, null);
        }

        private static void Postfix(Player __instance, bool __state)
        {
            // Restores only when the prefix packed, so saves of other players or under another
            // host are left alone.
            if (__state) ExtraRows.Unpack(__instance.GetInventory());
        }
    }
}
