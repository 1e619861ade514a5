using System;
using UnityEngine;
using HarmonyLib;

namespace PriteVel
{
    // Flattens ONE world only - "Elrivia Flat" - in dev builds, so terrain fixes
    // can be made and seen without fighting the generator. Every other world
    // generates exactly as it always has: On is checked against the loaded
    // world's name, and every hook falls straight through to the vanilla method
    // the moment the world is not the flat one.
    internal static class FlatWorld
    {
        internal const string Name = "Elrivia Flat";
        private const float Ground = 31.0f;

        // Export-thread bypass: when Terrain Lab re-samples this same world while
        // the player plays it, the export - NOT the play - must get real terrain,
        // so its generation calls pass through to vanilla.
        [ThreadStatic] internal static bool Bypass;
        /// <summary>
        /// True only for the named world in a dev build while a network instance and world are
        /// loaded. Bypass is thread-static, so setting it on the export thread never turns the
        /// hooks off for the main thread.
        /// </summary>
        internal static bool On
        {
            get
            {
                return !Bypass && Dev.Build &&
                       ZNet.instance != null && ZNet.World != null &&
                       string.Equals(ZNet.World.m_name, Name, StringComparison.OrdinalIgnoreCase);
            }
        }

        [HarmonyPatch(typeof(WorldGenerator), nameof(WorldGenerator.Initialize))]
        private static class Init
        {
            private static void Prefix(World world)
            {
                // This checks the world passed in rather than On, so the log reflects the world
                // being initialised. It only logs and never changes generation.
                if (PriteVel.Dev.Build && world != null &&
                    string.Equals(world.m_name, Name, StringComparison.OrdinalIgnoreCase))
                {
                    Log.Info("flat test world: on");
                }
            }
        }

        [HarmonyPatch(typeof(WorldGenerator), nameof(WorldGenerator.GetBiome), typeof(float), typeof(float), typeof(float), typeof(bool))]
        private static class Biome
        {
            /// <summary>
            /// The biome is forced to Meadows everywhere, whatever coordinates are asked for.
            /// Returning false skips vanilla.
            /// </summary>
            private static bool Prefix(ref Heightmap.Biome __result)
            {
                if (!FlatWorld.On) return true;
                __result = Heightmap.Biome.Meadows;
                return false;
            }
        }

        [HarmonyPatch(typeof(WorldGenerator), nameof(WorldGenerator.GetBiomeHeight))]
        private static class Height
        {
            private static bool Prefix(ref float __result, out Color mask)
            {
                // The out parameter must be assigned on every path. When the method returns true,
                // vanilla runs afterwards and supplies the real mask.
                mask = Color.black;
                if (!On) return true;
                // Every biome gets the same height, so the ground is level at 31 m.
                __result = Ground;
                return false;
            }
        }

        // vegetation: prefix + skip
        [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.PlaceVegetation))]
        private static class Vegetation
        {
            /// <summary>
            /// Returning false skips vanilla vegetation placement entirely while On holds.
            /// </summary>
            private static bool Prefix() { return !On; }
        }

        // locations: keep only the StartTemple in the list about to be generated.
        [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.GenerateLocations), new Type[] { })]
        private static class Generate
        {
            private static void Prefix(ZoneSystem __instance)
            {
                if (!On) return;
                // The list is replaced with a filtered copy before vanilla reads it. A null entry
                // or any other prefab is dropped.
                __instance.m_locations = __instance.m_locations.FindAll(delegate (ZoneSystem.ZoneLocation l)
                {
                    return l != null && l.m_prefabName == "StartTemple";
                });
            }
        }

        // Spawn: when vanilla found no spawn point, place the player just above
        // the flat ground at the world centre once that area is ready.
        [HarmonyPatch(typeof(Game), nameof(Game.FindSpawnPoint))]
        private static class Spawn
        {
            private static void Postfix(ref bool __result, ref Vector3 point, ref bool usedLogoutPoint)
            {
                // Nothing is done when vanilla already found a point or the world is not the flat
                // one.
                if (!On || __result) return;
                Vector3 centre = Vector3.zero;
                // Moving the reference position asks the game to load the zones around the centre.
                // Until IsAreaReady is true, the result stays false and no point is given.
                ZNet.instance.SetReferencePosition(centre);
                if (!ZNetScene.instance.IsAreaReady(centre)) return;
                // This is half a metre above Ground (31.0), so the player starts just above the
                // surface.
                point = new Vector3(0, 31.5f, 0);
                usedLogoutPoint = false;
                __result = true;
            }
        }

        // Crafting stations are always usable in the flat world.
        [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.CheckUsable))]
        private static class Usable
        {
            private static bool Prefix(ref bool __result)
            {
                // Vanilla's checks are skipped and the station reports usable.
                if (!On) return true;
                __result = true;
                return false;
            }
        }

        // No monster spawning in the flat world: skip the whole spawn tick.
        [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.UpdateSpawning))]
        private static class Spawning
        {
            /// <summary>
            /// Skipping this tick stops every spawn the system would make, not just monsters.
            /// </summary>
            private static bool Prefix() { return !On; }
        }

    }
}
