// Stands in for Path of Valheiman's windows and HUD pieces (PassiveTree.UI.HudWidget, LootFilterWindow) and the parts it adds to the game's inventory window and HUD.
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree
{
    /// <summary>Small builders for the GameObject trees its windows hold.</summary>
    internal static class Ui
    {
        /// <summary>The child at a slash path, made (with a RectTransform) where missing.</summary>
        internal static RectTransform Node(Transform parent, string path)
        {
            Transform at = parent;
            foreach (string name in path.Split('/'))
            {
                Transform next = at.Find(name);
                if (next == null)
                {
                    var go = new GameObject(name, typeof(RectTransform));
                    go.transform.SetParent(at, false);
                    next = go.transform;
                }
                at = next;
            }
            return (RectTransform)at;
        }

        /// <summary>A new child (never an existing one) at the end of the path, with a component.</summary>
        internal static T Add<T>(Transform parent, string path) where T : Component
        {
            int cut = path.LastIndexOf('/');
            Transform under = cut < 0 ? parent : Node(parent, path.Substring(0, cut));
            var go = new GameObject(cut < 0 ? path : path.Substring(cut + 1), typeof(RectTransform));
            go.transform.SetParent(under, false);
            return go.AddComponent<T>();
        }

        internal static Button Button(Transform parent, string name, string label)
        {
            Image img = Add<Image>(parent, name);
            Button b = img.gameObject.AddComponent<Button>();
            b.targetGraphic = img;
            Add<TextMeshProUGUI>(b.transform, "Text").text = label;
            return b;
        }
    }
}

namespace PassiveTree.UI
{
    /// <summary>The level block on the HUD: the character's level and experience, placed under the map unless another mod claimed it.</summary>
    public class HudWidget : MonoBehaviour
    {
        public static HudWidget Instance;
        public RectTransform PanelRect { get; private set; }
        public int Level = 1;
        public float Experience;

        private static readonly Vector2 Home = new Vector2(-120f, -260f);

        public static HudWidget Create(Transform hud)
        {
            var w = Ui.Add<HudWidget>(hud, "PT_HudWidget");
            w.PanelRect = Ui.Add<Image>(w.transform, "Level panel").rectTransform;
            Ui.Add<TextMeshProUGUI>(w.PanelRect, "Level").text = "";
            Ui.Add<Image>(w.PanelRect, "Experience bar").type = Image.Type.Filled;
            Instance = w;
            ResetPlace();
            return w;
        }

        private void OnDestroy() { if (Instance == this) Instance = null; }

        /// <summary>Puts the block back where it starts, unless another mod placed it.</summary>
        public static void ResetPlace()
        {
            if (Instance == null || Valheiman.Api.HudPieces.Claimed("level")) return;
            Instance.PanelRect.anchoredPosition = Home;
        }

        private void Update()
        {
            PanelRect.Find("Level").GetComponent<TMP_Text>().text = Level.ToString();
            PanelRect.Find("Experience bar").GetComponent<Image>().fillAmount = Mathf.Clamp01(Experience);
        }
    }

    /// <summary>Which drops the player picks up: one toggle per item type, opened from its button beside the bag.</summary>
    public class LootFilterWindow : MonoBehaviour
    {
        public static LootFilterWindow Instance;
        public readonly HashSet<ItemDrop.ItemData.ItemType> Ignored = new HashSet<ItemDrop.ItemData.ItemType>();

        public static LootFilterWindow Create(Transform parent)
        {
            var w = Ui.Add<LootFilterWindow>(parent, "PT_LootFilterWindow");
            Ui.Add<Image>(w.transform, "Window");
            Ui.Add<TextMeshProUGUI>(w.transform, "Title").text = "Loot filter";
            ScrollRect scroll = Ui.Add<ScrollRect>(w.transform, "List");
            RectTransform list = scroll.content = Ui.Node(scroll.transform, "Viewport/Content");
            foreach (ItemDrop.ItemData.ItemType type in System.Enum.GetValues(typeof(ItemDrop.ItemData.ItemType)))
            {
                var t = type;
                Button b = Ui.Button(list, type.ToString(), "");
                TMP_Text label = b.transform.Find("Text").GetComponent<TMP_Text>();
                void Show() => label.text = (w.Ignored.Contains(t) ? "[ ] " : "[x] ") + t;
                Show();
                b.onClick.AddListener(() => { if (!w.Ignored.Remove(t)) w.Ignored.Add(t); Show(); });
            }
            Instance = w;
            w.gameObject.SetActive(false);
            return w;
        }

        private void OnDestroy() { if (Instance == this) Instance = null; }

        public void Toggle() => gameObject.SetActive(!gameObject.activeSelf);
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Awake))]
    static class AddToInventory
    {
        static void Postfix(InventoryGui __instance)
        {
            InventoryGui g = __instance;
            if (g.m_crafting == null || g.m_crafting.parent.Find("Valheiman equipment") != null) return;
            Gear.Sheet.Create(g.m_crafting.parent);
            // the purse: the bag's weight and coins
            RectTransform purse = Ui.Node(g.m_player, "Purse");
            Ui.Add<Image>(purse, "bkg");
            Ui.Add<Image>(purse, "weight_icon");
            Ui.Add<TextMeshProUGUI>(purse, "weight_text");
            purse.gameObject.AddComponent<Purse>();
            Ui.Add<Image>(g.m_player, "TrashMode").gameObject.AddComponent<Gear.PlateClick>();
            LootFilterWindow w = LootFilterWindow.Create(g.transform);
            Ui.Button(g.m_info, "PT_LootFilter", "").onClick.AddListener(w.Toggle);
            // its enchanting window over the crafting panel, opened from the crafting page
            RectTransform enchant = Ui.Node(g.m_crafting, "PT_EnchantWindow");
            Ui.Add<Image>(enchant, "Bg");
            Ui.Add<Image>(enchant, "PT_EnchantCell");
            Ui.Add<Image>(enchant, "PT_EnchantCost0");
            Ui.Add<Image>(enchant, "PT_EnchantCost1");
            Ui.Add<TextMeshProUGUI>(enchant, "Why");
            Ui.Node(enchant, "Frame/Types");
            Ui.Node(enchant, "Frame/List/Viewport/Content");
            enchant.gameObject.SetActive(false);
            if (g.m_craftButton != null)
            {
                // its chest radius button beside the craft button, shown while crafting takes from chests
                Button radius = Ui.Button(g.m_craftButton.transform.parent, "Btn_Box radius", "");
                radius.gameObject.SetActive(Valheiman.Api.Conveniences.CraftFromChests);
            }
        }
    }

    /// <summary>Shows the bag's weight against the player's carry limit.</summary>
    public class Purse : MonoBehaviour
    {
        private void Update()
        {
            Player p = Player.m_localPlayer;
            TMP_Text t = transform.Find("weight_text").GetComponent<TMP_Text>();
            t.text = p == null ? "" : Mathf.CeilToInt(p.GetInventory().GetTotalWeight()) + "/" + Mathf.CeilToInt(p.GetMaxCarryWeight());
        }
    }

    [HarmonyPatch(typeof(Hud), nameof(Hud.Awake))]
    static class AddToHud
    {
        static void Postfix(Hud __instance)
        {
            Transform root = __instance.m_rootObject != null ? __instance.m_rootObject.transform : __instance.transform;
            if (root.Find("PT_BuffStrip") != null) return;
            Ui.Node(root, "PT_BuffStrip");
            HudWidget.Create(root);
            if (__instance.m_healthPanel != null) Ui.Node(__instance.m_healthPanel.parent, "Valheiman food and arrows");
        }
    }
}
