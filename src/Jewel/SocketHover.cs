using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using HarmonyLib;
using ItemDataManager;
using Jewelcrafting;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel.Jewel;

/// <summary>
/// Hovering the placed item's sockets. There are never more than 11: the socket's index, read off its name, is the gem's cell in the jewel's bag,
/// which is read with Jewelcrafting's own API.
/// </summary>
internal static class SocketHover
{
    // The selected recipe's holder; its ItemData property is looked up on whatever type the holder turns out to be.
    private static readonly FieldInfo SelectedField = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
    /// <summary>
    /// Looked up again on every call until it is found.
    /// </summary>
    private static PropertyInfo itemDataProperty;
    private const int MostSockets = 11;
    private static readonly ItemDrop.ItemData[] gems = new ItemDrop.ItemData[MostSockets];

    // Cached per socket, so the components are not looked up every frame.
    private static readonly UITooltip[] tips = new UITooltip[MostSockets];

    // Which sockets have had the item tooltip put on, so it is done once per socket.
    private static readonly bool[] elriviaTip = new bool[MostSockets];

    // The jewel whose sockets were last read, and its gem names; a new jewel, or the same one with a different set, is read again.
    private static ItemDrop.ItemData lastItem;
    private static string lastKey;
    private static int socketCount;

    /// <summary>How many sockets the selected item had at the last Update, 0 without one.</summary>
    internal static int SocketCount => socketCount;

    /// <summary>The gem in a socket of the selected item, as last read; null for an empty one.</summary>
    internal static ItemDrop.ItemData GemIn(int index) => index >= 0 && index < gems.Length ? gems[index] : null;

    private static bool looked;
    private static MethodInfo dataMethod;
    private static bool failed;

    private static ItemDrop.ItemData Selected(InventoryGui gui)
    {
        var box = SelectedField != null ? SelectedField.GetValue(gui) : null;
        if (box == null)
        {
            return null;
        }

        if (itemDataProperty == null)
        {
            itemDataProperty = AccessTools.Property(box.GetType(), "ItemData");
        }

        return itemDataProperty != null ? itemDataProperty.GetValue(box, null) as ItemDrop.ItemData : null;
    }

    /// <summary>
    /// Any exception turns the socket tooltips off for the rest of the session.
    /// </summary>
    internal static void Update(InventoryGui gui, List<RectTransform> sockets)
    {
        if (failed)
        {
            return;
        }

        try
        {
            var item = Selected(gui);
            var key = item != null ? Key(item) : "";
            // The item is compared by reference. An unchanged key on the same item skips the bag
            // read.
            if (item != lastItem || key != lastKey)
            {
                lastItem = item;
                lastKey = key;
                // The key ends every gem name with '|', so its count is the number of sockets.
                socketCount = key.Length - key.Replace("|", "").Length;
                Array.Clear(gems, 0, gems.Length);
                // An empty key means the item has no sockets, so every cell stays empty.
                if (item != null && key.Length > 0)
                {
                    Read(item);
                }
            }

            // Only slots whose name ends in a socket index.
            foreach (var slot in sockets)
            {
                // "Socket 3" gives 3. A name with no space is parsed whole. Indices outside 0 to
                // 10 are skipped.
                if (!int.TryParse(slot.name.Substring(slot.name.LastIndexOf(' ') + 1), out var index) || index < 0 || index >= gems.Length)
                {
                    continue;
                }

                Attach(gui, slot, index);
            }
        }
        catch (Exception e)
        {
            failed = true;
            Log.Warn("Gem tooltips on the gemcutter's sockets failed and are turned off: " + e);
        }
    }

    private static void Attach(InventoryGui gui, RectTransform socket, int index)
    {
        // Cached per socket.
        var tip = tips[index];
        // A rebuilt socket is a new object, so its tooltip is fetched again and its item tooltip
        // set up again.
        if (tip == null || tip.gameObject != socket.gameObject)
        {
            tip = socket.GetComponent<UITooltip>();
            if (tip == null)
            {
                tip = socket.gameObject.AddComponent<UITooltip>();
            }

            tips[index] = tip;
            elriviaTip[index] = false;

            var background = socket.GetComponent<Image>();
            if (background != null)
            {
                // The socket's image must take raycasts for the hover to register.
                background.raycastTarget = true;
            }
        }

        // Retried each frame while the grid offers no prefab.
        if (tip.m_tooltipPrefab == null)
        {
            tip.m_tooltipPrefab = Prefab(gui);
        }

        // An empty socket has no tooltip.
        var gem = gems[index];
        if (gem == null)
        {
            if (tip.enabled)
            {
                tip.enabled = false;
            }

            return;
        }

        if (!tip.enabled)
        {
            tip.enabled = true;
        }

        // Set only when the gem changes.
        var topic = Localization.instance.Localize(gem.m_shared.m_name);
        if (tip.m_topic != topic)
        {
            tip.Set(topic, gem.GetTooltip(-1), null, default);
        }

        if (!elriviaTip[index])
        {
            elriviaTip[index] = UseItemTip(tip, index);
        }
    }

    // The inventory grid's own element prefab's tooltip, so the sockets' tooltips look like the inventory's.
    private static GameObject Prefab(InventoryGui gui)
    {
        return gui.m_playerGrid != null && gui.m_playerGrid.m_elementPrefab != null
            ? gui.m_playerGrid.m_elementPrefab.GetComponent<UITooltip>()?.m_tooltipPrefab
            : null;
    }

    /// <summary>
    /// The getter reads gems at hover time, so it shows whatever gem the last read put in that
    /// cell.
    /// </summary>
    private static bool UseItemTip(UITooltip tip, int index)
    {
        if (tip.m_tooltipPrefab == null)
        {
            return true;
        }

        ItemTip.For(tip, () => gems[index]);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static Socketable Sockets(ItemDrop.ItemData item)
    {
        // Attempted once only. If the method is not found, every item reads as having no sockets.
        if (!looked)
        {
            looked = true;

            // Looked up once by name in Jewelcrafting's assembly.
            var t = typeof(Socketable).Assembly.GetType("ItemDataManager.ItemExtensions");
            dataMethod = t != null ? AccessTools.Method(t, "Data", new[] { typeof(ItemDrop.ItemData) }) : null;
        }

        if (dataMethod == null)
        {
            return null;
        }

        var data = dataMethod.Invoke(null, new object[] { item }) as ItemInfo;
        var socket = data?.Get<ItemContainer>() as Socketable;
        // An ItemBag container counts as no sockets.
        return socket is ItemBag ? null : socket;
    }

    // The gem names, in socket order: the cheap thing that says whether anything on the jewel has been socketed or taken out, without opening the bag.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static string Key(ItemDrop.ItemData item)
    {
        var socket = Sockets(item);
        if (socket == null)
        {
            return "";
        }

        var result = new StringBuilder();
        foreach (var gem in socket.socketedGems)
        {
            // Gems named A and B give "A|B|". The separator keeps "AB" followed by an empty name
            // apart from "A" followed by "B".
            result.Append(gem.Name).Append('|');
        }

        return result.ToString();
    }

    // The bag's own inventory, each gem put at the index of its cell.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Read(ItemDrop.ItemData item)
    {
        var socket = Sockets(item);
        if (socket == null || Player.m_localPlayer == null)
        {
            return;
        }

        var inventory = socket.ReadInventory();
        if (inventory == null)
        {
            return;
        }

        foreach (var gem in inventory.GetAllItems())
        {
            // In a grid 4 wide, a gem at (1, 2) is cell 1 + 2 × 4 = 9. Cells past 10 are dropped.
            var index = gem.m_gridPos.x + gem.m_gridPos.y * inventory.GetWidth();
            if (index >= 0 && index < gems.Length)
            {
                gems[index] = gem;
            }
        }
    }
}
