/*
 * Replaces Minimap.TryLoadMinimapTextureData on clients. The game's minimap cache paths are
 * pointed at a per-world folder under the data directory, and the mask, biome and height textures
 * are filled from those files when all four exist and the meta matches. On a server, or before
 * world data exists, the original method runs. Otherwise the prefix returns false, so the original
 * is skipped, and __result tells the game whether it must still draw the map.
 */
using System;
using System.Diagnostics;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace Elrivia.Campfire
{
    // so o cliente usa um cache do mapa por mundo: o host segue o caminho do jogo
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.TryLoadMinimapTextureData))]
    internal static class MinimapCache
    {
        private static bool Prefix(Minimap __instance, int worldSeed, ref bool __result)
        {
            if (ZNet.instance == null || ZNet.instance.IsServer() || ZNet.World == null) return true;

            var w = ZNet.World;
            // Keying by seed, generator version and uid keeps worlds with the same seed apart.
            var dir = Path.Combine(SaveBackup.DataDir, "campfire-minimap", $"{w.m_seed}_{w.m_worldGenVersion}_{w.m_uid}");
            var traverse = Traverse.Create(__instance);
            var mask = dir + "/cacheMinimapMask";
            var biome = dir + "/cacheMinimapBiome";
            var height = dir + "/cacheMinimapHeight";
            var meta = dir + "/cacheMinimapMeta";

            Directory.CreateDirectory(dir);
            // The paths are set before the existence check, so even on a miss the game writes its
            // fresh cache into this folder.
            traverse.Field("m_saveDirectory").SetValue(dir);   // o jogo salva o cache nestes caminhos
            traverse.Field("m_cachedMinimapMaskTexturePath").SetValue(mask);
            traverse.Field("m_cachedMinimapBiomeTexturePath").SetValue(biome);
            traverse.Field("m_cachedMinimapHeightTexturePath").SetValue(height);
            traverse.Field("m_cachedMinimapMetaPath").SetValue(meta);

            // False is the default, so every early exit below lets the game regenerate.
            __result = false;
            if (!File.Exists(mask) || !File.Exists(biome) || !File.Exists(height) || !File.Exists(meta)) return false;
            try
            {
                var m = File.ReadAllBytes(meta);
                // The first int must equal the requested seed and the second must equal 1,
                // otherwise the cache is ignored.
                if (m.Length < 8 || BitConverter.ToInt32(m, 0) != worldSeed || BitConverter.ToInt32(m, 4) != 1)
                    return false;

                var sw = Stopwatch.StartNew();
                var forest = traverse.Field("m_forestMaskTexture").GetValue<Texture2D>();
                var heightTex = traverse.Field("m_heightTexture").GetValue<Texture2D>();
                forest.SetPixels32(Utils.CompressedBufferToColors(File.ReadAllBytes(mask)));
                forest.Apply();
                __instance.m_mapTexture.SetPixels32(Utils.CompressedBufferToColors(File.ReadAllBytes(biome)));
                __instance.m_mapTexture.Apply();
                heightTex.SetPixels(Utils.CompressedHalfBufferToRedChannel(File.ReadAllBytes(height)));
                heightTex.Apply();
                Log.Info($"minimap loaded from cache in {sw.ElapsedMilliseconds} ms ({dir})");
                __result = true;
            }
            catch (Exception e)
            {
                Log.Warn("minimap cache unreadable, redrawing: " + e.Message);   // o jogo vai gerar o mapa de novo
            }
            return false;
        }
    }
}
