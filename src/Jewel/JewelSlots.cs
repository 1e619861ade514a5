/*
 * Connects to the Jewelcrafting mod through reflection so that its necklace and ring get their own
 * inventory tiles. Setup must run first. It finds Jewelcrafting's visual and settings types by
 * name and caches the per-wearer table, the equipped-item fields, the item tests and the two slot
 * settings. Worn then hands out refs into the object that table holds for a wearer, and Fits and
 * IsJewelry run Jewelcrafting's own tests on candidate items.
 */
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using System.Collections;
using System.Reflection;
using UnityEngine;

namespace PriteVel.Jewel;

internal static class JewelSlots
{
    internal const string NecklaceName = "Necklace";

    internal const string RingName = "Ring";

    internal const float LeftColumn = 0f;

    internal const float RightColumn = 180f;

    internal const float Row = 281f;

    internal const float AmmoX = 70f;

    private const string NecklaceGhostPrefab = "JC_Necklace_Red";

    private const string RingGhostPrefab = "JC_Ring_Purple";

    private const string VisualType = "Jewelcrafting.Visual";

    private const string SettingsType = "Jewelcrafting.Jewelcrafting";

    /// <summary>
    /// Worn looks wearers up in this table by their VisEquipment component and hands each value to
    /// the field refs below.
    /// </summary>
    private static IDictionary visuals;

    private static AccessTools.FieldRef<object, ItemDrop.ItemData> neckItem;

    private static AccessTools.FieldRef<object, ItemDrop.ItemData> fingerItem;

    /// <summary>
    /// Worn returns a ref to this when the wearer has no entry. It is nulled on every call, so
    /// anything written through that ref is lost.
    /// </summary>
    private static ItemDrop.ItemData nothingWorn;

    private static MethodInfo isNeckItem;

    private static MethodInfo isFingerItem;

    private static FieldInfo necklaceSlot;

    private static FieldInfo ringSlot;

    private static bool ready;

    internal static bool Setup()
    {
        System.Type visual = AccessTools.TypeByName(VisualType);
        System.Type settings = AccessTools.TypeByName(SettingsType);
        if (visual == null || settings == null)
        {
            return false;
        }

        visuals = AccessTools.Field(visual, "visuals")?.GetValue(null) as IDictionary;
        neckItem = AccessTools.FieldRefAccess<ItemDrop.ItemData>(visual, "equippedNeckItem");
        fingerItem = AccessTools.FieldRefAccess<ItemDrop.ItemData>(visual, "equippedFingerItem");
        isNeckItem = AccessTools.Method(visual, "IsNeckItem", new[] { typeof(ItemDrop.ItemData) });
        isFingerItem = AccessTools.Method(visual, "IsFingerItem", new[] { typeof(ItemDrop.ItemData) });
        necklaceSlot = AccessTools.Field(settings, "necklaceSlot");
        ringSlot = AccessTools.Field(settings, "ringSlot");

        // The two test methods are left out of this check. If either is missing, Passes simply
        // reports that no item fits.
        ready = visuals != null && neckItem != null && fingerItem != null && necklaceSlot != null && ringSlot != null;
        // WornJewelry is only set up once everything here has resolved. If it fails, that only
        // logs a warning and Setup still returns true.
        if (ready && !WornJewelry.Setup())
        {
            Log.Warn("Jewelcrafting has changed; worn necklaces and rings will stay in the inventory.");
        }

        return ready;
    }

    /// <summary>
    /// The setting, or any of the other switches, turns all of this slot handling off.
    /// </summary>
    internal static bool Managing => ready && JewelSupport.Ready && Extras.JewelNecklaceAndRingSlots.Value && !ModSlots.RingsOn && !Azu.Drives;

    private static bool Adds(FieldInfo setting) => Managing && Extras.JewelNecklaceAndRingSlots.Value && SlotOn(setting);

    internal static bool Necklace => Adds(necklaceSlot);

    internal static bool Ring => Adds(ringSlot);

    // Whether a slot name is one of the two tiles this adds.
    internal static bool Owns(string slot) => Managing && (slot == NecklaceName || slot == RingName);

    private static bool SlotOn(FieldInfo setting)
    {
        // Any non-zero integer counts as on, so false, zero, a zero enum or a missing entry all
        // count as off.
        object value = (setting.GetValue(null) as BepInEx.Configuration.ConfigEntryBase)?.BoxedValue;
        return value != null && System.Convert.ToInt32(value) != 0;
    }

    internal static ref ItemDrop.ItemData NecklaceOf(Humanoid wearer) => ref Worn(wearer, neckItem);

    internal static ref ItemDrop.ItemData RingOf(Humanoid wearer) => ref Worn(wearer, fingerItem);

    /// <summary>
    /// Returning a ref lets callers both read and replace the item Jewelcrafting shows as worn. A
    /// null wearer, or one with no VisEquipment or no table entry, gets the throwaway nothingWorn
    /// instead.
    /// </summary>
    private static ref ItemDrop.ItemData Worn(Component wearer, AccessTools.FieldRef<object, ItemDrop.ItemData> item)
    {
        nothingWorn = null;
        VisEquipment equipment = wearer != null ? wearer.GetComponent<VisEquipment>() : null;
        if (equipment == null || !visuals.Contains(equipment))
        {
            return ref nothingWorn;
        }

        return ref item(visuals[equipment]);
    }

    // Ghost icons come from Jewelcrafting's own prefabs, so the empty slot shows the same jewel shape
    // a worn one would.
    internal static Sprite Ghost(string slot)
    {
        // Any slot name other than the necklace uses the ring prefab.
        string prefab = slot == NecklaceName ? NecklaceGhostPrefab : RingGhostPrefab;
        GameObject item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
        // Returns null while the object database isn't up or when the prefab is missing.
        return item != null ? item.GetComponent<ItemDrop>()?.m_itemData.GetIcon() : null;
    }

    internal static bool FitsDragged(string slot)
    {
        // The item comes from the inventory window's private drag field. With no window, Fits gets
        // null and returns false.
        ItemDrop.ItemData dragged = InventoryGui.instance != null ? DraggedItem(InventoryGui.instance) : null;
        return Fits(slot, dragged);
    }

    internal static bool Fits(string slot, ItemDrop.ItemData item) => Passes(slot == NecklaceName ? isNeckItem : isFingerItem, item);

    internal static bool IsJewelry(ItemDrop.ItemData item) => Passes(isNeckItem, item) || Passes(isFingerItem, item);

    /// <summary>
    /// A null item or missing test returns false without invoking anything.
    /// </summary>
    private static bool Passes(MethodInfo test, ItemDrop.ItemData item) => item != null && test != null && (bool)test.Invoke(null, new object[] { item });

    /// <summary>
    /// The ref is copied into a plain value, so callers of this cannot replace the worn item.
    /// </summary>
    internal static ItemDrop.ItemData WornIn(Player player, string slot) => slot == NecklaceName ? Worn(player, neckItem) : Worn(player, fingerItem);

    internal static bool IsWorn(Player player, ItemDrop.ItemData item)
    {
        // The comparison is by reference, so only the very item object worn in either slot counts.
        return item != null && (Worn(player, neckItem) == item || Worn(player, fingerItem) == item);
    }

    private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DraggedItem = AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");
}
