// Stands in for the TreasureMaps mod's plugin (TreasureMaps.TreasureMaps, HildirMapPanel): its GUID, and the window of treasure maps Hildir sells, opened beside her store: a heading, the player's coins, a row per map with its buy button, a close button and a map tooltip, built from legacy UI parts and dressed by its ElriviaStyle.
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace TreasureMaps
{
    /// <summary>
    /// Harmony postfixes on StoreGui build a treasure-map window beside the store when the trader's
    /// name contains "hildir", and destroy it when the store hides; Show destroys any window first,
    /// so reopening never stacks two. The window's text, image and button parts get cards and
    /// colours from ElriviaStyle. A label already coloured, such as the gold heading, keeps its
    /// colour when the whole window is skinned. Each buy button takes a map's price in coins once,
    /// and only if the player has enough.
    /// </summary>
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    public class TreasureMaps : BaseUnityPlugin
    {
        public const string ModGuid = "com.drabevex.treasuremaps";
        public const string ModName = "TreasureMaps";
        public const string ModVersion = "1.0.0";

        private Harmony _harmony;

        private void Awake()
        {
            _harmony = new Harmony(ModGuid);
            _harmony.PatchAll(typeof(TreasureMaps).Assembly);
        }

        private void OnDestroy() => _harmony?.UnpatchAll(ModGuid);
    }

    /// <summary>Hildir's map window: made afresh each time her store opens, and gone when it closes.</summary>
    public class HildirMapPanel : MonoBehaviour
    {
        internal const string Name = "TreasureMaps_HildirMapPanel";

        /// <summary>The maps she sells, by biome, and their price in coins.</summary>
        public static readonly (string biome, int price)[] Maps = { ("Black Forest", 100), ("Swamp", 200), ("Mountain", 300), ("Plains", 400) };

        private RectTransform _panel;

        internal static void Open(StoreGui store)
        {
            GameObject window = Ui.Part(Name, store.transform);
            HildirMapPanel panel = window.AddComponent<HildirMapPanel>();
            panel._panel = (RectTransform)window.transform;
            panel._panel.sizeDelta = new Vector2(300f, 360f);
            Image bkg = window.AddComponent<Image>();
            bkg.color = new Color(0.25f, 0.18f, 0.12f, 0.95f);
            ElriviaStyle.StylePanel(bkg, true);

            GameObject tooltip = Ui.Part("MapTooltip", window.transform);
            tooltip.AddComponent<Image>();
            Ui.Part("Topic", tooltip.transform).AddComponent<TMPro.TextMeshProUGUI>();
            Ui.Part("Text", tooltip.transform).AddComponent<TMPro.TextMeshProUGUI>();
            ElriviaStyle.SkinTooltip(tooltip);
            tooltip.SetActive(false);

            ElriviaStyle.SkinHeading(Ui.Label(window.transform, "Heading", "Treasure maps").gameObject);
            string coins = store.m_coinPrefab != null ? store.m_coinPrefab.m_itemData.m_shared.m_name : "$item_coins";
            Inventory inventory = Player.m_localPlayer.GetInventory();
            ElriviaStyle.SkinPlainRow(Ui.Label(window.transform, "Coins", inventory.CountItems(coins) + " " + coins).gameObject);
            foreach ((string biome, int price) in Maps)
            {
                GameObject row = Ui.Part("Row", window.transform);
                row.AddComponent<Image>().color = new Color(1f, 1f, 1f, 0.05f);
                Ui.Label(row.transform, "Name", biome);
                Ui.Label(row.transform, "Price", price.ToString());
                UITooltip tip = row.AddComponent<UITooltip>();
                tip.m_tooltipPrefab = tooltip;
                tip.Set(biome, "A map to a treasure in the " + biome);
                // Buying takes the price in coins; the bought map's button goes dim.
                Button buy = Ui.Button(row.transform, "BuyButton", "Buy");
                buy.onClick.AddListener(() =>
                {
                    if (inventory.CountItems(coins) < price) return;
                    inventory.RemoveItem(coins, price);
                    buy.interactable = false;
                });
                ElriviaStyle.SkinRow(row);
            }
            Button close = Ui.Button(window.transform, "CloseButton", "Close");
            close.onClick.AddListener(store.Hide);
            ElriviaStyle.SkinButton(close);
            ElriviaStyle.Skin(window);
            panel.PositionNextToStore();
        }

        /// <summary>Puts the window to the right of the store's panel, 8 apart, their tops level.</summary>
        public void PositionNextToStore()
        {
            var corners = new Vector3[4];
            ((RectTransform)StoreGui.instance.m_rootPanel.transform).GetWorldCorners(corners);
            _panel.pivot = new Vector2(0f, 1f);
            _panel.position = new Vector3(corners[2].x + 8f, corners[1].y, 0f);
        }
    }

    [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.Show))]
    static class OpenAtHildir
    {
        static void Postfix(StoreGui __instance, Trader trader)
        {
            CloseWithStore.Postfix(__instance);
            if (trader.m_name.IndexOf("hildir", StringComparison.OrdinalIgnoreCase) >= 0) HildirMapPanel.Open(__instance);
        }
    }

    [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.Hide))]
    static class CloseWithStore
    {
        internal static void Postfix(StoreGui __instance)
        {
            Transform window = __instance.transform.Find(HildirMapPanel.Name);
            if (window != null) Object.DestroyImmediate(window.gameObject);
        }
    }

    /// <summary>Builders for the window's parts.</summary>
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

        internal static Button Button(Transform parent, string name, string caption)
        {
            GameObject go = Part(name, parent);
            Button button = go.AddComponent<Button>();
            button.targetGraphic = go.AddComponent<Image>();
            Label(go.transform, "Text", caption);
            return button;
        }
    }
}
