// Stands in for Valheim's Container and TombStone: a chest whose inventory lives in its ZDO, and a player's grave.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Container : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>
    /// The game's privacy enum also has a Group setting between Private and Public. This stub only
    /// has Private and Public, so nothing here gives access by group.
    /// </summary>
    public enum PrivacySetting { Private, Public }

    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    /// <summary>
    /// Nothing in this stub reads this flag. In the game, when it is set, opening the container
    /// also needs access under any ward covering it.
    /// </summary>
    public bool m_checkGuardStone;
    public bool m_autoDestroyEmpty;
    public DropTable m_defaultItems = new DropTable();
    public GameObject m_open;
    public GameObject m_closed;
    public Piece m_piece;

    private ZNetView m_nview;
    private Inventory m_inventory;
    private uint m_lastRevision = uint.MaxValue;
    private bool m_loading;
    private bool m_inUse;

    internal static readonly List<Container> s_containers = new List<Container>();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged = (Action)Delegate.Combine(m_inventory.m_onChanged, new Action(OnContainerChanged));
        if (!s_containers.Contains(this)) s_containers.Add(this);
        if (m_nview != null && m_nview.GetZDO() != null)
        {
            m_nview.Register<long>("RequestOpen", RPC_RequestOpen);
            m_nview.Register<bool>("OpenRespons", RPC_OpenResponse);
            m_nview.Register<long>("RequestTakeAll", RPC_RequestTakeAll);
            m_nview.Register<bool>("TakeAllRespons", RPC_TakeAllResponse);
            Load();
        }
    }

    private void OnDestroy() => s_containers.Remove(this);

    public Inventory GetInventory() => m_inventory;

    public ZNetView GetNView() => m_nview;

    public bool IsOwner() => m_nview == null || m_nview.IsOwner();

    public bool IsInUse() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1 : m_inUse;

    public void SetInUse(bool inUse)
    {
        m_inUse = inUse;
        if (m_nview != null && m_nview.GetZDO() != null) m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
        if (m_open != null) m_open.SetActive(inUse);
        if (m_closed != null) m_closed.SetActive(!inUse);
    }

    /// <summary>Whether the player may open it: a private chest only for its builder.</summary>
    private bool CheckAccess(long playerID)
    {
        if (m_privacy == PrivacySetting.Public) return true;
        return m_piece == null || m_piece.GetCreator() == playerID || m_piece.GetCreator() == 0L;
    }

    public string GetHoverText()
    {
        string text = m_name + (m_inventory.NrOfItems() == 0 ? " ( $piece_container_empty )" : "");
        text += "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open";
        return Localization.instance.Localize(text);
    }

    public string GetHoverName() => m_name;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !(character is Player player)) return false;
        if (!CheckAccess(player.GetPlayerID()))
        {
            character.Message(MessageHud.MessageType.Center, "$msg_cantopen");
            return true;
        }
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RequestOpen", player.GetPlayerID());
        else InventoryGui.instance?.Show(this, 1);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    private void RPC_RequestOpen(long uid, long playerID)
    {
        bool ok = CheckAccess(playerID) && !IsInUse();
        m_nview.InvokeRPC(uid, "OpenRespons", ok);
    }

    private void RPC_OpenResponse(long uid, bool granted)
    {
        if (Player.m_localPlayer == null) return;
        if (granted) InventoryGui.instance?.Show(this, 1);
        else Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_inuse");
    }

    public bool TakeAll(Humanoid character)
    {
        if (m_nview != null && m_nview.IsValid() && character is Player p)
        {
            m_nview.InvokeRPC("RequestTakeAll", p.GetPlayerID());
            return true;
        }
        return DoTakeAll(character);
    }

    private void RPC_RequestTakeAll(long uid, long playerID)
    {
        bool ok = CheckAccess(playerID) && !IsInUse();
        if (ok) SetInUse(true);
        m_nview.InvokeRPC(uid, "TakeAllRespons", ok);
    }

    private void RPC_TakeAllResponse(long uid, bool granted)
    {
        if (Player.m_localPlayer == null) return;
        if (granted)
        {
            DoTakeAll(Player.m_localPlayer);
            SetInUse(false);
        }
        else Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_inuse");
    }

    private bool DoTakeAll(Humanoid character)
    {
        if (character == null) return false;
        int before = m_inventory.NrOfItems();
        character.GetInventory().MoveAll(m_inventory);
        if (m_autoDestroyEmpty && m_inventory.NrOfItems() == 0 && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        return before != m_inventory.NrOfItems();
    }

    public void StackAll() => m_inventory.StackAll(Player.m_localPlayer?.GetInventory());

    private void OnContainerChanged()
    {
        if (m_loading || !IsOwner()) return;
        Save();
    }

    /// <summary>Writes the inventory into the ZDO (key "items").</summary>
    public void Save()
    {
        if (m_nview == null || m_nview.GetZDO() == null) return;
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set(ZDOVars.s_items, pkg.GetArray());
        m_lastRevision = m_nview.GetZDO().DataRevision;
    }

    /// <summary>Reads the inventory back from the ZDO when it changed there.</summary>
    public void Load()
    {
        if (m_nview == null || m_nview.GetZDO() == null) return;
        ZDO zdo = m_nview.GetZDO();
        if (zdo.DataRevision == m_lastRevision) return;
        byte[] data = zdo.GetByteArray(ZDOVars.s_items, null);
        m_lastRevision = zdo.DataRevision;
        if (data == null) return;
        m_loading = true;
        m_inventory.Load(new ZPackage(data));
        m_loading = false;
    }

    private void Update()
    {
        if (m_nview != null && m_nview.IsValid() && !IsOwner()) Load();
    }
}

public class TombStone : MonoBehaviour, Hoverable, Interactable
{
    public string m_text = "$piece_tombstone";

    private Container m_container;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_container = GetComponent<Container>();
    }

    public void Setup(string ownerName, long ownerUID)
    {
        if (m_nview == null) m_nview = GetComponent<ZNetView>();
        if (m_container == null) m_container = GetComponent<Container>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.GetZDO().Set(ZDOVars.s_ownerName, ownerName);
        m_nview.GetZDO().Set(ZDOVars.s_owner, ownerUID);
        m_nview.GetZDO().Set(ZDOVars.s_spawnTime, ZNet.instance != null ? ZNet.instance.GetTime().Ticks : DateTime.Now.Ticks);
    }

    public long GetOwner() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetLong(ZDOVars.s_owner, 0L) : 0L;

    public string GetOwnerName() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetString(ZDOVars.s_ownerName, "") : "";

    public bool IsOwner() => Player.m_localPlayer != null && GetOwner() == Player.m_localPlayer.GetPlayerID();

    public string GetHoverText()
    {
        string text = GetOwnerName() + "\n" + m_text;
        if (m_container != null && m_container.GetInventory().NrOfItems() == 0) return Localization.instance.Localize(text);
        return Localization.instance.Localize(text + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");
    }

    public string GetHoverName() => GetOwnerName();

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_container == null) return false;
        if (IsOwner()) return m_container.TakeAll(character);
        return m_container.Interact(character, hold, alt);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
