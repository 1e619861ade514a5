// Stands in for Valheim Enchantment System's windows (kg.ValheimEnchantmentSystem.UI.VES_UI, Info_UI): the enchant window with its item, scroll slot and bless choice, and the list of what enchants do.
using TMPro;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace kg.ValheimEnchantmentSystem.UI
{
    /// <summary>The enchant window's parts: the item slot, the scroll slot and the enchant button.</summary>
    public class VES_UIView : MonoBehaviour
    {
        public Transform ItemRoot;
        public Transform ScrollRoot;
        public Button EnchantButton;
        public Toggle BlessToggle;
    }

    /// <summary>What the enchant window works on: the chosen item, and whether the blessed scroll is used.</summary>
    public class VES_UIController
    {
        private ItemDrop.ItemData _currentItem;
        private bool _useBless;

        public ItemDrop.ItemData CurrentItem => _currentItem;
        public bool UseBless => _useBless;

        public void Select(ItemDrop.ItemData item) => _currentItem = item;
        public void SetBless(bool on) => _useBless = on;
    }

    public static class VES_UI
    {
        private static VES_UIView _view;
        private static VES_UIController _controller;

        public static bool IsVisible() => _view != null && _view.gameObject.activeInHierarchy;

        internal static void Create(Transform parent)
        {
            var root = new GameObject("VES_UI", typeof(RectTransform));
            root.transform.SetParent(parent, false);
            _view = root.AddComponent<VES_UIView>();
            _view.ItemRoot = Node(root.transform, "Item");
            _view.ScrollRoot = Node(root.transform, "Scroll");
            _view.ItemRoot.gameObject.AddComponent<Image>();
            _view.ScrollRoot.gameObject.AddComponent<Image>();
            _view.EnchantButton = Node(root.transform, "Enchant").gameObject.AddComponent<Button>();
            _view.BlessToggle = Node(root.transform, "Bless").gameObject.AddComponent<Toggle>();
            _controller = new VES_UIController();
            // Only the bless toggle gets a listener here. The enchant button gets none, so
            // clicking it does nothing in this stub, unlike the mod's window, where the button
            // enchants the chosen item.
            _view.BlessToggle.onValueChanged.AddListener(on => _controller.SetBless(on));
            root.SetActive(false);
        }

        /// <summary>Opens the window on an item.</summary>
        public static void Show(ItemDrop.ItemData item)
        {
            if (_view == null) return;
            _controller.Select(item);
            _view.gameObject.SetActive(true);
        }

        public static void Hide()
        {
            if (_view == null) return;
            _controller.Select(null);
            _view.gameObject.SetActive(false);
        }

        internal static RectTransform Node(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }
    }

    /// <summary>The window listing what each enchant level does, in scrolling lists.</summary>
    public static class Info_UI
    {
        private static Component _view;

        internal static void Create(Transform parent)
        {
            RectTransform root = VES_UI.Node(parent, "VES_Info");
            _view = root.gameObject.AddComponent<Image>();
            foreach (string list in new[] { "Weapons", "Armor" })
            {
                ScrollRect sr = VES_UI.Node(root, list).gameObject.AddComponent<ScrollRect>();
                sr.content = VES_UI.Node(sr.transform, "Content");
                VES_UI.Node(sr.content, "Row").gameObject.AddComponent<TextMeshProUGUI>().text = "";
            }
            root.gameObject.SetActive(false);
        }

        public static void Show(bool on) { if (_view != null) _view.gameObject.SetActive(on); }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Awake))]
    static class AddWindows
    {
        static void Postfix(InventoryGui __instance)
        {
            if (__instance.m_crafting == null || __instance.m_crafting.Find("VES_UI") != null) return;
            VES_UI.Create(__instance.m_crafting);
            Info_UI.Create(__instance.m_crafting);
        }
    }
}
