/*
 * Narrows the recipe list behind Jewelcrafting's socket tab to the crafting window's current
 * category and search text. Setup patches InventoryGui.UpdateRecipeList with a Harmony postfix
 * that runs last. After each rebuild, Postfix reads the private recipe list by reflection and
 * removes entries whose item Keep rejects, together with their list element. It then stacks the
 * remaining elements again by the list spacing and reselects the earlier item, or the first one.
 * Category turns CraftFilter.Cat into a name, with GemCategory.Index giving "Gems". An exception
 * sets a static flag that stops the postfix for the rest of the session.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using static Jewelcrafting.GemStones;
using UnityEngine;

namespace PriteVel.Jewel
{
    /// <summary>
    ///     Ports the category chips in the crafting window onto the socket tab.
    ///     Jewelcrafting opens that tab with one fixed set of recipe lists behind
    ///     it, and the crafting window's filter never touches it.
    /// </summary>
    internal static class SocketFilter
    {
        /// <summary>
        /// Reflection handles on InventoryGui's private members. Without m_availableRecipes, Setup
        /// patches nothing.
        /// </summary>
        private static readonly FieldInfo Available =
            AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");

        private static readonly FieldInfo Selected =
            AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");

        private static readonly FieldInfo Spacing =
            AccessTools.Field(typeof(InventoryGui), "m_recipeListSpace");

        /// <summary>
        /// Resolved with the (int, bool) signature that is invoked at the end of Postfix.
        /// </summary>
        private static readonly MethodInfo SetRecipe =
            AccessTools.Method(typeof(InventoryGui), "SetRecipe", new[] { typeof(int), typeof(bool) });

        /// <summary>
        /// Properties of the list's entry type, resolved from the first entry seen and then cached.
        /// </summary>
        private static PropertyInfo itemProperty;
        private static PropertyInfo elementProperty;

        private static bool failed;

        /// <summary>
        /// Patches only when both the list field and UpdateRecipeList are found.
        /// </summary>
        internal static void Setup(Harmony harmony)
        {
            if (Available == null)
            {
                return;
            }

            var update = AccessTools.Method(typeof(InventoryGui), "UpdateRecipeList");

            if (update != null)
            {
                harmony.Patch(update,
                    postfix: new HarmonyMethod(typeof(SocketFilter), nameof(Postfix)) { priority = Priority.Last });
            }
        }

        /// <summary>
        ///     Leaves the wrong categories off the list. Whatever UpdateRecipeList
        ///     leaves behind is stripped again here and the spacing and selection
        ///     recomputed. It runs last, and is a no-op whenever Jewelcrafting is
        ///     off or the tab isn't the socket one.
        /// </summary>
        private static void Postfix(InventoryGui __instance)
        {
            // Also stops for good once an earlier run has failed.
            if (failed || __instance == null || !JewelSupport.Ready || !Extras.JewelSocketButtons.Value)
            {
                return;
            }

            try
            {
                if (!TabOpen())
                {
                    return;
                }

                var category = Category();
                // A null query is treated as no search.
                var query = CraftFilter.Query ?? "";

                // With All and no search every entry is kept, so the list is left as built.
                if (category == "All" && query.Length == 0)
                {
                    return;
                }

                if (!(Available.GetValue(__instance) is IList entries) || entries.Count == 0)
                {
                    return;
                }

                if (itemProperty == null)
                {
                    // If the entry type has no ItemData property, itemProperty stays null and the
                    // lookup is tried again on the next call.
                    var entryType = entries[0].GetType();
                    itemProperty = AccessTools.Property(entryType, "ItemData");
                    elementProperty = AccessTools.Property(entryType, "InterfaceElement");

                    if (itemProperty == null)
                    {
                        return;
                    }
                }

                ItemDrop.ItemData selectedItem = null;
                // The selected item is captured before removal so the selection can follow that
                // item to its new index.
                var selected = Selected?.GetValue(__instance);

                if (selected != null)
                {
                    selectedItem = itemProperty.GetValue(selected, null) as ItemDrop.ItemData;
                }

                var dirty = false;

                // Goes backwards so that RemoveAt does not shift the entries not yet visited.
                // Entries without an ItemData are kept.
                for (var i = entries.Count - 1; i >= 0; i--)
                {
                    if (itemProperty.GetValue(entries[i], null) is not ItemDrop.ItemData item || Keep(item, category, query))
                    {
                        continue;
                    }

                    if (elementProperty?.GetValue(entries[i], null) is GameObject element)
                    {
                        // The list element is destroyed together with its entry so no row stays on
                        // screen.
                        UnityEngine.Object.Destroy(element);
                    }

                    entries.RemoveAt(i);
                    dirty = true;
                }

                if (!dirty)
                {
                    return;
                }

                var spacing = Spacing != null ? (float)Spacing.GetValue(__instance) : 0f;
                var selectedIndex = -1;

                for (var i = 0; i < entries.Count; i++)
                {
                    // Each remaining element is placed at y = -i × spacing. With a spacing of 32,
                    // the third entry goes to -64. Positions change only when spacing is positive.
                    if (elementProperty?.GetValue(entries[i], null) is GameObject element && spacing > 0f)
                    {
                        element.transform.GetComponent<RectTransform>().anchoredPosition =
                            new Vector2(0f, i * -spacing);
                    }

                    // Matches by reference to the same item object.
                    if (selectedItem != null && itemProperty.GetValue(entries[i], null) == (object)selectedItem)
                    {
                        selectedIndex = i;
                    }
                }

                // If the earlier item was removed, the index stays -1 and Max selects the first
                // entry. An empty list passes -1.
                SetRecipe?.Invoke(__instance, new object[] { entries.Count == 0 ? -1 : Mathf.Max(0, selectedIndex), false });
            }
            catch (Exception e)
            {
                // The flag stops the postfix, so the socket list shows unfiltered from then on.
                failed = true;
                Log.Warn("Filtering the Socket tab by category failed and is turned off: " + e);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool TabOpen()
        {
            return AddSocketAddingTab.tab != null && AddSocketAddingTab.TabOpen();
        }

        /// <summary>
        ///     The category the crafting window is filtered by, by name — or
        ///     Gems, which the window keeps separate.
        /// </summary>
        private static string Category()
        {
            // Any index outside Cats, such as a negative one, gives "All".
            var cat = CraftFilter.Cat;

            if (cat == GemCategory.Index)
            {
                return "Gems";
            }

            var cats = CraftFilter.Cats;

            return cat >= 0 && cat < cats.Length ? cats[cat] : "All";
        }

        /// <summary>
        ///     Sorts an item into the named groups. Anything that isn't in a
        ///     named group is shown, as under All.
        /// </summary>
        private static bool Keep(ItemDrop.ItemData item, string category, string query)
        {
            // The search runs first. The localized item name must contain the query, ignoring
            // case, whatever the category.
            if (query.Length > 0 && Localization.instance.Localize(item.m_shared.m_name)
                    .IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0)
            {
                return false;
            }

            var type = item.m_shared.m_itemType;

            switch (category)
            {
                case "Weapons":
                    return type is ItemDrop.ItemData.ItemType.OneHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeapon
                        or ItemDrop.ItemData.ItemType.Shield or ItemDrop.ItemData.ItemType.Bow
                        or ItemDrop.ItemData.ItemType.Ammo or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
                case "Armour":
                    return type is ItemDrop.ItemData.ItemType.Helmet or ItemDrop.ItemData.ItemType.Shoulder
                        or ItemDrop.ItemData.ItemType.Chest or ItemDrop.ItemData.ItemType.Utility
                        or ItemDrop.ItemData.ItemType.Legs or ItemDrop.ItemData.ItemType.Trinket;
                case "Tools":
                    return type is ItemDrop.ItemData.ItemType.Tool or ItemDrop.ItemData.ItemType.Torch;
                case "Food":
                    return type == ItemDrop.ItemData.ItemType.Consumable;
                case "Other":
                    return type is ItemDrop.ItemData.ItemType.Material or ItemDrop.ItemData.ItemType.Trophy
                        or ItemDrop.ItemData.ItemType.Misc or ItemDrop.ItemData.ItemType.AmmoNonEquipable;
                // Under Gems no socket entry is kept, so the list comes out empty.
                case "Gems":
                    return false;
                // "All" and any name not listed above keep the item.
                default:
                    return true;
            }
        }
    }
}
