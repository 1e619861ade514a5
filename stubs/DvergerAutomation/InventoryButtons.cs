// Stands in for Dverger Automation's buttons in the inventory window: deposit-all and the filter switch (with its popup) on a linked chest, and the craft-from-storage switch on the crafting panel.
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DvergerAutomation
{
    /// <summary>Keeps a button's label in the colour of its state.</summary>
    public class ButtonTextColor : MonoBehaviour
    {
        public Color normal = new Color(0.9f, 0.8f, 0.6f);
        public Color disabled = new Color(0.5f, 0.5f, 0.5f);

        private void Update()
        {
            Button button = GetComponent<Button>();
            TMP_Text label = GetComponentInChildren<TMP_Text>(true);
            if (label != null) label.color = button == null || button.interactable ? normal : disabled;
        }
    }

    internal static class InventoryButtons
    {
        internal const string DepositName = "DA_DepositAllButton";
        internal const string FilterName = "DA_DepositFilterButton";
        internal const string FilterPopupName = "DA_DepositFilterPopup";
        internal const string BackdropName = "DA_CraftFromStorageBackdrop";
        internal const string SwitchName = "DA_CraftFromStorageToggle";

        private static readonly AccessTools.FieldRef<InventoryGui, Container> Current = AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");

        internal static void Tick(InventoryGui gui)
        {
            if (gui == null || gui.m_container == null || gui.m_crafting == null) return;
            if (gui.m_container.Find(DepositName) == null) Build(gui);

            // The chest buttons show on a chest linked into the network.
            Container open = Current(gui);
            bool linked = ContainerNetwork.IsLinked(open);
            gui.m_container.Find(DepositName).gameObject.SetActive(linked);
            gui.m_container.Find(FilterName).gameObject.SetActive(linked);
            Transform popup = gui.m_container.Find(FilterPopupName);
            if (!linked && popup.gameObject.activeSelf) popup.gameObject.SetActive(false);
            if (popup.gameObject.activeSelf) FillPopup(popup, open);

            // The switch's glow shows while crafting from storage is on.
            Transform glow = gui.m_crafting.Find(SwitchName + "/Glow");
            bool on = DvergerAutomation.craftFromStorage.Value;
            if (glow.gameObject.activeSelf != on) glow.gameObject.SetActive(on);
        }

        private static void Build(InventoryGui gui)
        {
            Knob(gui.m_container, DepositName, "Deposit", () => DepositAll(gui));
            Knob(gui.m_container, FilterName, "[C]", () =>
            {
                Transform popup = gui.m_container.Find(FilterPopupName);
                popup.gameObject.SetActive(!popup.gameObject.activeSelf);
            });
            GameObject popupGo = Part(gui.m_container, FilterPopupName);
            popupGo.AddComponent<Image>().color = new Color(0.1f, 0.1f, 0.1f, 0.9f);
            Part(popupGo.transform, "Text").AddComponent<TextMeshProUGUI>();
            popupGo.SetActive(false);

            Part(gui.m_crafting, BackdropName).AddComponent<Image>();
            GameObject toggle = Part(gui.m_crafting, SwitchName);
            Button button = toggle.AddComponent<Button>();
            button.targetGraphic = toggle.AddComponent<Image>();
            button.onClick.AddListener(() => DvergerAutomation.craftFromStorage.Value = !DvergerAutomation.craftFromStorage.Value);
            Part(toggle.transform, "Image").AddComponent<Image>();
            Part(toggle.transform, "Glow").AddComponent<Image>();
        }

        /// <summary>Moves everything the player carries outside the hotbar row and does not wear into the open linked chest, as far as it fits.</summary>
        internal static void DepositAll(InventoryGui gui)
        {
            Player player = Player.m_localPlayer;
            Container open = Current(gui);
            if (player == null || !ContainerNetwork.IsLinked(open)) return;
            Inventory from = player.GetInventory();
            Inventory to = open.GetInventory();
            foreach (ItemDrop.ItemData item in from.GetAllItems().ToList())
            {
                if (item.m_gridPos.y == 0 || player.IsItemEquiped(item)) continue;
                if (to.CanAddItem(item)) to.MoveItemToThis(from, item);
            }
            open.Save();
        }

        /// <summary>The popup names what the chest holds: what its sorter takes in.</summary>
        private static void FillPopup(Transform popup, Container open)
        {
            TMP_Text text = popup.GetComponentInChildren<TMP_Text>(true);
            string names = open == null ? "" : string.Join("\n", open.GetInventory().GetAllItems().Select(i => i.m_shared.m_name).Distinct());
            if (text.text != names) text.text = names;
        }

        private static void Knob(Transform parent, string name, string caption, UnityEngine.Events.UnityAction click)
        {
            GameObject go = Part(parent, name);
            Button button = go.AddComponent<Button>();
            button.targetGraphic = go.AddComponent<Image>();
            button.onClick.AddListener(click);
            go.AddComponent<ButtonTextColor>();
            Part(go.transform, "Text").AddComponent<TextMeshProUGUI>().text = caption;
            go.SetActive(false);
        }

        private static GameObject Part(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go;
        }

        internal static void Remove()
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null) return;
            foreach (string name in new[] { DepositName, FilterName, FilterPopupName })
                if (gui.m_container != null && gui.m_container.Find(name) is Transform t) Object.Destroy(t.gameObject);
            foreach (string name in new[] { BackdropName, SwitchName })
                if (gui.m_crafting != null && gui.m_crafting.Find(name) is Transform t) Object.Destroy(t.gameObject);
        }
    }
}
