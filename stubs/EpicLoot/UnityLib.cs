// Stands in for Epic Loot's window library (EpicLoot_UnityLib.EnchantingTableUI, SelectableTextColor, EnchantingTable): the enchanting table's window with its tabs, the label colour that follows its button's state, and the table that opens the window.
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EpicLoot_UnityLib
{
    /// <summary>The enchanting table's window: a "Panel" with a column of "Tabs", one per feature, and the feature panels beside them, each with its button inside it; drawn with the game's wooden panel, tab and button art.</summary>
    public class EnchantingTableUI : MonoBehaviour
    {
        public static EnchantingTableUI instance { get; private set; }

        public static readonly string[] Features = { "Sacrifice", "ConvertMaterials", "Enchant", "Augment", "Disenchant" };

        public GameObject Panel;
        public readonly List<Button> TabButtons = new List<Button>();
        public readonly List<GameObject> FeaturePanels = new List<GameObject>();
        public int ActiveTab { get; private set; }

        private void Awake()
        {
            instance = this;
            // The window fills its canvas; the panel is a fixed box in its middle, the tabs a column down its left side.
            EpicLoot.Ui.Place((RectTransform)transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            RectTransform box = EpicLoot.Ui.Node(transform, "Panel");
            box.sizeDelta = new Vector2(760f, 520f);
            Panel = box.gameObject;
            Image bkg = Panel.AddComponent<Image>();
            bkg.sprite = EpicLoot.Ui.Art("woodpanel_512x512");
            bkg.color = new Color(0.2f, 0.15f, 0.1f, 1f);
            RectTransform tabs = EpicLoot.Ui.Place(EpicLoot.Ui.Node(Panel.transform, "Tabs"), Vector2.zero, Vector2.up, Vector2.zero, new Vector2(200f, 0f));
            tabs.gameObject.AddComponent<Image>().sprite = EpicLoot.Ui.Art("woodpanel_crafting_240");
            VerticalLayoutGroup column = tabs.gameObject.AddComponent<VerticalLayoutGroup>();
            column.spacing = 4f;
            column.padding = new RectOffset(10, 10, 10, 10);
            column.childControlHeight = column.childForceExpandHeight = false;
            for (int i = 0; i < Features.Length; i++)
            {
                int at = i;
                Button b = EpicLoot.Ui.Add<Button>(tabs, Features[i]);
                b.targetGraphic = b.gameObject.AddComponent<Image>();
                ((Image)b.targetGraphic).sprite = EpicLoot.Ui.Art("TabBackground");
                ((RectTransform)b.transform).sizeDelta = new Vector2(0f, 40f);
                TextMeshProUGUI label = EpicLoot.Ui.Add<TextMeshProUGUI>(b.transform, "Text");
                EpicLoot.Ui.Place(label.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
                label.text = "$mod_epicloot_" + Features[i].ToLowerInvariant();
                label.color = new Color(1f, 0.63f, 0.24f);
                b.gameObject.AddComponent<SelectableTextColor>();
                b.onClick.AddListener(() => SelectTab(at));
                TabButtons.Add(b);
                // Each feature's panel fills the room right of the tabs, its button at the foot of it.
                RectTransform feature = EpicLoot.Ui.Place(EpicLoot.Ui.Node(Panel.transform, Features[i] + "Panel"), Vector2.zero, Vector2.one, new Vector2(210f, 10f), new Vector2(-10f, -10f));
                Button main = EpicLoot.Ui.Add<Button>(feature, "MainButton");
                EpicLoot.Ui.Place((RectTransform)main.transform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(-100f, 16f), new Vector2(100f, 60f));
                main.targetGraphic = main.gameObject.AddComponent<Image>();
                ((Image)main.targetGraphic).sprite = EpicLoot.Ui.Art("button");
                TextMeshProUGUI caption = EpicLoot.Ui.Add<TextMeshProUGUI>(main.transform, "Text");
                caption.text = label.text;
                EpicLoot.Ui.Place(caption.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
                FeaturePanels.Add(feature.gameObject);
            }
            SelectTab(0);
            Panel.SetActive(false);
        }

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        /// <summary>Shows one feature: its tab goes non-interactable (the chosen look) and its panel comes up.</summary>
        public void SelectTab(int index)
        {
            ActiveTab = index;
            for (int i = 0; i < TabButtons.Count; i++)
            {
                TabButtons[i].interactable = i != index;
                FeaturePanels[i].SetActive(i == index);
            }
        }

        public static void Show()
        {
            if (instance == null) return;
            instance.Panel.SetActive(true);
            instance.SelectTab(instance.ActiveTab);
        }

        public static void Hide()
        {
            if (instance != null) instance.Panel.SetActive(false);
        }

        public static bool IsVisible() => instance != null && instance.Panel.activeInHierarchy;
    }

    /// <summary>Colours a button's label: its own colour while the button can be pressed, DisabledColor while it cannot.</summary>
    public class SelectableTextColor : MonoBehaviour
    {
        public Color DisabledColor = new Color(0.5f, 0.5f, 0.5f, 1f);
        private Color _defaultColor;
        private Selectable _selectable;
        private TMP_Text _text;

        private void Awake()
        {
            _selectable = GetComponent<Selectable>();
            _text = GetComponentInChildren<TMP_Text>(true);
            if (_text != null) _defaultColor = _text.color;
        }

        private void Update()
        {
            if (_text == null || _selectable == null) return;
            Color want = _selectable.IsInteractable() ? _defaultColor : DisabledColor;
            if (_text.color != want) _text.color = want;
        }
    }

    /// <summary>The enchanting table piece: using it opens the table's window.</summary>
    public class EnchantingTable : MonoBehaviour, Interactable
    {
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold) return false;
            EnchantingTableUI.Show();
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Awake))]
    static class AddEnchantingTable
    {
        // The window sits beside the inventory, on the same canvas.
        static void Postfix(InventoryGui __instance)
        {
            Transform canvas = __instance.transform.parent != null ? __instance.transform.parent : __instance.transform;
            if (canvas.GetComponentInChildren<EnchantingTableUI>(true) == null)
                EpicLoot.Ui.Add<EnchantingTableUI>(canvas, "EnchantingTableUI");
        }
    }
}
