// Stands in for the BetterTraders mod's plugin (BetterTraders.BetterTraders, SellPanel): its GUID, and its trader window opened with the game's store: the trader's goods, the player's goods to sell in a panel placed beside them, their buttons and an item tooltip, built from legacy UI parts and dressed by its ElriviaStyle.
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace BetterTraders
{
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    public class BetterTraders : BaseUnityPlugin
    {
        public const string ModGuid = "com.drabevex.bettertraders";
        public const string ModName = "BetterTraders";
        public const string ModVersion = "1.0.0";

        private Harmony _harmony;

        private void Awake()
        {
            _harmony = new Harmony(ModGuid);
            _harmony.PatchAll(typeof(BetterTraders).Assembly);
        }

        private void OnDestroy() => _harmony?.UnpatchAll(ModGuid);
    }

    /// <summary>The window is made afresh each time a trader's store opens, and goes when it closes.</summary>
    [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.Show))]
    static class TraderWindow
    {
        internal const string Name = "BetterTraders_Window";

        static void Postfix(StoreGui __instance, Trader trader)
        {
            CloseWindow.Postfix(__instance);
            GameObject window = Ui.Part(Name, __instance.transform);
            GameObject tooltip = Ui.Part("ItemTooltip", window.transform);
            tooltip.AddComponent<Image>();
            Ui.Part("Topic", tooltip.transform).AddComponent<TMPro.TextMeshProUGUI>();
            Ui.Part("Text", tooltip.transform).AddComponent<TMPro.TextMeshProUGUI>();
            ElriviaStyle.SkinTooltip(tooltip);
            tooltip.SetActive(false);

            RectTransform buy = Ui.Panel(window.transform, "BuyPanel", "$store_buy");
            foreach (Trader.TradeItem item in trader.GetAvailableItems())
                Ui.Row(buy, item.m_prefab.m_itemData.m_shared.m_name, item.m_price, tooltip);
            Ui.Button(buy, "BuyButton", "$store_buy", () => __instance.m_buyButton.onClick.Invoke());
            RectTransform sell = Ui.Panel(window.transform, "SellPanel", "$store_sell");
            foreach (ItemDrop.ItemData item in Player.m_localPlayer.GetInventory().GetAllItems())
                if (item.m_shared.m_value > 0) Ui.Row(sell, item.m_shared.m_name, item.GetValue(), tooltip);
            Ui.Button(sell, "SellButton", "$store_sell", () => __instance.m_sellButton.onClick.Invoke());
            SellPanel.PositionNextTo(sell, buy);

            // The close button in the corner has no card of its own.
            GameObject close = Ui.Part("CloseButton", window.transform);
            Button x = close.AddComponent<Button>();
            x.targetGraphic = close.AddComponent<Image>();
            x.onClick.AddListener(__instance.Hide);
            Ui.Label(close.transform, "Text", "X");
            ElriviaStyle.Skin(window);
        }
    }

    [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.Hide))]
    static class CloseWindow
    {
        internal static void Postfix(StoreGui __instance)
        {
            Transform window = __instance.transform.Find(TraderWindow.Name);
            if (window != null) Object.DestroyImmediate(window.gameObject);
        }
    }

    public static class SellPanel
    {
        /// <summary>Puts the sell panel to the right of the other panel, 10 apart, their tops level.</summary>
        public static void PositionNextTo(RectTransform sell, RectTransform other)
        {
            var corners = new Vector3[4];
            other.GetWorldCorners(corners);
            sell.pivot = new Vector2(0f, 1f);
            sell.position = new Vector3(corners[2].x + 10f * other.lossyScale.x, corners[1].y, 0f);
        }
    }

    /// <summary>Builders for the window's parts, each styled as it is made.</summary>
    internal static class Ui
    {
        internal static GameObject Part(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go;
        }

        internal static Text Label(Transform parent, string name, string text)
        {
            Text label = Part(name, parent).AddComponent<Text>();
            label.text = text;
            label.color = new Color(0.2f, 0.15f, 0.1f);
            return label;
        }

        internal static RectTransform Panel(Transform parent, string name, string title)
        {
            GameObject panel = Part(name, parent);
            ((RectTransform)panel.transform).sizeDelta = new Vector2(320f, 420f);
            Image bkg = panel.AddComponent<Image>();
            bkg.color = new Color(0.25f, 0.18f, 0.12f, 0.95f);
            Label(panel.transform, "Title", title);
            ElriviaStyle.StylePanel(bkg, true);
            return (RectTransform)panel.transform;
        }

        internal static void Row(Transform list, string name, int price, GameObject tooltip)
        {
            GameObject row = Part("Row", list);
            row.AddComponent<Image>().color = new Color(1f, 1f, 1f, 0.05f);
            Label(row.transform, "Name", name);
            Label(row.transform, "Price", price.ToString());
            UITooltip tip = row.AddComponent<UITooltip>();
            tip.m_tooltipPrefab = tooltip;
            tip.Set(name, price + " $item_coins");
            ElriviaStyle.SkinRow(row);
        }

        internal static void Button(Transform parent, string name, string caption, UnityEngine.Events.UnityAction click)
        {
            GameObject go = Part(name, parent);
            Button button = go.AddComponent<Button>();
            Image face = go.AddComponent<Image>();
            button.targetGraphic = face;
            button.onClick.AddListener(click);
            Label(go.transform, "Text", caption);
            ElriviaStyle.StyleButton(button, face);
        }
    }
}
