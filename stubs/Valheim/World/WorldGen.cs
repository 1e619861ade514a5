// Stands in for Valheim's WorldGenerator, ZoneSystem, Heightmap, EnvMan and GameCamera: biomes and ground height from the seed, zones, global keys and the time of day.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64,
        Ocean = 256, Mistlands = 512, All = 895,
    }

}

/// <summary>
/// Plain generator: biomes lie in rings around the centre (their order as the game's progression goes),
/// the ground is a gentle height field from the seed; no terrain is built.
/// </summary>
public class WorldGenerator
{
    public static WorldGenerator instance;

    public const float worldSize = 10000f;

    private World m_world;
    private float m_offset0;
    private float m_offset1;

    public WorldGenerator(World world)
    {
        m_world = world;
        var rnd = new System.Random(world != null ? world.m_seed : 0);
        m_offset0 = rnd.Next(-10000, 10000);
        m_offset1 = rnd.Next(-10000, 10000);
    }

    public static void Initialize(World world)
    {
        instance = new WorldGenerator(world);
    }

    public World GetWorld() => m_world;

    /// <summary>Smooth value noise in 0..1 over a unit grid, the same for the same point.</summary>
    private static float Noise(float x, float y)
    {
        int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
        float fx = x - x0, fy = y - y0;
        float sx = fx * fx * (3f - 2f * fx), sy = fy * fy * (3f - 2f * fy);
        float a = Lattice(x0, y0), b = Lattice(x0 + 1, y0), c = Lattice(x0, y0 + 1), d = Lattice(x0 + 1, y0 + 1);
        return Mathf.Lerp(Mathf.Lerp(a, b, sx), Mathf.Lerp(c, d, sx), sy);
    }

    private static float Lattice(int x, int y)
    {
        unchecked
        {
            uint h = (uint)x * 374761393U + (uint)y * 668265263U;
            h = (h ^ (h >> 13)) * 1274126177U;
            return (h ^ (h >> 16)) / (float)uint.MaxValue;
        }
    }

    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);

    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        float r = Mathf.Sqrt(wx * wx + wy * wy);
        if (r > worldSize) return Heightmap.Biome.Ocean;
        float n = Noise((wx + m_offset0) * 0.001f, (wy + m_offset1) * 0.001f);
        if (r < 1000f) return Heightmap.Biome.Meadows;
        if (r < 2500f) return n > 0.6f ? Heightmap.Biome.Swamp : Heightmap.Biome.BlackForest;
        if (r < 4000f) return n > 0.55f ? Heightmap.Biome.Mountain : Heightmap.Biome.Plains;
        if (r < 6000f) return Heightmap.Biome.Mistlands;
        return wy < 0f ? Heightmap.Biome.AshLands : Heightmap.Biome.DeepNorth;
    }

    public float GetBiomeHeight(Heightmap.Biome biome, float wx, float wy, out Color mask, bool preGeneration = false, bool shiftBiomeHeight = true)
    {
        mask = Color.black;
        float n = Noise((wx + m_offset0) * 0.002f, (wy + m_offset1) * 0.002f);
        float baseHeight;
        switch (biome)
        {
            case Heightmap.Biome.Ocean: baseHeight = -20f; break;
            case Heightmap.Biome.Swamp: baseHeight = 29f; break;
            case Heightmap.Biome.Mountain: baseHeight = 80f + 60f * n; break;
            case Heightmap.Biome.Plains: baseHeight = 34f; break;
            case Heightmap.Biome.Mistlands: baseHeight = 40f + 20f * n; break;
            default: baseHeight = 32f; break;
        }
        return baseHeight + 4f * n;
    }

    public float GetHeight(float wx, float wy) => GetBiomeHeight(GetBiome(wx, wy), wx, wy, out _);

    public float GetHeight(float wx, float wy, out Color mask) => GetBiomeHeight(GetBiome(wx, wy), wx, wy, out mask);
}

public class ZoneSystem : MonoBehaviour
{
    [Serializable]
    public class ZoneLocation
    {
        public bool m_enable = true;
        public string m_prefabName = "";
        public Heightmap.Biome m_biome;
        public int m_quantity;
        public float m_exteriorRadius = 10f;
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
    }

    public static ZoneSystem instance;

    public const float c_ZoneSize = 64f;

    public int m_activeArea = 2;
    public float m_waterLevel = 30f;
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();

    private readonly HashSet<string> m_globalKeys = new HashSet<string>();
    private readonly Dictionary<Vector2i, LocationInstance> m_locationInstances = new Dictionary<Vector2i, LocationInstance>();
    private readonly HashSet<Vector2i> m_generatedZones = new HashSet<Vector2i>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static Vector2i GetZone(Vector3 point)
        => new Vector2i(Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize), Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize));

    public static Vector3 GetZonePos(Vector2i id) => new Vector3(id.x * c_ZoneSize, 0f, id.y * c_ZoneSize);

    /// <summary>
    /// Here the height comes straight from the generator's noise, or 0 when there is no generator;
    /// the game's ZoneSystem casts a ray down onto the built terrain.
    /// </summary>
    public float GetGroundHeight(Vector3 p) => WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p.x, p.z) : 0f;

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = GetGroundHeight(p);
        return WorldGenerator.instance != null;
    }

    // ---- global keys

    public bool GetGlobalKey(GlobalKeys key) => GetGlobalKey(key.ToString());
    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());
    public void SetGlobalKey(GlobalKeys key) => SetGlobalKey(key.ToString());
    public void SetGlobalKey(string name) => m_globalKeys.Add(name.ToLowerInvariant());
    public void RemoveGlobalKey(GlobalKeys key) => RemoveGlobalKey(key.ToString());
    public void RemoveGlobalKey(string name) => m_globalKeys.Remove(name.ToLowerInvariant());

    // ---- locations and vegetation

    /// <summary>Places each enabled location's quantity on zones of its biome, spread out from the centre.</summary>
    public void GenerateLocations()
    {
        m_locationInstances.Clear();
        if (WorldGenerator.instance == null) return;
        var rnd = new System.Random(WorldGenerator.instance.GetWorld() != null ? WorldGenerator.instance.GetWorld().m_seed : 0);
        foreach (var loc in m_locations)
        {
            if (loc == null || !loc.m_enable) continue;
            int count = Math.Max(1, loc.m_quantity);
            for (int tries = 0, placed = 0; placed < count && tries < count * 50; tries++)
            {
                var zone = new Vector2i(rnd.Next(-150, 151), rnd.Next(-150, 151));
                if (m_locationInstances.ContainsKey(zone)) continue;
                Vector3 pos = GetZonePos(zone);
                if (loc.m_biome != Heightmap.Biome.None && (WorldGenerator.instance.GetBiome(pos) & loc.m_biome) == 0) continue;
                pos.y = GetGroundHeight(pos);
                m_locationInstances[zone] = new LocationInstance { m_location = loc, m_position = pos };
                placed++;
            }
        }
    }

    public Dictionary<Vector2i, LocationInstance>.ValueCollection GetLocationList() => m_locationInstances.Values;

    /// <summary>Marks the zone generated; no objects are made (nothing is simulated here).</summary>
    public void PlaceVegetation(Vector2i zoneID, Vector3 zoneCenterPos, Transform parent, Heightmap hmap, List<GameObject> spawnedObjects)
    {
        m_generatedZones.Add(zoneID);
    }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;
    public string m_debugEnv = "";
    public long m_dayLengthSec = 1200L;

    /// <summary>
    /// Wind never changes in this stub; the game's EnvMan varies wind direction and strength over
    /// time.
    /// </summary>
    private Vector3 m_windDir = new Vector3(1f, 0f, 0f);
    private float m_windIntensity = 0.5f;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private double NetSeconds() => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;

    public float GetDayFraction()
    {
        if (m_debugTimeOfDay) return m_debugTime;
        return (float)(NetSeconds() % m_dayLengthSec / m_dayLengthSec);
    }

    public int GetDay() => (int)(NetSeconds() / m_dayLengthSec);

    public int GetDay(double time) => (int)(time / m_dayLengthSec);

    public Vector3 GetWindDir() => m_windDir;

    public float GetWindIntensity() => m_windIntensity;

}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    private void Awake() => instance = this;

    // Follows the local player's eyes; where it looks is left to whoever turns it.
    private void LateUpdate()
    {
        if (Player.m_localPlayer != null) transform.position = Player.m_localPlayer.GetEyePoint();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
