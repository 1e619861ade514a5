// Stands in for BepInEx's ConfigFile: the settings of one .cfg file, read from and written back to disk.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly object _lock = new object();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        /// <summary>Values found in the file that no setting has been bound to yet; kept and written back on save.</summary>
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin _owner;
        private bool _reloading;

        /// <summary>Full path of the .cfg file.</summary>
        public string ConfigFilePath { get; }

        /// <summary>When on (the default), every change of a value and every new binding saves the file.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>Raised after any setting of this file changes (sender is the entry).</summary>
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        // ---- reading the settings -------------------------------------------------------------

        public ConfigEntryBase this[ConfigDefinition key]
        {
            get { lock (_lock) return _entries[key]; }
        }

        public int Count { get { lock (_lock) return _entries.Count; } }

        public ICollection<ConfigDefinition> Keys { get { lock (_lock) return _entries.Keys.ToList(); } }

        public bool ContainsKey(ConfigDefinition key) { lock (_lock) return _entries.ContainsKey(key); }

        /// <summary>Forgets a bound setting; its current value stays in the file as an unbound line.</summary>
        public bool Remove(ConfigDefinition key)
        {
            lock (_lock)
            {
                if (!_entries.TryGetValue(key, out ConfigEntryBase e)) return false;
                _entries.Remove(key);
                _orphans[key] = e.GetSerializedValue();
                return true;
            }
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            List<KeyValuePair<ConfigDefinition, ConfigEntryBase>> copy;
            lock (_lock) copy = _entries.ToList();
            return copy.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        // ---- binding ------------------------------------------------------------------------------

        /// <summary>
        /// The setting named by <paramref name="configDefinition"/>: the value saved in the file when there is
        /// one, else <paramref name="defaultValue"/>. Binding the same name twice returns the same entry.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (configDefinition == null) throw new ArgumentNullException(nameof(configDefinition));
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException($"Type {typeof(T)} has no converter to and from text; add one to TomlTypeConverter first.");
            ConfigEntry<T> entry;
            lock (_lock)
            {
                if (_entries.TryGetValue(configDefinition, out ConfigEntryBase old))
                    return (ConfigEntry<T>)old;
                entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                _entries[configDefinition] = entry;
                if (_orphans.TryGetValue(configDefinition, out string saved))
                {
                    _orphans.Remove(configDefinition);
                    Load(entry, saved);
                }
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description ?? ""));

        /// <summary>Puts a text value read from the file into an entry, without saving; unreadable text keeps the old value.</summary>
        private void Load(ConfigEntryBase entry, string text)
        {
            bool was = _reloading;
            _reloading = true;
            try { entry.SetSerializedValue(text); }
            catch (Exception e)
            {
                new ManualLogSource("BepInEx").LogWarning($"{ConfigFilePath}: {entry.Definition} = \"{text}\" is not a {entry.SettingType.Name} ({e.Message}); the value is left as it was.");
            }
            finally { _reloading = was; }
        }

        // ---- the file ------------------------------------------------------------------------------

        /// <summary>Reads the file again: bound settings take its values, the others are kept as unbound lines.</summary>
        public void Reload()
        {
            lock (_lock)
            {
                var read = new Dictionary<ConfigDefinition, string>();
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    string key = line.Substring(0, eq).Trim();
                    string value = line.Substring(eq + 1).Trim();
                    try { read[new ConfigDefinition(section, key)] = value; }
                    catch (ArgumentException) { /* a name no setting could have */ }
                }
                _orphans.Clear();
                foreach (KeyValuePair<ConfigDefinition, string> kv in read)
                {
                    if (_entries.TryGetValue(kv.Key, out ConfigEntryBase entry)) Load(entry, kv.Value);
                    else _orphans[kv.Key] = kv.Value;
                }
            }
        }

        /// <summary>Writes every setting (bound or not) to the file, by section and key, each with its comments.</summary>
        public void Save()
        {
            lock (_lock)
            {
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var all = _entries.Select(kv => (def: kv.Key, entry: kv.Value, text: (string)null))
                    .Concat(_orphans.Select(kv => (def: kv.Key, entry: (ConfigEntryBase)null, text: kv.Value)))
                    .OrderBy(x => x.def.Section, StringComparer.Ordinal)
                    .ThenBy(x => x.def.Key, StringComparer.Ordinal)
                    .ToList();
                using (var w = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(false)))
                {
                    if (_owner != null)
                    {
                        w.WriteLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
                        w.WriteLine($"## Plugin GUID: {_owner.GUID}");
                        w.WriteLine();
                    }
                    foreach (var group in all.GroupBy(x => x.def.Section))
                    {
                        w.WriteLine("[" + group.Key + "]");
                        foreach (var x in group)
                        {
                            w.WriteLine();
                            x.entry?.WriteDescription(w);
                            w.WriteLine(x.def.Key + " = " + (x.entry != null ? x.entry.GetSerializedValue() : x.text));
                        }
                        w.WriteLine();
                    }
                }
            }
        }

        /// <summary>Called by an entry whose value changed: saves (unless off or reading the file), then tells the listeners.</summary>
        internal void OnSettingChanged(object sender, ConfigEntryBase changed)
        {
            if (SaveOnConfigSet && !_reloading) Save();
            var args = new SettingChangedEventArgs(changed);
            SettingChanged?.Invoke(sender, args);
            changed.RaiseOwnChanged(sender, args);
        }
    }
}
