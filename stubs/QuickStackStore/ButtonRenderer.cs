// Stands in for Quick Stack Store's QuickStackStore.ButtonRenderer: its buttons on the inventory window, the container ones shown only while a chest is open.
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace QuickStackStore
{
    public static class ButtonRenderer
    {
        public static Button favoritingTogglingButton;
        public static Button quickStackAreaButton;
        public static Button sortInventoryButton;
        public static Button restockAreaButton;
        public static Button quickStackToContainerButton;
        public static Button storeAllButton;
        public static Button sortContainerButton;
        public static Button restockFromContainerButton;

        /// <summary>Favouriting turned on by the button rather than the held key.</summary>
        internal static bool favoritingToggled;

        public static class MainButtonUpdate
        {
            /// <summary>Makes the buttons the first time and shows those that apply now.</summary>
            public static void UpdateInventoryGuiButtons(InventoryGui __instance)
            {
                if (__instance == null || __instance.m_player == null || __instance.m_container == null) return;
                if (quickStackAreaButton == null) Build(__instance);
                bool chest = Nearby.Open != null;
                foreach (Button b in new[] { favoritingTogglingButton, quickStackAreaButton, sortInventoryButton, restockAreaButton })
                    if (!b.gameObject.activeSelf) b.gameObject.SetActive(true);
                foreach (Button b in new[] { quickStackToContainerButton, storeAllButton, sortContainerButton, restockFromContainerButton })
                    if (b.gameObject.activeSelf != chest) b.gameObject.SetActive(chest);
            }
        }

        private static void Build(InventoryGui gui)
        {
            favoritingTogglingButton = Make(gui.m_player, "favoritingTogglingButton", () => favoritingToggled = !favoritingToggled);
            quickStackAreaButton = Make(gui.m_player, "quickStackAreaButton", () => QuickStackModule.DoQuickStack(Player.m_localPlayer));
            sortInventoryButton = Make(gui.m_player, "sortInventoryButton", () => SortModule.DoSort(Player.m_localPlayer));
            restockAreaButton = Make(gui.m_player, "restockAreaButton", () => RestockModule.DoRestock(Player.m_localPlayer));
            quickStackToContainerButton = Make(gui.m_container, "quickStackToContainerButton", () => QuickStackModule.DoQuickStack(Player.m_localPlayer, true));
            storeAllButton = Make(gui.m_container, "storeAllButton", StoreAll);
            sortContainerButton = Make(gui.m_container, "sortContainerButton", () =>
            {
                if (Nearby.Open != null) SortModule.SortInventory(Nearby.Open.GetInventory(), _ => false, 0);
            });
            restockFromContainerButton = Make(gui.m_container, "restockFromContainerButton", () => RestockModule.DoRestock(Player.m_localPlayer, true));
        }

        /// <summary>Moves everything the player carries outside kept slots into the open chest.</summary>
        private static void StoreAll()
        {
            Player player = Player.m_localPlayer;
            Container open = Nearby.Open;
            if (player == null || open == null) return;
            Inventory from = player.GetInventory();
            foreach (ItemDrop.ItemData item in from.GetAllItems().ToList())
                if (!UserConfig.Kept(from, item)) open.GetInventory().MoveItemToThis(from, item);
            open.Save();
        }

        /// <summary>
        /// This stub gives each button only a blank Image, with no caption, size or position,
        /// whereas the mod's own inventory buttons show a text label.
        /// </summary>
        private static Button Make(Transform parent, string name, UnityEngine.Events.UnityAction click)
        {
            var go = new GameObject("QSS_" + name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            Button button = go.AddComponent<Button>();
            button.targetGraphic = go.AddComponent<Image>();
            button.onClick.AddListener(click);
            return button;
        }

        internal static void Remove()
        {
            foreach (Button b in new[] { favoritingTogglingButton, quickStackAreaButton, sortInventoryButton, restockAreaButton,
                         quickStackToContainerButton, storeAllButton, sortContainerButton, restockFromContainerButton })
                if (b != null) Object.Destroy(b.gameObject);
            favoritingTogglingButton = quickStackAreaButton = sortInventoryButton = restockAreaButton = null;
            quickStackToContainerButton = storeAllButton = sortContainerButton = restockFromContainerButton = null;
        }
    }
}
