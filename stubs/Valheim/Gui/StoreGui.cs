// Stands in for Valheim's StoreGui: the trader's buy and sell window.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Runs the trader window. Awake builds a hidden panel and a row template. Show stores the trader,
/// finds or makes the Coins item and fills one row per available item, greying the rows the player
/// cannot afford. Update hides the panel when the trader or local player is gone, dead or in a
/// cutscene, or farther apart than m_hideDistance. It also hides it when the inventory or map is
/// open, or on Esc, gamepad B or a Use press after the opening frame; otherwise it refreshes the
/// buttons and the coin count. Buying adds at most one max stack of the selected item and takes the
/// price in coins only after the add succeeds. Selling turns the first valuable non-coin item into
/// coins worth its value times its stack. IsVisible still reports true until two Updates have run
/// with the panel hidden.
/// </summary>
public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;

    public GameObject m_rootPanel;
    public Button m_buyButton;
    public Button m_sellButton;
    public RectTransform m_listRoot;
    public GameObject m_listElement;
    public Scrollbar m_listScroll;
    public TMP_Text m_coinText;
    public EffectList m_buyEffects = new EffectList();
    public EffectList m_sellEffects = new EffectList();
    public float m_hideDistance = 5f;
    public float m_itemSpacing = 64f;
    public ItemDrop m_coinPrefab;

    private readonly List<GameObject> m_itemList = new List<GameObject>();
    private Trader.TradeItem m_selectedItem;
    private Trader m_trader;
    private int m_hiddenFrames;
    private int m_shownFrame = -1;

    public void Awake()
    {
        instance = this;
        m_rootPanel = GuiKit.Go(transform, "Store");
        Transform root = m_rootPanel.transform;
        GuiKit.Image(root, "bkg");
        GuiKit.Text(root, "topic", "$store_topic");
        m_listRoot = GuiKit.Node(root, "Items/ListRoot");
        m_listScroll = GuiKit.Add<Scrollbar>(root, "Items/Scrollbar");
        m_coinText = GuiKit.Text(root, "coins/coins");
        m_buyButton = GuiKit.Button(root, "BuyButton", "$store_buy");
        m_sellButton = GuiKit.Button(root, "SellButton", "$store_sell");
        m_buyButton.onClick.AddListener(OnBuyItem);
        m_sellButton.onClick.AddListener(OnSellItem);
        m_listElement = GuiKit.Go(root, "ElementTemplate");
        m_listElement.AddComponent<Image>();
        m_listElement.AddComponent<Button>();
        GuiKit.Image(m_listElement.transform, "icon");
        GuiKit.Text(m_listElement.transform, "name");
        GuiKit.Text(m_listElement.transform, "price");
        GuiKit.Image(m_listElement.transform, "coin_bkg/coin icon");
        GuiKit.Image(m_listElement.transform, "selected");
        m_listElement.AddComponent<UITooltip>().m_tooltipPrefab = UITooltip.DefaultPrefab();
        m_listElement.SetActive(false);
        m_rootPanel.SetActive(false);
    }

    /// <summary>
    /// The coin item the store trades in, found as it opens: the item table's "Coins", or the game's coin item, made
    /// there and then where nothing registered one.
    /// </summary>
    private void FindCoinPrefab()
    {
        if (m_coinPrefab != null || ObjectDB.instance == null) return;
        GameObject coins = ObjectDB.instance.GetItemPrefab("Coins")
            ?? WorldSession.AddItemPrefab("Coins", "$item_coins", ItemDrop.ItemData.ItemType.Material, 999, 0.1f);
        m_coinPrefab = coins.GetComponent<ItemDrop>();
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && (instance.m_rootPanel.activeSelf || instance.m_hiddenFrames <= 1);

    public void Show(Trader trader)
    {
        if (m_trader == trader && IsVisible() && m_rootPanel.activeSelf) return;
        m_trader = trader;
        FindCoinPrefab();
        m_shownFrame = Time.frameCount;
        m_rootPanel.SetActive(true);
        FillList();
    }

    public void Hide()
    {
        m_trader = null;
        m_rootPanel.SetActive(false);
        m_hiddenFrames = 0;
    }

    public void Update()
    {
        if (!m_rootPanel.activeSelf)
        {
            m_hiddenFrames++;
            return;
        }
        m_hiddenFrames = 0;
        Player player = Player.m_localPlayer;
        if (m_trader == null || player == null || player.IsDead() || player.InCutscene()
            || Vector3.Distance(m_trader.transform.position, player.transform.position) > m_hideDistance)
        {
            Hide();
            return;
        }
        if (InventoryGui.IsVisible() || Minimap.IsOpen())
        {
            Hide();
            return;
        }
        // The Use press that opened the store this frame does not close it.
        if (ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyButtonB") || (ZInput.GetButtonDown("Use") && m_shownFrame != Time.frameCount))
        {
            Hide();
            return;
        }
        UpdateBuyButton();
        m_coinText.text = GetPlayerCoins().ToString();
    }

    private void FillList()
    {
        int coins = GetPlayerCoins();
        int selected = GetSelectedItemIndex();
        List<Trader.TradeItem> items = m_trader.GetAvailableItems();
        foreach (GameObject go in m_itemList) Object.Destroy(go);
        m_itemList.Clear();
        m_listRoot.sizeDelta = new Vector2(m_listRoot.sizeDelta.x, Mathf.Max(0f, items.Count * m_itemSpacing));
        for (int i = 0; i < items.Count; i++)
        {
            Trader.TradeItem item = items[i];
            GameObject row = Object.Instantiate(m_listElement, m_listRoot);
            row.SetActive(true);
            ((RectTransform)row.transform).anchoredPosition = new Vector2(0f, i * -m_itemSpacing);
            bool afford = item.m_price <= coins;
            Image icon = row.transform.Find("icon").GetComponent<Image>();
            icon.sprite = item.m_prefab.m_itemData.GetIcon();
            icon.color = afford ? Color.white : new Color(1f, 0f, 1f, 0f);
            string name = Localization.instance.Localize(item.m_prefab.m_itemData.m_shared.m_name);
            if (item.m_stack > 1) name = name + " x" + item.m_stack;
            TMP_Text nameText = row.transform.Find("name").GetComponent<TMP_Text>();
            nameText.text = name;
            nameText.color = afford ? Color.white : Color.grey;
            row.GetComponent<UITooltip>().Set(item.m_prefab.m_itemData.m_shared.m_name, item.m_prefab.m_itemData.GetTooltip(item.m_stack));
            TMP_Text price = row.transform.Find("price").GetComponent<TMP_Text>();
            price.text = item.m_price.ToString();
            if (!afford) price.color = Color.grey;
            row.GetComponent<Button>().onClick.AddListener(() => OnSelectedItem(row));
            m_itemList.Add(row);
        }
        if (selected < 0) selected = 0;
        SelectItem(selected, false);
    }

    private void OnSelectedItem(GameObject button)
    {
        SelectItem(m_itemList.IndexOf(button), false);
    }

    private int GetSelectedItemIndex()
    {
        if (m_trader == null || m_selectedItem == null) return -1;
        return m_trader.GetAvailableItems().IndexOf(m_selectedItem);
    }

    private void SelectItem(int index, bool center)
    {
        List<Trader.TradeItem> items = m_trader.GetAvailableItems();
        if (m_itemList.Count == 0 || index < 0) index = -1;
        else index = Mathf.Clamp(index, 0, m_itemList.Count - 1);
        for (int i = 0; i < m_itemList.Count; i++)
            m_itemList[i].transform.Find("selected").gameObject.SetActive(i == index);
        if (center && index >= 0 && m_itemList.Count > 1) m_listScroll.value = 1f - (float)index / (m_itemList.Count - 1);
        m_selectedItem = index < 0 ? null : items[index];
        UpdateBuyButton();
    }

    private void UpdateBuyButton()
    {
        m_buyButton.interactable = m_selectedItem != null && CanAfford(m_selectedItem)
            && Player.m_localPlayer.GetInventory().HaveEmptySlot();
        m_sellButton.interactable = GetSellableItem() != null;
    }

    private bool CanAfford(Trader.TradeItem item) => GetPlayerCoins() >= item.m_price;

    public void OnBuyItem()
    {
        BuySelectedItem();
    }

    private void BuySelectedItem()
    {
        if (m_selectedItem == null || !CanAfford(m_selectedItem)) return;
        Player player = Player.m_localPlayer;
        int stack = Mathf.Min(m_selectedItem.m_stack, m_selectedItem.m_prefab.m_itemData.m_shared.m_maxStackSize);
        int quality = m_selectedItem.m_prefab.m_itemData.m_quality;
        int variant = m_selectedItem.m_prefab.m_itemData.m_variant;
        if (player.GetInventory().AddItem(m_selectedItem.m_prefab.gameObject.name, stack, quality, variant, 0L, "") == null) return;
        player.GetInventory().RemoveItem(m_coinPrefab.m_itemData.m_shared.m_name, m_selectedItem.m_price);
        m_trader.OnBought(m_selectedItem);
        m_buyEffects.Create(transform.position, Quaternion.identity);
        player.ShowPickupMessage(m_selectedItem.m_prefab.m_itemData, m_selectedItem.m_stack);
        FillList();
    }

    public void OnSellItem()
    {
        ItemDrop.ItemData item = GetSellableItem();
        if (item == null) return;
        Player player = Player.m_localPlayer;
        int value = item.m_shared.m_value * item.m_stack;
        player.GetInventory().RemoveItem(item);
        player.GetInventory().AddItem(m_coinPrefab.gameObject.name, value, m_coinPrefab.m_itemData.m_quality, m_coinPrefab.m_itemData.m_variant, 0L, "");
        m_sellEffects.Create(transform.position, Quaternion.identity);
        m_trader.OnSold();
        player.Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize("$msg_sold", item.m_stack > 1 ? item.m_stack + "x" + item.m_shared.m_name : item.m_shared.m_name, value.ToString()), 0, item.GetIcon());
        FillList();
    }

    private ItemDrop.ItemData GetSellableItem()
    {
        Player player = Player.m_localPlayer;
        if (player == null || m_coinPrefab == null) return null;
        var items = new List<ItemDrop.ItemData>();
        player.GetInventory().GetValuableItems(items);
        foreach (ItemDrop.ItemData it in items)
            if (it.m_shared.m_name != m_coinPrefab.m_itemData.m_shared.m_name) return it;
        return null;
    }

    private int GetPlayerCoins()
    {
        Player player = Player.m_localPlayer;
        if (player == null || m_coinPrefab == null) return 0;
        return player.GetInventory().CountItems(m_coinPrefab.m_itemData.m_shared.m_name);
    }
}
