// Stands in for Valheim's feedable stations (Smelter, Fireplace, CookingStation, Fermenter, Beehive, Turret, ShieldGenerator) and Switch: their state lives in the ZDO under the game's keys.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>Stands in for Valheim's Switch: a named button on a station that calls back when used.</summary>
public class Switch : MonoBehaviour, Hoverable, Interactable
{
    public delegate bool Callback(Switch caller, Humanoid user, ItemDrop.ItemData item);
    public delegate string TooltipCallback();

    public Callback m_onUse;
    public TooltipCallback m_onHover;
    public string m_hoverText = "";
    public string m_name = "";
    public float m_holdRepeatInterval = -1f;

    public string GetHoverText() => m_onHover != null ? m_onHover() : Localization.instance.Localize(m_hoverText);
    public string GetHoverName() => m_name;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold && m_holdRepeatInterval <= 0f) return false;
        return m_onUse != null && m_onUse(this, character, null);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => m_onUse != null && m_onUse(this, user, item);
}

public class Smelter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public string m_name = "Smelter";
    public string m_addOreTooltip = "$piece_smelter_additem";
    public Switch m_addWoodSwitch;
    public Switch m_addOreSwitch;
    public Transform m_outputPoint;
    public GameObject m_enabledObject;
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 10;
    public int m_fuelPerProduct = 4;
    public float m_secPerProduct = 10f;
    /// <summary>
    /// This stub never reads the windmill, so a smelter runs at the same speed with or without one.
    /// Valheim's Smelter scales its progress by the windmill's power output.
    /// </summary>
    public Windmill m_windmill;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        if (m_addOreSwitch != null)
        {
            m_addOreSwitch.m_onUse = OnAddOre;
            m_addOreSwitch.m_onHover = OnHoverAddOre;
        }
        if (m_addWoodSwitch != null)
        {
            m_addWoodSwitch.m_onUse = OnAddFuel;
            m_addWoodSwitch.m_onHover = OnHoverAddFuel;
        }
        m_nview.Register<string>("RPC_AddOre", RPC_AddOre);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        m_nview.Register("RPC_EmptyProcessed", RPC_EmptyProcessed);
    }

    private ZDO Zdo => m_nview != null ? m_nview.GetZDO() : null;

    public int GetQueueSize() => Zdo != null ? Zdo.GetInt(ZDOVars.s_queued, 0) : 0;
    public float GetFuel() => Zdo != null ? Zdo.GetFloat(ZDOVars.s_fuel, 0f) : 0f;
    private void SetFuel(float fuel) => Zdo?.Set(ZDOVars.s_fuel, fuel);
    private string GetQueuedOre() => GetQueueSize() > 0 ? Zdo.GetString(ZDOVars.s_item0, "") : "";

    private ItemConversion GetItemConversion(string itemName)
        => m_conversion.FirstOrDefault(c => c.m_from != null && c.m_from.gameObject.name == itemName);

    private bool IsItemAllowed(string itemName) => GetItemConversion(itemName) != null;

    private void QueueOre(string name)
    {
        int q = GetQueueSize();
        Zdo.Set("item" + q, name);
        Zdo.Set(ZDOVars.s_queued, q + 1);
    }

    private void RemoveOneOre()
    {
        int q = GetQueueSize();
        if (q <= 0) return;
        for (int i = 0; i < q - 1; i++) Zdo.Set("item" + i, Zdo.GetString("item" + (i + 1), ""));
        Zdo.Set("item" + (q - 1), "");
        Zdo.Set(ZDOVars.s_queued, q - 1);
    }

    private void RPC_AddOre(long sender, string name)
    {
        if (!m_nview.IsOwner() || !IsItemAllowed(name) || GetQueueSize() >= m_maxOre) return;
        QueueOre(name);
        Zdo.Set(ZDOVars.s_startTime, ZNet.instance != null ? ZNet.instance.GetTime().Ticks : DateTime.Now.Ticks);
    }

    private void RPC_AddFuel(long sender)
    {
        if (!m_nview.IsOwner()) return;
        SetFuel(Mathf.Min(GetFuel() + 1f, m_maxFuel));
    }

    private void RPC_EmptyProcessed(long sender)
    {
        if (!m_nview.IsOwner()) return;
        int n = Zdo.GetInt("spawnAmount", 0);
        string ore = Zdo.GetString("spawnOre", "");
        if (n > 0 && ore.Length > 0) Spawn(ore, n);
        Zdo.Set("spawnAmount", 0);
        Zdo.Set("spawnOre", "");
    }

    /// <summary>Takes the held ore (or the first ore the user carries) into the queue.</summary>
    private bool OnAddOre(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null)
            item = m_conversion.Select(c => c.m_from != null ? user.GetInventory().GetItem(c.m_from.m_itemData.m_shared.m_name) : null)
                               .FirstOrDefault(i => i != null);
        if (item == null || item.m_dropPrefab == null || !IsItemAllowed(item.m_dropPrefab.name)) return false;
        if (GetQueueSize() >= m_maxOre) return false;
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddOre", item.m_dropPrefab.name);
        return true;
    }

    private bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (m_fuelItem == null || GetFuel() > m_maxFuel - 1) return false;
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        if (item != null && item.m_shared.m_name != fuel) return false;
        if (!user.GetInventory().HaveItem(fuel)) return false;
        user.GetInventory().RemoveItem(fuel, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    private string OnHoverAddOre()
        => Localization.instance.Localize(m_name + " (" + GetQueueSize() + "/" + m_maxOre + ")\n[<color=yellow><b>$KEY_Use</b></color>] " + m_addOreTooltip);

    private string OnHoverAddFuel()
    {
        string fuel = m_fuelItem != null ? m_fuelItem.m_itemData.m_shared.m_name : "";
        return Localization.instance.Localize(m_name + " (" + fuel + " " + Mathf.Ceil(GetFuel()) + "/" + m_maxFuel + ")\n[<color=yellow><b>$KEY_Use</b></color>] $piece_smelter_add " + fuel);
    }

    /// <summary>Drops the product of an ore at the output point.</summary>
    private void Spawn(string ore, int stack)
    {
        ItemConversion c = GetItemConversion(ore);
        if (c == null || c.m_to == null) return;
        Vector3 at = m_outputPoint != null ? m_outputPoint.position : transform.position;
        ItemDrop drop = ItemDrop.DropItem(c.m_to.m_itemData, stack, at, Quaternion.identity);
        if (drop != null) drop.m_itemData.m_dropPrefab = c.m_to.gameObject;
    }

    /// <summary>Once a second of world time: one product per m_secPerProduct while there is ore and fuel.</summary>
    private void UpdateSmelter()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        float timer = Zdo.GetFloat(ZDOVars.s_bakeTimer, 0f) + Time.deltaTime;
        if (GetQueueSize() == 0 || (m_maxFuel > 0 && GetFuel() <= 0f))
        {
            Zdo.Set(ZDOVars.s_bakeTimer, 0f);
            return;
        }
        if (timer < m_secPerProduct)
        {
            Zdo.Set(ZDOVars.s_bakeTimer, timer);
            return;
        }
        Zdo.Set(ZDOVars.s_bakeTimer, 0f);
        string ore = GetQueuedOre();
        RemoveOneOre();
        if (m_maxFuel > 0) SetFuel(Mathf.Max(0f, GetFuel() - 1f / Mathf.Max(1, m_fuelPerProduct)));
        Spawn(ore, 1);
    }

    private void Update() => UpdateSmelter();
}

/// <summary>Stands in for Valheim's Windmill: how hard the wind drives a smelter.</summary>
public class Windmill : MonoBehaviour
{

}

public class Fireplace : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Fire";
    public float m_startFuel = 3f;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 3f;
    public bool m_infiniteFuel;
    public bool m_canRefill = true;
    public ItemDrop m_fuelItem;
    public GameObject m_enabledObject;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        if (m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, -1f) < 0f) m_nview.GetZDO().Set(ZDOVars.s_fuel, m_startFuel);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
    }

    public float GetFuel() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : 0f;

    private void RPC_AddFuel(long sender)
    {
        if (!m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Clamp(GetFuel() + 1f, 0f, m_maxFuel));
    }

    public string GetHoverText()
    {
        if (m_infiniteFuel) return Localization.instance.Localize(m_name);
        string fuel = m_fuelItem != null ? m_fuelItem.m_itemData.m_shared.m_name : "";
        return Localization.instance.Localize(m_name + " ( $piece_fire_fuel " + Mathf.Ceil(GetFuel()) + "/" + (int)m_maxFuel + " )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use " + fuel);
    }

    public string GetHoverName() => m_name;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_infiniteFuel || !m_canRefill || m_fuelItem == null) return false;
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        if (GetFuel() > m_maxFuel - 1f || !user.GetInventory().HaveItem(fuel)) return false;
        user.GetInventory().RemoveItem(fuel, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null || m_fuelItem == null || item.m_shared.m_name != m_fuelItem.m_itemData.m_shared.m_name) return false;
        return Interact(user, false, false);
    }

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_infiniteFuel) return;
        float f = GetFuel();
        if (f > 0f) m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Max(0f, f - Time.deltaTime / Mathf.Max(0.001f, m_secPerFuel)));
    }
}

public class CookingStation : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public enum Status { NotDone, Done, Burnt }

    public Switch m_addFoodSwitch;
    public Switch m_addFuelSwitch;
    public string m_name = "";
    public bool m_useFuel;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public int m_secPerFuel = 5000;
    public bool m_canOvercookItems = true;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Transform[] m_slots = new Transform[0];
    public Transform m_spawnPoint;
    public float m_useDistance = 2f;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        if (m_addFoodSwitch != null)
        {
            m_addFoodSwitch.m_onUse = OnAddFoodSwitch;
            m_addFoodSwitch.m_hoverText = "$piece_cookingstation_add";
        }
        if (m_addFuelSwitch != null)
        {
            m_addFuelSwitch.m_onUse = OnAddFuelSwitch;
            m_addFuelSwitch.m_onHover = OnHoverFuelSwitch;
        }
        m_nview.Register<string>("RPC_AddItem", RPC_AddItem);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
    }

    private ZDO Zdo => m_nview != null ? m_nview.GetZDO() : null;

    private ItemConversion GetItemConversion(string itemName)
        => m_conversion.FirstOrDefault(c => c.m_from != null && c.m_from.gameObject.name == itemName);

    private bool IsItemAllowed(string itemName) => GetItemConversion(itemName) != null;

    private float GetFuel() => Zdo != null ? Zdo.GetFloat(ZDOVars.s_fuel, 0f) : 0f;

    private int GetFreeSlot()
    {
        for (int i = 0; i < m_slots.Length; i++)
            if (string.IsNullOrEmpty(Zdo.GetString("slot" + i, ""))) return i;
        return -1;
    }

    private void RPC_AddItem(long sender, string itemName)
    {
        if (!m_nview.IsOwner() || !IsItemAllowed(itemName)) return;
        int slot = GetFreeSlot();
        if (slot < 0) return;
        Zdo.Set("slot" + slot, itemName);
        Zdo.Set("slot" + slot, 0f);
        Zdo.Set("slotstatus" + slot, (int)Status.NotDone);
    }

    private void RPC_AddFuel(long sender)
    {
        if (!m_nview.IsOwner()) return;
        Zdo.Set(ZDOVars.s_fuel, Mathf.Clamp(GetFuel() + 1f, 0f, m_maxFuel));
    }

    private bool OnAddFoodSwitch(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null)
            item = m_conversion.Select(c => c.m_from != null ? user.GetInventory().GetItem(c.m_from.m_itemData.m_shared.m_name) : null)
                               .FirstOrDefault(i => i != null);
        if (item == null || item.m_dropPrefab == null || !IsItemAllowed(item.m_dropPrefab.name) || GetFreeSlot() < 0) return false;
        user.GetInventory().RemoveOneItem(item);
        m_nview.InvokeRPC("RPC_AddItem", item.m_dropPrefab.name);
        return true;
    }

    private bool OnAddFuelSwitch(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        if (m_fuelItem == null || GetFuel() > m_maxFuel - 1) return false;
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        if (!user.GetInventory().HaveItem(fuel)) return false;
        user.GetInventory().RemoveItem(fuel, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    private string OnHoverFuelSwitch()
    {
        string fuel = m_fuelItem != null ? m_fuelItem.m_itemData.m_shared.m_name : "";
        return Localization.instance.Localize(m_name + " (" + fuel + " " + Mathf.Ceil(GetFuel()) + "/" + m_maxFuel + ")\n[<color=yellow><b>$KEY_Use</b></color>] $piece_smelter_add " + fuel);
    }

    public string GetHoverText() => m_addFoodSwitch != null ? m_addFoodSwitch.GetHoverText() : Localization.instance.Localize(m_name);
    public string GetHoverName() => m_name;
    public bool Interact(Humanoid user, bool hold, bool alt) => !hold && OnAddFoodSwitch(m_addFoodSwitch, user, null);
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => OnAddFoodSwitch(m_addFoodSwitch, user, item);

    /// <summary>Cooks every filled slot: done at its cook time, burnt at twice it when overcooking is on.</summary>
    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (m_useFuel && GetFuel() <= 0f) return;
        for (int i = 0; i < m_slots.Length; i++)
        {
            string name = Zdo.GetString("slot" + i, "");
            if (string.IsNullOrEmpty(name)) continue;
            ItemConversion c = GetItemConversion(name);
            if (c == null) continue;
            float t = Zdo.GetFloat("slot" + i, 0f) + Time.deltaTime;
            Zdo.Set("slot" + i, t);
            var status = (Status)Zdo.GetInt("slotstatus" + i, 0);
            if (status == Status.NotDone && t > c.m_cookTime) Zdo.Set("slotstatus" + i, (int)Status.Done);
            else if (status == Status.Done && m_canOvercookItems && t > c.m_cookTime * 2f) Zdo.Set("slotstatus" + i, (int)Status.Burnt);
        }
    }

    public bool InUseDistance(Humanoid human)
        => human != null && Vector3.Distance(human.transform.position, transform.position) < m_useDistance;
}

public class Fermenter : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 4;
    }

    public enum Status { Empty, Fermenting, Exposed, Ready }

    public string m_name = "Fermentation barrel";
    public float m_fermentationDuration = 2400f;
    public Transform m_outputPoint;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register<int>("RPC_AddItem", RPC_AddItem);
        m_nview.Register("RPC_Tap", RPC_Tap);
    }

    private ZDO Zdo => m_nview != null ? m_nview.GetZDO() : null;

    private ItemConversion GetConversion(int contentHash)
        => m_conversion.FirstOrDefault(c => c.m_from != null && c.m_from.gameObject.name.GetStableHashCode() == contentHash);

    private double GetFermentationTime()
    {
        long start = Zdo != null ? Zdo.GetLong(ZDOVars.s_startTime, 0L) : 0L;
        if (start == 0L) return -1.0;
        DateTime now = ZNet.instance != null ? ZNet.instance.GetTime() : DateTime.Now;
        return (now - new DateTime(start)).TotalSeconds;
    }

    public Status GetStatus()
    {
        if (Zdo == null || Zdo.GetInt(ZDOVars.s_content, 0) == 0) return Status.Empty;
        // Exposed is never returned in this stub, so an uncovered barrel keeps fermenting and
        // turns Ready once the duration has passed. Valheim's Fermenter reports Exposed when the
        // barrel is not under cover.
        return GetFermentationTime() > m_fermentationDuration ? Status.Ready : Status.Fermenting;
    }

    private void RPC_AddItem(long sender, int contentHash)
    {
        if (!m_nview.IsOwner() || GetStatus() != Status.Empty || GetConversion(contentHash) == null) return;
        Zdo.Set(ZDOVars.s_content, contentHash);
        Zdo.Set(ZDOVars.s_startTime, (ZNet.instance != null ? ZNet.instance.GetTime() : DateTime.Now).Ticks);
    }

    private void RPC_Tap(long sender)
    {
        if (!m_nview.IsOwner() || GetStatus() != Status.Ready) return;
        ItemConversion c = GetConversion(Zdo.GetInt(ZDOVars.s_content, 0));
        Zdo.Set(ZDOVars.s_content, 0);
        Zdo.Set(ZDOVars.s_startTime, 0L);
        if (c == null || c.m_to == null) return;
        Vector3 at = m_outputPoint != null ? m_outputPoint.position : transform.position;
        for (int i = 0; i < c.m_producedItems; i++)
        {
            ItemDrop d = ItemDrop.DropItem(c.m_to.m_itemData, 1, at + Vector3.up * 0.3f, Quaternion.identity);
            if (d != null) d.m_itemData.m_dropPrefab = c.m_to.gameObject;
        }
    }

    public string GetHoverText()
    {
        switch (GetStatus())
        {
            case Status.Ready: return Localization.instance.Localize(m_name + " ( $piece_fermenter_ready )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_fermenter_tap");
            case Status.Fermenting: return Localization.instance.Localize(m_name + " ( $piece_fermenter_fermenting )");
            default: return Localization.instance.Localize(m_name + " ( $piece_container_empty )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_fermenter_add");
        }
    }

    public string GetHoverName() => m_name;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        if (GetStatus() == Status.Ready)
        {
            m_nview.InvokeRPC("RPC_Tap");
            return true;
        }
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null || item.m_dropPrefab == null || GetStatus() != Status.Empty) return false;
        int hash = item.m_dropPrefab.name.GetStableHashCode();
        if (GetConversion(hash) == null) return false;
        user.GetInventory().RemoveOneItem(item);
        m_nview.InvokeRPC("RPC_AddItem", hash);
        return true;
    }
}

public class Beehive : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "";
    public float m_secPerUnit = 10f;
    public int m_maxHoney = 4;
    public ItemDrop m_honeyItem;
    public Transform m_spawnPoint;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register("RPC_Extract", RPC_Extract);
    }

    private int GetHoneyLevel() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetInt("level", 0) : 0;

    private void IncreseLevel(int i)
    {
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.GetZDO().Set("level", Mathf.Clamp(GetHoneyLevel() + i, 0, m_maxHoney));
    }

    private void RPC_Extract(long caller)
    {
        int level = GetHoneyLevel();
        if (level <= 0 || m_honeyItem == null) return;
        Vector3 at = m_spawnPoint != null ? m_spawnPoint.position : transform.position + Vector3.up;
        ItemDrop d = ItemDrop.DropItem(m_honeyItem.m_itemData, level, at, Quaternion.identity);
        if (d != null) d.m_itemData.m_dropPrefab = m_honeyItem.gameObject;
        m_nview.GetZDO().Set("level", 0);
    }

    public string GetHoverText()
    {
        int level = GetHoneyLevel();
        string honey = m_honeyItem != null ? m_honeyItem.m_itemData.m_shared.m_name : "";
        if (level > 0)
            return Localization.instance.Localize(m_name + " ( " + honey + " x " + level + " )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_beehive_extract");
        return Localization.instance.Localize(m_name + " ( $piece_container_empty )");
    }

    public string GetHoverName() => m_name;

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || GetHoneyLevel() <= 0) return false;
        m_nview.InvokeRPC("RPC_Extract");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    private float m_acc;

    /// <summary>
    /// This stub adds one honey per m_secPerUnit seconds on an in-memory counter that is not stored
    /// in the ZDO and starts again from zero for each new instance. It ignores biome and cover,
    /// unlike Valheim's Beehive, which checks both before it produces.
    /// </summary>
    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_acc += Time.deltaTime;
        if (m_acc < m_secPerUnit) return;
        m_acc = 0f;
        IncreseLevel(1);
    }
}

public class Turret : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class AmmoType
    {
        public ItemDrop m_ammo;
    }

    public string m_name = "Turret";
    public int m_maxAmmo = 40;
    public List<AmmoType> m_allowedAmmo = new List<AmmoType>();

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register<string>("RPC_AddAmmo", RPC_AddAmmo);
    }

    public int GetAmmo() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetInt(ZDOVars.s_ammo, 0) : 0;

    public string GetAmmoType() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetString(ZDOVars.s_ammoType, "") : "";

    private bool IsItemAllowed(string itemName) => m_allowedAmmo.Any(a => a.m_ammo != null && a.m_ammo.gameObject.name == itemName);

    private void RPC_AddAmmo(long sender, string name)
    {
        if (!m_nview.IsOwner() || !IsItemAllowed(name)) return;
        int ammo = GetAmmo();
        if (ammo >= m_maxAmmo) return;
        if (ammo > 0 && GetAmmoType() != name) return;
        m_nview.GetZDO().Set(ZDOVars.s_ammo, ammo + 1);
        m_nview.GetZDO().Set(ZDOVars.s_ammoType, name);
    }

    public string GetHoverText()
    {
        string text = m_name + " ( " + GetAmmo() + " / " + m_maxAmmo + " )";
        return Localization.instance.Localize(text + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_turret_addammo");
    }

    public string GetHoverName() => m_name;

    public bool Interact(Humanoid character, bool hold, bool alt) => false;

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null || item.m_dropPrefab == null || !IsItemAllowed(item.m_dropPrefab.name)) return false;
        if (GetAmmo() >= m_maxAmmo) return false;
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddAmmo", item.m_dropPrefab.name);
        return true;
    }
}

public class ShieldGenerator : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_shieldgenerator";
    public ItemDrop[] m_fuelItems = new ItemDrop[0];
    public int m_maxFuel = 10;
    public int m_defaultFuel;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
    }

    public float GetFuel() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, m_defaultFuel) : m_defaultFuel;

    private void RPC_AddFuel(long sender)
    {
        if (!m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Clamp(GetFuel() + 1f, 0f, m_maxFuel));
    }

    public string GetHoverText()
        => Localization.instance.Localize(m_name + " ( " + Mathf.Ceil(GetFuel()) + " / " + m_maxFuel + " )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_shieldgenerator_add");

    public string GetHoverName() => m_name;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || GetFuel() > m_maxFuel - 1f) return false;
        foreach (var fuel in m_fuelItems)
        {
            if (fuel == null || !user.GetInventory().HaveItem(fuel.m_itemData.m_shared.m_name)) continue;
            user.GetInventory().RemoveItem(fuel.m_itemData.m_shared.m_name, 1);
            m_nview.InvokeRPC("RPC_AddFuel");
            return true;
        }
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => Interact(user, false, false);
}
