// Stands in for AzuExtendedPlayerInventory's windows: its quick slot bar on the HUD, its character panel parts and screen buttons in the inventory, and the border on favourited cells.
using System.Collections.Generic;
using System.Linq;
using AzuEPI.Game.Favoriting;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace AzuEPI
{
    internal static class Ui
    {
        internal static RectTransform Node(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        internal static Button Button(Transform parent, string name, string label)
        {
            RectTransform rt = Node(parent, name);
            Image img = rt.gameObject.AddComponent<Image>();
            Button b = rt.gameObject.AddComponent<Button>();
            b.targetGraphic = img;
            Node(rt, "Text").gameObject.AddComponent<TextMeshProUGUI>().text = label;
            return b;
        }
    }

    /// <summary>The HUD bar of the quick slots: each slot's item icon and key.</summary>
    public class QuickAccessBar : MonoBehaviour
    {
        private readonly List<Image> _icons = new List<Image>();

        internal static void Create(Transform hud)
        {
            var bar = Ui.Node(hud, "AzuEPI_QuickAccessBar").gameObject.AddComponent<QuickAccessBar>();
            foreach (var (d, i) in Layout.Slots.Where(s => s.IsQuickSlot).Select((d, i) => (d, i)))
            {
                RectTransform slot = Ui.Node(bar.transform, "QuickSlot" + (i + 1));
                slot.gameObject.AddComponent<Image>();
                Image icon = Ui.Node(slot, "Icon").gameObject.AddComponent<Image>();
                Ui.Node(slot, "Binding").gameObject.AddComponent<TextMeshProUGUI>().text = (i + 1).ToString();
                bar._icons.Add(icon);
            }
        }

        private void Update()
        {
            bool show = AzuExtendedPlayerInventoryPlugin.QuickSlotsOnHud?.Value == Toggle.On && AzuExtendedPlayerInventoryPlugin.EquipmentRow?.Value == Toggle.On;
            Player p = Player.m_localPlayer;
            int q = 0;
            for (int i = 0; i < Layout.Slots.Count; i++)
            {
                if (!Layout.Slots[i].IsQuickSlot) continue;
                Image icon = _icons[q++];
                ItemDrop.ItemData item = null;
                if (show && p != null)
                {
                    Inventory inv = p.GetInventory();
                    int y = Layout.FirstSlotRow() + i / inv.GetWidth();
                    item = inv.GetItemAt(i % inv.GetWidth(), y);
                }
                icon.sprite = item != null ? item.GetIcon() : null;
                icon.enabled = item != null;
                icon.transform.parent.gameObject.SetActive(show);
            }
        }
    }

    /// <summary>The inventory's additions: its character panel parts, the buttons that open its full screens over the crafting panel, and a border on each favourited cell.</summary>
    public class InventoryParts : MonoBehaviour
    {
        public static readonly string[] Screens = { "AzuEPI_VanityPanel", "AzuEPI_StatsPanel", "AzuEPI_LoadoutPanel" };
        private static readonly string[] Toggles = { "AzuEPI_VanityToggleButton", "AzuEPI_StatsToggleButton", "AzuEPI_LoadoutsToggleButton" };

        private InventoryGui _gui;

        internal static void Create(InventoryGui g)
        {
            var parts = g.gameObject.AddComponent<InventoryParts>();
            parts._gui = g;
            foreach (string n in new[] { "AzuEPI_PlayerBkg", "AzuEPI_PlayerPreview", "AzuEPI_CharacterPageBkg" }) Ui.Node(g.m_player, n).gameObject.AddComponent<Image>();
            Ui.Node(g.m_player, "AzuEPI_CharacterName").gameObject.AddComponent<TextMeshProUGUI>();
            RectTransform buttons = Ui.Node(g.m_player, "AzuEPI_ToggleButtonsGlg");
            buttons.gameObject.AddComponent<GridLayoutGroup>();
            Ui.Node(g.m_crafting, "AzuEPI_CharacterPage");
            for (int i = 0; i < Screens.Length; i++)
            {
                RectTransform screen = Ui.Node(g.m_crafting, Screens[i]);
                screen.gameObject.AddComponent<Image>();
                screen.gameObject.SetActive(false);
                string name = Screens[i];
                Ui.Button(buttons, Toggles[i], "").onClick.AddListener(() => parts.Toggle(name));
            }
            Ui.Button(g.m_player, "AzuEPI_DropAllButton", "$azu_epi_drop_all").onClick.AddListener(DropAll);
        }

        /// <summary>Opens one full screen, closing the others; a second press closes it.</summary>
        public void Toggle(string screen)
        {
            foreach (string s in Screens)
            {
                Transform t = _gui.m_crafting.Find(s);
                if (t != null) t.gameObject.SetActive(s == screen && !t.gameObject.activeSelf);
            }
        }

        /// <summary>Drops every bag item that is not worn and not favourited.</summary>
        private static void DropAll()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            Inventory inv = p.GetInventory();
            UserConfig fav = UserConfig.GetPlayerConfig(p.GetPlayerID());
            foreach (ItemDrop.ItemData it in inv.GetAllItems().Where(i => !i.m_equipped && i.m_gridPos.y < Layout.FirstSlotRow() && !fav.IsItemNameOrSlotFavorited(i)).ToList())
                p.DropItem(inv, it, it.m_stack);
        }

        private void Update()
        {
            Player p = Player.m_localPlayer;
            if (p == null || _gui.m_playerGrid == null) return;
            UserConfig fav = UserConfig.GetPlayerConfig(p.GetPlayerID());
            Inventory inv = p.GetInventory();
            foreach (InventoryElement el in _gui.m_playerGrid.GetComponentsInChildren<InventoryElement>(true))
            {
                if (el.m_queued == null) continue;
                ItemDrop.ItemData it = inv.GetItemAt(el.m_pos.x, el.m_pos.y);
                bool on = it != null ? fav.IsItemNameOrSlotFavorited(it) : fav.IsSlotFavorited(el.m_pos);
                Transform border = el.m_queued.transform.Find("AzuEPIFavoritingBorder");
                if (border == null)
                {
                    if (!on) continue;
                    border = Ui.Node(el.m_queued.transform, "AzuEPIFavoritingBorder");
                    border.gameObject.AddComponent<Image>().color = new Color(1f, 0.8f, 0.2f, 1f);
                }
                if (border.gameObject.activeSelf != on) border.gameObject.SetActive(on);
            }
        }
    }

    [HarmonyPatch(typeof(Hud), nameof(Hud.Awake))]
    static class AddQuickAccessBar
    {
        static void Postfix(Hud __instance)
        {
            Transform root = __instance.m_rootObject != null ? __instance.m_rootObject.transform : __instance.transform;
            if (root.Find("AzuEPI_QuickAccessBar") == null) QuickAccessBar.Create(root);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Awake))]
    static class AddInventoryParts
    {
        static void Postfix(InventoryGui __instance)
        {
            if (__instance.GetComponent<InventoryParts>() == null && __instance.m_player != null && __instance.m_crafting != null) InventoryParts.Create(__instance);
        }
    }
}
