// Stands in for Valheim's PlayerProfile, PlayerStats, World and save system (SaveSystem, SaveFile, SaveWithBackups, FileHelpers): characters and worlds kept as files under one save folder, or in the cloud store.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public enum PlayerStatType
{
    Deaths, CraftsOrUpgrades, Builds, Jumps, Cheats, EnemyHits, EnemyKills, EnemyKillsLastHits, PlayerHits, PlayerKills,
    HitsTakenEnemies, ItemsPickedUp, Crafts, Upgrades, PortalsUsed, DistanceTraveled, DistanceWalk, DistanceRun,
    DistanceSail, DistanceAir, TimeInBase, TimeOutOfBase, Sleep, ItemStandUses, ArmorStandUses, WorldLoads, TreeChops,
    Tree, TreeTier0, TreeTier1, TreeTier2, TreeTier3, TreeTier4, TreeTier5, LogChops, Logs, MineHits, Mines,
    MineTier0, MineTier1, MineTier2, MineTier3, MineTier4, MineTier5, RavenHits, RavenTalk, RavenAppear,
    CreatureTamed, FoodEaten, SkeletonSummons, ArrowsShot, TombstonesOpenedOwn, TombstonesOpenedOther,
    TombstonesFit, DeathByUndefined, DeathByEnemyHit, DeathByPlayerHit, DeathByFall, DeathByDrowning,
    DeathByBurning, DeathByFreezing, DeathByPoisoned, DeathBySmoke, DeathByWater, DeathByEdgeOfWorld,
    DeathByImpact, DeathByCart, DeathByTree, DeathBySelf, DeathByStructural, DeathByTurret, DeathByBoat,
    DeathByStalagtite, DoorsOpened, DoorsClosed, BeesHarvested, SapHarvested, TurretAmmoAdded,
    TurretTrophySet, TrapArmed, TrapTriggered, PlaceStacks, PortalDungeonIn, PortalDungeonOut, BossKills,
    BossLastHits, SetGuardianPower, SetPowerEikthyr, SetPowerElder, SetPowerBonemass, SetPowerModer,
    SetPowerYagluth, SetPowerQueen, SetPowerAshlands, SetPowerDeepNorth, UseGuardianPower,
    UsePowerEikthyr, UsePowerElder, UsePowerBonemass, UsePowerModer, UsePowerYagluth, UsePowerQueen,
    UsePowerAshlands, UsePowerDeepNorth, Count,
}

public enum KillModifiers { None, Bosses, Tamed, Stars, Count }

public enum RequirementOperator { GreaterEquals, LesserEquals, Equals, NotEqual }

public enum SaveDataType { World, Character }

public class PlayerStats
{
    public Dictionary<PlayerStatType, float> m_stats = new Dictionary<PlayerStatType, float>();
    public Dictionary<string, float> m_knownWorlds = new Dictionary<string, float>();
    public Dictionary<string, float> m_knownWorldKeys = new Dictionary<string, float>();
    public Dictionary<string, float> m_knownCommands = new Dictionary<string, float>();
    public Dictionary<string, float> m_itemPickupStats = new Dictionary<string, float>();
    public Dictionary<string, float> m_itemCraftStats = new Dictionary<string, float>();
    public Dictionary<string, float> m_pickableStats = new Dictionary<string, float>();
    public Dictionary<string, float> m_foodEatenStats = new Dictionary<string, float>();
    public Dictionary<string, float> m_piecesPlacedStats = new Dictionary<string, float>();
    public Dictionary<string, float>[] m_enemyStats = new Dictionary<string, float>[(int)KillModifiers.Count];

    public PlayerStats()
    {
        foreach (PlayerStatType t in Enum.GetValues(typeof(PlayerStatType)))
            if (t != PlayerStatType.Count) m_stats[t] = 0f;
        for (int i = 0; i < m_enemyStats.Length; i++) m_enemyStats[i] = new Dictionary<string, float>();
    }

    public float this[PlayerStatType type]
    {
        get => m_stats.TryGetValue(type, out var v) ? v : 0f;
        set => m_stats[type] = value;
    }

    internal void Save(ZPackage pkg)
    {
        pkg.Write(m_stats.Count);
        foreach (var kv in m_stats)
        {
            pkg.Write((int)kv.Key);
            pkg.Write(kv.Value);
        }
        foreach (var d in Dicts()) WriteDict(pkg, d);
        foreach (var d in m_enemyStats) WriteDict(pkg, d);
    }

    internal void Load(ZPackage pkg)
    {
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++) m_stats[(PlayerStatType)pkg.ReadInt()] = pkg.ReadSingle();
        foreach (var d in Dicts()) ReadDict(pkg, d);
        foreach (var d in m_enemyStats) ReadDict(pkg, d);
    }

    private IEnumerable<Dictionary<string, float>> Dicts()
    {
        yield return m_knownWorlds;
        yield return m_knownWorldKeys;
        yield return m_knownCommands;
        yield return m_itemPickupStats;
        yield return m_itemCraftStats;
        yield return m_pickableStats;
        yield return m_foodEatenStats;
        yield return m_piecesPlacedStats;
    }

    private static void WriteDict(ZPackage pkg, Dictionary<string, float> d)
    {
        pkg.Write(d.Count);
        foreach (var kv in d)
        {
            pkg.Write(kv.Key);
            pkg.Write(kv.Value);
        }
    }

    private static void ReadDict(ZPackage pkg, Dictionary<string, float> d)
    {
        d.Clear();
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++) d[pkg.ReadString()] = pkg.ReadSingle();
    }
}

public class PlayerProfile
{
    private const int Version = 1;

    public FileHelpers.FileSource m_fileSource = FileHelpers.FileSource.Local;
    public string m_filename = "";
    public bool m_usedCheats;
    /// <summary>The stats, one record for each achievement difficulty (the stand-in's worlds have no difficulty, so every record counts alike).</summary>
    public PlayerStats[] m_playerStats = { new PlayerStats(), new PlayerStats(), new PlayerStats() };

    private string m_playerName = "";
    private long m_playerID;
    private string m_startSeed = "";
    private byte[] m_playerData;
    private Vector3 m_deathPoint = Vector3.zero;
    private bool m_haveDeathPoint;
    private Vector3 m_logoutPoint = Vector3.zero;
    private bool m_haveLogoutPoint;
    private readonly Dictionary<long, Vector3> m_homePoints = new Dictionary<long, Vector3>();

    public PlayerProfile(string filename = null, FileHelpers.FileSource fileSource = FileHelpers.FileSource.Local)
    {
        m_filename = filename ?? "";
        m_fileSource = fileSource;
        m_playerName = filename ?? "";
        m_playerID = Math.Abs(Guid.NewGuid().GetHashCode()) + 1L;
    }

    public string GetName() => m_playerName;
    public void SetName(string name) => m_playerName = name;
    public string GetFilename() => m_filename;
    public long GetPlayerID() => m_playerID;
    public void SetPlayerID(long id) => m_playerID = id;

    public string GetPath() => Path.Combine(m_fileSource == FileHelpers.FileSource.Cloud ? SaveSystem.GetCloudDirectory(SaveDataType.Character)
        : SaveSystem.GetSaveDirectory(SaveDataType.Character), m_filename + ".fch");

    public static bool HaveProfile(string name)
        => File.Exists(Path.Combine(SaveSystem.GetSaveDirectory(SaveDataType.Character), name + ".fch"));

    public bool HaveDeathPoint() => m_haveDeathPoint;
    public Vector3 GetDeathPoint() => m_deathPoint;

    public void SetDeathPoint(Vector3 point)
    {
        m_deathPoint = point;
        m_haveDeathPoint = true;
    }

    public bool HaveLogoutPoint() => m_haveLogoutPoint;
    public Vector3 GetLogoutPoint() => m_logoutPoint;

    public void SetLogoutPoint(Vector3 point)
    {
        m_logoutPoint = point;
        m_haveLogoutPoint = true;
    }

    public void IncrementStat(PlayerStatType stat, float amount = 1f)
    {
        foreach (var s in m_playerStats) s[stat] += amount;
    }

    public void SavePlayerData(Player player)
    {
        var pkg = new ZPackage();
        player.Save(pkg);
        m_playerData = pkg.GetArray();
    }

    /// <summary>Gives the player the saved character data (or just its name and id for a new character).</summary>
    public void LoadPlayerData(Player player)
    {
        player.SetPlayerID(m_playerID, m_playerName);
        if (m_playerData != null) player.Load(new ZPackage(m_playerData));
    }

    public bool Save()
    {
        var pkg = new ZPackage();
        pkg.Write(Version);
        pkg.Write(m_playerID);
        pkg.Write(m_playerName);
        pkg.Write(m_startSeed);
        pkg.Write(m_usedCheats);
        pkg.Write(m_haveDeathPoint);
        pkg.Write(m_deathPoint);
        pkg.Write(m_haveLogoutPoint);
        pkg.Write(m_logoutPoint);
        pkg.Write(m_playerStats.Length);
        foreach (var s in m_playerStats) s.Save(pkg);
        pkg.Write(m_playerData != null);
        if (m_playerData != null) pkg.Write(m_playerData);
        string path = GetPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        if (File.Exists(path)) File.Copy(path, path + ".old", true);
        File.WriteAllBytes(path, pkg.GetArray());
        // The save list is read again when next asked for, so that it holds a character saved for the first time.
        SaveSystem.s_cache = null;
        return true;
    }

    public bool Load()
    {
        string path = GetPath();
        if (!File.Exists(path)) return false;
        try
        {
            var pkg = new ZPackage(File.ReadAllBytes(path));
            pkg.ReadInt();
            m_playerID = pkg.ReadLong();
            m_playerName = pkg.ReadString();
            m_startSeed = pkg.ReadString();
            m_usedCheats = pkg.ReadBool();
            m_haveDeathPoint = pkg.ReadBool();
            m_deathPoint = pkg.ReadVector3();
            m_haveLogoutPoint = pkg.ReadBool();
            m_logoutPoint = pkg.ReadVector3();
            int n = pkg.ReadInt();
            m_playerStats = new PlayerStats[Math.Max(n, 3)];
            for (int i = 0; i < m_playerStats.Length; i++)
            {
                m_playerStats[i] = new PlayerStats();
                if (i < n) m_playerStats[i].Load(pkg);
            }
            m_playerData = pkg.ReadBool() ? pkg.ReadByteArray() : null;
            return true;
        }
        catch (Exception e)
        {
            Debug.LogWarning("profile " + path + " could not be read: " + e.Message);
            return false;
        }
    }
}

public class World
{
    public string m_name = "";
    public string m_worldName = "";
    public string m_seedName = "";
    public int m_seed;
    public long m_uid;
    public int m_worldGenVersion = 2;
    public FileHelpers.FileSource m_fileSource = FileHelpers.FileSource.Local;
    public List<string> m_startingGlobalKeys = new List<string>();

    public World() { }

    public World(string name, string seed)
    {
        m_name = name;
        m_worldName = name;
        m_seedName = seed;
        m_seed = string.IsNullOrEmpty(seed) ? 0 : seed.GetStableHashCode();
        m_uid = m_seed + (long)Math.Abs(name.GetStableHashCode());
    }

    public static string GenerateSeed()
    {
        const string chars = "abcdefghijklmnpqrstuvwxyzABCDEFGHIJKLMNPQRSTUVWXYZ023456789";
        var sb = new System.Text.StringBuilder(10);
        var rnd = new System.Random();
        for (int i = 0; i < 10; i++) sb.Append(chars[rnd.Next(chars.Length)]);
        return sb.ToString();
    }

    public string GetMetaPath() => Path.Combine(SaveSystem.GetSaveDirectory(SaveDataType.World), m_worldName + ".fwl");

    public void SaveWorldMetaData()
    {
        var pkg = new ZPackage();
        pkg.Write(m_name);
        pkg.Write(m_seedName);
        pkg.Write(m_seed);
        pkg.Write(m_uid);
        pkg.Write(m_worldGenVersion);
        pkg.Write(m_startingGlobalKeys.Count);
        foreach (var k in m_startingGlobalKeys) pkg.Write(k);
        Directory.CreateDirectory(Path.GetDirectoryName(GetMetaPath()));
        File.WriteAllBytes(GetMetaPath(), pkg.GetArray());
    }

    public static World LoadWorld(string path)
    {
        try
        {
            var pkg = new ZPackage(File.ReadAllBytes(path));
            var w = new World
            {
                m_worldName = Path.GetFileNameWithoutExtension(path),
                m_name = pkg.ReadString(),
                m_seedName = pkg.ReadString(),
                m_seed = pkg.ReadInt(),
                m_uid = pkg.ReadLong(),
                m_worldGenVersion = pkg.ReadInt(),
            };
            int n = pkg.ReadInt();
            for (int i = 0; i < n; i++) w.m_startingGlobalKeys.Add(pkg.ReadString());
            return w;
        }
        catch (Exception)
        {
            return null;
        }
    }
}

public static class FileHelpers
{
    public enum FileSource { Auto, Local, Legacy, Cloud }

    /// <summary>The cloud store, Steam's here: a folder under the game folder, there while Steam runs, holding up to 100 MB.</summary>
    internal static string CloudRoot => Path.Combine(Application.persistentDataPath, "steamcloud");

    public static bool CloudStorageSupportedAndEnabled => Steamworks.SteamAPI.IsSteamRunning();

    /// <summary>
    /// Cloud usage here is only the summed size of the files under the cloud folder on local disk,
    /// not the usage that Steam's remote storage reports for the account.
    /// </summary>
    public static ulong GetTotalCloudUsage()
        => Directory.Exists(CloudRoot) ? (ulong)Directory.GetFiles(CloudRoot, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length) : 0UL;

    /// <summary>
    /// The cloud capacity is fixed at 100 MB in this stub, whereas the real game asks Steam's
    /// remote storage for the account's quota, so quota checks in MoveSource never follow the real
    /// Steam Cloud limit.
    /// </summary>
    public static ulong GetTotalCloudCapacity() => 100UL << 20;

    /// <summary>Copies a local file into the cloud store (a path in it, or a name under it).</summary>
    public static bool FileCopyIntoCloud(string fromPath, string toPath)
    {
        if (!CloudStorageSupportedAndEnabled || !File.Exists(fromPath)) return false;
        // The cloud store in this stub is a plain folder under Unity's persistent data path, so a
        // copy into it is an ordinary local file copy, unlike the real game, which writes cloud
        // saves through Steam's remote storage.
        string to = Path.Combine(CloudRoot, toPath);
        Directory.CreateDirectory(Path.GetDirectoryName(to));
        File.Copy(fromPath, to, true);
        return true;
    }

    /// <summary>Copies a file out of the cloud store to a local path, dropping the cloud's copy when asked.</summary>
    public static bool FileCopyOutFromCloud(string fromPath, string toPath, bool deleteOnSuccess)
    {
        string from = Path.Combine(CloudRoot, fromPath);
        if (!CloudStorageSupportedAndEnabled || !File.Exists(from)) return false;
        Directory.CreateDirectory(Path.GetDirectoryName(toPath));
        File.Copy(from, toPath, true);
        if (deleteOnSuccess) File.Delete(from);
        return true;
    }

    public static bool FileCopyOutFromCloud(List<string> fromPaths, List<string> toPaths, bool deleteOnSuccess)
        => fromPaths.Select((f, i) => FileCopyOutFromCloud(f, toPaths[i], deleteOnSuccess)).ToList().All(ok => ok);
}

public static class FileSourceHelper
{
    public static bool IsCloud(FileHelpers.FileSource source) => source == FileHelpers.FileSource.Cloud;
    public static bool IsNotCloud(FileHelpers.FileSource source) => source != FileHelpers.FileSource.Cloud;
}

/// <summary>One save on disk: its main path and the paths that belong with it.</summary>
public class SaveFile
{
    public FileHelpers.FileSource m_source = FileHelpers.FileSource.Local;
    public string PathPrimary = "";
    public string[] PathsAssociated = new string[0];
    public SaveWithBackups ParentSaveWithBackups;

    public string Name => Path.GetFileNameWithoutExtension(PathPrimary);
    public string FileName => Path.GetFileName(PathPrimary);
    public bool IsChunked => Directory.Exists(PathPrimary);
    public string ChunkedDirectory => IsChunked ? PathPrimary : null;
    public string[] AllPaths => new[] { PathPrimary }.Concat(PathsAssociated).ToArray();

    public ulong Size
    {
        get
        {
            ulong n = 0;
            foreach (var p in AllPaths)
                if (File.Exists(p)) n += (ulong)new FileInfo(p).Length;
            return n;
        }
    }

    public DateTime LastModified => File.Exists(PathPrimary) ? File.GetLastWriteTime(PathPrimary) : DateTime.MinValue;
}

/// <summary>A save and its backups; deleted when only backups are left.</summary>
public class SaveWithBackups
{
    public SaveDataType m_dataType;
    public SaveFile PrimaryFile;
    public List<SaveFile> BackupFilesList = new List<SaveFile>();
    private string m_name = "";

    public SaveWithBackups(string name, SaveDataType type)
    {
        m_name = name;
        m_dataType = type;
    }

    public string Name => m_name;
    public bool IsDeleted => PrimaryFile == null || !File.Exists(PrimaryFile.PathPrimary);
    public SaveFile[] BackupFiles => BackupFilesList.ToArray();

    public SaveFile[] AllFiles => (PrimaryFile != null ? new[] { PrimaryFile } : new SaveFile[0]).Concat(BackupFilesList).ToArray();

    public ulong SizeWithBackups
    {
        get
        {
            ulong n = 0;
            foreach (var f in AllFiles) n += f.Size;
            return n;
        }
    }
}

public static class SaveSystem
{
    public enum RestoreBackupResult { Success, UnknownError, NoBackup, RenameFailed, AlreadyHasMeta }

    /// <summary>The folder every save lives under; the host sets it before use.</summary>
    public static string m_saveRoot = Path.Combine(Path.GetTempPath(), "valheim-saves");

    internal static List<SaveWithBackups> s_cache;
    internal static List<World> s_worldCache;

    public static string GetSaveDirectory(SaveDataType type)
        => Path.Combine(m_saveRoot, type == SaveDataType.World ? "worlds_local" : "characters_local");

    internal static string GetCloudDirectory(SaveDataType type) => Path.Combine(FileHelpers.CloudRoot, type == SaveDataType.World ? "worlds" : "characters");

    private static string Ext(SaveDataType type) => type == SaveDataType.World ? ".fwl" : ".fch";

    /// <summary>Reads the folders (local, then the cloud's) again: each main file is a save, files named "name_backup..." are its backups.</summary>
    public static void ForceRefreshCache()
    {
        var list = new List<SaveWithBackups>();
        foreach (SaveDataType type in new[] { SaveDataType.World, SaveDataType.Character })
        {
            var byName = new Dictionary<string, SaveWithBackups>(StringComparer.OrdinalIgnoreCase);
            SaveWithBackups For(string name)
            {
                if (!byName.TryGetValue(name, out var s)) byName[name] = s = new SaveWithBackups(name, type);
                return s;
            }
            foreach (var (source, dir) in new[] { (FileHelpers.FileSource.Local, GetSaveDirectory(type)), (FileHelpers.FileSource.Cloud, GetCloudDirectory(type)) })
            foreach (var path in Directory.Exists(dir) ? Directory.GetFiles(dir).OrderBy(p => p).ToArray() : new string[0])
            {
                string file = Path.GetFileName(path);
                int b = file.IndexOf("_backup", StringComparison.Ordinal);
                if (b > 0)
                {
                    var save = For(file.Substring(0, b));
                    save.BackupFilesList.Add(new SaveFile { m_source = source, PathPrimary = path, ParentSaveWithBackups = save });
                }
                else if (file.EndsWith(Ext(type), StringComparison.OrdinalIgnoreCase))
                {
                    var save = For(Path.GetFileNameWithoutExtension(file));
                    string db = Path.ChangeExtension(path, ".db");
                    save.PrimaryFile = new SaveFile
                    {
                        m_source = source,
                        PathPrimary = path,
                        PathsAssociated = File.Exists(db) ? new[] { db } : new string[0],
                        ParentSaveWithBackups = save,
                    };
                }
            }
            list.AddRange(byName.Values);
        }
        s_cache = list;
        s_worldCache = null;
    }

    private static List<SaveWithBackups> Cache()
    {
        if (s_cache == null) ForceRefreshCache();
        return s_cache;
    }

    public static List<SaveWithBackups> GetSavesByType(SaveDataType type) => Cache().Where(s => s.m_dataType == type).ToList();

    public static bool TryGetSaveByName(string name, SaveDataType type, out SaveWithBackups save)
    {
        save = Cache().FirstOrDefault(s => s.m_dataType == type && string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        return save != null;
    }

    public static List<PlayerProfile> GetAllPlayerProfiles()
    {
        var list = new List<PlayerProfile>();
        foreach (var s in GetSavesByType(SaveDataType.Character))
        {
            if (s.IsDeleted) continue;
            var p = new PlayerProfile(s.Name, s.PrimaryFile.m_source);
            if (p.Load()) list.Add(p);
        }
        return list;
    }

    public static List<World> GetWorldList()
    {
        if (s_worldCache != null) return s_worldCache;
        var list = new List<World>();
        foreach (var s in GetSavesByType(SaveDataType.World))
        {
            if (s.IsDeleted) continue;
            World w = World.LoadWorld(s.PrimaryFile.PathPrimary);
            if (w == null) continue;
            w.m_fileSource = s.PrimaryFile.m_source;
            list.Add(w);
        }
        s_worldCache = list;
        return list;
    }

    public static void ClearWorldListCache(bool reload)
    {
        s_worldCache = null;
        if (reload) ForceRefreshCache();
    }

    public static bool IsCorrupt(SaveFile file) => file == null || (!File.Exists(file.PathPrimary) && !Directory.Exists(file.PathPrimary));

    public static bool Delete(SaveFile file)
    {
        if (file == null) return false;
        foreach (var p in file.AllPaths)
        {
            if (File.Exists(p)) File.Delete(p);
            else if (Directory.Exists(p)) Directory.Delete(p, true);
        }
        ForceRefreshCache();
        return true;
    }

    /// <summary>Moves a save's files between the local folder and the cloud store (refused when the cloud lacks the room).</summary>
    public static bool MoveSource(SaveFile file, bool isBackup, FileHelpers.FileSource destination, out bool cloudQuotaExceeded)
    {
        cloudQuotaExceeded = false;
        if (file == null || file.m_source == destination) return false;
        bool toCloud = destination == FileHelpers.FileSource.Cloud;
        if (toCloud && FileHelpers.GetTotalCloudUsage() + file.Size > FileHelpers.GetTotalCloudCapacity())
        {
            cloudQuotaExceeded = true;
            return false;
        }
        SaveDataType type = file.ParentSaveWithBackups.m_dataType;
        string dir = toCloud ? GetCloudDirectory(type) : GetSaveDirectory(type);
        foreach (string p in file.AllPaths.Where(File.Exists))
        {
            string to = Path.Combine(dir, Path.GetFileName(p));
            if (toCloud ? !FileHelpers.FileCopyIntoCloud(p, to) : !FileHelpers.FileCopyOutFromCloud(p, to, true)) return false;
            if (toCloud) File.Delete(p);
        }
        ForceRefreshCache();
        return true;
    }

    /// <summary>Puts a backup back as the save's main file (the old main file, if any, becomes a backup).</summary>
    public static RestoreBackupResult RestoreBackup(SaveFile backup)
    {
        SaveWithBackups save = backup?.ParentSaveWithBackups;
        if (save == null || !File.Exists(backup.PathPrimary)) return RestoreBackupResult.NoBackup;
        try
        {
            string dir = GetSaveDirectory(save.m_dataType);
            string main = Path.Combine(dir, save.Name + Ext(save.m_dataType));
            if (File.Exists(main))
                File.Move(main, Path.Combine(dir, save.Name + "_backup_restore-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + Ext(save.m_dataType)));
            File.Move(backup.PathPrimary, main);
            ForceRefreshCache();
            return RestoreBackupResult.Success;
        }
        catch (Exception)
        {
            return RestoreBackupResult.RenameFailed;
        }
    }
}
