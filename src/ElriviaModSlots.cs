using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PriteVel
{
    // THE MOD'S OWN SLOTS - an equipment row for the worn utilities and rings, three rows of keys
    // and a mead row.
    //
    // A plain Inventory, kept apart from the player's inventory and saved into the player's
    // custom data; the effects of what is worn here are added beside the vanilla set.
    internal static class ModSlots
    {
        // four columns and five rows: the equipment row, three key rows and the mead row.
        internal const string Key = "elrivia.store";
        internal const int W = 4, H = 5;
        internal const int KeyRow = 1, MeadRow = 4, Meads = 3, RingX = 2;

        // THE UTILITIES THE ROW WEARS - each in its own column of the equipment row.
        internal static readonly string[] Utility = { "$item_wishbone", "$item_demister" };

        // looked up in the item database until a player exists, then remembered.
        private static bool? _anyRings;
        internal static bool RingsOn { get => !SlotHost.Other && AnyRings; }
        private static bool AnyRings
        {
            get
            {
                // Once cached the answer is never looked up again for this session; until a local
                // player exists each read scans the item database afresh.
                if (_anyRings.HasValue) return _anyRings.Value;
                var db = ObjectDB.instance;
                // An empty or absent database gives false without caching, so a read too early in
                // loading does not fix the answer at no rings.
                if (db == null || db.m_items.Count == 0) return false;
                bool any = db.m_items.Any(go => go != null && go.GetComponent<ItemDrop>() is { } d && d.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility && RingName(go.name));
                // Cached only once a player exists, so a scan made before the item list is
                // complete is not kept.
                if (Player.m_localPlayer != null) _anyRings = any;
                return any;
            }
        }
        /// <summary>
        /// Ring detection goes by prefab name: a name ending in Ring counts unless it ends in
        /// Earring, plus the one named exception.
        /// </summary>
        private static bool RingName(string n) => (n.EndsWith("Ring") && !n.EndsWith("Earring")) || n == "Andvaranaut";

        internal static bool IsRing(ItemDrop.ItemData it)
        {
            // A missing drop prefab leaves no name to test, so such an item is never a ring.
            if (it == null || it.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Utility || it.m_dropPrefab == null) return false;
            return RingName(it.m_dropPrefab.name);
        }

        // TOGETHER: every utility in the row acts at once - always so under another slot holder.
        internal static bool Together { get => SlotHost.Other || Cfg.UtilityTogether.Value; }

        // which of them is worn while the row holds more than one: zero is the wishbone, one the
        // demister, and -1 none.
        private static int _active = -1;
        // the ring columns always act, and so does every utility while they are worn together.
        internal static bool Active(int x) => x >= Utility.Length || Together || _active == x;
        /// <summary>
        /// The game's private utility field, read directly because the shown code needs the worn
        /// utility and has no other way to it here.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Belt = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_utilityItem");
        internal static ItemDrop.ItemData WornUtility(Player p) => Belt(p);
        internal static void Wear(Player p, int x)
        {
            // With every utility acting together there is no single worn one to choose, so the
            // choice is left as it is.
            if (Together || For(p) == null) return;
            _active = x;
            // Wearing one from the row takes off whatever the game itself has on its own utility
            // slot, so only one acts; x of -1 only clears the choice.
            if (x >= 0 && Belt(p) != null) p.UnequipItem(Belt(p), false);
            Sync(p);
        }

        private static Inventory _inv;
        private static Player _for;
        internal static Inventory For(Player p)
        {
            if (p == null) return null;
            // One slot inventory is kept for one player; asking for a different player rebuilds it
            // and forgets the effects applied for the last one.
            if (_for == p && _inv != null) return _inv;
            _for = p;
            _applied.Clear();
            // A missing or unparsable saved choice falls back to -1, none worn.
            _active = p.m_customData.TryGetValue(ActiveKey, out string a) && int.TryParse(a, out int av) ? av : -1;
            _inv = new Inventory("ElriviaSlots", null, W, H);
            if (p.m_customData.TryGetValue(Key, out string v) && v.Length > 0)
            {
                try { _inv.Load(new ZPackage(v)); }
                catch (Exception e)
                {
                    // kept rather than overwritten - the pack is still in the data if this
                    // build is the wrong one to read it with.
                    Log.Warn("mod slots: the saved slots could not be read, left as they are: " + e.Message);
                    // Clearing both fields makes the next call try the load again instead of
                    // handing out a half-read inventory.
                    _inv = null;
                    _for = null;
                    return null;
                }
            }
            // without the mead feature the mead row has no use, so whatever sits there goes back
            // into the player's inventory.
            if (!Es.Drives)
                for (int x = 0; x < W; x++)
                {
                    var it = _inv.GetItemAt(x, MeadRow);
                    // An item stays in the mead row if the player's inventory has no room for it.
                    if (it != null && p.GetInventory().AddItem(it)) _inv.RemoveItem(it);
                }
            // every change to the slots brings the worn effects up to date.
            _inv.m_onChanged += () => Sync(_for);
            Sync(p);
            return _inv;
        }

        internal static ItemDrop.ItemData At(Player p, int x, int y) => For(p)?.GetItemAt(x, y);

        // ROW zero is the equipment: the utilities first, each in its own column, then the rings.
        // The mead row takes meads while the mead feature is on; the rows between take keys.
        internal static bool Allows(int x, int y, ItemDrop.ItemData it)
        {
            if (it == null) return false;
            if (y == 0)
            {
                if (SlotHost.Other) return false;
                // Each utility column takes only its own item, by shared name: column zero the
                // first name in the list, column one the second.
                if (x < Utility.Length) return it.m_shared.m_name == Utility[x];
                // the rings after the utility columns.
                return x < W && RingsOn && IsRing(it);
            }
            // past the equipment row: meads in the first three tiles of the mead row, keys above it.
            if (y == MeadRow) return x < Meads && Es.Drives && SpecialRows.Accepts(2, it);
            // Rows one to three take keys; any other row, or a negative one, takes nothing.
            return y >= KeyRow && y < MeadRow && IsKey(it);
        }

        private static HashSet<string> _keys;
        internal static bool IsKey(ItemDrop.ItemData it)
        {
            // The key set is built once from every door prefab's key item and reset by Remove;
            // before the scene exists it stays null and nothing counts as a key.
            if (_keys == null && ZNetScene.instance != null)
            {
                _keys = new HashSet<string>();
                foreach (var go in ZNetScene.instance.m_prefabs)
                {
                    // Inactive children are searched too, so doors on disabled parts of a prefab
                    // still give their keys.
                    var d = go ? go.GetComponentInChildren<Door>(true) : null;
                    if (d != null && d.m_keyItem != null) _keys.Add(d.m_keyItem.m_itemData.m_shared.m_name);
                }
            }
            return _keys != null && _keys.Contains(it.m_shared.m_name);
        }

        // moves an item from the player's inventory into a slot.
        internal static bool Put(Player p, ItemDrop.ItemData it, int x, int y)
        {
            var inv = For(p);
            var from = p.GetInventory();
            if (inv == null || !Allows(x, y, it) || inv.GetItemAt(x, y) != null) return false;
            // an item already in the slots only moves to the new cell.
            if (inv.ContainsItem(it)) { it.m_gridPos = new Vector2i(x, y); Sync(p); return true; }
            if (!from.ContainsItem(it)) return false;
            // Unequipped first so the game's own worn state does not keep pointing at an item that
            // now lives in the slots.
            if (p.IsItemEquiped(it)) p.UnequipItem(it, false);
            // The bag copy is removed only after the slot accepts it, so a failed add leaves the
            // item where it was.
            if (!inv.AddItem(it, new Vector2i(x, y))) return false;
            from.RemoveItem(it);
            // the utility slots wear what is placed the moment it lands.
            if (y == 0 && x < Utility.Length && !Together) Wear(p, x);
            Sync(p);
            return true;
        }

        // back into the player's inventory - an item it cannot take stays where it is.
        internal static bool Take(Player p, int x, int y)
        {
            var inv = For(p);
            var it = inv?.GetItemAt(x, y);
            if (it == null || !p.GetInventory().AddItem(it)) return false;
            inv.RemoveItem(it);
            Sync(p);
            return true;
        }

        // THE STAGING CELL - an item taken out of the slots is put into this bag cell and handed
        // to the game's own drag, while its old slot is remembered to send it back to.
        internal static Vector2i Stage { get => new Vector2i(7, SpecialRows.EqRow); }
        private static ItemDrop.ItemData _staged;
        private static Vector2i _home, _stageAt;
        internal const string Home = "elrivia.slot";
        private static readonly System.Reflection.MethodInfo SetupDrag = AccessTools.Method(typeof(InventoryGui), "SetupDragItem");
        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> Carried = AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");
        internal static bool PickUp(Player p, int x, int y)
        {
            var inv = For(p);
            var it = inv?.GetItemAt(x, y);
            var bag = p.GetInventory();
            var ig = InventoryGui.instance;
            if (it == null || ig == null) return false;
            // under another holder the staging cell is any free bag cell rather than our own.
            Vector2i stage = SlotHost.Other ? FreeBagCell(bag) : Stage;
            // A negative x is the no-free-cell answer from FreeBagCell.
            if (stage.x < 0)
            {
                p.Message(MessageHud.MessageType.Center, "Make room in your bag to take a key out", 0, Kit.Icon("key"), false);
                return false;
            }
            // the staging cell must be empty AND on the bag.
            if (bag.GetHeight() <= stage.y || bag.GetItemAt(stage.x, stage.y) != null) return false;
            if (!bag.AddItem(it, stage)) return false;
            inv.RemoveItem(it);
            _staged = it;
            _home = new Vector2i(x, y);
            _stageAt = stage;
            Sync(p);
            SetupDrag.Invoke(ig, new object[] { it, bag, it.m_stack });
            return true;
        }

        // once the drag is over, an item still lying in the staging cell goes back into the slots.
        internal static void TickStaged()
        {
            if (_staged == null) return;
            var p = Player.m_localPlayer;
            var ig = InventoryGui.instance;
            if (p == null) { _staged = null; return; }
            // still being dragged - leave it be.
            if (ig != null && Carried(ig) == _staged) return;
            var bag = p.GetInventory();
            var it = _staged;
            // Cleared before the checks, so each taken item is handled once whether it returns or
            // not.
            _staged = null;
            // no longer in the bag at all, or moved elsewhere since - somewhere valid, so leave it.
            if (!bag.ContainsItem(it) || it.m_gridPos.x != _stageAt.x || it.m_gridPos.y != _stageAt.y) return;
            var inv = For(p);
            if (inv == null) return;
            // back where it was taken from if that slot still takes it and is free - else to a
            // free key slot - else it stays in the bag.
            var to = inv.GetItemAt(_home.x, _home.y) == null && Allows(_home.x, _home.y, it) ? _home
                : IsKey(it) ? FreeKeyCell(inv) : new Vector2i(-1, -1);
            if (to.x < 0) return;
            if (inv.AddItem(it, to)) { bag.RemoveItem(it); Sync(p); }
        }

        // a free, unlocked bag cell, searched from row one on and row zero last - or none.
        private static Vector2i FreeBagCell(Inventory bag)
        {
            // With Start 3 the rows run 1, 2, then 3 % 3 = 0, so row zero is searched last.
            int wrap = SpecialRows.Start;
            for (int i = 1; i <= wrap; i++)
            {
                int y = i % wrap;
                for (int x = 0; x < bag.GetWidth(); x++)
                    if (bag.GetItemAt(x, y) == null && !InvActions.Locked(x, y)) return new Vector2i(x, y);
            }
            return new Vector2i(-1, -1);
        }

        internal static int KeyCount(Player p)
        {
            var inv = For(p);
            int n = 0;
            if (inv != null)
                foreach (var it in inv.GetAllItems())
                    if (it.m_gridPos.y >= KeyRow && it.m_gridPos.y < MeadRow) n++;
            return n;
        }

        // keys of the picked-up kind go from the bag into the key slots; with no room left they
        // simply stay where they are.
        internal static void Collect(Player p, string name)
        {
            var inv = For(p);
            if (inv == null || name == null) return;
            // Copied to an array because Put removes items from the bag during the loop.
            foreach (var it in p.GetInventory().GetAllItems().ToArray())
                if (it.m_shared.m_name == name && IsKey(it) && !p.IsItemEquiped(it))
                {
                    var free = FreeKeyCell(inv);
                    // The first full check ends the whole pass, since no later key could find room
                    // either.
                    if (free.x < 0) return;
                    Put(p, it, free.x, free.y);
                }
        }

        private static Vector2i FreeKeyCell(Inventory inv)
        {
            for (int y = KeyRow; y < MeadRow; y++)
                for (int x = 0; x < W; x++)
                    if (inv.GetItemAt(x, y) == null) return new Vector2i(x, y);
            return new Vector2i(-1, -1);
        }

        private static readonly AccessTools.FieldRef<Humanoid, SEMan> Seman = AccessTools.FieldRefAccess<Humanoid, SEMan>("m_seman");
        private static readonly HashSet<StatusEffect> _applied = new HashSet<StatusEffect>();

        // THE SAVE OF WHICH UTILITY SLOT IS WORN.
        internal const string ActiveKey = "elrivia.utility";

        // THE EFFECTS OF WHAT IS WORN - added here beside the vanilla set rather than into it;
        // removal only of what was put here and is worn no more, and never of an effect vanilla
        // carries itself.
        internal static void Sync(Player p)
        {
            if (p == null || _inv == null) return;
            var se = Seman(p);
            var worn = new HashSet<StatusEffect>();
            if (!SlotHost.Other) for (int x = 0; x < W; x++)
            {
                var se2 = _inv.GetItemAt(x, 0)?.m_shared.m_equipStatusEffect;
                if (se2 != null && Active(x)) worn.Add(se2);
            }
            // Added only when missing, so an effect already present is not stacked or restarted.
            foreach (var s in worn)
                if (!se.HaveStatusEffect(s.NameHash())) se.AddStatusEffect(s, false, 0, 0f, -1);
            foreach (var s in _applied)
                if (!worn.Contains(s) && !VanillaSe(p).Contains(s)) se.RemoveStatusEffect(s.NameHash(), true);
            _applied.Clear();
            // The applied set now equals what is worn, so the next Sync removes only what dropped
            // out since.
            _applied.UnionWith(worn);
            Epic.Refresh(p);
        }

        private static readonly AccessTools.FieldRef<Humanoid, HashSet<StatusEffect>> VanillaSe = AccessTools.FieldRefAccess<Humanoid, HashSet<StatusEffect>>("m_equipmentStatusEffects");

        internal static List<ItemDrop.ItemData> Worn(Player p)
        {
            var list = new List<ItemDrop.ItemData>();
            // Only for the player the slots belong to; any other gets an empty list.
            if (p == null || p != _for || _inv == null) return list;
            for (int x = 0; x < W; x++) { var it = _inv.GetItemAt(x, 0); if (it != null && Active(x)) list.Add(it); }
            return list;
        }

        internal static void Save(Player p)
        {
            if (p == null || p != _for || _inv == null) return;
            // No choice saved means the key is removed, so a later load reads -1.
            if (_active >= 0) p.m_customData[ActiveKey] = _active.ToString(); else p.m_customData.Remove(ActiveKey);
            // a bag emptied to nothing is dropped rather than left as a pack that loads empty.
            if (_inv.NrOfItems() == 0) { p.m_customData.Remove(Key); return; }
            var pkg = new ZPackage();
            _inv.Save(pkg);
            p.m_customData[Key] = Convert.ToBase64String(pkg.GetArray());
        }

        // BEFORE THE GRAVE - everything in the slots goes into the backpack, tagged with its slot
        // so Restore can hand it back. Whatever the backpack refuses drops beside the body.
        internal static void BeforeDeath(Player p)
        {
            var inv = For(p);
            if (inv == null || inv.NrOfItems() == 0) return;
            // With this global key on, the slots are left as they are and nothing is moved into
            // the bag.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.DeathKeepEquip)) return;
            var bag = p.GetInventory();
            foreach (var it in inv.GetAllItems().ToArray())
            {
                // Stored as "x,y", for example "1,2", and read back by Restore.
                it.m_customData[Home] = it.m_gridPos.x + "," + it.m_gridPos.y;
                // Removed from the slots either way, so a dropped item is not also kept in them.
                if (!bag.AddItem(it)) ItemDrop.DropItem(it, it.m_stack, p.transform.position + Vector3.up, p.transform.rotation);
                inv.RemoveItem(it);
            }
            Sync(p);
            // Saved straight away so the emptied slots are what the character data holds.
            Save(p);
            Log.Info("mod slots: moved into the bag for the grave");
        }

        internal static void Restore(Player p)
        {
            var inv = For(p);
            if (inv == null) return;
            foreach (var it in p.GetInventory().GetAllItems().Where(i => i.m_customData.ContainsKey(Home)).ToList())
            {
                var parts = it.m_customData[Home].Split(',');
                // The tag is dropped before the placing, so a failed one leaves a plain bag item.
                it.m_customData.Remove(Home);
                if (parts.Length == 2 && int.TryParse(parts[0], out int x) && int.TryParse(parts[1], out int y))
                {
                    // A taken cell skips Put; a refused Put tries the key fallback as well.
                    if (inv.GetItemAt(x, y) != null || !Put(p, it, x, y))
                    {
                        // a key whose old slot is taken goes to the first free key slot.
                        if (IsKey(it))
                        {
                            var free = FreeKeyCell(inv);
                            if (free.x >= 0) Put(p, it, free.x, free.y);
                        }
                    }
                }
            }
        }

        internal static void Remove()
        {
            var p = Player.m_localPlayer;
            if (p != null && p == _for)
            {
                Save(p);
                // effects are not bag data - a trip between characters must not carry one over.
                foreach (var s in _applied)
                    if (!VanillaSe(p).Contains(s)) Seman(p).RemoveStatusEffect(s.NameHash(), true);
            }
            _inv = null;
            _for = null;
            _applied.Clear();
            // Cleared so the next scene builds the key set from its own prefabs.
            _keys = null;
        }

        // re-adds the mod's effects whenever the game recomputes the equipment effects.
        internal static void KeepEffects(Humanoid h)
        {
            // Only the local slot owner; the effects of others are never touched here.
            if (h != _for || _inv == null) return;
            var se = Seman(h);
            foreach (var s in _applied)
                if (!se.HaveStatusEffect(s.NameHash())) se.AddStatusEffect(s, false, 0, 0f, -1);
        }
    }

    // KEYS PICKED UP OUT OF THE WORLD go straight into the key slots.
    [HarmonyPatch(typeof(Humanoid), "Pickup")]
    internal static class ModSlotPickupPatch
    {
        [HarmonyPrefix]
        static void Prefix(GameObject go, out string __state) => __state = go != null ? go.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name : null;

        [HarmonyPostfix]
        static void Postfix(Humanoid __instance, bool __result, string __state)
        {
            // Only a pick-up that succeeded gathers keys, and only for the local player.
            if (__result && __instance == Player.m_localPlayer) ModSlots.Collect((Player)__instance, __state);
        }
    }
    // every recompute of the equipment effects also keeps the mod's own equip effects, after
    // the recompute, so a removal the game just did is undone inside the same frame.
    [HarmonyPatch(typeof(Humanoid), "UpdateEquipmentStatusEffects")]
    internal static class ModSlotEffectsPatch
    {
        [HarmonyPostfix]
        static void Postfix(Humanoid __instance) => ModSlots.KeepEffects(__instance);
    }
    [HarmonyPatch(typeof(Player), "Save")]
    internal static class ModSlotSavePatch
    {
        // a prefix, so the slots are in the custom data before the game writes it.
        [HarmonyPrefix]
        static void Prefix(Player __instance)
        {
            if (__instance == Player.m_localPlayer) ModSlots.Save(__instance);
        }
    }
    [HarmonyPatch(typeof(Player), "CreateTombStone")]
    internal static class ModSlotDeathPatch
    {
        [HarmonyPrefix]
        static void Prefix(Player __instance)
        {
            if (__instance == Player.m_localPlayer) ModSlots.BeforeDeath(__instance);
        }
    }

    // EQUIPPING A UTILITY OR A RING puts it into its slot in the mod's equipment row instead of
    // the game's own utility slot.
    [HarmonyPatch(typeof(Humanoid), "EquipItem")]
    internal static class ModSlotEquipPatch
    {
        [HarmonyPrefix]
        // returning false skips the game's own equip.
        static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // An already equipped item goes the game's way, so taking one off is not turned into a
            // slot move.
            if (!(__instance is Player p) || p != Player.m_localPlayer || item == null || item.m_equipped) return true;
            // under another holder the utility slot is theirs.
            if (SlotHost.Other) return true;
            int x = System.Array.IndexOf(ModSlots.Utility, item.m_shared.m_name);
            var inv = ModSlots.For(p);
            if (x < 0 && ModSlots.RingsOn && ModSlots.IsRing(item) && inv != null)
                // into the second ring slot only when the first is taken and the second free.
                x = inv.GetItemAt(ModSlots.RingX, 0) == null || inv.GetItemAt(ModSlots.RingX + 1, 0) != null ? ModSlots.RingX : ModSlots.RingX + 1;
            // An item outside the bag cannot be moved by Put, so the game handles it.
            if (x < 0 || inv == null || !p.GetInventory().ContainsItem(item)) return true;
            // a worn one steps back into the bag - if the bag cannot take it, the game equips as usual.
            if (inv.GetItemAt(x, 0) != null && !ModSlots.Take(p, x, 0)) return true;
            __result = ModSlots.Put(p, item, x, 0);
            // a refusal falls through to the game.
            return !__result;
        }
    }

    // A UTILITY THE GAME ITSELF WEARS replaces the one worn from the mod's row.
    [HarmonyPatch(typeof(Humanoid), "EquipItem")]
    internal static class ModSlotOneUtilityPatch
    {
        [HarmonyPostfix]
        static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result)
        {
            if (!__result || !(__instance is Player p) || p != Player.m_localPlayer || ModSlots.Together) return;
            // Only when the item just equipped is the one now in the game's utility slot.
            if (item == null || ModSlots.WornUtility(p) != item) return;
            // With -1 no slot utility is chosen, so the game's own worn one acts alone.
            ModSlots.Wear(p, -1);
        }
    }
}
