/*
 * Turns a config file's key/value pairs into a sequence of just its entries.
 */
using BepInEx.Configuration;
using System.Collections.Generic;
using System.Linq;

namespace PriteVel;

internal static class ConfigFileExt
{
    internal static IEnumerable<ConfigEntryBase> Entries(this ConfigFile config) => config.Select(kv => kv.Value);
}
