// Stands in for Fate Woven's ValheimWildcard.UI.WildcardBoard: its panel on the inventory (abilities, runes, mastery, blessings) and whether it is open.
using UnityEngine;
using UnityEngine.UI;

namespace ValheimWildcard.UI
{
    public static class WildcardBoard
    {
        public const string PanelName = "WildcardFateWovenPanel";
        private static readonly string[] Pages = { "Abilities", "Runes", "Mastery", "Blessings" };

        private static GameObject _panel;

        /// <summary>Whether the panel is up.</summary>
        public static bool AnyOpen => _panel != null && _panel.activeInHierarchy;

        internal static void Open()
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || gui.m_inventoryRoot == null) return;
            if (_panel == null) Build(gui.m_inventoryRoot);
            _panel.SetActive(true);
            _panel.transform.SetAsLastSibling();
        }

        internal static void Close()
        {
            if (_panel != null) _panel.SetActive(false);
        }

        private static void Build(Transform parent)
        {
            _panel = new GameObject(PanelName, typeof(RectTransform));
            _panel.transform.SetParent(parent, false);
            _panel.AddComponent<Image>().color = new Color(0.08f, 0.06f, 0.1f, 0.95f);
            foreach (string page in Pages)
            {
                var tab = new GameObject(page, typeof(RectTransform));
                tab.transform.SetParent(_panel.transform, false);
                tab.AddComponent<Text>().text = page;
            }
        }

        internal static void Remove()
        {
            if (_panel != null) Object.Destroy(_panel);
            _panel = null;
        }
    }
}
