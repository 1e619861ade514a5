// Stands in for Valheim's InventoryGrid: the cell grid that shows one Inventory and reports clicks on its cells.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move, Drop }

    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;

    public GameObject m_elementPrefab;
    public RectTransform m_gridRoot;
    public float m_elementSpace = 70f;

    private Inventory m_inventory;
    private int m_width = 4;
    private int m_height = 4;
    private readonly List<InventoryElement> m_elements = new List<InventoryElement>();
    private InventoryElement m_hovered;

    public void Awake()
    {
        // Unlike the game's InventoryGrid, which gets its root and cell prefab from its own
        // prefab, this stub makes them itself when they are unset. The cell template stays
        // inactive under this object and is only copied.
        if (m_gridRoot == null) m_gridRoot = GuiKit.Node(transform, "Root");
        if (m_elementPrefab == null)
        {
            m_elementPrefab = InventoryElement.MakePrefab();
            m_elementPrefab.transform.SetParent(transform, false);
        }
    }

    public Inventory GetInventory() => m_inventory;

    public int GetWidth() => m_width;

    public int GetHeight() => m_height;

    /// <summary>Shows the inventory: grows or shrinks the cells to its size, then fills them.</summary>
    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }

    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        if (m_inventory == null) return;
        int w = m_inventory.GetWidth();
        int h = m_inventory.GetHeight();
        if (w != m_width || h != m_height || m_elements.Count != w * h)
        {
            foreach (InventoryElement e in m_elements)
                if (e != null) UnityEngine.Object.Destroy(e.gameObject);
            m_elements.Clear();
            m_width = w;
            m_height = h;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    GameObject go = UnityEngine.Object.Instantiate(m_elementPrefab, m_gridRoot);
                    go.SetActive(true);
                    go.name = "Element" + x + "_" + y;
                    var rt = (RectTransform)go.transform;
                    rt.anchoredPosition = new Vector2(x * m_elementSpace, -y * m_elementSpace);
                    InventoryElement el = go.GetComponent<InventoryElement>();
                    el.m_pos = new Vector2i(x, y);
                    el.m_grid = this;
                    el.m_go = go;
                    UIInputHandler input = go.GetComponent<UIInputHandler>();
                    input.m_onLeftDown = OnLeftDown;
                    input.m_onRightDown = OnRightClick;
                    input.m_onPointerEnter = h => SetHovered(h.GetComponent<InventoryElement>(), true);
                    input.m_onPointerExit = h => SetHovered(h.GetComponent<InventoryElement>(), false);
                    m_elements.Add(el);
                }
            }
            m_gridRoot.sizeDelta = new Vector2(w * m_elementSpace, h * m_elementSpace);
        }
        foreach (InventoryElement el in m_elements)
        {
            el.m_used = false;
            el.m_icon.enabled = false;
            el.m_amount.enabled = false;
            el.m_quality.enabled = false;
            // m_noteleport and m_dropFocus are never switched on anywhere in this stub. The game
            // marks items that cannot be taken through a portal with the no-teleport icon.
            el.m_equiped.enabled = false;
            el.m_queued.enabled = false;
            el.m_food.enabled = false;
            el.m_durability.gameObject.SetActive(false);
            el.m_selected.SetActive(false);
            el.m_tooltip.Set("", "");
            Transform binding = el.transform.Find("binding");
            if (binding != null) binding.GetComponent<TMP_Text>().text = player != null && el.m_pos.y == 0 && el.m_pos.x < 8 ? (el.m_pos.x + 1).ToString() : "";
        }
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            InventoryElement el = GetElement(item.m_gridPos.x, item.m_gridPos.y, w);
            if (el == null) continue;
            el.m_used = true;
            el.m_icon.enabled = true;
            el.m_icon.sprite = item.GetIcon();
            el.m_icon.color = item == dragItem ? Color.grey : Color.white;
            bool stacks = item.m_shared.m_maxStackSize > 1;
            el.m_amount.enabled = stacks;
            if (stacks) el.m_amount.text = item.m_stack + "/" + item.m_shared.m_maxStackSize;
            bool quality = item.m_shared.m_maxQuality > 1;
            el.m_quality.enabled = quality;
            if (quality) el.m_quality.text = item.m_quality.ToString();
            el.m_equiped.enabled = player != null && item.m_equipped;
            el.m_queued.enabled = player != null && player.IsEquipActionQueued(item);
            el.m_food.enabled = item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f || item.m_shared.m_foodEitr > 0f;
            bool wear = item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability();
            el.m_durability.gameObject.SetActive(wear);
            if (wear) el.m_durability.SetValue(item.GetMaxDurability() <= 0f ? 0f : item.m_durability / item.GetMaxDurability());
            CreateItemTooltip(item, el.m_tooltip);
        }
    }

    private void CreateItemTooltip(ItemDrop.ItemData item, UITooltip tooltip)
    {
        tooltip.Set(item.m_shared.m_name, item.GetTooltip());
    }

    public InventoryElement GetElement(int x, int y, int width)
    {
        int i = y * width + x;
        return i >= 0 && i < m_elements.Count ? m_elements[i] : null;
    }

    /// <summary>The cell under the pointer: the one last entered and not left.</summary>
    private InventoryElement GetHoveredElement() => m_hovered;

    internal void SetHovered(InventoryElement el, bool on)
    {
        if (on) m_hovered = el;
        else if (m_hovered == el) m_hovered = null;
    }

    public ItemDrop.ItemData GetItem(Vector2i cursorPosition) => m_inventory?.GetItemAt(cursorPosition.x, cursorPosition.y);

    public void OnLeftDown(UIInputHandler clickHandler)
    {
        InventoryElement el = clickHandler.GetComponentInParent<InventoryElement>();
        if (el == null) return;
        ItemDrop.ItemData item = m_inventory?.GetItemAt(el.m_pos.x, el.m_pos.y);
        Modifier mod = ZInput.GetKey(KeyCode.LeftShift) || ZInput.GetKey(KeyCode.RightShift) ? Modifier.Split
            : ZInput.GetKey(KeyCode.LeftControl) || ZInput.GetKey(KeyCode.RightControl) ? Modifier.Move
            : Modifier.Select;
        m_onSelected?.Invoke(this, item, el.m_pos, mod);
    }

    public void OnRightClick(UIInputHandler clickHandler)
    {
        InventoryElement el = clickHandler.GetComponentInParent<InventoryElement>();
        if (el == null) return;
        m_onRightClick?.Invoke(this, m_inventory?.GetItemAt(el.m_pos.x, el.m_pos.y), el.m_pos);
    }

    /// <summary>Moves a dragged stack (or part of it) from another inventory to a cell of this one.</summary>
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        if (m_inventory == null) return false;
        ItemDrop.ItemData at = m_inventory.GetItemAt(pos.x, pos.y);
        if (at == item) return true;
        if (at != null && (at.m_shared.m_name != item.m_shared.m_name || (item.m_shared.m_maxQuality > 1 && at.m_quality != item.m_quality) || at.m_shared.m_maxStackSize == 1) && item.m_stack == amount)
        {
            // A swap: the item here goes where the dragged one came from.
            Vector2i from = item.m_gridPos;
            fromInventory.RemoveItem(item);
            fromInventory.MoveItemToThis(m_inventory, at, at.m_stack, from.x, from.y);
            m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
            return true;
        }
        return m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
    }
}

// Stands in for Valheim's inventory cell component (InventoryGrid's element): icon, counts, bars and tooltip of one slot.
public class InventoryElement : MonoBehaviour
{
    public Vector2i m_pos;
    public InventoryGrid m_grid;
    public GameObject m_go;
    public Image m_icon;
    public TMP_Text m_amount;
    public TMP_Text m_quality;
    public Image m_equiped;
    public Image m_queued;
    public GameObject m_selected;
    public Image m_noteleport;
    public Image m_food;
    public Image m_dropFocus;
    public UITooltip m_tooltip;
    public GuiBar m_durability;
    public bool m_used;

    public Vector2i Position => m_pos;

    /// <summary>A hidden cell template holding every part a cell shows.</summary>
    internal static GameObject MakePrefab()
    {
        GameObject go = GuiKit.Root("InventoryElement");
        go.SetActive(false);
        go.AddComponent<Image>();
        InventoryElement el = go.AddComponent<InventoryElement>();
        Transform t = go.transform;
        el.m_queued = GuiKit.Image(t, "queued");
        el.m_selected = GuiKit.Go(t, "selected");
        el.m_selected.AddComponent<Image>();
        el.m_icon = GuiKit.Image(t, "icon");
        el.m_food = GuiKit.Image(t, "foodicon");
        el.m_equiped = GuiKit.Image(t, "equiped");
        el.m_noteleport = GuiKit.Image(t, "noteleport");
        el.m_dropFocus = GuiKit.Image(t, "dropfocus");
        el.m_amount = GuiKit.Text(t, "amount");
        el.m_quality = GuiKit.Text(t, "quality");
        el.m_durability = GuiBar.Make(t, "durability");
        el.m_tooltip = go.AddComponent<UITooltip>();
        el.m_tooltip.m_tooltipPrefab = UITooltip.DefaultPrefab();
        GuiKit.Text(t, "binding");
        go.AddComponent<UIInputHandler>();
        return go;
    }
}
