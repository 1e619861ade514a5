// Stands in for ExtraSlots' windows: its hotbars on the HUD (quick slots, ammo, food) and its equipment panel beside the bag.
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ExtraSlots
{
    /// <summary>A HUD bar of the active slots whose ID starts with its prefix: each slot's item icon and key.</summary>
    public class HotBar : MonoBehaviour
    {
        public string Prefix;

        internal static void Create(Transform hud, string name, string prefix)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(hud, false);
            go.AddComponent<HotBar>().Prefix = prefix;
        }

        private void Update()
        {
            Player p = Player.m_localPlayer;
            var slots = Slots.slots.Where(s => s.ID.StartsWith(Prefix) && s.IsActive).ToList();
            for (int i = 0; i < slots.Count; i++)
            {
                Transform cell = transform.Find(slots[i].ID);
                if (cell == null)
                {
                    cell = new GameObject(slots[i].ID, typeof(RectTransform)).transform;
                    cell.SetParent(transform, false);
                    var icon = new GameObject("Icon", typeof(RectTransform));
                    icon.transform.SetParent(cell, false);
                    icon.AddComponent<Image>();
                    var key = new GameObject("Key", typeof(RectTransform));
                    key.transform.SetParent(cell, false);
                    key.AddComponent<TextMeshProUGUI>();
                }
                Vector2i at = slots[i].GridPosition;
                ItemDrop.ItemData item = p != null ? p.GetInventory().GetItemAt(at.x, at.y) : null;
                Image img = cell.Find("Icon").GetComponent<Image>();
                img.sprite = item != null ? item.GetIcon() : null;
                img.enabled = item != null;
                cell.Find("Key").GetComponent<TMP_Text>().text = slots[i].GetShortcutText();
            }
            // slots switched off since leave the bar
            for (int i = transform.childCount - 1; i >= 0; i--)
                if (!slots.Any(s => s.ID == transform.GetChild(i).name)) Object.Destroy(transform.GetChild(i).gameObject);
        }
    }

    /// <summary>The panel beside the bag that shows the equipment slots by name.</summary>
    public class EquipmentPanel : MonoBehaviour
    {
        internal static void Create(Transform player)
        {
            var go = new GameObject("ExtraSlotsEquipmentPanel", typeof(RectTransform));
            go.transform.SetParent(player, false);
            go.AddComponent<Image>();
            go.AddComponent<EquipmentPanel>();
            foreach (Slots.Slot s in Slots.slots.Where(s => Slots.IsEquipment(s.ID)))
            {
                var label = new GameObject(s.ID, typeof(RectTransform));
                label.transform.SetParent(go.transform, false);
                label.AddComponent<TextMeshProUGUI>().text = s.Name;
            }
        }

        private void Update()
        {
            foreach (Slots.Slot s in Slots.slots.Where(s => Slots.IsEquipment(s.ID)))
            {
                Transform label = transform.Find(s.ID);
                if (label != null && label.gameObject.activeSelf != s.IsActive) label.gameObject.SetActive(s.IsActive);
            }
        }
    }

    [HarmonyPatch(typeof(Hud), nameof(Hud.Awake))]
    static class AddHotBars
    {
        static void Postfix(Hud __instance)
        {
            Transform root = __instance.m_rootObject != null ? __instance.m_rootObject.transform : __instance.transform;
            if (root.Find("ExtraSlotsQuickSlotsHotBar") != null) return;
            HotBar.Create(root, "ExtraSlotsQuickSlotsHotBar", "Quick");
            HotBar.Create(root, "ExtraSlotsAmmoHotBar", "Ammo");
            HotBar.Create(root, "ExtraSlotsFoodHotBar", "Food");
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Awake))]
    static class AddEquipmentPanel
    {
        static void Postfix(InventoryGui __instance)
        {
            if (__instance.m_player != null && __instance.m_player.Find("ExtraSlotsEquipmentPanel") == null) EquipmentPanel.Create(__instance.m_player);
        }
    }
}
