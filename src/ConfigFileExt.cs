using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;

namespace PriteVel {
    internal static class ConfigFileExt {
        /// <summary>
        /// Skips entries tagged "elrivia.hidden"; a null description or tags keeps the entry.
        /// </summary>
        internal static IEnumerable<ConfigEntryBase> Entries(this ConfigFile c)
            => c.Select(kv => kv.Value)
                .Where(e => !(e.Description?.Tags?.Contains("elrivia.hidden") ?? false));
    }
}
