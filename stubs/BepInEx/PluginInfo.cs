// Stands in for BepInEx's PluginInfo: what the chainloader knows of one loaded plugin.
using System.Collections.Generic;

namespace BepInEx
{
    public class PluginInfo
    {
        /// <summary>The plugin's BepInPlugin attribute: GUID, Name and Version.</summary>
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; } = new List<BepInDependency>();
        /// <summary>The plugin's class.</summary>
        internal System.Type PluginType { get; set; }
        /// <summary>Full name of the plugin's class.</summary>
        public string TypeName { get; internal set; }
        /// <summary>Path of the assembly file the plugin came from (empty for an in-memory assembly).</summary>
        public string Location { get; internal set; }
        /// <summary>The running plugin, once it has been created.</summary>
        public BaseUnityPlugin Instance { get; internal set; }

        public override string ToString() => $"{Metadata?.Name} {Metadata?.Version}";
    }
}
