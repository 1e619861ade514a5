// Stands in for Valheim's ZDO, ZDOID, ZDOMan, ZDOVars and ZDOExtraData: the world's saved objects and their typed values by key.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>, IComparable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0U);

    private readonly long m_userID;
    private readonly uint m_id;

    public ZDOID(long userID, uint id)
    {
        m_userID = userID;
        m_id = id;
    }

    public ZDOID(ZPackage pkg)
    {
        m_userID = pkg.ReadLong();
        m_id = pkg.ReadUInt();
    }

    public long UserID => m_userID;
    public uint ID => m_id;
    public bool IsNone() => m_userID == 0L && m_id == 0U;

    public bool Equals(ZDOID other) => m_userID == other.m_userID && m_id == other.m_id;
    public override bool Equals(object obj) => obj is ZDOID o && Equals(o);
    public override int GetHashCode() => m_userID.GetHashCode() ^ m_id.GetHashCode();
    public int CompareTo(ZDOID other) => m_userID != other.m_userID ? m_userID.CompareTo(other.m_userID) : m_id.CompareTo(other.m_id);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => m_userID + ":" + m_id;
}

public class ZDO : IEquatable<ZDO>
{
    public enum ObjectType : byte { Default, Prioritized, Solid, Terrain }

    public ZDOID m_uid = ZDOID.None;
    public bool Persistent = true;
    public bool Distant;
    public ObjectType Type;
    public uint OwnerRevision;
    public uint DataRevision;

    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private long m_owner;
    private Vector2i m_sector;
    private bool m_valid = true;

    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, Vector3> m_vec3 = new Dictionary<int, Vector3>();
    private readonly Dictionary<int, Quaternion> m_quats = new Dictionary<int, Quaternion>();
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    private readonly Dictionary<int, byte[]> m_byteArrays = new Dictionary<int, byte[]>();
    private readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> m_connections = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>();

    public ZDO() { }

    public ZDO(ZDOID id, Vector3 position)
    {
        m_uid = id;
        m_position = position;
        m_sector = ZoneSystem.GetZone(position);
    }

    public bool Equals(ZDO other) => ReferenceEquals(this, other);

    public bool IsValid() => m_valid;
    internal void Invalidate() => m_valid = false;

    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) { m_prefab = prefab; IncreaseDataRevision(); }

    public Vector3 GetPosition() => m_position;

    /// <summary>Moves the ZDO; one that crosses into another zone is filed under its new sector.</summary>
    public void SetPosition(Vector3 pos)
    {
        m_position = pos;
        Vector2i sector = ZoneSystem.GetZone(pos);
        if (sector == m_sector) return;
        Vector2i from = m_sector;
        m_sector = sector;
        ZDOMan.instance?.ZDOSectorInvalidated(this, from);
    }

    public Vector2i GetSector() => m_sector;
    public void SetRotation(Quaternion rot) { m_rotation = rot; IncreaseDataRevision(); }

    public long GetOwner() => m_owner;
    public bool HasOwner() => m_owner != 0L;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    public void SetOwner(long uid)
    {
        if (m_owner == uid) return;
        m_owner = uid;
        OwnerRevision++;
    }

    public void SetOwnerInternal(long uid) => m_owner = uid;

    public void SetPersistent(bool persistent) => Persistent = persistent;

    private void IncreaseDataRevision() => DataRevision++;

    // ---- set by name

    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, byte[] bytes) => Set(name.GetStableHashCode(), bytes);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Quaternion value) => Set(name.GetStableHashCode(), value);

    public void Set(string name, ZDOID id)
    {
        Set(name + "_u", id.UserID);
        Set(name + "_i", (long)id.ID);
    }

    // ---- set by hash

    public void Set(int hash, float value) { m_floats[hash] = value; IncreaseDataRevision(); }
    public void Set(int hash, int value, bool okForNotOwner = false) { m_ints[hash] = value; IncreaseDataRevision(); }
    public void Set(int hash, bool value) => Set(hash, value ? 1 : 0);
    public void Set(int hash, long value) { m_longs[hash] = value; IncreaseDataRevision(); }
    public void Set(int hash, string value) { m_strings[hash] = value ?? ""; IncreaseDataRevision(); }
    public void Set(int hash, byte[] bytes) { m_byteArrays[hash] = bytes; IncreaseDataRevision(); }
    public void Set(int hash, Vector3 value) { m_vec3[hash] = value; IncreaseDataRevision(); }
    public void Set(int hash, Quaternion value) { m_quats[hash] = value; IncreaseDataRevision(); }

    public void Set(KeyValuePair<int, int> hashPair, ZDOID id)
    {
        Set(hashPair.Key, id.UserID);
        Set(hashPair.Value, (long)id.ID);
    }

    // ---- get by name

    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => GetQuaternion(name.GetStableHashCode(), defaultValue);

    public ZDOID GetZDOID(string name)
    {
        long u = GetLong(name + "_u", 0L);
        long i = GetLong(name + "_i", 0L);
        return u == 0L && i == 0L ? ZDOID.None : new ZDOID(u, (uint)i);
    }

    // ---- get by hash

    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out var v) ? v : defaultValue;
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out var v) ? v : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out var v) ? v != 0 : defaultValue;
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out var v) ? v : defaultValue;
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out var v) ? v : defaultValue;
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => m_byteArrays.TryGetValue(hash, out var v) ? v : defaultValue;
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => m_vec3.TryGetValue(hash, out var v) ? v : defaultValue;
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => m_quats.TryGetValue(hash, out var v) ? v : defaultValue;

    public bool GetFloat(int hash, out float value) => m_floats.TryGetValue(hash, out value);
    public bool GetInt(int hash, out int value) => m_ints.TryGetValue(hash, out value);
    public bool GetLong(int hash, out long value) => m_longs.TryGetValue(hash, out value);
    public bool GetString(int hash, out string value) => m_strings.TryGetValue(hash, out value);

    public ZDOID GetZDOID(KeyValuePair<int, int> hashPair)
    {
        long u = GetLong(hashPair.Key, 0L);
        long i = GetLong(hashPair.Value, 0L);
        return u == 0L && i == 0L ? ZDOID.None : new ZDOID(u, (uint)i);
    }

    // ---- connections

    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type)
        => m_connections.TryGetValue(type, out var id) ? id : ZDOID.None;

    public override string ToString() => "ZDO:" + m_uid + " prefab:" + m_prefab;
}

public static class ZDOExtraData
{
    [Flags]
    public enum ConnectionType : byte
    {
        None = 0,
        Portal = 1,
        SyncTransform = 2,
        Spawned = 3,
        Target = 0x10,
    }
}

/// <summary>How far around a zone objects are looked up: the near area, and further out the distant ones.</summary>
public struct SimulationDistance
{
    public int m_area;
    public int m_distantArea;
    public bool m_includeDistant;

    public SimulationDistance(int area, int distantArea, bool includeDistant)
    {
        m_area = area;
        m_distantArea = distantArea;
        m_includeDistant = includeDistant;
    }
}

public class ZDOMan
{
    public static ZDOMan instance;

    private const int SectorWidth = 512;

    internal static long s_sessionID;

    private Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private List<ZDO>[] m_objectsBySector = new List<ZDO>[SectorWidth * SectorWidth];
    private readonly Dictionary<Vector2i, List<ZDO>> m_objectsByOutsideSector = new Dictionary<Vector2i, List<ZDO>>();
    private readonly List<ZDO> m_portalObjects = new List<ZDO>();
    private uint m_nextUid = 1U;

    public Action<ZDO> m_onZDODestroyed;

    public ZDOMan(long sessionID)
    {
        s_sessionID = sessionID;
        instance = this;
    }

    public static long GetSessionID() => s_sessionID;

    public void ShutDown()
    {
        m_objectsByID.Clear();
        Array.Clear(m_objectsBySector, 0, m_objectsBySector.Length);
        m_objectsByOutsideSector.Clear();
        m_portalObjects.Clear();
        if (instance == this) instance = null;
    }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDOID id = new ZDOID(s_sessionID, m_nextUid++);
        while (m_objectsByID.ContainsKey(id)) id = new ZDOID(s_sessionID, m_nextUid++);
        return CreateNewZDO(id, position, prefabHash);
    }

    public ZDO CreateNewZDO(ZDOID uid, Vector3 position, int prefabHashIn = 0)
    {
        var zdo = new ZDO(uid, position);
        zdo.SetOwnerInternal(s_sessionID);
        zdo.SetPrefab(prefabHashIn);
        m_objectsByID[uid] = zdo;
        AddToSector(zdo, zdo.GetSector());
        if (prefabHashIn == "portal_wood".GetStableHashCode() || prefabHashIn == "portal_stone".GetStableHashCode()
            || prefabHashIn == "portal".GetStableHashCode())
            m_portalObjects.Add(zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id == ZDOID.None) return null;
        return m_objectsByID.TryGetValue(id, out var z) ? z : null;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null) return;
        m_onZDODestroyed?.Invoke(zdo);
        m_objectsByID.Remove(zdo.m_uid);
        RemoveFromSector(zdo, zdo.GetSector());
        m_portalObjects.Remove(zdo);
        zdo.Invalidate();
    }

    public List<ZDO> GetPortalList() => m_portalObjects.Where(z => z.IsValid()).ToList();

    private int SectorToIndex(Vector2i s)
    {
        int x = s.x + SectorWidth / 2;
        int y = s.y + SectorWidth / 2;
        if (x < 0 || y < 0 || x >= SectorWidth || y >= SectorWidth) return -1;
        return y * SectorWidth + x;
    }

    private void AddToSector(ZDO zdo, Vector2i sector)
    {
        int i = SectorToIndex(sector);
        List<ZDO> list;
        if (i >= 0)
        {
            list = m_objectsBySector[i];
            if (list == null) m_objectsBySector[i] = list = new List<ZDO>();
        }
        else if (!m_objectsByOutsideSector.TryGetValue(sector, out list))
            m_objectsByOutsideSector[sector] = list = new List<ZDO>();
        list.Add(zdo);
    }

    /// <summary>A known ZDO moved out of a sector into the one it now reports.</summary>
    internal void ZDOSectorInvalidated(ZDO zdo, Vector2i from)
    {
        if (GetZDO(zdo.m_uid) != zdo) return;
        RemoveFromSector(zdo, from);
        AddToSector(zdo, zdo.GetSector());
    }

    private void RemoveFromSector(ZDO zdo, Vector2i sector)
    {
        int i = SectorToIndex(sector);
        if (i >= 0) m_objectsBySector[i]?.Remove(zdo);
        else if (m_objectsByOutsideSector.TryGetValue(sector, out var list)) list.Remove(zdo);
    }

    public void FindSectorObjects(Vector2i sector, int area, int distantArea, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        FindObjects(sector, sectorObjects);
        for (int r = 1; r <= area; r++)
            for (int x = sector.x - r; x <= sector.x + r; x++)
                for (int y = sector.y - r; y <= sector.y + r; y++)
                {
                    if (Math.Abs(x - sector.x) != r && Math.Abs(y - sector.y) != r) continue;
                    FindObjects(new Vector2i(x, y), sectorObjects);
                }
        List<ZDO> far = distantSectorObjects ?? sectorObjects;
        for (int r = area + 1; r <= area + distantArea; r++)
            for (int x = sector.x - r; x <= sector.x + r; x++)
                for (int y = sector.y - r; y <= sector.y + r; y++)
                {
                    if (Math.Abs(x - sector.x) != r && Math.Abs(y - sector.y) != r) continue;
                    FindDistantObjects(new Vector2i(x, y), far);
                }
    }

    public void FindSectorObjects(Vector2i sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
        => FindSectorObjects(sector, distance.m_area, distance.m_includeDistant ? distance.m_distantArea : 0, sectorObjects, distantSectorObjects);

    public void FindObjects(Vector2i sector, List<ZDO> objects)
    {
        int i = SectorToIndex(sector);
        List<ZDO> list = i >= 0 ? m_objectsBySector[i] : (m_objectsByOutsideSector.TryGetValue(sector, out var l) ? l : null);
        if (list != null) objects.AddRange(list);
    }

    public void FindDistantObjects(Vector2i sector, List<ZDO> objects)
    {
        int i = SectorToIndex(sector);
        List<ZDO> list = i >= 0 ? m_objectsBySector[i] : (m_objectsByOutsideSector.TryGetValue(sector, out var l) ? l : null);
        if (list == null) return;
        foreach (var z in list)
            if (z.Distant) objects.Add(z);
    }

    /// <summary>
    /// Whether a point lies in the loaded zones around the given peer (the local one, or a connected peer). A dedicated
    /// server has no place of its own: only its connected peers load zones.
    /// </summary>
    private bool IsInPeerActiveArea(Vector3 point, long uid)
    {
        Vector2i zone = ZoneSystem.GetZone(point);
        int area = ZoneSystem.instance != null ? ZoneSystem.instance.m_activeArea : 2;
        Vector3 refPos;
        if (uid == s_sessionID)
        {
            if (ZNet.m_isDedicated) return false;
            refPos = ZNet.instance != null ? ZNet.instance.GetReferencePosition() : Vector3.zero;
        }
        else
        {
            ZNetPeer peer = ZNet.instance != null ? ZNet.instance.GetPeer(uid) : null;
            if (peer == null) return false;
            refPos = peer.GetRefPos();
        }
        return ZNetScene.InActiveArea(zone, ZoneSystem.GetZone(refPos), area);
    }
}

/// <summary>Stands in for Valheim's ZDOVars: the hashes of the ZDO keys the game's objects keep their state under.</summary>
public static class ZDOVars
{
    public static readonly int s_accTime = "accTime".GetStableHashCode();
    public static readonly int s_ammo = "ammo".GetStableHashCode();
    public static readonly int s_ammoType = "ammoType".GetStableHashCode();
    public static readonly int s_bakeTimer = "bakeTimer".GetStableHashCode();
    public static readonly int s_cheatedQueued = "cheatedQueued".GetStableHashCode();
    public static readonly int s_data = "data".GetStableHashCode();
    public static readonly int s_enabled = "enabled".GetStableHashCode();
    public static readonly int s_permitted = "permitted".GetStableHashCode();
    public static readonly int s_content = "content".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_hairColor = "HairColor".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_item0 = "item0".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_maxHealth = "max_health".GetStableHashCode();
    public static readonly int s_modelIndex = "ModelIndex".GetStableHashCode();
    public static readonly int s_owner = "owner".GetStableHashCode();
    public static readonly int s_ownerName = "ownerName".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_product = "product".GetStableHashCode();
    public static readonly int s_queued = "queued".GetStableHashCode();
    public static readonly int s_skinColor = "SkinColor".GetStableHashCode();
    public static readonly int s_spawnTime = "spawn_time".GetStableHashCode();
    public static readonly int s_startTime = "StartTime".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_tamedName = "TamedName".GetStableHashCode();
    public static readonly int s_tag = "tag".GetStableHashCode();
    public static readonly int s_text = "text".GetStableHashCode();
    public static readonly int s_picked = "picked".GetStableHashCode();
    public static readonly int s_pickedTime = "picked_time".GetStableHashCode();
    public static readonly int s_plantTime = "plantTime".GetStableHashCode();
}

/// <summary>Stands in for Valheim's string extension: a hash that stays the same between runs.</summary>
public static class StringExtensionMethods
{
    /// <summary>FNV-1a over the UTF-16 code units, so the same text hashes the same in every process.</summary>
    public static int GetStableHashCode(this string str)
    {
        // Valheim's own GetStableHashCode uses a different algorithm, so the hashes this stub
        // gives for prefab names and ZDO keys do not equal the game's and only match other hashes
        // made by this same method.
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in str)
            {
                h = (h ^ (byte)c) * 16777619;
                h = (h ^ (byte)(c >> 8)) * 16777619;
            }
            return (int)h;
        }
    }
}
