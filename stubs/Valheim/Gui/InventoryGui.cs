// Stands in for Valheim's InventoryGui: the inventory screen (player grid, container, crafting panel, info tabs, drag and split).
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>One row of the crafting list: the recipe, the item it upgrades (if any), its row object and whether it can be made.</summary>
public struct RecipeDataPair
{
    public Recipe Recipe { get; }
    public ItemDrop.ItemData ItemData { get; }
    public GameObject InterfaceElement { get; }
    public bool CanCraft { get; }
    public int Variant { get; }

    public RecipeDataPair(Recipe recipe, ItemDrop.ItemData data, GameObject element, bool canCraft, int variant = 0)
    {
        Recipe = recipe;
        ItemData = data;
        InterfaceElement = element;
        CanCraft = canCraft;
        Variant = variant;
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public RectTransform m_inventoryRoot;
    public RectTransform m_player;
    public RectTransform m_container;
    public RectTransform m_info;
    public RectTransform m_crafting;
    public RectTransform m_recipeListRoot;
    public Scrollbar m_recipeListScroll;
    public float m_recipeListSpace = 30f;
    public GameObject m_recipeElementPrefab;
    public GameObject m_dragItemPrefab;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public TMP_Text m_containerName;
    public TMP_Text m_containerWeight;
    public TMP_Text m_weight;
    public TMP_Text m_armor;
    public TMP_Text m_playerName;
    public Button m_dropButton;
    public Button m_takeAllButton;
    public Button m_stackAllButton;
    public Toggle m_pvp;
    public Button m_craftButton;
    public Button m_craftCancelButton;
    public Transform m_craftProgressPanel;
    public GuiBar m_craftProgressBar;
    public Button m_tabCraft;
    public Button m_tabUpgrade;
    public Button m_repairButton;
    public Image m_repairButtonGlow;
    public Transform m_repairPanel;
    public Button m_variantButton;
    public Transform m_variantDialog;
    public Transform m_splitDialog;
    public Slider m_splitSlider;
    public TMP_Text m_splitAmount;
    public Image m_recipeIcon;
    public TMP_Text m_recipeName;
    public TMP_Text m_recipeDecription;
    public TMP_Text m_itemCraftType;
    public Image m_minStationLevelIcon;
    public TMP_Text m_minStationLevelText;
    public Image m_craftingStationIcon;
    public RectTransform m_requirements;
    public GameObject[] m_recipeRequirementList = new GameObject[0];
    public TextsDialog m_textsDialog;
    public GameObject m_trophiesPanel;
    public RectTransform m_achievementsPanel;
    public RectTransform m_skillsDialog;
    public float m_craftDuration = 2f;
    public int m_multiCraftAmount = 1;

    private readonly List<GameObject> m_recipeList = new List<GameObject>();
    private readonly List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();
    private RecipeDataPair m_selectedRecipe;
    private int m_selectedVariant;
    private Recipe m_craftRecipe;
    private ItemDrop.ItemData m_craftUpgradeItem;
    private int m_craftVariant;
    private float m_craftTimer = -1f;
    private bool m_touchMultiCrafting;
    private Container m_currentContainer;
    private ItemDrop.ItemData m_dragItem;
    private Inventory m_dragInventory;
    private int m_dragAmount = 1;
    private GameObject m_dragGo;
    private ItemDrop.ItemData m_splitItem;
    private Inventory m_splitInventory;
    private CraftingStation m_lastStation;
    private bool m_visible;
    private int m_activeGroup;
    private float m_hideFrame = -1f;
    private int m_showFrame = -1;

    public void Awake()
    {
        instance = this;
        // Unlike the game's InventoryGui, which gets its panels, grids and buttons from its
        // prefab, this stub builds them in code through Build before Awake wires up the listeners,
        // so every field used below must be set in Build first.
        Build();
        m_playerGrid.m_onSelected = OnSelectedItem;
        m_playerGrid.m_onRightClick = OnRightClickItem;
        m_containerGrid.m_onSelected = OnSelectedItem;
        m_containerGrid.m_onRightClick = OnRightClickItem;
        m_craftButton.onClick.AddListener(OnCraftPressed);
        m_craftCancelButton.onClick.AddListener(OnCraftCancelPressed);
        m_tabCraft.onClick.AddListener(OnTabCraftPressed);
        m_tabUpgrade.onClick.AddListener(OnTabUpgradePressed);
        m_repairButton.onClick.AddListener(OnRepairPressed);
        m_takeAllButton.onClick.AddListener(OnTakeAll);
        m_stackAllButton.onClick.AddListener(OnStackAll);
        m_dropButton.onClick.AddListener(OnDropOutside);
        m_variantButton.onClick.AddListener(OnShowVariantSelection);
        m_pvp.onValueChanged.AddListener(OnPVPChanged);
        m_inventoryRoot.gameObject.SetActive(false);
        m_container.gameObject.SetActive(false);
        m_tabCraft.interactable = false;
        m_tabUpgrade.interactable = true;
        foreach (RectTransform panel in new[] { m_player, m_container, m_crafting, m_info })
            panel.gameObject.AddComponent<UIGroupHandler>();
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>The screen's parts, laid out as the game's prefab names them.</summary>
    private void Build()
    {
        Transform t = transform;
        m_inventoryRoot = GuiKit.Node(t, "root");
        Transform root = m_inventoryRoot;

        m_player = GuiKit.Node(root, "Player");
        m_player.sizeDelta = new Vector2(590f, 330f);
        foreach (string p in new[] { "Bkg", "Darken", "Armor/bkg", "Armor/armor_icon", "Weight/bkg", "Weight/weight_icon" })
            GuiKit.Image(m_player, p);
        m_armor = GuiKit.Text(m_player, "Armor/ac_text");
        m_weight = GuiKit.Text(m_player, "Weight/weight_text");
        m_playerGrid = GuiKit.Add<InventoryGrid>(m_player, "PlayerGrid");
        m_dropButton = GuiKit.Button(root, "DropButton", "$inventory_drop");

        m_container = GuiKit.Node(root, "Container");
        foreach (string p in new[] { "Bkg", "Darken", "Weight/bkg", "Weight/weight_icon", "ContainerScroll" })
            GuiKit.Image(m_container, p);
        m_containerWeight = GuiKit.Text(m_container, "Weight/weight_text");
        m_containerName = GuiKit.Text(m_container, "container_name");
        m_takeAllButton = GuiKit.Button(m_container, "TakeAll", "$inventory_takeall");
        m_stackAllButton = GuiKit.Button(m_container, "StackAll", "$inventory_stackall");
        m_containerGrid = GuiKit.Add<InventoryGrid>(m_container, "ContainerGrid");

        m_info = GuiKit.Node(root, "Info");
        foreach (string p in new[] { "Bkg", "Darken", "TitlePanel/BraidLineHorisontalMedium (1)", "TitlePanel/BraidLineHorisontalMedium (2)" })
            GuiKit.Image(m_info, p);
        m_playerName = GuiKit.Text(m_info, "TitlePanel/charactername");
        m_pvp = GuiKit.Toggle(m_info, "PVP");
        GuiKit.Text(m_pvp.transform, "Label", "$inventory_pvp");
        foreach (string b in new[] { "Skills", "Trophies", "Texts", "Achievements" })
        {
            Button btn = GuiKit.Button(m_info, b, "$inventory_" + b.ToLowerInvariant());
            GuiKit.Image(btn.transform, "Image");
        }
        m_info.Find("Skills").GetComponent<Button>().onClick.AddListener(OnOpenSkills);
        m_info.Find("Trophies").GetComponent<Button>().onClick.AddListener(OnOpenTrophies);
        m_info.Find("Texts").GetComponent<Button>().onClick.AddListener(OnOpenTexts);
        m_info.Find("Achievements").GetComponent<Button>().onClick.AddListener(OnOpenAchievements);

        m_crafting = GuiKit.Node(root, "Crafting");
        m_crafting.sizeDelta = new Vector2(590f, 440f);
        GuiKit.Image(m_crafting, "Bkg");
        GuiKit.Text(m_crafting, "topic", "$inventory_crafting");
        m_craftingStationIcon = GuiKit.Image(m_crafting, "station_icon");
        GuiKit.Image(m_crafting, "Level");
        GuiKit.Text(m_crafting, "Level/level_text");
        GuiKit.Image(m_crafting, "RecipeList");
        GuiKit.Image(m_crafting, "RecipeList/Recipes");
        m_recipeListRoot = GuiKit.Node(m_crafting, "RecipeList/Recipes/ListRoot");
        m_recipeListScroll = GuiKit.Add<Scrollbar>(m_crafting, "RecipeList/Recipes/Scrollbar");
        RectTransform desc = GuiKit.Node(m_crafting, "Decription");
        GuiKit.Image(m_crafting, "Decription");
        // The recipe list hangs from the panel's top left corner, the description from its top right.
        RectTransform list = (RectTransform)m_crafting.Find("RecipeList");
        list.anchorMin = list.anchorMax = list.pivot = new Vector2(0f, 1f);
        desc.anchorMin = desc.anchorMax = desc.pivot = new Vector2(1f, 1f);
        m_recipeIcon = GuiKit.Image(desc, "Icon");
        m_recipeName = GuiKit.Text(desc, "name");
        m_recipeDecription = GuiKit.Text(desc, "Text");
        m_itemCraftType = GuiKit.Text(desc, "ItemCraftType");
        m_minStationLevelIcon = GuiKit.Image(desc, "MinStationLevel");
        m_minStationLevelText = GuiKit.Text(desc, "MinStationLevel/Text");
        m_requirements = GuiKit.Node(desc, "requirements");
        m_recipeRequirementList = new GameObject[4];
        for (int i = 0; i < 4; i++)
        {
            GameObject res = GuiKit.Go(m_requirements, "res_bkg" + (i > 0 ? " (" + i + ")" : ""));
            res.AddComponent<Image>();
            GuiKit.Image(res.transform, "res_icon");
            GuiKit.Text(res.transform, "res_name");
            GuiKit.Text(res.transform, "res_amount");
            res.AddComponent<UITooltip>().m_tooltipPrefab = UITooltip.DefaultPrefab();
            m_recipeRequirementList[i] = res;
        }
        // The progress panel covers the Craft button during a craft; Cancel lies on top of both.
        m_craftButton = GuiKit.Button(desc, "craft_button_panel/CraftButton", "$inventory_craftbutton");
        m_craftProgressPanel = GuiKit.Node(desc, "craft_button_panel/Progress");
        m_craftCancelButton = GuiKit.Button(desc, "craft_button_panel/CancelButton", "$inventory_craftcancel");
        GuiKit.Text(m_craftProgressPanel, "Text");
        m_craftProgressBar = GuiBar.Make(m_craftProgressPanel, "progressbar");
        GuiKit.Image(m_craftProgressBar.transform, "bkg");
        m_craftProgressPanel.gameObject.SetActive(false);
        m_craftCancelButton.gameObject.SetActive(false);
        m_variantButton = GuiKit.Button(desc, "VariantButton", "$inventory_style");
        m_tabCraft = GuiKit.Button(m_crafting, "TabsButtons/Craft", "$inventory_craftbutton");
        m_tabUpgrade = GuiKit.Button(m_crafting, "TabsButtons/Upgrade", "$inventory_upgradebutton");
        m_repairButton = GuiKit.Button(m_crafting, "RepairButton");
        m_repairButtonGlow = GuiKit.Image(m_repairButton.transform, "Glow");
        m_repairPanel = GuiKit.Node(m_crafting, "RepairPanel");

        m_recipeElementPrefab = GuiKit.Go(m_crafting, "RecipeElement");
        m_recipeElementPrefab.AddComponent<Image>();
        m_recipeElementPrefab.AddComponent<Button>();
        GuiKit.Image(m_recipeElementPrefab.transform, "selected");
        GuiKit.Image(m_recipeElementPrefab.transform, "icon");
        GuiKit.Text(m_recipeElementPrefab.transform, "name");
        GuiKit.Text(m_recipeElementPrefab.transform, "Durability");
        GuiKit.Text(m_recipeElementPrefab.transform, "QualityLevel");
        m_recipeElementPrefab.SetActive(false);

        m_dragItemPrefab = GuiKit.Go(t, "DragItem");
        GuiKit.Image(m_dragItemPrefab.transform, "icon");
        GuiKit.Text(m_dragItemPrefab.transform, "amount");
        // The carried item follows the pointer and lets clicks through to what lies under it.
        m_dragItemPrefab.AddComponent<CanvasGroup>().blocksRaycasts = false;
        m_dragItemPrefab.SetActive(false);

        m_splitDialog = GuiKit.Node(root, "SplitDialog");
        GuiKit.Node(m_splitDialog, "PanelNormalPosition");
        GuiKit.Node(m_splitDialog, "PanelTouchPosition");
        RectTransform win = GuiKit.Node(m_splitDialog, "win_bkg");
        foreach (string p in new[] { "bkg", "border", "border (1)", "Icon_bkg", "Icon_bkg/Icon" })
            GuiKit.Image(win, p);
        GuiKit.Text(win, "Text", "$inventory_splitstack");
        m_splitAmount = GuiKit.Text(win, "amount");
        m_splitSlider = GuiKit.Add<Slider>(win, "Slider");
        GuiKit.Image(m_splitSlider.transform, "Background");
        GuiKit.Image(m_splitSlider.transform, "Fill Area/Fill");
        GuiKit.Image(m_splitSlider.transform, "Handle Slide Area/Handle");
        m_splitSlider.onValueChanged.AddListener(OnSplitSliderChanged);
        GuiKit.Button(win, "Button_cancel", "$menu_cancel").onClick.AddListener(OnSplitCancel);
        GuiKit.Button(win, "Button_ok", "$menu_ok").onClick.AddListener(OnSplitOk);
        m_splitDialog.gameObject.SetActive(false);

        m_variantDialog = GuiKit.Node(root, "VariantDialog");
        m_variantDialog.gameObject.SetActive(false);
        m_skillsDialog = GuiKit.Node(root, "Skills");
        m_skillsDialog.gameObject.SetActive(false);
        m_achievementsPanel = GuiKit.Node(root, "Achievements");
        m_achievementsPanel.gameObject.SetActive(false);
        m_trophiesPanel = GuiKit.Go(root, "Trophies");
        m_trophiesPanel.SetActive(false);
        GameObject texts = GuiKit.Go(root, "Texts");
        texts.SetActive(false);
        m_textsDialog = texts.AddComponent<TextsDialog>();
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public bool IsContainerOpen() => m_currentContainer != null;

    public void Show(Container container, int activeGroup = 1)
    {
        Player player = Player.m_localPlayer;
        if (player == null || player.IsDead() || player.InCutscene() || player.IsTeleporting()) return;
        m_activeGroup = activeGroup;
        if (m_currentContainer != null && m_currentContainer != container) CloseContainer();
        m_currentContainer = container;
        if (container != null) container.SetInUse(true);
        m_visible = true;
        m_inventoryRoot.gameObject.SetActive(true);
        m_playerName.text = player.GetPlayerName();
        m_pvp.isOn = player.IsPVPEnabled();
        m_pvp.interactable = player.CanSwitchPVP();
        m_hideFrame = -1f;
        m_showFrame = Time.frameCount;
        UpdateInventory(player);
        UpdateContainer(player);
        UpdateCraftingPanel(true);
    }

    public void Hide()
    {
        if (!m_visible) return;
        m_visible = false;
        m_hideFrame = Time.frameCount;
        SetupDragItem(null, null, 1);
        CloseContainer();
        m_splitDialog.gameObject.SetActive(false);
        m_variantDialog.gameObject.SetActive(false);
        m_skillsDialog.gameObject.SetActive(false);
        m_textsDialog.gameObject.SetActive(false);
        m_achievementsPanel.gameObject.SetActive(false);
        m_trophiesPanel.SetActive(false);
        m_inventoryRoot.gameObject.SetActive(false);
        m_craftTimer = -1f;
        UITooltip.HideTooltip();
        Player player = Player.m_localPlayer;
        if (player != null) player.SetCraftingStation(null);
    }

    /// <summary>Whether the screen was shut this very frame, so the key that shut it opens nothing else.</summary>
    public bool WasHiddenThisFrame() => m_hideFrame == Time.frameCount;

    public void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null || player.IsDead())
        {
            Hide();
            return;
        }
        if (m_visible)
        {
            // The Use press that opened the screen this frame (at a chest or a station) does not shut it.
            bool close = ZInput.GetButtonDown("Inventory") || ZInput.GetButtonDown("JoyButtonB") || ZInput.GetButtonDown("JoyButtonY") || ZInput.GetKeyDown(KeyCode.Escape)
                || (ZInput.GetButtonDown("Use") && m_showFrame != Time.frameCount);
            if (close && !m_splitDialog.gameObject.activeSelf && !m_textsDialog.gameObject.activeSelf && !m_trophiesPanel.activeSelf)
            {
                Hide();
                return;
            }
            if (ZInput.GetKeyDown(KeyCode.Escape))
            {
                OnCloseTrophies();
                OnCloseAchievements();
                m_textsDialog.gameObject.SetActive(false);
                m_skillsDialog.gameObject.SetActive(false);
                OnSplitCancel();
            }
        }
        else if (ZInput.GetButtonDown("Inventory") && !Menu.IsVisible() && !TextInput.IsVisible() && !Minimap.IsOpen() && !Console.IsVisible() && !StoreGui.IsVisible() && (Chat.instance == null || !Chat.instance.HasFocus()))
        {
            Show(null);
            return;
        }
        if (!m_visible) return;
        UpdateInventory(player);
        UpdateContainer(player);
        UpdateRecipe(player, Time.deltaTime);
        UpdateRepair();
        UpdateDragGo();
    }

    private void UpdateInventory(Player player)
    {
        Inventory inv = player.GetInventory();
        m_playerGrid.UpdateInventory(inv, player, m_dragItem);
        m_weight.text = Mathf.CeilToInt(inv.GetTotalWeight()) + "/" + Mathf.CeilToInt(player.GetMaxCarryWeight());
        m_armor.text = Mathf.CeilToInt(player.GetBodyArmor()).ToString();
    }

    private void UpdateContainer(Player player)
    {
        if (m_currentContainer == null)
        {
            m_container.gameObject.SetActive(false);
            return;
        }
        if (!m_currentContainer.IsOwner() && !m_currentContainer.IsInUse() || Vector3.Distance(m_currentContainer.transform.position, player.transform.position) > 10f)
        {
            CloseContainer();
            return;
        }
        m_container.gameObject.SetActive(true);
        Inventory inv = m_currentContainer.GetInventory();
        m_containerGrid.UpdateInventory(inv, null, m_dragItem);
        m_containerName.text = Localization.instance.Localize(inv.GetName());
        m_containerWeight.text = Mathf.CeilToInt(inv.GetTotalWeight()).ToString();
    }

    private void CloseContainer()
    {
        if (m_currentContainer == null) return;
        if (m_dragInventory != null && m_dragInventory == m_currentContainer.GetInventory()) SetupDragItem(null, null, 1);
        m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_container.gameObject.SetActive(false);
    }

    public void SetInventorySize(int rows)
    {
        m_player.sizeDelta = new Vector2(m_player.sizeDelta.x, rows * m_playerGrid.m_elementSpace + 50f);
        Player player = Player.m_localPlayer;
        if (player != null) m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
    }

    // ---------- drag, split and move ----------

    private void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (m_dragGo != null)
        {
            Object.Destroy(m_dragGo);
            m_dragGo = null;
        }
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
        if (item == null) return;
        m_dragGo = Object.Instantiate(m_dragItemPrefab, transform);
        m_dragGo.name = "DragItem";
        m_dragGo.SetActive(true);
        m_dragGo.transform.Find("icon").GetComponent<Image>().sprite = item.GetIcon();
        TMP_Text t = m_dragGo.transform.Find("amount").GetComponent<TMP_Text>();
        t.text = amount > 1 ? amount.ToString() : "";
    }

    private void UpdateDragGo()
    {
        if (m_dragItem == null) return;
        if (m_dragInventory == null || !m_dragInventory.ContainsItem(m_dragItem))
        {
            SetupDragItem(null, null, 1);
            return;
        }
        if (m_dragGo != null) m_dragGo.transform.position = Input.mousePosition;
    }

    private void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        Player player = Player.m_localPlayer;
        if (player == null || player.IsTeleporting()) return;
        if (m_dragGo != null)
        {
            // Something is carried: it goes down on the clicked cell.
            bool toOther = m_dragInventory != grid.GetInventory();
            if (toOther && m_dragItem.m_equipped && player.IsItemEquiped(m_dragItem)) player.UnequipItem(m_dragItem);
            if (grid.DropItem(m_dragInventory, m_dragItem, m_dragAmount, pos)) SetupDragItem(null, null, 1);
            UpdateCraftingPanel();
            return;
        }
        if (item == null) return;
        switch (mod)
        {
            case InventoryGrid.Modifier.Move:
                if (m_currentContainer == null) break;
                Inventory other = grid.GetInventory() == m_currentContainer.GetInventory() ? player.GetInventory() : m_currentContainer.GetInventory();
                if (item.m_equipped) player.UnequipItem(item);
                other.MoveItemToThis(grid.GetInventory(), item);
                break;
            case InventoryGrid.Modifier.Split:
                if (item.m_stack > 1) ShowSplitDialog(item, grid.GetInventory());
                break;
            case InventoryGrid.Modifier.Drop:
                player.DropItem(grid.GetInventory(), item, item.m_stack);
                break;
            default:
                SetupDragItem(item, grid.GetInventory(), item.m_stack);
                break;
        }
        UpdateCraftingPanel();
    }

    private void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        Player player = Player.m_localPlayer;
        if (item == null || player == null) return;
        player.UseItem(grid.GetInventory(), item, true);
    }

    private void ShowSplitDialog(ItemDrop.ItemData item, Inventory fromInventory)
    {
        m_splitItem = item;
        m_splitInventory = fromInventory;
        m_splitSlider.minValue = 1f;
        m_splitSlider.maxValue = item.m_stack;
        m_splitSlider.value = Mathf.CeilToInt(item.m_stack / 2f);
        m_splitDialog.Find("win_bkg/Icon_bkg/Icon").GetComponent<Image>().sprite = item.GetIcon();
        OnSplitSliderChanged(m_splitSlider.value);
        m_splitDialog.gameObject.SetActive(true);
    }

    private void OnSplitSliderChanged(float value) => m_splitAmount.text = (int)value + "/" + (m_splitItem != null ? m_splitItem.m_stack : 0);

    private void OnSplitCancel()
    {
        m_splitItem = null;
        m_splitInventory = null;
        m_splitDialog.gameObject.SetActive(false);
    }

    private void OnSplitOk()
    {
        if (m_splitItem != null) SetupDragItem(m_splitItem, m_splitInventory, (int)m_splitSlider.value);
        OnSplitCancel();
    }

    private void OnDropOutside()
    {
        Player player = Player.m_localPlayer;
        if (m_dragItem == null || player == null) return;
        if (player.DropItem(m_dragInventory, m_dragItem, m_dragAmount)) SetupDragItem(null, null, 1);
    }

    private void OnTakeAll()
    {
        Player player = Player.m_localPlayer;
        if (m_currentContainer == null || player == null) return;
        SetupDragItem(null, null, 1);
        player.GetInventory().MoveAll(m_currentContainer.GetInventory());
    }

    private void OnStackAll()
    {
        Player player = Player.m_localPlayer;
        if (m_currentContainer == null || player == null) return;
        SetupDragItem(null, null, 1);
        m_currentContainer.GetInventory().StackAll(player.GetInventory(), true);
    }

    private void OnPVPChanged(bool on)
    {
        Player player = Player.m_localPlayer;
        if (player != null) player.SetPVP(on);
    }

    // ---------- info tabs ----------

    public void OnOpenTrophies()
    {
        // In this stub the trophies panel is an empty object that is only switched on. The game's
        // panel lists the trophies the player has found.
        m_trophiesPanel.SetActive(true);
    }

    public void OnCloseTrophies()
    {
        m_trophiesPanel.SetActive(false);
    }

    public void OnOpenSkills()
    {
        // In this stub the skills dialog is an empty node that is only switched on. The game's
        // skills dialog lists the player's skills and their levels.
        m_skillsDialog.gameObject.SetActive(true);
    }

    public void OnOpenTexts()
    {
        if (Player.m_localPlayer != null) m_textsDialog.Setup(Player.m_localPlayer);
    }

    public void OnOpenAchievements()
    {
        m_achievementsPanel.gameObject.SetActive(true);
    }

    public void OnCloseAchievements()
    {
        m_achievementsPanel.gameObject.SetActive(false);
    }

    private void OnShowVariantSelection()
    {
        if (m_selectedRecipe.Recipe == null) return;
        // In this stub the variant dialog is an empty node and offers no styles, so
        // m_selectedVariant stays 0 and every craft uses the first variant. In the game this
        // dialog lists the item's styles and sets the chosen one.
        m_variantDialog.gameObject.SetActive(true);
    }

    // ---------- crafting ----------

    public bool InCraftTab() => !m_tabCraft.interactable;

    public bool InUpradeTab() => !m_tabUpgrade.interactable;

    private void OnTabCraftPressed()
    {
        m_tabCraft.interactable = false;
        m_tabUpgrade.interactable = true;
        UpdateCraftingPanel();
    }

    private void OnTabUpgradePressed()
    {
        m_tabCraft.interactable = true;
        m_tabUpgrade.interactable = false;
        UpdateCraftingPanel();
    }

    private void UpdateCraftingPanel(bool focusView = false)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        CraftingStation station = player.GetCurrentCraftingStation();
        if (station != m_lastStation)
        {
            m_lastStation = station;
            m_tabCraft.interactable = false;
            m_tabUpgrade.interactable = true;
        }
        m_tabUpgrade.gameObject.SetActive(station != null || player.NoCostCheat());
        m_repairButton.gameObject.SetActive(station != null);
        m_craftingStationIcon.gameObject.SetActive(station != null);
        if (station != null) m_craftingStationIcon.sprite = station.m_icon;
        List<Recipe> recipes = new List<Recipe>();
        player.GetAvailableRecipes(ref recipes);
        UpdateRecipeList(recipes);
        if (m_availableRecipes.Count == 0)
        {
            SetRecipe(-1, focusView);
            return;
        }
        int index = GetSelectedRecipeIndex();
        SetRecipe(Mathf.Max(0, index), focusView);
    }

    private void UpdateRecipeList(List<Recipe> recipes)
    {
        Player player = Player.m_localPlayer;
        foreach (GameObject go in m_recipeList) Object.Destroy(go);
        m_recipeList.Clear();
        m_availableRecipes.Clear();
        if (InCraftTab())
        {
            var craftable = new List<Recipe>();
            var missing = new List<Recipe>();
            foreach (Recipe r in recipes)
            {
                if (r == null || r.m_item == null) continue;
                if (player.HaveRequirements(r, false, 1)) craftable.Add(r);
                else missing.Add(r);
            }
            foreach (Recipe r in craftable) AddRecipeToList(player, r, null, true);
            foreach (Recipe r in missing) AddRecipeToList(player, r, null, false);
        }
        else
        {
            var items = new List<ItemDrop.ItemData>();
            foreach (Recipe r in recipes)
            {
                if (r == null || r.m_item == null) continue;
                items.Clear();
                player.GetInventory().GetAllItems(r.m_item.m_itemData.m_shared.m_name, items);
                foreach (ItemDrop.ItemData item in items)
                {
                    if (item.m_quality >= item.m_shared.m_maxQuality) continue;
                    AddRecipeToList(player, r, item, player.HaveRequirements(r, false, item.m_quality + 1));
                }
            }
        }
        m_recipeListRoot.sizeDelta = new Vector2(m_recipeListRoot.sizeDelta.x, Mathf.Max(0f, m_availableRecipes.Count * m_recipeListSpace));
    }

    private void AddRecipeToList(Player player, Recipe recipe, ItemDrop.ItemData item, bool canCraft)
    {
        int count = m_availableRecipes.Count;
        GameObject element = Object.Instantiate(m_recipeElementPrefab, m_recipeListRoot);
        element.SetActive(true);
        ((RectTransform)element.transform).anchoredPosition = new Vector2(0f, count * -m_recipeListSpace);
        ItemDrop.ItemData data = recipe.m_item.m_itemData;
        Image icon = element.transform.Find("icon").GetComponent<Image>();
        icon.sprite = data.GetIcon();
        icon.color = canCraft ? Color.white : new Color(1f, 0f, 1f, 0f);
        TMP_Text name = element.transform.Find("name").GetComponent<TMP_Text>();
        string text = Localization.instance.Localize(data.m_shared.m_name);
        if (recipe.m_amount > 1) text = text + " x" + recipe.m_amount;
        name.text = text;
        name.color = canCraft ? Color.white : new Color(0.66f, 0.66f, 0.66f, 1f);
        TMP_Text quality = element.transform.Find("QualityLevel").GetComponent<TMP_Text>();
        quality.gameObject.SetActive(item != null);
        if (item != null) quality.text = item.m_quality.ToString();
        TMP_Text durability = element.transform.Find("Durability").GetComponent<TMP_Text>();
        durability.gameObject.SetActive(item != null && item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability());
        element.transform.Find("selected").gameObject.SetActive(false);
        element.GetComponent<Button>().onClick.AddListener(() => OnSelectedRecipe(element));
        m_recipeList.Add(element);
        m_availableRecipes.Add(new RecipeDataPair(recipe, item, element, canCraft));
    }

    private void OnSelectedRecipe(GameObject button)
    {
        int index = m_availableRecipes.FindIndex(p => p.InterfaceElement == button);
        SetRecipe(index, false);
    }

    private int GetSelectedRecipeIndex(bool acceptOneLevelHigher = false)
    {
        if (m_selectedRecipe.Recipe == null) return -1;
        for (int i = 0; i < m_availableRecipes.Count; i++)
        {
            RecipeDataPair p = m_availableRecipes[i];
            if (p.Recipe == m_selectedRecipe.Recipe && (p.ItemData == m_selectedRecipe.ItemData || acceptOneLevelHigher && p.ItemData != null && m_selectedRecipe.ItemData != null && p.ItemData.m_quality == m_selectedRecipe.ItemData.m_quality + 1))
                return i;
        }
        return -1;
    }

    private void SetRecipe(int index, bool center)
    {
        RecipeDataPair pick = index >= 0 && index < m_availableRecipes.Count ? m_availableRecipes[index] : default(RecipeDataPair);
        if (pick.Recipe != m_selectedRecipe.Recipe || pick.ItemData != m_selectedRecipe.ItemData) m_selectedVariant = 0;
        m_selectedRecipe = pick;
        foreach (RecipeDataPair p in m_availableRecipes)
            if (p.InterfaceElement != null) p.InterfaceElement.transform.Find("selected").gameObject.SetActive(p.InterfaceElement == pick.InterfaceElement && pick.Recipe != null);
        if (center && index >= 0 && m_availableRecipes.Count > 1) m_recipeListScroll.value = 1f - (float)index / (m_availableRecipes.Count - 1);
        UpdateRecipe(Player.m_localPlayer, 0f);
    }

    public void UpdateRecipe(Player player, float dt)
    {
        if (player == null) return;
        Recipe recipe = m_selectedRecipe.Recipe;
        CraftingStation station = player.GetCurrentCraftingStation();
        if (recipe == null)
        {
            m_recipeIcon.enabled = false;
            m_recipeName.enabled = false;
            m_recipeDecription.enabled = false;
            m_itemCraftType.enabled = false;
            m_variantButton.gameObject.SetActive(false);
            m_craftButton.gameObject.SetActive(false);
            foreach (GameObject res in m_recipeRequirementList) res.SetActive(false);
            return;
        }
        ItemDrop.ItemData shown = m_selectedRecipe.ItemData ?? recipe.m_item.m_itemData;
        int quality = m_selectedRecipe.ItemData != null ? m_selectedRecipe.ItemData.m_quality + 1 : 1;
        m_recipeIcon.enabled = true;
        m_recipeIcon.sprite = recipe.m_item.m_itemData.GetIcon();
        m_recipeName.enabled = true;
        string name = Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name);
        if (recipe.m_amount > 1) name = name + " x" + recipe.m_amount;
        m_recipeName.text = name;
        m_recipeDecription.enabled = true;
        m_recipeDecription.text = Localization.instance.Localize(ItemDrop.ItemData.GetTooltip(shown, quality, true, Game.m_worldLevel));
        m_itemCraftType.enabled = true;
        m_itemCraftType.text = m_selectedRecipe.ItemData == null ? Localization.instance.Localize("$inventory_craftbutton")
            : Localization.instance.Localize("$inventory_upgradebutton") + " " + (quality - 1) + " > " + quality;
        m_variantButton.gameObject.SetActive(recipe.m_item.m_itemData.m_shared.m_variants > 1 && m_selectedRecipe.ItemData == null);
        SetupRequirementList(quality, player);
        int stationLevel = recipe.GetRequiredStationLevel(quality);
        CraftingStation needed = recipe.GetRequiredStation(quality);
        bool stationOk = needed == null || (station != null && station.m_name == needed.m_name && station.GetLevel() >= stationLevel) || player.NoCostCheat();
        m_minStationLevelIcon.gameObject.SetActive(needed != null);
        m_minStationLevelText.text = stationLevel.ToString();
        bool canCraft = player.HaveRequirements(recipe, false, quality, m_multiCraftAmount) || player.NoCostCheat();
        bool spaceOk = m_selectedRecipe.ItemData != null || player.GetInventory().HaveEmptySlot() || player.GetInventory().FindFreeStackItem(recipe.m_item.m_itemData.m_shared.m_name, quality, Game.m_worldLevel) != null;
        m_craftButton.gameObject.SetActive(true);
        m_craftButton.interactable = canCraft && stationOk && spaceOk && m_craftTimer < 0f;
        m_craftButton.GetComponentInChildren<TMP_Text>().text = m_selectedRecipe.ItemData != null ? Localization.instance.Localize("$inventory_upgradebutton") : Localization.instance.Localize("$inventory_craftbutton");

        if (m_craftTimer >= 0f)
        {
            m_craftCancelButton.gameObject.SetActive(true);
            m_craftProgressPanel.gameObject.SetActive(true);
            m_craftTimer += dt;
            m_craftProgressBar.SetValue(m_craftTimer / m_craftDuration);
            if (m_craftTimer >= m_craftDuration)
            {
                m_craftTimer = -1f;
                DoCrafting(player);
            }
        }
        else
        {
            m_craftCancelButton.gameObject.SetActive(false);
            m_craftProgressPanel.gameObject.SetActive(false);
        }
    }

    private void SetupRequirementList(int quality, Player player)
    {
        Piece.Requirement[] reqs = m_selectedRecipe.Recipe.m_resources;
        int slot = 0;
        foreach (Piece.Requirement req in reqs)
        {
            if (slot >= m_recipeRequirementList.Length) break;
            if (req.m_resItem == null || req.GetAmount(quality) <= 0) continue;
            GameObject res = m_recipeRequirementList[slot++];
            res.SetActive(true);
            res.transform.Find("res_icon").GetComponent<Image>().sprite = req.m_resItem.m_itemData.GetIcon();
            res.transform.Find("res_name").GetComponent<TMP_Text>().text = Localization.instance.Localize(req.m_resItem.m_itemData.m_shared.m_name);
            int have = player.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name);
            int need = req.GetAmount(quality) * m_multiCraftAmount;
            TMP_Text amount = res.transform.Find("res_amount").GetComponent<TMP_Text>();
            amount.text = have + "/" + need;
            amount.color = have < need ? Color.red : Color.white;
            res.GetComponent<UITooltip>().Set(req.m_resItem.m_itemData.m_shared.m_name, req.m_resItem.m_itemData.GetTooltip());
        }
        for (; slot < m_recipeRequirementList.Length; slot++) m_recipeRequirementList[slot].SetActive(false);
    }

    private void OnCraftPressed()
    {
        Player player = Player.m_localPlayer;
        if (player == null || m_selectedRecipe.Recipe == null) return;
        // A craft the player cannot pay for does not start.
        int quality = m_selectedRecipe.ItemData != null ? m_selectedRecipe.ItemData.m_quality + 1 : 1;
        if (!player.HaveRequirements(m_selectedRecipe.Recipe, false, quality, Mathf.Max(1, m_multiCraftAmount)) && !player.NoCostCheat()) return;
        m_craftRecipe = m_selectedRecipe.Recipe;
        m_craftUpgradeItem = m_selectedRecipe.ItemData;
        m_craftVariant = m_selectedVariant;
        m_craftTimer = 0f;
    }

    private void OnCraftCancelPressed()
    {
        m_craftTimer = -1f;
    }

    private void DoCrafting(Player player)
    {
        if (m_craftRecipe == null) return;
        int quality = m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;
        int amount = Mathf.Max(1, m_multiCraftAmount);
        if (!player.HaveRequirements(m_craftRecipe, false, quality, amount) && !player.NoCostCheat()) return;
        if (m_craftUpgradeItem != null && !player.GetInventory().ContainsItem(m_craftUpgradeItem)) return;
        Inventory inv = player.GetInventory();
        string prefab = m_craftRecipe.m_item.gameObject.name;
        if (m_craftUpgradeItem != null)
        {
            m_craftUpgradeItem.m_quality = quality;
            m_craftUpgradeItem.m_durability = m_craftUpgradeItem.GetMaxDurability();
            m_craftUpgradeItem.m_worldLevel = (byte)Game.m_worldLevel;
        }
        else
        {
            for (int i = 0; i < amount; i++)
            {
                if (inv.AddItem(prefab, m_craftRecipe.m_amount, quality, m_craftVariant, player.GetPlayerID(), player.GetPlayerName()) == null)
                    break;
            }
        }
        if (!player.NoCostCheat())
            player.ConsumeResources(m_craftRecipe.m_resources, quality, -1, amount);
        player.Message(MessageHud.MessageType.TopLeft, (m_craftUpgradeItem != null ? "$msg_upgradecomplete" : "$msg_craftcomplete") + " " + m_craftRecipe.m_item.m_itemData.m_shared.m_name, 0, m_craftRecipe.m_item.m_itemData.GetIcon());
        if (!m_touchMultiCrafting) m_multiCraftAmount = 1;
        m_touchMultiCrafting = false;
        UpdateCraftingPanel();
    }

    private void UpdateRepair()
    {
        Player player = Player.m_localPlayer;
        CraftingStation station = player != null ? player.GetCurrentCraftingStation() : null;
        bool any = station != null && HaveRepairableItems(player, station);
        m_repairButton.interactable = any;
        m_repairButtonGlow.enabled = any;
    }

    private bool HaveRepairableItems(Player player, CraftingStation station)
    {
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            if (CanRepair(item, station)) return true;
        return false;
    }

    private bool CanRepair(ItemDrop.ItemData item, CraftingStation station)
    {
        if (!item.m_shared.m_canBeReparied || item.m_durability >= item.GetMaxDurability()) return false;
        Recipe recipe = ObjectDB.instance.GetRecipe(item);
        if (recipe == null) return false;
        CraftingStation needed = recipe.GetRequiredStation(item.m_quality);
        return needed != null && needed.m_name == station.m_name && station.GetLevel() >= recipe.GetRequiredStationLevel(item.m_quality);
    }

    private void OnRepairPressed()
    {
        Player player = Player.m_localPlayer;
        CraftingStation station = player != null ? player.GetCurrentCraftingStation() : null;
        if (station == null) return;
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
        {
            if (!CanRepair(item, station)) continue;
            item.m_durability = item.GetMaxDurability();
            player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_repaired", item.m_shared.m_name));
            return;
        }
    }
}
