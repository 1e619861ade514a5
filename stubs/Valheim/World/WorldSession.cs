// Stand-in-only (not part of the game): sets up the world side of a session in one call, as the game's scene and
// loading would, for the host and tests: network (server or client), scene, item table, zones, time, the game and the local player.
using System.Collections.Generic;
using UnityEngine;

public static class WorldSession
{
    internal static GameObject s_root;
    internal static GameObject s_prefabs;

    /// <summary>
    /// The parent of registered prefabs; inactive, so prefabs never wake up (copies made from them do). Like the game's
    /// assets, they stay for the process, through scene loads.
    /// </summary>
    public static Transform PrefabRoot
    {
        get
        {
            if (s_prefabs == null)
            {
                s_prefabs = new GameObject("_Prefabs");
                s_prefabs.SetActive(false);
                Object.DontDestroyOnLoad(s_prefabs);
            }
            return s_prefabs.transform;
        }
    }

    /// <summary>
    /// Starts a session in the given world (a new one named "World" when null): ZNet, ZNetScene, ObjectDB, ZoneSystem,
    /// EnvMan, RandEventSystem, Game and WorldGenerator. Unless dedicated, also spawns the local player with the
    /// given name (the profile of that name is loaded when it exists on disk) and returns it. beforeSpawn runs once
    /// the tables exist and before the player loads, so that the item prefabs a saved inventory names are known.
    /// A client joins a server running the world and asking joinPassword: its player comes once the server lets it in.
    /// </summary>
    public static Player Start(string playerName = "Player", World world = null, bool server = true, bool dedicated = false,
        long sessionID = 1L, System.Action beforeSpawn = null, string joinPassword = "")
    {
        world = world ?? new World("World", "seed");
        ZNet.StartSession(server, dedicated, world, sessionID, joinPassword);
        s_root = new GameObject("_GameMain");
        s_root.AddComponent<ZNetScene>();
        ObjectDB db = s_root.AddComponent<ObjectDB>();
        // The item table holds every item prefab of the process, as the game's holds all of its items.
        foreach (ItemDrop drop in PrefabRoot.GetComponentsInChildren<ItemDrop>(true)) db.m_items.Add(drop.gameObject);
        db.UpdateRegisters();
        s_root.AddComponent<ZoneSystem>();
        s_root.AddComponent<EnvMan>();
        s_root.AddComponent<RandEventSystem>();
        s_root.AddComponent<Achievements>();
        WorldGenerator.Initialize(world);
        Game game = s_root.AddComponent<Game>();
        beforeSpawn?.Invoke();
        if (dedicated) return null;
        if (PlayerProfile.HaveProfile(playerName)) Game.SetProfile(playerName, FileHelpers.FileSource.Local);
        else
        {
            var profile = new PlayerProfile(playerName);
            profile.SetName(playerName);
            Game.SetProfile(profile);
        }
        // A client enters once its server has let it in and sent the world.
        if (!server)
        {
            game.RequestRespawn(0f);
            return null;
        }
        game.FindSpawnPoint(out Vector3 point, out _, 0f);
        return game.SpawnPlayer(point);
    }

    /// <summary>Makes an item prefab, registered in ObjectDB and ZNetScene under its prefab name.</summary>
    public static GameObject AddItemPrefab(string prefabName, string sharedName, ItemDrop.ItemData.ItemType type, int maxStackSize = 1, float weight = 1f, Sprite icon = null)
    {
        var go = new GameObject(prefabName);
        go.transform.SetParent(PrefabRoot, false);
        go.AddComponent<ZNetView>();
        ItemDrop drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_dropPrefab = go;
        ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
        s.m_name = sharedName;
        s.m_itemType = type;
        s.m_maxStackSize = maxStackSize;
        s.m_weight = weight;
        s.m_icons = icon != null ? new[] { icon } : new Sprite[0];
        AddPrefab(go);
        return go;
    }

    /// <summary>Registers a prefab (parented under PrefabRoot): items in ObjectDB, everything in ZNetScene.</summary>
    public static void AddPrefab(GameObject prefab)
    {
        if (prefab.transform.parent == null) prefab.transform.SetParent(PrefabRoot, false);
        if (ObjectDB.instance != null && prefab.GetComponent<ItemDrop>() != null && !ObjectDB.instance.m_items.Contains(prefab))
        {
            ObjectDB.instance.m_items.Add(prefab);
            ObjectDB.instance.UpdateRegisters();
        }
        ZNetScene.instance?.AddPrefab(prefab);
    }

    /// <summary>Makes a live copy of a registered prefab at a point (its ZDO is made as it wakes).</summary>
    public static GameObject Spawn(string prefabName, Vector3 position)
    {
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
        if (prefab == null) return null;
        GameObject go = Object.Instantiate(prefab, position, Quaternion.identity);
        go.name = prefabName;
        return go;
    }

    /// <summary>Ends the session: saves the profile, logs out and removes what Start made.</summary>
    public static void Stop(bool save = true)
    {
        Game.instance?.Logout(save, false);
        if (s_root != null) Object.Destroy(s_root);
        s_root = null;
        WorldGenerator.instance = null;
    }
}
