// Stands in for Valheim's PrivateArea (ward), IDestructible, TerrainOp, CharacterDrop and Teleport.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>Something that takes hits: a creature, a rock, a tree, a destructible.</summary>
public interface IDestructible
{
    void Damage(HitData hit);
    DestructibleType GetDestructibleType();
}

public enum DestructibleType { None = 0, Default = 1, Tree = 2, Character = 4, Everything = 7 }

public class PrivateArea : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Guard stone";
    public float m_radius = 10f;
    public bool m_enabledByDefault;

    internal static readonly List<PrivateArea> s_allAreas = new List<PrivateArea>();
    private ZNetView m_nview;
    private Piece m_piece;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        if (!s_allAreas.Contains(this)) s_allAreas.Add(this);
    }

    private void OnDestroy() => s_allAreas.Remove(this);

    public bool IsEnabled() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetBool(ZDOVars.s_enabled, m_enabledByDefault) : m_enabledByDefault;

    public void SetEnabled(bool enabled) => m_nview?.GetZDO()?.Set(ZDOVars.s_enabled, enabled);

    private List<long> GetPermittedPlayers()
    {
        var list = new List<long>();
        ZDO z = m_nview != null ? m_nview.GetZDO() : null;
        if (z == null) return list;
        int n = z.GetInt(ZDOVars.s_permitted, 0);
        for (int i = 0; i < n; i++) list.Add(z.GetLong("pu_id" + i, 0L));
        return list;
    }

    public void AddPermitted(long playerID)
    {
        ZDO z = m_nview != null ? m_nview.GetZDO() : null;
        if (z == null || GetPermittedPlayers().Contains(playerID)) return;
        int n = z.GetInt(ZDOVars.s_permitted, 0);
        z.Set("pu_id" + n, playerID);
        z.Set(ZDOVars.s_permitted, n + 1);
    }

    public bool IsPermitted(long playerID)
        => (m_piece != null && m_piece.GetCreator() == playerID) || GetPermittedPlayers().Contains(playerID);

    public bool IsInside(Vector3 point, float radius) => Utils.DistanceXZ(transform.position, point) < m_radius + radius;

    /// <summary>Whether the local player may act at the point: no enabled ward around it forbids them.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        // flash and wardCheck are ignored in this stub, so no ward ever flashes, unlike Valheim,
        // where flash makes the ward that forbids the action flash.
        long me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        foreach (var area in s_allAreas)
        {
            if (area == null || !area.IsEnabled() || !area.IsInside(point, radius)) continue;
            if (!area.IsPermitted(me)) return false;
        }
        return true;
    }

    public string GetHoverText() => Localization.instance.Localize(m_name + (IsEnabled() ? " ( $piece_guardstone_active )" : " ( $piece_guardstone_inactive )"));
    public string GetHoverName() => m_name;

    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold || !(human is Player p)) return false;
        // In this stub a player who is not the creator is added to the permitted list even while
        // the ward is on; in Valheim they can add themselves only while the ward is off.
        if (m_piece != null && m_piece.GetCreator() == p.GetPlayerID()) SetEnabled(!IsEnabled());
        else AddPermitted(p.GetPlayerID());
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// <summary>Stands in for Valheim's TerrainOp: a build piece that shapes the ground (a hoe or pickaxe level, a path).</summary>
public class TerrainOp : MonoBehaviour
{
    [Serializable]
    public class Settings
    {
        public bool m_level;
    }

    public Settings m_settings = new Settings();
}

/// <summary>Stands in for Valheim's CharacterDrop: what a creature drops when it dies.</summary>
public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public bool m_dontScale;
    }

    public List<Drop> m_drops = new List<Drop>();
}

/// <summary>Stands in for Valheim's Teleport: a dungeon's entrance or exit.</summary>
public class Teleport : MonoBehaviour, Hoverable, Interactable
{
    public string m_hoverText = "$location_enter";
    public string m_enterText = "";
    public Teleport m_targetPoint;

    public string GetHoverText() => Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] " + m_hoverText);
    public string GetHoverName() => "";

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_targetPoint == null || !(character is Player p)) return false;
        // m_enterText is never shown in this stub, while Valheim shows it as an on-screen message
        // when the player goes through.
        p.TeleportTo(m_targetPoint.transform.position, m_targetPoint.transform.rotation, false);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
