/*
 * Lays out three slot rows (food, tools, meads) from Start in the local player's inventory, with
 * the equipment row right after them. It decides which items each row takes and which columns the
 * current look shows. BindKeys creates one hotkey per slot in a classic and a minimal set, moving
 * old defaults to new ones, and TickKeys uses a slot's item when its chord is pressed. Blocks, fed
 * through SlotKeysBlock's ZInput prefixes, silences the game's keyboard buttons on a claimed slot
 * key. With On false, slot keys work only while Es.Drives, and then only for the mead row, reading
 * ModSlots.For's inventory.
 */
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PriteVel
{
    internal static class SpecialRows
    {
        internal const int Count = 3;
        internal const int Width = 6;
        /// <summary>
        /// Rows counts the three slot rows plus the equipment row; Is and Ready use it, while
        /// per-slot loops use Count.
        /// </summary>
        internal const int Rows = 4;
        internal static readonly string[] Names = { "FOOD", "TOOLS", "MEADS" };
        private static readonly int[] MinimalShown = { 3, 4, 3 };
        private static readonly KeyCode[] KeyRow =
        {
            KeyCode.Z, KeyCode.X, KeyCode.C, KeyCode.V, KeyCode.B, KeyCode.N,
        };
        internal const int ShortWidth = 3;
        private static ConfigEntry<KeyboardShortcut>[,] ClassicKeys;
        private static ConfigEntry<KeyboardShortcut>[,] MinimalKeys;
        /// <summary>
        /// The equipment row sits right after the slot rows; with Start 4 it is row 7.
        /// </summary>
        internal static int EqRow { get { return Start + Count; } }
        internal static int RowWidth(int band)
        {
            return band == 1 ? Width : ShortWidth;
        }
        internal static bool On { get { return !SlotHost.Other; } }
        /// <summary>
        /// With this mod's rows on, the first slot row follows ExtraRows.Base plus the configured
        /// extra rows. Otherwise it is the NormalRows of whichever of Es, Pov or Azu drives,
        /// checked in that order.
        /// </summary>
        internal static int Start
        {
            get
            {
                if (On) return ExtraRows.Base + ExtraRows.Extra.Value;
                if (Es.Drives) return Es.NormalRows;
                return Pov.Drives ? Pov.NormalRows : Azu.NormalRows;
            }
        }

        /// <summary>
        /// This covers all four rows from Start, equipment row included, and only in the local
        /// player's inventory.
        /// </summary>
        internal static bool Is(Inventory inv, int y)
        { return On && IsPlayer(inv) && y >= Start && y < Start + Rows; }
        internal static bool IsPlayer(Inventory inv)
        { return inv != null && Player.m_localPlayer != null && inv == Player.m_localPlayer.GetInventory(); }
        /// <summary>
        /// The classic look shows 3, 6 and 3 columns; the minimal look shows 3, 4 and 3.
        /// </summary>
        internal static int Shown(int row)
        { return Cfg.MinimalSlots ? MinimalShown[row] : RowWidth(row); }
        /// <summary>
        /// row is range-checked before Shown reads its arrays. The equipment row, index 3, is never
        /// open.
        /// </summary>
        internal static bool Open(int row, int x)
        { return row >= 0 && row < Count && x >= 0 && x < Shown(row); }

        /// <summary>
        /// Sends items in slot columns the current look hides back through Stow.Put. For example,
        /// after switching to minimal, a tool at column 5 lies past the tool row's 4 shown columns
        /// and is moved. Pack rows and the equipment row are skipped.
        /// </summary>
        internal static void EvictClosed(Player p)
        {
            Inventory inv = p.GetInventory(); int moved = 0;
            // ToArray takes a snapshot, so Stow.Put can change the inventory while the loop runs.
            foreach (ItemDrop.ItemData it in inv.GetAllItems().ToArray())
            {
                int r = it.m_gridPos.y - Start;
                if (r < 0 || r >= Count || Open(r, it.m_gridPos.x)) continue;
                Stow.Put(p, inv, it); moved++;
            }
            if (moved > 0) Log.Info("slots: " + moved + " item(s) moved out of slots this look hides");
        }

        /// <summary>
        /// Decides what FindEmptySlotPatch routes to the tool row: tool or torch types, anything
        /// with build pieces, or items using the pickaxe, axe or fishing skill.
        /// </summary>
        internal static bool IsTool(ItemDrop.ItemData it)
        {
            if (it == null) return false;
            ItemDrop.ItemData.SharedData s = it.m_shared;
            ItemDrop.ItemData.ItemType t = s.m_itemType;
            return t == ItemDrop.ItemData.ItemType.Tool || t == ItemDrop.ItemData.ItemType.Torch
                   || s.m_buildPieces != null
                   || s.m_skillType == Skills.SkillType.Pickaxes
                   || s.m_skillType == Skills.SkillType.Axes
                   || s.m_skillType == Skills.SkillType.Fishing;
        }
        /// <summary>
        /// Row 1 takes anything, row 0 only food, and row 2 only consumables that aren't food. Any
        /// other row index, the equipment row's included, takes nothing.
        /// </summary>
        internal static bool Accepts(int row, ItemDrop.ItemData it)
        {
            if (it == null) return false;
            ItemDrop.ItemData.SharedData s = it.m_shared;
            ItemDrop.ItemData.ItemType t = s.m_itemType;
            // Food is food; a mead is a Consumable too, just not a meal.
            bool food = t == ItemDrop.ItemData.ItemType.Consumable && (s.m_food > 0f || s.m_foodStamina > 0f || s.m_foodEitr > 0f);
            switch (row)
            {
                case 0: return food;
                case 1: return true;
                case 2: return t == ItemDrop.ItemData.ItemType.Consumable && !food;
                default: return false;
            }
        }

        /// <summary>
        /// The minimal set is used only when the minimal look is on and BindKeys has filled it;
        /// otherwise the classic set is used.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut>[,] Keys
        { get { return Cfg.MinimalSlots && MinimalKeys != null ? MinimalKeys : ClassicKeys; } }
        internal static ConfigEntry<KeyboardShortcut>[,] KeysFor(Cfg.LookKind look)
        { return look == Cfg.LookKind.Minimal ? MinimalKeys : ClassicKeys; }

        /// <summary>
        /// Until this runs, Keys is null, and TickKeys and Blocks do nothing.
        /// </summary>
        internal static void BindKeys(ConfigFile c)
        {
            string[] keyNames = { "Food", "Tool", "Mead" };
            ClassicKeys = new ConfigEntry<KeyboardShortcut>[Count, Width];
            for (int r = 0; r < Count; r++) for (int i = 0; i < Width; i++)
            {
                int row = r, slot = i;
                ClassicKeys[row, slot] = c.Bind("Keys", keyNames[row] + "Slot" + (slot + 1), Def(row, slot),
                    "Uses the item in " + keyNames[row].ToLowerInvariant() + " slot " + (slot + 1) + ".");
            }

            // An old default left as it was (plain Z X C on the mead row, nothing else bound)
            // is moved to the current defaults.
            bool untouched = true;
            // untouched stays true only if all 18 classic entries match the old layout: plain Z,
            // X, C on the first three mead slots, None elsewhere, no modifiers. Then every entry
            // is reset to Def.
            for (int r = 0; r < Count && untouched; r++)
                for (int i = 0; i < Width && untouched; i++)
                {
                    KeyCode want = r == 2 && i < ShortWidth ? KeyRow[i] : KeyCode.None;
                    KeyboardShortcut now = ClassicKeys[r, i].Value;
                    untouched = now.MainKey == want && !now.Modifiers.Any();
                }
            if (untouched)
                for (int r = 0; r < Count; r++) for (int i = 0; i < Width; i++)
                    ClassicKeys[r, i].Value = Def(r, i);

            // Plain V B N on the mead row is an old default too.
            bool foodOff = true;
            // Separately, if the first three mead slots are plain V, B, N (KeyRow[3] to
            // KeyRow[5]), just those three are reset to Def.
            for (int i = 0; i < ShortWidth; i++)
            {
                KeyboardShortcut now = ClassicKeys[2, i].Value;
                foodOff &= now.MainKey == KeyRow[i + ShortWidth] && !now.Modifiers.Any();
            }
            if (foodOff)
                for (int i = 0; i < ShortWidth; i++)
                    ClassicKeys[2, i].Value = Def(2, i);

            MinimalKeys = new ConfigEntry<KeyboardShortcut>[Count, Width];
            for (int r = 0; r < Count; r++) for (int i = 0; i < Width; i++)
            {
                int row = r, slot = i;
                MinimalKeys[row, slot] = c.Bind("Keys (Minimal)", keyNames[row] + "Slot" + (slot + 1), MinDef(row, slot),
                    "Minimal look: uses the item in " + keyNames[row].ToLowerInvariant() + " slot " + (slot + 1) + ".");
            }
        }
        private static KeyboardShortcut Def(int r, int i)
        {
            if (r == 0 && i < ShortWidth) return new KeyboardShortcut(KeyRow[i]);                          // plain Z/X/C
            if (r == 2 && i < ShortWidth) return new KeyboardShortcut(KeyRow[i], KeyCode.LeftShift);     // Shift + the row
            if (r == 1) return new KeyboardShortcut(KeyRow[i], KeyCode.LeftAlt);                          // Alt + the row
            return new KeyboardShortcut(KeyCode.None);
        }
        /// <summary>
        /// Only shown columns get a key: meads plain Z, X, C; food Shift with Z, X, C; tools Alt
        /// with Z, X, C, V. Everything past them gets None.
        /// </summary>
        private static KeyboardShortcut MinDef(int r, int i)
        {
            if (i >= MinimalShown[r]) return new KeyboardShortcut(KeyCode.None);
            if (r == 2) return new KeyboardShortcut(KeyRow[i]);
            return new KeyboardShortcut(KeyRow[i], r == 0 ? KeyCode.LeftShift : KeyCode.LeftAlt);
        }

        /// <summary>
        /// Runs only when this mod's rows or Es drive, a player exists, and no inventory, menu,
        /// chat, console, text field or map is open. Each shown slot whose chord went down this
        /// frame has its item used from the inventory Item picks.
        /// </summary>
        internal static void TickKeys()
        {
            Player p = Player.m_localPlayer;
            if (!On && !Es.Drives || Keys == null || p == null || InventoryGui.IsVisible() || Menu.IsVisible()
                || (Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible()
                || TextInput.IsVisible() || Minimap.IsOpen()) return;
            for (int r = 0; r < Count; r++) for (int i = 0; i < Shown(r); i++)
            {
                // Under another mod's slots only the mead row is ours.
                if (!On && r != 2) continue;
                if (!Pressed(Keys[r, i].Value)) continue;
                Inventory from;
                ItemDrop.ItemData it = Item(p, r, i, out from);
                if (it != null) p.UseItem(from, it, true);
            }
        }

        /// <summary>
        /// With this mod's rows on, slot (r, i) is the player's cell (i, Start + r). Otherwise only
        /// the first three mead slots map, to cells (i, 4) of ModSlots.For's inventory, and every
        /// other slot gives null.
        /// </summary>
        private static ItemDrop.ItemData Item(Player p, int r, int i, out Inventory from)
        {
            from = On ? p.GetInventory() : ModSlots.For(p);
            if (from == null) return null;
            if (!On) return r == 2 && i < ShortWidth ? from.GetItemAt(i, 4) : null;
            return from.GetItemAt(i, Start + r);
        }
        /// <summary>
        /// Returns -1 if any modifier of the chord isn't held, else a weight: Shift counts 1 and
        /// any other modifier 2. A left modifier is also met by its right twin. For example,
        /// Shift+Alt scores 3 and a plain key 0.
        /// </summary>
        private static int Score(KeyboardShortcut k)
        {
            int s = 0;
            foreach (KeyCode m in k.Modifiers)
            {
                bool held = ZInput.GetKey(m, false) || m == KeyCode.LeftShift && ZInput.GetKey(KeyCode.RightShift, false)
                            || m == KeyCode.LeftAlt && ZInput.GetKey(KeyCode.RightAlt, false) || m == KeyCode.LeftControl && ZInput.GetKey(KeyCode.RightControl, false);
                if (!held) return -1;
                s += m == KeyCode.LeftShift || m == KeyCode.RightShift ? 1 : 2;
            }
            return s;
        }
        // A chord is ours only when no other slot key on the same letter has more of its modifiers held.
        private static bool Mods(KeyboardShortcut k)
        {
            int mine = Score(k);
            if (mine < 0) return false;
            // All 18 bindings of the active set are compared, hidden ones included. For example,
            // with food on plain Z and meads on Shift+Z, holding Shift scores the mead chord 1
            // against 0, so only it fires. Equal scores both pass.
            for (int r = 0; r < Count; r++) for (int i = 0; i < Width; i++)
            {
                KeyboardShortcut o = Keys[r, i].Value;
                if (o.MainKey == k.MainKey && Score(o) > mine) return false;
            }
            return true;
        }
        /// <summary>
        /// Reads the raw key with ZInput.GetKeyDown, which SlotKeysBlock doesn't patch, so slot
        /// keys keep working while the game's buttons on the same key are blocked.
        /// </summary>
        private static bool Pressed(KeyboardShortcut k) { return k.MainKey != KeyCode.None && ZInput.GetKeyDown(k.MainKey, false) && Mods(k); }

        /// <summary>
        /// The claim is rebuilt at most once per input-system update. _frame starts at
        /// uint.MaxValue, so the first call always rebuilds it.
        /// </summary>
        internal static bool Blocks(string name)
        {
            if (!On && !Es.Drives || Keys == null || name == null) return false;
            if (_frame != UnityEngine.InputSystem.LowLevel.InputState.updateCount)
            {
                _frame = UnityEngine.InputSystem.LowLevel.InputState.updateCount;
                Claim();
            }
            return _blocked.Count > 0 && _blocked.Contains(name);
        }

        /// <summary>
        /// Main keys a slot has claimed; a key stays here until it is released, even if its
        /// modifiers change mid-press.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<KeyCode> _latched = new System.Collections.Generic.HashSet<KeyCode>();

        private static readonly System.Collections.Generic.HashSet<string> _blocked = new System.Collections.Generic.HashSet<string>();
        private static uint _frame = uint.MaxValue;

        // Once a frame: which held slot keys are claimed, and which game buttons sit on them.
        private static void Claim()
        {
            _blocked.Clear();
            _latched.RemoveWhere(k => !ZInput.GetKey(k, false));         // keep the claim until released
            Player p = Player.m_localPlayer;
            if (p == null) { _latched.Clear(); return; }
            for (int r = 0; r < Count; r++) for (int i = 0; i < RowWidth(r); i++)
            {
                if (!On && r != 2) continue;
                KeyboardShortcut k = Keys[r, i].Value;
                if (k.MainKey == KeyCode.None || _latched.Contains(k.MainKey) || !ZInput.GetKey(k.MainKey, false) || !Mods(k)) continue;
                Inventory fromClaim;
                // A plain key whose slot is empty makes no claim, so it keeps its normal game use.
                // A chord with modifiers claims even on an empty slot.
                if (!k.Modifiers.Any() && Item(p, r, i, out fromClaim) == null) continue;
                if (_latched.Add(k.MainKey) && Dev.Build) Log.Info("slot keys: " + k + " claims " + k.MainKey);
            }
            // Button names for every latched key are gathered into _blocked.
            foreach (string name in _latched.SelectMany(ButtonsOn)) _blocked.Add(name);
        }

        private static readonly AccessTools.FieldRef<ZInput, System.Collections.Generic.Dictionary<string, ZInput.ButtonDef>> Buttons =
            AccessTools.FieldRefAccess<ZInput, System.Collections.Generic.Dictionary<string, ZInput.ButtonDef>>("m_buttons");
        /// <summary>
        /// KeyCodeToPath, found by reflection, turns a KeyCode into the input path compared against
        /// each button's bound path.
        /// </summary>
        private static readonly System.Reflection.MethodInfo ToPath = AccessTools.Method(typeof(ZInput), "KeyCodeToPath");
        /// <summary>
        /// Caches each key's ButtonsOn result after the first lookup; entries are never cleared.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<KeyCode, string[]> _names = new System.Collections.Generic.Dictionary<KeyCode, string[]>();

        // One key can be bound to several button names, so all of them are collected.
        private static string[] ButtonsOn(KeyCode key)
        {
            string[] names;
            if (_names.TryGetValue(key, out names)) return names;

            var found = new System.Collections.Generic.List<string>();
            var inputs = ZInput.instance != null ? Buttons(ZInput.instance) : null;
            string path = ToPath == null ? null : ToPath.Invoke(null, new object[] { key, false }) as string;
            // With no ZInput instance or no path, nothing is compared and an empty list is cached.
            if (inputs != null && !string.IsNullOrEmpty(path)) foreach (var pair in inputs)
            {
                // Gamepad buttons are left alone.
                if (pair.Key.StartsWith("Joy")) continue;
                // A button whose path lookup throws is skipped rather than stopping the scan.
                string bound; try { bound = pair.Value.GetActionPath(true); } catch { continue; }
                if (string.Equals(bound, path, System.StringComparison.OrdinalIgnoreCase)) found.Add(pair.Key);
            }
            if (Dev.Build) Log.Info("slot keys: " + key + " (" + path + ") blocks " + string.Join(", ", found));
            return _names[key] = found.ToArray();
        }
    }

    // The game's own buttons stay quiet on a key a slot has claimed.
    [HarmonyPatch(typeof(ZInput))]
    internal static class SlotKeysBlock
    {
        /// <summary>
        /// Last time a block was logged, so dev builds log at most once every half second.
        /// </summary>
        private static float _said;

        /// <summary>
        /// All four button queries go through Let, so a blocked name reads as not down, not held
        /// and not up.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch("GetButtonDown")]
        private static bool Down(string name, ref bool __result) { return Let(name, ref __result); }

        [HarmonyPrefix, HarmonyPatch("GetButton")]
        private static bool Held(string name, ref bool __result) { return Let(name, ref __result); }

        [HarmonyPrefix, HarmonyPatch("GetButtonUp")]
        private static bool Up(string name, ref bool __result) { return Let(name, ref __result); }

        [HarmonyPrefix, HarmonyPatch("TryGetButtonState")]
        private static bool Lookup(string name, ref bool __result) { return Let(name, ref __result); }

        /// <summary>
        /// Returning false skips the game's method with __result false; returning true lets it run
        /// unchanged.
        /// </summary>
        private static bool Let(string name, ref bool __result)
        {
            if (!SpecialRows.Blocks(name)) return true;
            __result = false;
            if (Dev.Build && Time.unscaledTime - _said > 0.5f)
            {
                _said = Time.unscaledTime;
                Log.Info("slot keys: blocked " + name);
            }
            return false;
        }
    }
}
