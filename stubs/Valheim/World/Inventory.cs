// Stands in for Valheim's Inventory: a width x height grid of items with stacking, weight and save/load.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Inventory
{
    private const int CurrentVersion = 106;

    public Action m_onChanged;
    private string m_name = "";
    private Sprite m_bkg;
    private List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private int m_width = 4;
    private int m_height = 4;
    private float m_totalWeight;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public string GetName() => m_name;
    public void SetName(string name) => m_name = name;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public void SetWidth(int w) { m_width = w; Changed(false, false); }
    public void SetHeight(int h) { m_height = h; Changed(false, false); }
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public void GetAllItems(string name, List<ItemDrop.ItemData> items)
    {
        foreach (var it in m_inventory)
            if (it.m_shared.m_name == name) items.Add(it);
    }

    public void GetAllItems(ItemDrop.ItemData.ItemType type, List<ItemDrop.ItemData> items)
    {
        foreach (var it in m_inventory)
            if (it.m_shared.m_itemType == type) items.Add(it);
    }


    public int NrOfItems() => m_inventory.Count;

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (var it in m_inventory)
            if (it.m_gridPos.x == x && it.m_gridPos.y == y) return it;
        return null;
    }

    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false)
    {
        foreach (var it in m_inventory)
            if (Named(it, name, isPrefabName) && (quality < 0 || it.m_quality == quality)) return it;
        return null;
    }

    public ItemDrop.ItemData GetItem(int index) => m_inventory[index];

    private static bool Named(ItemDrop.ItemData it, string name, bool isPrefabName)
        => isPrefabName ? it.m_dropPrefab != null && it.m_dropPrefab.name == name : it.m_shared.m_name == name;

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public bool HaveItem(string name, bool matchWorldLevel = true) => m_inventory.Any(i => i.m_shared.m_name == name);

    public bool HaveItem(ItemDrop.ItemData.ItemType type, bool matchWorldLevel = true) => m_inventory.Any(i => i.m_shared.m_itemType == type);

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int n = 0;
        foreach (var it in m_inventory)
            if ((name == null || it.m_shared.m_name == name) && (quality < 0 || it.m_quality == quality))
                n += it.m_stack;
        return n;
    }

    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.Where(i => i.m_equipped).ToList();

    public void GetValuableItems(List<ItemDrop.ItemData> items)
    {
        foreach (var it in m_inventory)
            if (it.m_shared.m_value > 0) items.Add(it);
    }

    public int GetEmptySlots() => m_height * m_width - m_inventory.Count;

    public bool HaveEmptySlot() => m_inventory.Count < m_width * m_height;

    public Vector2i FindEmptySlot(bool topFirst)
    {
        if (topFirst)
        {
            for (int y = 0; y < m_height; y++)
                for (int x = 0; x < m_width; x++)
                    if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        }
        else
        {
            for (int y = m_height - 1; y >= 0; y--)
                for (int x = 0; x < m_width; x++)
                    if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        }
        return new Vector2i(-1, -1);
    }

    public bool TopFirst(ItemDrop.ItemData item)
    {
        var t = item.m_shared.m_itemType;
        return t == ItemDrop.ItemData.ItemType.OneHandedWeapon || t == ItemDrop.ItemData.ItemType.TwoHandedWeapon
               || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft || t == ItemDrop.ItemData.ItemType.Bow
               || t == ItemDrop.ItemData.ItemType.Shield || t == ItemDrop.ItemData.ItemType.Tool
               || t == ItemDrop.ItemData.ItemType.Torch || t == ItemDrop.ItemData.ItemType.Consumable;
    }

    public ItemDrop.ItemData FindFreeStackItem(string name, int quality, float worldLevel)
    {
        foreach (var it in m_inventory)
            if (it.m_shared.m_name == name && it.m_quality == quality && it.m_worldLevel == (int)worldLevel
                && it.m_stack < it.m_shared.m_maxStackSize)
                return it;
        return null;
    }

    public int FindFreeStackSpace(string name, float worldLevel)
    {
        int n = 0;
        foreach (var it in m_inventory)
            if (it.m_shared.m_name == name && it.m_worldLevel == (int)worldLevel && it.m_stack < it.m_shared.m_maxStackSize)
                n += it.m_shared.m_maxStackSize - it.m_stack;
        return n;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return drop != null && CanAddItem(drop.m_itemData, stack);
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int room = FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel);
        return room + GetEmptySlots() * item.m_shared.m_maxStackSize >= stack;
    }

    /// <summary>Stacks onto matching stacks first, then takes an empty cell; false when it does not all fit.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        bool ok = true;
        if (item.m_shared.m_maxStackSize > 1)
        {
            int i = 0;
            while (i < item.m_stack)
            {
                ItemDrop.ItemData free = FindFreeStackItem(item.m_shared.m_name, item.m_quality, item.m_worldLevel);
                if (free != null)
                {
                    free.m_stack++;
                    i++;
                    continue;
                }
                int rest = item.m_stack - i;
                item.m_stack = rest;
                Vector2i cell = FindEmptySlot(TopFirst(item));
                if (cell.x >= 0)
                {
                    item.m_gridPos = cell;
                    m_inventory.Add(item);
                }
                else ok = false;
                break;
            }
        }
        else
        {
            Vector2i cell = FindEmptySlot(TopFirst(item));
            if (cell.x >= 0)
            {
                item.m_gridPos = cell;
                m_inventory.Add(item);
            }
            else ok = false;
        }
        Changed(false, false);
        return ok;
    }

    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height) return false;
        return AddItem(item, item.m_stack, pos.x, pos.y);
    }

    /// <summary>Puts amount of the item at (x, y): into the empty cell, or onto a matching stack there.</summary>
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y)
    {
        amount = Mathf.Min(amount, item.m_stack);
        if (x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        ItemDrop.ItemData at = GetItemAt(x, y);
        bool ok;
        if (at != null)
        {
            if (at.m_shared.m_name != item.m_shared.m_name || at.m_quality != item.m_quality
                || at.m_worldLevel != item.m_worldLevel || at.m_shared.m_maxStackSize == 1)
                return false;
            int move = Mathf.Min(at.m_shared.m_maxStackSize - at.m_stack, amount);
            at.m_stack += move;
            ok = move == amount;
        }
        else
        {
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = amount;
            copy.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(copy);
            ok = true;
        }
        Changed(false, false);
        return ok;
    }

    /// <summary>Makes a new item from its prefab name and adds it; null when it does not fit or is unknown.</summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false, bool worldLevelBased = false)
        => AddItem(name, stack, quality, variant, crafterID, crafterName, new Vector2i(-1, -1), pickedUp, worldLevelBased, false);

    /// <summary>
    /// As above, at the given cell. With exactPosition the item goes only there; without it an occupied
    /// cell sends it to the first free room. worldLevelBased gives it the world's level.
    /// </summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, Vector2i position,
        bool pickedUp = false, bool worldLevelBased = false, bool exactPosition = false)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        if (prefab == null) return null;
        ItemDrop drop = prefab.GetComponent<ItemDrop>();
        if (drop == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_durability = item.GetMaxDurability(quality);
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_pickedUp = pickedUp;
        item.m_stack = Mathf.Min(stack, item.m_shared.m_maxStackSize);
        if (worldLevelBased) item.m_worldLevel = Game.m_worldLevel;
        if (Terminal.m_cheat) m_cheatedItems.Add(item.m_shared.m_name);
        if (position.x >= 0 && (exactPosition || GetItemAt(position.x, position.y) == null))
            return AddItem(item, item.m_stack, position.x, position.y) ? GetItemAt(position.x, position.y) : null;
        return AddItem(item) ? item : null;
    }

    /// <summary>Items made with dev commands on, by name: such items may not be sold.</summary>
    private readonly HashSet<string> m_cheatedItems = new HashSet<string>();

    public bool ItemCheated(string name) => m_cheatedItems.Contains(name);

    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        if (prefab == null) return null;
        ItemDrop drop = prefab.GetComponent<ItemDrop>();
        if (drop == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Mathf.Min(amount, item.m_shared.m_maxStackSize);
        return AddItem(item) ? item : null;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed(false, false);
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed(false, false);
        return true;
    }

    public void RemoveItem(int index)
    {
        if (index < 0 || index >= m_inventory.Count) return;
        m_inventory.RemoveAt(index);
        Changed(false, false);
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var it in m_inventory.ToList())
        {
            if (amount <= 0) break;
            if (it.m_shared.m_name != name || (itemQuality >= 0 && it.m_quality != itemQuality)) continue;
            int take = Mathf.Min(it.m_stack, amount);
            it.m_stack -= take;
            amount -= take;
            if (it.m_stack <= 0) m_inventory.Remove(it);
        }
        Changed(false, false);
    }

    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Contains(item)) return false;
        if (item.m_stack > 1) item.m_stack--;
        else m_inventory.Remove(item);
        Changed(false, false);
        return true;
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed(false, false);
    }

    /// <summary>Moves the whole item from another inventory into the first free room here.</summary>
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (fromInventory == null || item == null) return false;
        int before = item.m_stack;
        ItemDrop.ItemData copy = item.Clone();
        copy.m_equipped = false;
        bool all = AddItem(copy);
        int moved = all ? before : before - copy.m_stack;
        if (moved >= before) fromInventory.RemoveItem(item);
        else if (moved > 0) fromInventory.RemoveItem(item, moved);
        Changed(false, false);
        fromInventory.Changed(false, false);
        return all;
    }

    /// <summary>Moves amount of the item to (x, y): into an empty cell, onto a matching stack, or swapping places.</summary>
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (fromInventory == null || item == null) return false;
        if (x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        amount = Mathf.Min(amount, item.m_stack);
        ItemDrop.ItemData at = GetItemAt(x, y);
        bool ok = false;
        if (at == item) return true;
        if (at == null)
        {
            if (fromInventory == this && amount == item.m_stack)
            {
                item.m_gridPos = new Vector2i(x, y);
                ok = true;
            }
            else
            {
                ok = AddItem(item, amount, x, y);
                if (ok) fromInventory.RemoveItem(item, amount);
            }
        }
        else if (at.m_shared.m_name == item.m_shared.m_name && at.m_quality == item.m_quality
                 && at.m_shared.m_maxStackSize > 1)
        {
            int move = Mathf.Min(at.m_shared.m_maxStackSize - at.m_stack, amount);
            if (move > 0)
            {
                at.m_stack += move;
                fromInventory.RemoveItem(item, move);
                ok = true;
            }
        }
        else if (fromInventory == this && amount == item.m_stack)
        {
            Vector2i was = item.m_gridPos;
            at.m_gridPos = was;
            item.m_gridPos = new Vector2i(x, y);
            ok = true;
        }
        Changed(false, false);
        if (fromInventory != this) fromInventory.Changed(false, false);
        return ok;
    }

    /// <summary>Moves every item of another inventory here, into the same cell where it is free.</summary>
    public void MoveAll(Inventory fromInventory)
    {
        foreach (var it in fromInventory.GetAllItems().ToList())
        {
            if (GetItemAt(it.m_gridPos.x, it.m_gridPos.y) == null && AddItem(it, it.m_stack, it.m_gridPos.x, it.m_gridPos.y))
                fromInventory.RemoveItem(it);
            else
                MoveItemToThis(fromInventory, it);
        }
        Changed(false, false);
        fromInventory.Changed(false, false);
    }

    /// <summary>Merges part stacks of the same item together.</summary>
    public void StackAll(Inventory fromInventory, bool animate = false)
    {
        foreach (var it in fromInventory.GetAllItems().ToList())
        {
            if (it.m_shared.m_maxStackSize <= 1 || it.m_equipped) continue;
            if (!m_inventory.Any(m => m != it && m.m_shared.m_name == it.m_shared.m_name)) continue;
            int before = it.m_stack;
            var copy = it.Clone();
            int room = FindFreeStackSpace(it.m_shared.m_name, it.m_worldLevel);
            int move = Mathf.Min(room, before);
            if (move <= 0) continue;
            copy.m_stack = move;
            int moved = 0;
            foreach (var m in m_inventory.ToList())
            {
                if (moved >= move) break;
                if (m == it || m.m_shared.m_name != it.m_shared.m_name || m.m_quality != it.m_quality) continue;
                int take = Mathf.Min(m.m_shared.m_maxStackSize - m.m_stack, move - moved);
                m.m_stack += take;
                moved += take;
            }
            fromInventory.RemoveItem(it, moved);
        }
        Changed(false, false);
        fromInventory.Changed(false, false);
    }

    public float GetTotalWeight() => m_totalWeight;

    private void UpdateTotalWeight()
    {
        m_totalWeight = 0f;
        foreach (var it in m_inventory) m_totalWeight += it.GetWeight(-1);
    }

    private void Changed(bool triggerDataChanged = false, bool triggerInventoryChanged = false)
    {
        UpdateTotalWeight();
        m_onChanged?.Invoke();
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(CurrentVersion);
        pkg.Write(m_inventory.Count);
        foreach (var it in m_inventory)
        {
            pkg.Write(it.m_dropPrefab != null ? it.m_dropPrefab.name : "");
            pkg.Write(it.m_stack);
            pkg.Write(it.m_durability);
            pkg.Write(it.m_gridPos);
            pkg.Write(it.m_equipped);
            pkg.Write(it.m_quality);
            pkg.Write(it.m_variant);
            pkg.Write(it.m_crafterID);
            pkg.Write(it.m_crafterName);
            pkg.Write(it.m_customData.Count);
            foreach (var kv in it.m_customData)
            {
                pkg.Write(kv.Key);
                pkg.Write(kv.Value);
            }
            pkg.Write(it.m_worldLevel);
            pkg.Write(it.m_pickedUp);
        }
    }

    /// <summary>Reads what Save wrote; items whose prefab ObjectDB does not know are dropped.</summary>
    public void Load(ZPackage pkg)
    {
        // The version is read and dropped in this stub, so every save is read in the current
        // layout; Valheim's Inventory checks it to read saves written in older layouts.
        pkg.ReadInt();
        int n = pkg.ReadInt();
        m_inventory.Clear();
        for (int i = 0; i < n; i++)
        {
            string name = pkg.ReadString();
            int stack = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            Vector2i pos = pkg.ReadVector2i();
            bool equipped = pkg.ReadBool();
            int quality = pkg.ReadInt();
            int variant = pkg.ReadInt();
            long crafterID = pkg.ReadLong();
            string crafterName = pkg.ReadString();
            var data = new Dictionary<string, string>();
            int nd = pkg.ReadInt();
            for (int d = 0; d < nd; d++) data[pkg.ReadString()] = pkg.ReadString();
            int worldLevel = pkg.ReadInt();
            bool pickedUp = pkg.ReadBool();
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            item.m_durability = durability;
            item.m_gridPos = pos;
            item.m_equipped = equipped;
            item.m_quality = quality;
            item.m_variant = variant;
            item.m_crafterID = crafterID;
            item.m_crafterName = crafterName;
            item.m_customData = data;
            item.m_worldLevel = worldLevel;
            item.m_pickedUp = pickedUp;
            m_inventory.Add(item);
        }
        Changed(false, false);
    }
}
