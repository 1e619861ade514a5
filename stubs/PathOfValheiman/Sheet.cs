// Stands in for Path of Valheiman's equipment sheet (PassiveTree.Gear.Sheet, StatsPage, Gems.GemBoardPanel, PlateClick): the window beside the bag with its slots, pages, settings, stat page and skill board.
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.Gear
{
    /// <summary>The sheet: a cell per slot (each followed by its "Label"), the game's gear cells, page buttons, the settings panel, the stat page and the skill board.</summary>
    public class Sheet : MonoBehaviour
    {
        public static Sheet Instance;

        public static readonly string[] Doll = { "Helmet", "Chest", "Legs", "Cape", "Belt", "Trinket" };

        public GameObject foldTab, settingsButton, hudEditButton, ammoButton, utilityButton, keysButton;
        public StatsPage StatsSheet { get; private set; }
        public Gems.GemBoardPanel Board { get; private set; }
        /// <summary>0 the crafting page, 1 the character page.</summary>
        public int Page { get; private set; }

        private readonly Dictionary<string, GameObject> _cells = new Dictionary<string, GameObject>();

        public static Sheet Create(Transform parent)
        {
            var sheet = Ui.Add<Sheet>(parent, "Valheiman equipment");
            Instance = sheet;
            sheet.Build();
            return sheet;
        }

        private void Build()
        {
            Transform t = transform;
            Ui.Add<Image>(t, "Opaque underlay");
            Ui.Add<Image>(Ui.Add<Image>(t, "Equipment and crafting frame").transform, "Crafting wood");
            Ui.Add<Image>(t, "Portrait backdrop");
            Ui.Add<Image>(t, "Character");
            Ui.Add<Image>(Ui.Add<Image>(t, "Extra rows").transform, "Crafting wood");
            foreach (string d in Doll) Cell(d);
            foreach (Cell c in Cells.All) Cell(c.Id);
            Button crafting = Ui.Button(t, "Crafting", "$pt_crafting");
            crafting.onClick.AddListener(() => Show(0));
            Button character = Ui.Button(t, "Character", "$pt_character");
            character.onClick.AddListener(() => Show(1));
            RectTransform layer = Ui.Node(t, "Character layer");
            Ui.Button(layer, "Tab Appearance", "$pt_appearance");
            foldTab = Ui.Button(t, "Fold tab", "").gameObject;
            settingsButton = Ui.Button(t, "Settings button", "").gameObject;
            hudEditButton = Ui.Button(t, "HUD edit button", "").gameObject;
            ammoButton = Ui.Button(t, "Ammo button", "").gameObject;
            ammoButton.GetComponent<Button>().onClick.AddListener(() => Module.AmmoRowOpen = !Module.AmmoRowOpen);
            utilityButton = Ui.Button(t, "Utility button", "").gameObject;
            utilityButton.GetComponent<Button>().onClick.AddListener(() => Module.UtilityRowOpen = !Module.UtilityRowOpen);
            keysButton = Ui.Button(t, "Keys button", "").gameObject;
            keysButton.GetComponent<Button>().onClick.AddListener(() => Module.KeyRowOpen = !Module.KeyRowOpen);
            BuildSettings(Ui.Add<Image>(t, "Settings").rectTransform);
            settingsButton.GetComponent<Button>().onClick.AddListener(() => { var s = transform.Find("Settings").gameObject; s.SetActive(!s.activeSelf); });
            StatsSheet = StatsPage.Create(t);
            Board = Gems.GemBoardPanel.Create(t);
            Page = 0;
        }

        private void Cell(string id)
        {
            Image cell = Ui.Add<Image>(transform, id);
            Ui.Add<Image>(cell.transform, "icon");
            if (id.StartsWith("Ring") || id.StartsWith("Trinket")) { Ui.Add<Image>(cell.transform, "Slot hint"); Ui.Add<Image>(cell.transform, "Lock"); }
            Ui.Add<TextMeshProUGUI>(transform, "Label").text = "$pt_slot_" + id.ToLowerInvariant();
            _cells[id] = cell.gameObject;
        }

        private void BuildSettings(RectTransform settings)
        {
            Ui.Add<TextMeshProUGUI>(settings, "Label").text = "$pt_settings";
            Ui.Add<Image>(settings, "Crafting wood");
            foreach (var entry in new[] { Plugin.CustomItemTooltip, Plugin.CraftByCategory, Plugin.FreezeSkills, Plugin.QuickStackOn, Plugin.CraftFromChests })
            {
                if (entry == null) continue;
                var e = entry;
                Button b = Ui.Button(settings, e.Definition.Key, "");
                TMP_Text label = b.transform.Find("Text").GetComponent<TMP_Text>();
                void Show() => label.text = (e.Value ? "[x] " : "[ ] ") + e.Definition.Key;
                Show();
                b.onClick.AddListener(() => { e.Value = !e.Value; Show(); });
            }
            Ui.Button(settings, "Reset HUD", "$pt_reset_hud").onClick.AddListener(() => UI.HudWidget.ResetPlace());
            settings.gameObject.SetActive(false);
        }

        /// <summary>Switches page: the crafting page shows the game's crafting panel, the character page hides it for the stat page.</summary>
        public void Show(int page)
        {
            Page = page;
            InventoryGui gui = InventoryGui.instance;
            if (gui != null && gui.m_crafting != null) gui.m_crafting.gameObject.SetActive(page == 0);
            StatsSheet?.Show(page == 1);
        }

        private void Update()
        {
            if (!Valheiman.Api.Equipment.On) return;
            Tick();
        }

        /// <summary>Brings each cell up to date: shown while open, with its item's icon.</summary>
        public void Tick()
        {
            Player p = Player.m_localPlayer;
            foreach (Cell c in Cells.All)
            {
                if (!_cells.TryGetValue(c.Id, out GameObject cell)) continue;
                bool open = p != null && Cells.Open(c);
                if (cell.activeSelf != open) cell.SetActive(open);
                ItemDrop.ItemData item = open ? Valheiman.Api.Equipment.ItemIn(p, c.Id) : null;
                Image icon = cell.transform.Find("icon").GetComponent<Image>();
                icon.sprite = item != null ? item.GetIcon() : null;
                icon.enabled = item != null;
            }
        }
    }

    /// <summary>The character page's stats: a header with the name and attributes, the vitals, defences and resistances grids, and a list.</summary>
    public class StatsPage
    {
        public RectTransform Root { get; private set; }

        public static StatsPage Create(Transform sheet)
        {
            var page = new StatsPage { Root = Ui.Node(sheet, "Character stats") };
            RectTransform header = Ui.Node(page.Root, "Header");
            Ui.Add<Image>(header, "Portrait");
            Ui.Add<TextMeshProUGUI>(header, "Text");
            foreach (string a in new[] { "Strength", "Dexterity", "Intelligence" }) Ui.Add<TextMeshProUGUI>(header, "Attribute " + a);
            foreach (string g in new[] { "Vitals", "Defences", "Resistances" }) Ui.Node(page.Root, g);
            Ui.Node(page.Root, "List/Viewport/Content");
            RectTransform tabs = Ui.Node(page.Root, "Tabs");
            foreach (string tab in new[] { "Vitals", "Defences", "Resistances" }) Ui.Button(tabs, "Tab " + tab, tab);
            page.Root.gameObject.SetActive(false);
            return page;
        }

        public void Show(bool on) => Root.gameObject.SetActive(on);

        /// <summary>Fills the page from the player: the name, then each vital, defence and resistance as a label and value row.</summary>
        public void Tick(Player player)
        {
            if (player == null) return;
            Root.Find("Header/Text").GetComponent<TMP_Text>().text = player.GetPlayerName();
            Rows("Vitals", new[] { ("$se_health", player.GetMaxHealth().ToString("0")), ("$se_stamina", player.GetMaxStamina().ToString("0")) });
            Rows("Defences", new[] { ("$item_armor", player.GetBodyArmor().ToString("0")) });
            Rows("Resistances", Array.Empty<(string, string)>());
        }

        private void Rows(string grid, (string label, string value)[] rows)
        {
            Transform g = Root.Find(grid);
            for (int i = g.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(g.GetChild(i).gameObject);
            foreach (var (label, value) in rows)
            {
                RectTransform row = Ui.Node(g, "Row");
                Ui.Add<TextMeshProUGUI>(row, "Value").text = value;
                Ui.Add<TextMeshProUGUI>(row, "Label").text = label;
            }
        }
    }

    /// <summary>The trash plate under the bag: dropping the carried item on it destroys the item.</summary>
    public class PlateClick : MonoBehaviour
    {
        public Action Act;

        private void Awake() => Act = Trash;

        private static void Trash()
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null) return;
            var t = Traverse.Create(gui);
            var item = t.Field("m_dragItem").GetValue<ItemDrop.ItemData>();
            var inv = t.Field("m_dragInventory").GetValue<Inventory>();
            if (item == null || inv == null) return;
            inv.RemoveItem(item);
            t.Field("m_dragItem").SetValue(null);
            t.Field("m_dragInventory").SetValue(null);
        }
    }
}

namespace PassiveTree.Gems
{
    /// <summary>The skill-gem board: shown on the character page, placed by Fit.</summary>
    public class GemBoardPanel : MonoBehaviour
    {
        public bool Shown => gameObject.activeSelf;
        public RectTransform Rect => (RectTransform)transform;

        public static GemBoardPanel Create(Transform sheet)
        {
            var board = Ui.Add<GemBoardPanel>(sheet, "Skill board");
            Transform t = board.transform;
            Ui.Add<TextMeshProUGUI>(t, "Header/Title").text = "$pt_skill_gems";
            Ui.Add<Image>(t, "Header/Braid left");
            Ui.Add<Image>(t, "Header/Braid right");
            Ui.Add<Image>(t, "Separator");
            Ui.Add<Image>(t, "Board box");
            RectTransform cells = Ui.Node(t, "Board");
            for (int i = 0; i < 6; i++) Ui.Add<TextMeshProUGUI>(Ui.Node(cells, "Cell" + i), "Name").text = "";
            Ui.Node(t, "Links");
            board.gameObject.SetActive(false);
            return board;
        }

        public void Show(bool on)
        {
            gameObject.SetActive(on);
            if (on) Fit(Vector2.zero, new Vector2(400f, 500f));
        }

        /// <summary>Places the board: its top-left corner at pos within the sheet, at size sz.</summary>
        public void Fit(Vector2 pos, Vector2 sz)
        {
            RectTransform r = Rect;
            r.anchorMin = r.anchorMax = r.pivot = new Vector2(0f, 1f);
            r.anchoredPosition = pos;
            r.sizeDelta = sz;
        }
    }
}
