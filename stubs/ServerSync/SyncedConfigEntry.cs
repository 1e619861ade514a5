// Stands in for the ServerSync library's OwnConfigEntryBase and SyncedConfigEntry<T>: a config entry a ConfigSync shares.
using BepInEx.Configuration;

namespace ServerSync
{
    public abstract class OwnConfigEntryBase
    {
        /// <summary>On a client that follows the server: the player's own value, put back when the session ends.</summary>
        public object LocalBaseValue;
        /// <summary>Whether the value follows the server (on by default).</summary>
        public bool SynchronizedConfig = true;
        /// <summary>The server's value as text, on a client that follows it.</summary>
        internal string ServerValue;

        public abstract ConfigEntryBase BaseConfig { get; }
    }

    public class SyncedConfigEntry<T> : OwnConfigEntryBase
    {
        public readonly ConfigEntry<T> SourceConfig;

        public SyncedConfigEntry(ConfigEntry<T> sourceConfig) { SourceConfig = sourceConfig; }

        public override ConfigEntryBase BaseConfig => SourceConfig;
    }
}
