// Stands in for Fate Woven's ValheimWildcard.FateWovenUi: its button on the inventory and Toggle, which opens or closes its panel there.
using UnityEngine;
using UnityEngine.UI;
using ValheimWildcard.UI;

namespace ValheimWildcard
{
    public static class FateWovenUi
    {
        public const string ButtonName = "WildcardFateWovenButton";

        private static GameObject _button;
        private static Sprite _icon;

        /// <summary>Opens the panel when it is closed, closes it when it is open.</summary>
        public static void Toggle()
        {
            if (WildcardBoard.AnyOpen) WildcardBoard.Close();
            else WildcardBoard.Open();
        }

        /// <summary>Fate Woven's button on the inventory, with its icon; pressing it toggles the panel.</summary>
        internal static void AddButton()
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || gui.m_inventoryRoot == null || _button != null) return;
            // Another mod may have moved the button elsewhere; it is still Fate Woven's.
            _button = new GameObject(ButtonName, typeof(RectTransform));
            _button.transform.SetParent(gui.m_inventoryRoot, false);
            Button button = _button.AddComponent<Button>();
            button.targetGraphic = _button.AddComponent<Image>();
            button.onClick.AddListener(Toggle);
            var icon = new GameObject("icon", typeof(RectTransform));
            icon.transform.SetParent(_button.transform, false);
            icon.AddComponent<Image>().sprite = Icon();
        }

        private static Sprite Icon()
        {
            if (_icon != null) return _icon;
            var texture = new Texture2D(32, 32) { name = "FateWovenIcon" };
            _icon = Sprite.Create(texture, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
            _icon.name = "FateWovenIcon";
            return _icon;
        }

        internal static void Remove()
        {
            if (_button != null) Object.Destroy(_button);
            _button = null;
            WildcardBoard.Remove();
        }
    }
}
