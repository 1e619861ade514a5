// Stands in for BepInEx's plugin attributes: BepInPlugin and BepInDependency.
using System;

namespace BepInEx
{
    /// <summary>Marks a class as a plugin: its unique GUID, its display name and its version.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public Version Version { get; protected set; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = ParseVersion(Version);
        }

        /// <summary>"1.2.3", "1.2" or "1.2.3-beta" read as a Version; anything unreadable is 0.0.0.</summary>
        internal static Version ParseVersion(string text)
        {
            if (string.IsNullOrEmpty(text)) return new Version(0, 0, 0);
            string core = text.Trim();
            int cut = core.IndexOfAny(new[] { '-', '+', ' ' });
            if (cut >= 0) core = core.Substring(0, cut);
            if (!core.Contains(".")) core += ".0";
            return Version.TryParse(core, out Version v) ? v : new Version(0, 0, 0);
        }
    }

    /// <summary>Another plugin this one needs (hard) or works with when present (soft).</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            /// <summary>The plugin is not loaded without it.</summary>
            HardDependency = 1,
            /// <summary>When present it loads first; when absent the plugin still loads.</summary>
            SoftDependency = 2,
        }

        public string DependencyGUID { get; protected set; }
        public DependencyFlags Flags { get; protected set; }
        public Version MinimumVersion { get; protected set; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
            MinimumVersion = new Version(0, 0);
        }

        /// <summary>A hard dependency that must be at least the given version.</summary>
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) : this(DependencyGUID)
        {
            MinimumVersion = BepInPlugin.ParseVersion(MinimumDependencyVersion);
        }
    }
}
