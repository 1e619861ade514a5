// Stands in for Valheim's Game: the running session's profile, spawn, respawn, save and logout.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;

    public GameObject m_playerPrefab;
    public float m_worldLevelMineHPMultiplier = 1f;

    internal static PlayerProfile m_profile;
    private bool m_firstSpawn = true;
    private bool m_requestRespawn;
    private float m_respawnWait;
    private bool m_shuttingDown;

    private void Awake()
    {
        instance = this;
        if (m_profile == null) m_profile = new PlayerProfile("Player");
        // The scene's player prefab, kept with the other prefabs (inactive, so it never wakes itself).
        if (m_playerPrefab == null)
        {
            m_playerPrefab = Player.CreatePrefab(WorldSession.PrefabRoot);
            WorldSession.AddPrefab(m_playerPrefab);
        }
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static void SetProfile(string filename, FileHelpers.FileSource fileSource)
    {
        m_profile = new PlayerProfile(filename, fileSource);
        m_profile.Load();
    }

    public static void SetProfile(PlayerProfile profile) => m_profile = profile;

    public PlayerProfile GetPlayerProfile() => m_profile;

    /// <summary>Saves the local player into the profile, and the profile to disk.</summary>
    public void SavePlayerProfile(bool setLogoutPoint, bool savePlayer = true)
    {
        if (m_profile == null) return;
        if (Player.m_localPlayer != null)
        {
            m_profile.SavePlayerData(Player.m_localPlayer);
            if (setLogoutPoint) m_profile.SetLogoutPoint(Player.m_localPlayer.transform.position);
        }
        m_profile.Save();
    }

    /// <summary>Makes the local player from the player prefab (or a player made from its parts, without one) at the spawn point.</summary>
    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        Player p;
        if (m_playerPrefab != null)
        {
            GameObject go = Instantiate(m_playerPrefab, spawnPoint, Quaternion.identity);
            p = go.GetComponent<Player>();
        }
        else p = Player.CreateLocal(m_profile != null ? m_profile.GetName() : "Player");
        p.transform.position = spawnPoint;
        Player.m_localPlayer = p;
        m_profile?.LoadPlayerData(p);
        p.OnSpawned(m_firstSpawn);
        m_firstSpawn = false;
        ZNet.instance?.SetReferencePosition(spawnPoint);
        return p;
    }

    /// <summary>The logout point if the profile has one, else the world's start (the ground at the centre).</summary>
    public bool FindSpawnPoint(out Vector3 point, out bool usedLogoutPoint, float dt)
    {
        if (m_profile != null && m_profile.HaveLogoutPoint())
        {
            point = m_profile.GetLogoutPoint();
            usedLogoutPoint = true;
            return true;
        }
        usedLogoutPoint = false;
        float h = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(Vector3.zero) : 0f;
        point = new Vector3(0f, h, 0f);
        return ZNetScene.instance == null || ZNetScene.instance.IsAreaReady(point);
    }

    public void RequestRespawn(float delay, bool afterDeath = false)
    {
        m_requestRespawn = true;
        m_respawnWait = delay;
    }

    private void Update()
    {
        // A client's first spawn waits for its server's world.
        if (!m_requestRespawn || ZNet.World == null) return;
        m_respawnWait -= Time.deltaTime;
        if (m_respawnWait > 0f) return;
        m_requestRespawn = false;
        if (Player.m_localPlayer != null)
        {
            SavePlayerProfile(false);
            ZNetScene.instance?.Destroy(Player.m_localPlayer.gameObject);
        }
        if (FindSpawnPoint(out Vector3 point, out _, 0f)) SpawnPlayer(point);
    }

    public void Logout(bool save = true, bool changeToStartScene = true)
    {
        if (m_shuttingDown) return;
        m_shuttingDown = true;
        if (save) SavePlayerProfile(true);
        if (Player.m_localPlayer != null) Destroy(Player.m_localPlayer.gameObject);
        if (ZNet.instance != null) ZNet.instance.Shutdown(save);
        if (changeToStartScene) UnityEngine.SceneManagement.SceneManager.LoadScene(GameHost.StartScene);
    }

    public bool IsShuttingDown() => m_shuttingDown;

}

public enum GlobalKeys
{
    PlayerDamage, EnemyDamage, WorldLevel, EventRate, ResourceRate, StaminaRate, MoveStaminaRate, StaminaRegenRate,
    SkillGainRate, SkillReductionRate, EnemySpeedSize, EnemyLevelUpRate, PlayerEvents, Fire, DeathKeepEquip,
    DeathDeleteItems, DeathDeleteUnequipped, DeathSkillsReset, NoBuildCost, NoCraftCost, AllPiecesUnlocked,
    NoWorkbench, AllRecipesUnlocked, WorldLevelLockedTools, PassiveMobs, NoMap, NoPortals, NoBossPortals,
    DungeonBuild, TeleportAll, Preset, NonServerOption, Count,
}

/// <summary>Stands in for Valheim's DLCMan: which downloadable content is installed (none here).</summary>
public class DLCMan : MonoBehaviour
{
    internal static DLCMan s_instance;

    public static DLCMan instance
    {
        get
        {
            if (s_instance == null) s_instance = new GameObject("_DLCMan").AddComponent<DLCMan>();
            return s_instance;
        }
    }

    public List<string> m_installed = new List<string>();

    public bool IsDLCInstalled(string name) => string.IsNullOrEmpty(name) || m_installed.Contains(name);
}
