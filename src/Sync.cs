using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using ServerSync;
using Elrivia;

namespace PriteVel
{
    // on a server, the listed entries follow the host's values.
    internal static class Sync
    {
        private static ConfigSync _sync;
        // the entries the server shares with players who join.
        private static readonly (string, string)[] Synced =
        {
            ("Automation", "Smelters"), ("Automation", "AreaPickup"),
            ("Automation", "AreaRadius"), ("Automation", "AreaSameOnly"),
            ("Inventory", "ChestRange"), ("Inventory", "CraftFromChests"),
            ("Inventory", "BuildFromChests"), ("Inventory", "LighterCoins"),
            ("Inventory", "CoinWeight"),
            ("Map", "OreDetect"), ("Map", "DungeonDetect"), ("Map", "OreRadius"),
        };

        internal static void Bind(ConfigFile c)
        {
            _sync = new ConfigSync("elrivia.ui") { DisplayName = "PriteVel", CurrentVersion = "0.5.1" };
            // AddConfigEntry<T> is generic and internal, so go around it once by reflection.
            MethodInfo add = AccessTools.Method(typeof(ConfigSync), "AddConfigEntry");
            foreach ((string s, string k) in Synced.Concat(Extras.Synced))
            {
                ConfigDefinition d = new(s, k);
                // An entry not yet bound in this file is skipped, so only settings bound before
                // this call are shared.
                if (!c.ContainsKey(d)) continue;
                ConfigEntryBase e = c[d];
                // SettingType closes the generic method per entry, so entries of different value
                // types can go through the one MethodInfo.
                add.MakeGenericMethod(e.SettingType).Invoke(_sync, new object[] { e });
            }
            // Defaults to on, so a server locks the shared entries unless its config says
            // otherwise.
            _sync.AddLockingConfigEntry(c.Bind("Server", "LockConfiguration", true,
                "When this game is the server: on, players who join use its Automation, chest, coin and ore "
                + "detection settings and only its admins can change them; off, anyone on it can."));
        }

        internal static bool ReadOnly(ConfigEntryBase e)
        {
            // Null tags, or no ConfigurationManagerAttributes tag, count as editable.
            return e.Description?.Tags != null
                && e.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(a => a.ReadOnly == true);
        }

        // unpatch only what we patched: the ServerSync Harmony id is shared by every mod that ships
        // ServerSync, so Harmony.UnpatchAll on it would also strip their patches.
        internal static void Unload()
        {
            Harmony h = new("org.bepinex.helpers.ServerSync");
            Assembly ours = typeof(Sync).Assembly;
            // ToList copies the patched-method list before Unpatch changes the patch state.
            foreach (MethodBase m in Harmony.GetAllPatchedMethods().ToList())
            {
                Patches info = Harmony.GetPatchInfo(m);
                if (info is null) continue;
                // The owner id alone would also match other mods' ServerSync copies; the assembly
                // check keeps it to this one.
                foreach (HarmonyLib.Patch p in info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers))
                    if (p.owner == h.Id && p.PatchMethod.DeclaringType?.Assembly == ours) h.Unpatch(m, p.PatchMethod);
            }
        }
    }

    // the settings tag ConfigurationManager reads, and ServerSync finds by its name: ReadOnly
    // greys out an entry the server has locked (read back by Sync.ReadOnly).
    internal sealed class ConfigurationManagerAttributes
    {
        public bool? ReadOnly;
    }
}
