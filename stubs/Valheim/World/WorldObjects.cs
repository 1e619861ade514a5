// Stands in for Valheim's world objects the mod looks at: Pickable, Plant, Door, MineRock, MineRock5, Destructible, DropOnDestroyed, HoverText, TreeBase, TreeLog, Location, DungeonGenerator, Trader, MapTable, DropTable.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[Serializable]
public class DropTable
{
    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
        public bool m_dontScale;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    private static readonly System.Random s_random = new System.Random();

    /// <summary>Rolls the table: between m_dropMin and m_dropMax picks, weighted, each a stack in its range.</summary>
    public List<GameObject> GetDropList()
    {
        var list = new List<GameObject>();
        if (m_drops.Count == 0 || s_random.NextDouble() > m_dropChance) return list;
        var pool = new List<DropData>(m_drops);
        int n = s_random.Next(m_dropMin, m_dropMax + 1);
        for (int i = 0; i < n && pool.Count > 0; i++)
        {
            float total = pool.Sum(d => d.m_weight);
            float r = (float)s_random.NextDouble() * total;
            DropData pick = pool[pool.Count - 1];
            foreach (var d in pool)
            {
                r -= d.m_weight;
                if (r <= 0f) { pick = d; break; }
            }
            int stack = s_random.Next(pick.m_stackMin, Math.Max(pick.m_stackMin, pick.m_stackMax) + 1);
            for (int s = 0; s < stack; s++) list.Add(pick.m_item);
            if (m_oneOfEach) pool.Remove(pick);
        }
        return list;
    }
}

public class HoverText : MonoBehaviour, Hoverable
{
    public string m_text = "";

    public string GetHoverText() => Localization.instance.Localize(m_text);
    public string GetHoverName() => Localization.instance.Localize(m_text);
}

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
}

/// <summary>Shared work of things that break: health kept in the ZDO, the drop table rolled and the object removed at zero.</summary>
internal static class Breakable
{
    internal static float Hit(ZNetView nview, float health, HitData hit, int minToolTier, int toolTierNeeded)
    {
        if (hit == null) return health;
        float dmg = hit.m_toolTier >= toolTierNeeded ? hit.m_damage.GetTotalDamage() + hit.m_damage.m_pickaxe + hit.m_damage.m_chop : 0f;
        float left = health - dmg;
        if (nview != null && nview.GetZDO() != null) nview.GetZDO().Set(ZDOVars.s_health, left);
        return left;
    }

    internal static void Break(GameObject go, DropTable table)
    {
        if (table != null)
            foreach (var item in table.GetDropList())
            {
                ItemDrop d = item != null ? item.GetComponent<ItemDrop>() : null;
                if (d == null) continue;
                ItemDrop drop = ItemDrop.DropItem(d.m_itemData, 1, go.transform.position + Vector3.up, Quaternion.identity);
                if (drop != null) drop.m_itemData.m_dropPrefab = item;
            }
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(go);
        else UnityEngine.Object.Destroy(go);
    }
}

public class Destructible : MonoBehaviour, IDestructible
{
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public float m_health = 1f;
    public int m_minToolTier;
    public GameObject m_spawnWhenDestroyed;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public float GetHealth() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;

    public DestructibleType GetDestructibleType() => m_destructibleType;

    public void Damage(HitData hit)
    {
        if (Breakable.Hit(m_nview, GetHealth(), hit, 0, m_minToolTier) > 0f) return;
        if (m_spawnWhenDestroyed != null) UnityEngine.Object.Instantiate(m_spawnWhenDestroyed, transform.position, transform.rotation);
        DropOnDestroyed drops = GetComponent<DropOnDestroyed>();
        Breakable.Break(gameObject, drops != null ? drops.m_dropWhenDestroyed : null);
    }
}

public class MineRock : MonoBehaviour, Hoverable, IDestructible
{
    public string m_name = "";
    public float m_health = 2f;
    public int m_minToolTier;
    public DropTable m_dropItems = new DropTable();

    private ZNetView m_nview;

    private void Start()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public float GetHealth() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;

    public string GetHoverText() => Localization.instance.Localize(m_name);
    public string GetHoverName() => Localization.instance.Localize(m_name);
    public DestructibleType GetDestructibleType() => DestructibleType.Default;

    public void Damage(HitData hit)
    {
        if (Breakable.Hit(m_nview, GetHealth(), hit, 0, m_minToolTier) <= 0f) Breakable.Break(gameObject, m_dropItems);
    }
}

public class MineRock5 : MonoBehaviour, Hoverable, IDestructible
{
    public string m_name = "";
    public float m_health = 2f;
    public int m_minToolTier;
    public DropTable m_dropItems = new DropTable();

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public float GetHealth() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;

    public string GetHoverText() => Localization.instance.Localize(m_name);
    public string GetHoverName() => Localization.instance.Localize(m_name);
    public DestructibleType GetDestructibleType() => DestructibleType.Default;

    public void Damage(HitData hit)
    {
        // This stub treats the whole rock as one body with one health value; the game's MineRock5
        // has separate parts, each with its own health, that break off one by one.
        if (Breakable.Hit(m_nview, GetHealth(), hit, 0, m_minToolTier) <= 0f) Breakable.Break(gameObject, m_dropItems);
    }
}

public class TreeBase : MonoBehaviour, IDestructible
{
    public float m_health = 1f;
    public int m_minToolTier;
    public DropTable m_dropWhenDestroyed = new DropTable();

    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public float GetHealth() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;
    public DestructibleType GetDestructibleType() => DestructibleType.Tree;

    public void Damage(HitData hit)
    {
        // In this stub a felled tree rolls its drop table and disappears; in the game, cutting
        // down a tree spawns a falling log that must be chopped further.
        if (Breakable.Hit(m_nview, GetHealth(), hit, 0, m_minToolTier) <= 0f) Breakable.Break(gameObject, m_dropWhenDestroyed);
    }
}

public class TreeLog : MonoBehaviour, IDestructible
{
    public float m_health = 60f;
    public int m_minToolTier;
    public DropTable m_dropWhenDestroyed = new DropTable();

    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public float GetHealth() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;
    public DestructibleType GetDestructibleType() => DestructibleType.Tree;

    public void Damage(HitData hit)
    {
        if (Breakable.Hit(m_nview, GetHealth(), hit, 0, m_minToolTier) <= 0f) Breakable.Break(gameObject, m_dropWhenDestroyed);
    }
}

public class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public DropTable m_extraDrops = new DropTable();
    public string m_overrideName = "";
    public float m_spawnOffset = 0.5f;

    private ZNetView m_nview;
    /// <summary>
    /// Nothing in this stub clears the picked flag again, so a picked item stays picked; in the
    /// game, pickables regrow after a respawn time.
    /// </summary>
    private bool m_picked;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register("RPC_Pick", RPC_Pick);
        m_nview.Register<bool>("RPC_SetPicked", RPC_SetPicked);
    }

    public bool GetPicked() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetBool(ZDOVars.s_picked, false) : m_picked;

    public bool CanBePicked() => !GetPicked() && m_itemPrefab != null;

    public string GetHoverName()
    {
        if (!string.IsNullOrEmpty(m_overrideName)) return m_overrideName;
        ItemDrop d = m_itemPrefab != null ? m_itemPrefab.GetComponent<ItemDrop>() : null;
        return d != null ? d.m_itemData.m_shared.m_name : "";
    }

    public string GetHoverText()
    {
        if (GetPicked()) return "";
        return Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup");
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !CanBePicked()) return false;
        m_nview.InvokeRPC("RPC_Pick");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    private void RPC_Pick(long sender)
    {
        if (GetPicked()) return;
        SetPicked(true);
        Vector3 at = transform.position + Vector3.up * m_spawnOffset;
        ItemDrop d = m_itemPrefab.GetComponent<ItemDrop>();
        if (d != null)
        {
            ItemDrop drop = ItemDrop.DropItem(d.m_itemData, m_amount, at, Quaternion.identity);
            if (drop != null) drop.m_itemData.m_dropPrefab = m_itemPrefab;
        }
    }

    private void RPC_SetPicked(long sender, bool picked) => SetPicked(picked);

    private void SetPicked(bool picked)
    {
        m_picked = picked;
        if (m_nview != null && m_nview.GetZDO() != null)
        {
            m_nview.GetZDO().Set(ZDOVars.s_picked, picked);
            if (picked) m_nview.GetZDO().Set(ZDOVars.s_pickedTime, ZNet.instance != null ? ZNet.instance.GetTime().Ticks : DateTime.Now.Ticks);
        }
    }
}

public class Plant : MonoBehaviour, Hoverable
{
    public enum Status { Healthy, NoSun, NotCultivated, WrongBiome, NoSpace, TooHot, TooCold }

    public string m_name = "Plant";
    public float m_growTime = 10f;
    public float m_growTimeMax = 2000f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public Heightmap.Biome m_biome;

    private ZNetView m_nview;
    /// <summary>
    /// m_status is never changed in this stub, so every plant shows Healthy and never grows; the
    /// game's Plant checks its conditions over time and, once grown, is replaced by one of its
    /// grown prefabs.
    /// </summary>
    private Status m_status;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null && m_nview.GetZDO().GetLong(ZDOVars.s_plantTime, 0L) == 0L)
            m_nview.GetZDO().Set(ZDOVars.s_plantTime, (ZNet.instance != null ? ZNet.instance.GetTime() : DateTime.Now).Ticks);
    }

    private double TimeSincePlanted()
    {
        if (m_nview == null || m_nview.GetZDO() == null) return 0.0;
        DateTime now = ZNet.instance != null ? ZNet.instance.GetTime() : DateTime.Now;
        return (now - new DateTime(m_nview.GetZDO().GetLong(ZDOVars.s_plantTime, now.Ticks))).TotalSeconds;
    }

    /// <summary>Each plant's grow time lies between m_growTime and m_growTimeMax, fixed by its ZDO id.</summary>
    private float GetGrowTime()
    {
        uint id = m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().m_uid.ID : 0U;
        float t = (id * 2654435761U % 1000U) / 1000f;
        return Mathf.Lerp(m_growTime, m_growTimeMax, t);
    }

    public string GetHoverText()
    {
        string state = m_status == Status.Healthy ? "$piece_plant_healthy" : "$piece_plant_" + m_status.ToString().ToLowerInvariant();
        return Localization.instance.Localize(m_name + " ( " + state + " )");
    }

    public string GetHoverName() => Localization.instance.Localize(m_name);

    public Status GetStatus() => m_status;
}

public class Door : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "door";
    public ItemDrop m_keyItem;
    public bool m_canNotBeClosed;
    public bool m_checkGuardStone = true;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null) m_nview.Register<bool>("UseDoor", RPC_UseDoor);
    }

    public int GetState() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetInt(ZDOVars.s_state, 0) : 0;

    private bool HaveKey(Humanoid player, bool message = true)
    {
        if (m_keyItem == null) return true;
        if (player.GetInventory().HaveItem(m_keyItem.m_itemData.m_shared.m_name)) return true;
        if (message) player.Message(MessageHud.MessageType.Center, "$msg_door_needkey " + m_keyItem.m_itemData.m_shared.m_name);
        return false;
    }

    public string GetHoverText()
    {
        string act = GetState() != 0 ? "$piece_door_close" : "$piece_door_open";
        return Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] " + act);
    }

    public string GetHoverName() => m_name;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        // m_checkGuardStone is ignored in this stub, so a door in a warded area opens for anyone;
        // in the game, a player without access to the ward cannot open it.
        if (hold || !HaveKey(character)) return false;
        bool forward = Vector3.Dot(transform.forward, character.transform.position - transform.position) < 0f;
        m_nview.InvokeRPC("UseDoor", forward);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    private void RPC_UseDoor(long uid, bool forward)
    {
        if (m_nview.GetZDO() == null) return;
        int state = GetState();
        if (state == 0) state = forward ? 1 : -1;
        else if (!m_canNotBeClosed) state = 0;
        m_nview.GetZDO().Set(ZDOVars.s_state, state);
    }
}

public class Location : MonoBehaviour
{
    public bool m_hasInterior;
    public float m_exteriorRadius = 20f;

    internal static readonly List<Location> s_allLocations = new List<Location>();

    private void Awake()
    {
        if (!s_allLocations.Contains(this)) s_allLocations.Add(this);
    }

    private void OnDestroy() => s_allLocations.Remove(this);

}

/// <summary>Stands in for Valheim's DungeonGenerator: the generated interior under a location.</summary>
public class DungeonGenerator : MonoBehaviour
{

}

public class Trader : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 100;
        public string m_requiredGlobalKey = "";
        public string m_name = "";
        public Sprite m_icon;
        public string m_tooltip = "";
    }

    public string m_name = "Haldor";
    public List<TradeItem> m_items = new List<TradeItem>();
    public int m_soldCount;

    /// <summary>What the trader sells now: items with no key, or whose global key the world has.</summary>
    public List<TradeItem> GetAvailableItems()
    {
        var list = new List<TradeItem>();
        foreach (var it in m_items)
            if (string.IsNullOrEmpty(it.m_requiredGlobalKey)
                || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(it.m_requiredGlobalKey)))
                list.Add(it);
        return list;
    }

    /// <summary>
    /// OnBought does nothing in this stub; in the game, the trader reacts to a purchase with an
    /// animation and a spoken line.
    /// </summary>
    public void OnBought(TradeItem item) { }

    public void OnSold() => m_soldCount++;

    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $raven_interact");
    public string GetHoverName() => Localization.instance.Localize(m_name);

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        StoreGui.instance?.Show(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class MapTable : MonoBehaviour
{
    public string m_name = "$piece_cartographytable";
    public Switch m_readSwitch;
    public Switch m_writeSwitch;

    private ZNetView m_nview;

    private void Start()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_readSwitch != null)
        {
            m_readSwitch.m_onUse = OnRead;
            m_readSwitch.m_onHover = GetReadHoverText;
        }
        if (m_writeSwitch != null)
        {
            m_writeSwitch.m_onUse = OnWrite;
            m_writeSwitch.m_onHover = GetWriteHoverText;
        }
    }

    private string GetReadHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_cartographytable_read");
    private string GetWriteHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_cartographytable_write");

    private bool OnRead(Switch caller, Humanoid user, ItemDrop.ItemData item) => OnRead(caller, user, item, true);

    /// <summary>Takes the table's shared pins into the player's map.</summary>
    private bool OnRead(Switch caller, Humanoid user, ItemDrop.ItemData item, bool showMessage)
    {
        if (item != null || m_nview == null || !m_nview.IsValid()) return false;
        byte[] data = m_nview.GetZDO().GetByteArray(ZDOVars.s_data, null);
        if (data == null) return false;
        Minimap.instance?.AddSharedMapData(data);
        if (showMessage) user.Message(MessageHud.MessageType.Center, "$msg_mapsynced");
        return true;
    }

    /// <summary>Puts the player's pins into the table.</summary>
    private bool OnWrite(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        if (item != null || m_nview == null || !m_nview.IsValid() || Minimap.instance == null) return false;
        m_nview.ClaimOwnership();
        m_nview.GetZDO().Set(ZDOVars.s_data, Minimap.instance.GetSharedMapData(m_nview.GetZDO().GetByteArray(ZDOVars.s_data, null)));
        user.Message(MessageHud.MessageType.Center, "$piece_cartographytable_added");
        return true;
    }
}
