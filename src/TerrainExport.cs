/*
 * Samples the world generator's heights and biomes over a square grid centred on a point, then
 * writes three files into a cache folder: a 16-bit height map, a biome image and a JSON
 * description of both. Start checks its inputs and builds the grid and folder on the calling
 * thread, then hands the sampling and writing to one background thread. That thread sets the
 * thread-static FlatWorld.Bypass, so the flat-world hooks pass through to vanilla on that thread
 * alone. The _busy flag refuses a second export while one runs, and the thread's finally block
 * clears it.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using BepInEx;
using UnityEngine;
using HarmonyLib;

namespace PriteVel
{
    // Terrain Lab's ground truth: samples the world generator's own heights and
    // biomes over an area and writes them to disk, always through the vanilla
    // calls (the flat-world hooks are bypassed on the export thread). Runs on a
    // background thread; the main thread is never blocked.
    internal static class TerrainExport
    {
        /// <summary>
        /// Set on the calling thread and cleared by the worker thread, so it is volatile to make
        /// the cleared value visible to the next Start.
        /// </summary>
        private static volatile bool _busy;

        // samples for n x n over a size metre square at step spacing
        internal static void Start(Vector3 centre, float size, float step)
        {
            if (_busy) { Log.Info("terrain export: one is already running"); return; }
            WorldGenerator wg = WorldGenerator.instance;
            World world = ZNet.World;
            if (wg == null || world == null) { Log.Info("terrain export: no world"); return; }
            // The smallest power of two at or above size/step, plus one, so the grid has a middle
            // sample. For example, size 1000 and step 2 give 500, then n = 512, then 513. Half is
            // then 512, so the real side is 1024 m, wider than asked.
            int n = 1;
            while (n < size / step) n *= 2;
            n += 1;
            float half = (n - 1) * step / 2.0f;
            // The folder name holds the world name, the rounded centre x and z, and the side
            // length in metres. Safe turns "Elrivia Flat" into "Elrivia_Flat".
            string dir = Path.Combine(Paths.CachePath, "elrivia.ui", "terrain",
                string.Format("{0}-{1}_{2}-{3}m", Safe(world.m_name), Mathf.RoundToInt(centre.x), Mathf.RoundToInt(centre.z), Mathf.RoundToInt((n - 1) * step)));
            // If this throws, the exception reaches the caller before _busy is set, so the flag
            // cannot stay stuck.
            Directory.CreateDirectory(dir);
            _busy = true;
            // The worker reads these copies, so it keeps the world's name and seed as they were
            // when Start ran.
            string wName = world.m_name, wSeed = world.m_seedName;
            float cx = centre.x, cz = centre.z;
            Log.Info(string.Format("terrain export: {0} x {1} at {2} m, {3} m a side, to {4}",
                n, n, step, (n - 1) * step, dir));
            new Thread(delegate ()
            {
                // Bypass is thread-static, so it must be set inside the worker. Play on the main
                // thread still sees the flat world.
                FlatWorld.Bypass = true; // always vanilla: the server's own truth
                try
                {
                    float[] h = new float[n * n];
                    byte[] rgb = new byte[n * n * 3];
                    // Running extremes of the sampled heights; the 16-bit scale stretches between
                    // them.
                    float lo = float.MaxValue, hi = float.MinValue;
                    for (int j = 0; j < n; j++)
                        for (int i = 0; i < n; i++)
                        {
                            // Column i runs west to east and row j runs south to north. With n =
                            // 513, step 2 and cx = 0, x goes from -512 to 512.
                            float x = cx - half + i * step, z = cz - half + j * step;
                            Heightmap.Biome bm = wg.GetBiome(x, z, 0.02f, false);
                            Color unused;
                            float ht = wg.GetBiomeHeight(bm, x, z, out unused, false, true);
                            // Row-major index into h, and times three into rgb.
                            int k = j * n + i;
                            h[k] = ht;
                            if (ht < lo) lo = ht;
                            if (ht > hi) hi = ht;
                            Color32 c = Colour(bm);
                            rgb[k * 3] = c.r; rgb[k * 3 + 1] = c.g; rgb[k * 3 + 2] = c.b;
                        }
                    // 16-bit little-endian, row 0 = south (min z), col 0 = west (min x)
                    byte[] raw = new byte[n * n * 2];
                    // A flat area has hi equal to lo. The floor avoids dividing by zero and maps
                    // every sample to 0.
                    float range = Mathf.Max(0.001f, hi - lo);
                    for (int j = 0; j < n; j++)
                        for (int i = 0; i < n; i++)
                        {
                            int u = (j * n + i) * 2;
                            // With lo 20, hi 60 and a height of 40: 0.5 × 65535 = 32767.5, which
                            // rounds to 32768.
                            var v = (ushort)Mathf.RoundToInt((h[j * n + i] - lo) / range * 65535.0f);
                            // Low byte first, which makes each value little-endian.
                            raw[u] = (byte)(v & 255); raw[u + 1] = (byte)(v >> 8);
                        }
                    File.WriteAllBytes(Path.Combine(dir, "height.raw"), raw);
                    // biome image as PPM
                    using (FileStream fs = File.Create(Path.Combine(dir, "biome.ppm")))
                    {
                        // Binary PPM header: P6, then width and height, then a maximum channel
                        // value of 255, followed by raw RGB triples.
                        byte[] hdr = System.Text.Encoding.ASCII.GetBytes("P6\n" + n + " " + n + "\n255\n");
                        fs.Write(hdr, 0, hdr.Length);
                        // PPM stores rows from the top down, so starting at j = n - 1 puts north
                        // at the top. The height file keeps south first.
                        for (int j = n - 1; j >= 0; j--) // rows written north first
                            fs.Write(rgb, j * n * 3, n * 3);
                    }
                    // Invariant culture keeps the decimal point as '.', so the JSON numbers parse
                    // in any locale.
                    var inv = CultureInfo.InvariantCulture;
                    File.WriteAllText(Path.Combine(dir, "meta.json"),
                        "{\n" +
                        string.Format("  \"world\": \"{0}\", \"seed\": \"{1}\",\n  \"centre\": [{2}, {3}], \"samples\": {4}, \"metresPerSample\": {5}, \"sizeMetres\": {6},\n",
                            wName, wSeed, cx.ToString(inv), cz.ToString(inv), n, step.ToString(inv), ((n - 1) * step).ToString(inv)) +
                        "  \"heightMin\": " + lo.ToString("0.###", inv) + ", \"heightMax\": " + hi.ToString("0.###", inv) + ", \"waterLevel\": 30,\n" +
                        "  \"heightRaw\": \"16-bit little-endian, row 0 = south edge (min z), column 0 = west edge (min x); value 0..65535 = heightMin..heightMax metres\",\n" +
                        "  \"biomeColours\": { \"Meadows\": \"#7fb04a\", \"BlackForest\": \"#2f4a2a\", \"Swamp\": \"#5a5a3a\", \"Mountain\": \"#e8e8f0\", \"Plains\": \"#d8c770\", \"Ocean\": \"#2a4a7a\", \"Mistlands\": \"#6a5a7a\", \"AshLands\": \"#8a2a1a\", \"DeepNorth\": \"#bcd8f0\" }\n}\n");
                    Log.Info(string.Format("terrain export done: {0} (heights {1:0.#}..{2:0.#} m)", dir, lo, hi));
                }
                catch (Exception e) { Log.Warn("terrain export failed: " + e.Message); }
                finally { FlatWorld.Bypass = false; _busy = false; }
            })
            { IsBackground = true, Name = "elrivia-terrain-export" }.Start();
        }

        /// <summary>
        /// Swaps every character the file system rejects, and also spaces, for '_'.
        /// </summary>
        private static string Safe(string s)
        {
            foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            return s.Replace(' ', '_');
        }

        private static Color32 Colour(Heightmap.Biome b)
        {
            // The colours match the hex values listed in meta.json. Any biome not listed here,
            // such as a combined or unset value, is drawn black.
            switch (b)
            {
                case Heightmap.Biome.Meadows: return new Color32(127, 176, 74, 255);
                case Heightmap.Biome.BlackForest: return new Color32(47, 74, 42, 255);
                case Heightmap.Biome.Swamp: return new Color32(90, 90, 58, 255);
                case Heightmap.Biome.Mountain: return new Color32(232, 232, 240, 255);
                case Heightmap.Biome.Plains: return new Color32(216, 199, 112, 255);
                case Heightmap.Biome.Ocean: return new Color32(42, 74, 122, 255);
                case Heightmap.Biome.Mistlands: return new Color32(106, 90, 122, 255);
                case Heightmap.Biome.AshLands: return new Color32(138, 42, 26, 255);
                case Heightmap.Biome.DeepNorth: return new Color32(188, 216, 240, 255);
                default: return new Color32(0, 0, 0, 255);
            }
        }
    }
}
