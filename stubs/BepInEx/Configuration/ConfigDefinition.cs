// Stands in for BepInEx's ConfigDefinition: the section and key that name one setting.
using System;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        private static readonly char[] Invalid = { '=', '\n', '\t', '\\', '"', '\'', '[', ']' };

        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            Check(section, nameof(section));
            Check(key, nameof(key));
            Section = section;
            Key = key;
        }

        private static void Check(string text, string what)
        {
            if (text == null) throw new ArgumentNullException(what);
            if (text != text.Trim()) throw new ArgumentException("Cannot start or end with spaces.", what);
            if (text.IndexOfAny(Invalid) >= 0) throw new ArgumentException("Cannot hold any of: = \\n \\t \\ \" ' [ ]", what);
        }

        public bool Equals(ConfigDefinition other) =>
            other != null && string.Equals(Section, other.Section) && string.Equals(Key, other.Key);

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);

        public override int GetHashCode() => HashCode.Combine(Section, Key);

        public static bool operator ==(ConfigDefinition a, ConfigDefinition b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ConfigDefinition a, ConfigDefinition b) => !(a == b);

        public override string ToString() => Section + "." + Key;
    }
}
