/*
 * Connects to another loaded BepInEx plugin, found by its GUID, through reflection and Harmony
 * patches alone. On finds the plugin once and caches its assembly. Hook needs On to be true and
 * does two jobs: it adds postfixes that turn the plugin's false slot-check answers to true for our
 * cells, and it looks up the action methods, button fields and trash root used later. The
 * QuickTrash prefix and finalizer set and clear a flag that TrashGuardPost reads. Tick and the
 * HideUi postfixes keep the plugin's buttons inactive, and Unload turns its trash root back on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PriteVel
{
    // Optional Quick Stack Store support: its sweeps leave our rows, worn gear and locked cells alone, its actions are borrowed and its own buttons are hidden.
    internal static class Qss
    {
        internal const string Guid = "goldenrevolver.quick_stack_store";
        /// <summary>
        /// Null until the plugin is found, or until Epic.Started is true without it; before that a
        /// miss is not cached, so a later read looks again.
        /// </summary>
        private static bool? _on;
        private static Assembly _asm;
        internal static bool On
        {
            get
            {
                if (_on.HasValue) return _on.Value;
                if (!Chainloader.PluginInfos.TryGetValue(Guid, out var info) || info.Instance == null)
                {
                    if (Epic.Started) _on = false;
                    return false;
                }
                // T dereferences _asm, so T must only be reached after On has returned true, as
                // Hook and OwnsKey ensure.
                _asm = info.Instance.GetType().Assembly;
                _on = true;
                return true;
            }
        }
        /// <summary>
        /// Nested types use the '+' form, as in ButtonRenderer+MainButtonUpdate; an absent type
        /// gives null, which the callers record as missing.
        /// </summary>
        private static Type T(string n) => _asm.GetType("QuickStackStore." + n);

        internal static void Hook(Harmony h)
        {
            if (!On) return;
            var missing = new List<string>();
            // Patches one method with a postfix from this class; a null type or unfound method is
            // only recorded by name, so Hook carries on with the rest.
            void guard(Type t, string m, string mine)
            {
                var mi = t != null ? AccessTools.Method(t, m) : null;
                if (mi == null) { missing.Add(m); return; }
                h.Patch(mi, postfix: new HarmonyMethod(typeof(Qss), mine));
            }
            // Their slot checks also answer true for our rows, worn gear and locked cells.
            var c = T("CompatibilitySupport");
            guard(c, "IsEquipOrQuickSlot", nameof(GuardPost));
            guard(c, "IsEquipSlot", nameof(FixedPost));
            // TrashGuardPost changes this answer only while the QuickTrash flag is set, so
            // favourites elsewhere in the plugin are unaffected.
            guard(T("UserConfig"), "IsSlotFavorited", nameof(TrashGuardPost));
            // The favourite check only counts our slots while their QuickTrash runs
            var qt = AccessTools.Method(T("TrashModule"), "QuickTrash");
            // If QuickTrash is absent the flag never becomes true, and the favourite postfix then
            // never widens anything.
            if (qt != null)
                h.Patch(qt, new HarmonyMethod(typeof(Qss), nameof(QuickTrashPre)),
                    finalizer: new HarmonyMethod(typeof(Qss), nameof(QuickTrashFin)));
            else missing.Add("QuickTrash");

            void hideAfter(Type t, string m)
            {
                var mi = t != null ? AccessTools.Method(t, m) : null;
                if (mi == null) { missing.Add(m); return; }
                h.Patch(mi, postfix: new HarmonyMethod(typeof(Qss), nameof(HideUi)));
            }
            // Hide their buttons again after each of their own updates
            hideAfter(T("ButtonRenderer+MainButtonUpdate"), "UpdateInventoryGuiButtons");
            hideAfter(T("TrashModule+TrashItemsPatches"), "UpdateTrashCanUI");

            // Any of these may stay null; Call then returns false, so the public wrappers report
            // failure to their callers.
            _quickStack = AccessTools.Method(T("QuickStackModule"), "DoQuickStack");
            _restock    = AccessTools.Method(T("RestockModule"), "DoRestock");
            _sort       = AccessTools.Method(T("SortModule"), "DoSort");
            _flag       = AccessTools.Method(T("TrashModule"), "TrashOrTrashFlagItem");
            _quickTrash = AccessTools.Method(T("TrashModule"), "AttemptQuickTrash");
            _favMode    = AccessTools.Method(T("FavoritingMode"), "IsInFavoritingMode");
            var br = _asm.GetType("QuickStackStore.ButtonRenderer");
            // Names not found are dropped by the Where, so _buttons may be shorter than this list
            // or empty.
            _buttons = new[] { "favoritingTogglingButton", "quickStackAreaButton", "sortInventoryButton",
                "restockAreaButton", "quickStackToContainerButton", "storeAllButton",
                "sortContainerButton", "restockFromContainerButton" }
                .Select(n => br != null ? AccessTools.Field(br, n) : null).Where(f => f != null).ToArray();
            _trashRoot = AccessTools.Field(T("TrashModule"), "trashRoot");
            foreach (var (m, name) in new[] { (_quickStack, "DoQuickStack"), (_restock, "DoRestock"),
                (_sort, "DoSort"), (_flag, "TrashOrTrashFlagItem"), (_quickTrash, "AttemptQuickTrash") })
                if (m == null) missing.Add(name);
            if (missing.Count == 0) Log.Info("Quick Stack Store found: its sort, quick stack and quick trash leave Elrivia's rows, worn gear and locked cells alone; To chests, Restock, Sort and the trash use its actions; its own buttons are hidden");
            else Log.Warn("Quick Stack Store found, but not all of it: " + string.Join(", ", missing) + " missing; those parts stay Elrivia's (or unguarded: favourite those slots in it with Alt + right click)");
        }

        // Only the local player's inventory, and only our rows or locked cells
        private static bool Ours(int height, Vector2i at)
        {
            // The slot checks pass only a height, so matching the local player's height is how
            // their inventory is told apart. With Start at 5, a cell at y 6 counts, and one at y 2
            // counts only if locked.
            var pl = Player.m_localPlayer;
            return pl != null && height == pl.GetInventory().GetHeight()
                && (at.y >= SpecialRows.Start || InvActions.Locked(at.x, at.y));
        }
        private static void GuardPost(int inventoryHeight, Vector2i itemPos, ref bool __result)
        {
            // Only false becomes true, never the reverse, so cells the plugin already protects
            // stay protected.
            if (!__result && Ours(inventoryHeight, itemPos)) __result = true;
        }

        // Worn gear: the equipment row and the cells past each special row's width
        private static void FixedPost(int inventoryHeight, Vector2i itemPos, ref bool __result)
        {
            if (__result || !SpecialRows.On) return;
            var pl = Player.m_localPlayer;
            if (pl == null || inventoryHeight != pl.GetInventory().GetHeight()) return;
            // With Start 5 and RowWidth(0) of 3, cell (4,5) lies past the row's width and counts
            // as worn gear, while (2,5) does not.
            if (itemPos.y == SpecialRows.EqRow
                || (itemPos.y >= SpecialRows.Start && itemPos.x >= SpecialRows.RowWidth(itemPos.y - SpecialRows.Start)))
                __result = true;
        }

        // Set only while their QuickTrash runs; the finalizer clears it even when it throws
        private static void QuickTrashPre() { _inQuickTrash = true; }
        /// <summary>
        /// Returning __exception unchanged lets Harmony rethrow it; the finalizer only clears
        /// state.
        /// </summary>
        private static Exception QuickTrashFin(Exception __exception) { _inQuickTrash = false; return __exception; }
        private static void TrashGuardPost(Vector2i position, ref bool __result)
        {
            // This check gets a position but no height, so the local player's own height is passed
            // to Ours.
            if (_inQuickTrash && !__result && Player.m_localPlayer != null)
                __result = Ours(Player.m_localPlayer.GetInventory().GetHeight(), position);
        }

        private static FieldInfo[] _buttons = Array.Empty<FieldInfo>();
        /// <summary>
        /// Only active objects are switched off, so calling this every frame does no repeated
        /// SetActive work.
        /// </summary>
        private static void HideUi()
        {
            foreach (var f in _buttons)
            {
                // Destroyed buttons fail Unity's null check
                if (f.GetValue(null) is UnityEngine.Component c && c != null && c.gameObject.activeSelf)
                    c.gameObject.SetActive(false);
            }
            if (_trashRoot?.GetValue(null) is UnityEngine.Transform root && root != null && root.gameObject.activeSelf)
                root.gameObject.SetActive(false);
        }

        // Re-hide every frame while the inventory is open, in case their code turns the buttons back on
        internal static void Tick()
        {
            // GetValueOrDefault skips the On getter, so this per-frame check never searches the
            // plugin list and stays false until On has resolved.
            if (_on.GetValueOrDefault() && _buttons.Length > 0 && InventoryGui.IsVisible()) HideUi();
        }

        // Give their trash can back
        internal static void Unload()
        {
            // Only the trash root is reactivated here; the hidden buttons are left as HideUi set
            // them.
            if (_trashRoot?.GetValue(null) is UnityEngine.Transform root && root != null) root.gameObject.SetActive(true);
        }

        private static MethodInfo _quickStack, _restock, _sort, _flag, _quickTrash, _favMode;
        private static FieldInfo _trashRoot;
        private static bool _inQuickTrash;

        // The player goes first when given; other parameters take their defaults, or null
        private static bool Call(MethodInfo m, Player p = null)
        {
            // For DoSort(Player p, bool b = true) the arguments are {p, true}; for a method with
            // no player given, each parameter gets its default or null.
            if (m == null) return false;
            var ps = m.GetParameters();
            var args = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
                args[i] = i == 0 && p != null ? p : ps[i].HasDefaultValue ? ps[i].DefaultValue : null;
            // Invoke wraps thrown exceptions in TargetInvocationException, so GetBaseException
            // reaches the inner one for the log.
            try { m.Invoke(null, args); return true; }
            catch (Exception e) { Log.Warn($"Quick Stack Store {m.Name}: {e.GetBaseException().Message}"); return false; }
        }

        internal static bool QuickStack(Player p) => On && Call(_quickStack, p);
        internal static bool Restock(Player p) => On && Call(_restock, p);
        internal static bool Sort(Player p) => On && Call(_sort, p);
        /// <summary>
        /// Invoked directly, outside Call's catch; false when the method was not found or the
        /// result is not a bool.
        /// </summary>
        internal static bool FavouritingMode => On && _favMode?.Invoke(null, null) is bool b && b;
        internal static bool Flag() => On && Call(_flag);
        internal static bool QuickTrash() => On && Call(_quickTrash);

        internal static bool OwnsKey(KeyboardShortcut k)
        {
            // An unbound shortcut never matches, so two empty keybinds are not taken for a clash.
            if (!On || k.MainKey == KeyCode.None) return false;
            var cfg = T("QSSConfig");
            if (cfg == null) return false;
            // Scans public static fields of every nested type of QSSConfig that end in Keybind,
            // skipping the favouriting modifier; a match needs the same main key and the same
            // modifiers in the same order.
            foreach (var nested in cfg.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic))
                foreach (var f in nested.GetFields(BindingFlags.Static | BindingFlags.Public))
                    if (f.GetValue(null) is ConfigEntry<KeyboardShortcut> e
                        && f.Name.EndsWith("Keybind") && !f.Name.StartsWith("FavoritingModifier")
                        && e.Value.MainKey == k.MainKey && e.Value.Modifiers.SequenceEqual(k.Modifiers)) return true;
            return false;
        }
    }
}
