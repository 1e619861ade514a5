/*
 * Registers a fixed list of config entries with ServerSync so a server can push them to players,
 * plus a locking entry that decides whether they are enforced. Entries missing from the ConfigFile
 * when Bind runs are skipped. ReadOnly reads a ConfigurationManager flag, and Unload removes this
 * assembly's ServerSync Harmony patches.
 */
using System.Collections.Generic; using System.Linq; using System.Reflection;
using BepInEx.Configuration; using HarmonyLib; using ServerSync;

namespace PriteVel
{
    // What a server can lock for the players on it: only entries already bound in the config file
    // are synced, the rest are skipped.
    internal static class Sync
    {
        static readonly (string s, string k)[] Synced =
        {
            // Automation, the part everyone shares a world on
            ("Automation", "Smelters"), ("Automation", "AreaPickup"),
            ("Automation", "AreaRadius"), ("Automation", "AreaSameOnly"),
            // Inventory's moves
            ("Inventory", "ChestRange"), ("Inventory", "CraftFromChests"),
            ("Inventory", "BuildFromChests"), ("Inventory", "LighterCoins"), ("Inventory", "CoinWeight"),
            // Map's scans
            ("Map", "OreDetect"), ("Map", "DungeonDetect"), ("Map", "OreRadius")
        };

        static ConfigSync _sync;

        internal static void Bind(ConfigFile c)
        {
            _sync = new ConfigSync("elrivia.ui") { DisplayName = "PriteVel", CurrentVersion = "0.3.0" };
            var am = AccessTools.Method(typeof(ConfigSync), nameof(ConfigSync.AddConfigEntry));
            foreach (var (s, k) in Synced)
            {
                var key = new ConfigDefinition(s, k);
                // Keys the file has no entry for are skipped, so the indexer on the next line only
                // sees bound entries.
                if (!c.ContainsKey(key)) continue;
                var e = c[key];
                // AddConfigEntry is generic and each entry's type is only known at runtime, so it
                // is closed here; a bool entry, for example, calls AddConfigEntry<bool>.
                am.MakeGenericMethod(e.SettingType).Invoke(_sync, new object[] { e });
            }
            _sync.AddLockingConfigEntry(c.Bind("Server", "LockConfiguration", true,
                "When this game is the server: on, players who join use its Automation, chest, coin and ore detection settings and only its admins can change them; off, anyone on it can."));
        }

        /// <summary>
        /// True only when the tags hold a ConfigurationManagerAttributes whose ReadOnly is exactly
        /// true; a null description or tag list gives false.
        /// </summary>
        internal static bool ReadOnly(ConfigEntryBase e) =>
            e.Description?.Tags is { } t && t.OfType<ConfigurationManagerAttributes>().Any(a => a.ReadOnly == true);

        // A hot reload removes the ServerSync patches this assembly made.
        internal static void Unload()
        {
            var h = new Harmony("org.bepinex.helpers.ServerSync");
            var mine = typeof(Sync).Assembly;
            foreach (var m in Harmony.GetAllPatchedMethods().ToList())
            {
                // A patch goes only when the ServerSync Harmony id owns it and its method is
                // declared in this assembly, so other assemblies' ServerSync patches stay.
                var info = Harmony.GetPatchInfo(m); if (info == null) continue;
                foreach (var p in info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers))
                    if (p.owner == h.Id && p.PatchMethod.DeclaringType?.Assembly == mine) h.Unpatch(m, p.PatchMethod);
            }
        }
    }
}
