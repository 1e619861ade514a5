// Stands in for the ServerSync library's ConfigSync: a server shares chosen config entries with the clients that join, and can lock them.
//
// Wire format: one routed call named "<Name> ConfigSync" carrying a ZPackage that starts with a byte kind.
//   1 Request (client -> server): string clientVersion. The server answers the sender with a State.
//   2 State   (server -> client): string serverVersion, string minimumRequiredVersion, bool locked, then the values.
//   3 Change  (server -> everybody when a shared value or the lock changes; client -> server for a change the
//             client makes while the server is unlocked): bool locked, then the values.
// The values are: int count, then count times (string section, string key, string value as the .cfg file writes it).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace ServerSync
{
    public class ConfigSync
    {
        private const byte Request = 1, State = 2, Change = 3;
        /// <summary>Ticks between two requests of a client that has had no answer yet.</summary>
        private const int RetryTicks = 30;

        private static readonly ManualLogSource Log = new ManualLogSource("ServerSync");
        private static readonly List<ConfigSync> All = new List<ConfigSync>();

        // A fresh engine (Host.Reset) ends every session and sync; the next ConfigSync starts over.
        static ConfigSync() { Host.Resetting += () => { lock (All) All.Clear(); }; }

        /// <summary>The identity the server and its clients match on.</summary>
        public readonly string Name;
        public string DisplayName;
        public string CurrentVersion;
        /// <summary>A client older than this does not take the server's values (it learns the minimum with them); a client does not follow a server older than its own minimum.</summary>
        public string MinimumRequiredVersion;

        private readonly Assembly _owner;
        private readonly List<OwnConfigEntryBase> _entries = new List<OwnConfigEntryBase>();
        private OwnConfigEntryBase _lock;

        // The session this side is attached to.
        private bool _attached;
        private ZNet _net;
        private ZRoutedRpc _rpc;
        private bool _server;
        private int _sinceAsked;
        private bool _receiving;
        private bool _serverLocked;
        private bool _applying;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ConfigSync(string name)
        {
            Name = name ?? throw new ArgumentNullException(nameof(name));
            _owner = Assembly.GetCallingAssembly();
            lock (All)
            {
                // A newer sync of the same name (a reload of the mod) takes the place of the older one.
                All.RemoveAll(s => s.Name == name);
                All.Add(this);
            }
            SyncTicker.Ensure();
        }

        private string RpcName => Name + " ConfigSync";

        /// <summary>True on the server, and on a client until the server's values arrive (and again after it leaves).</summary>
        public bool IsSourceOfTruth => !_receiving;

        /// <summary>Whether the shared entries are locked: the server's lock on a client that has its values, else the locking entry here.</summary>
        public bool IsLocked => _receiving ? _serverLocked : LocalLock;

        private bool LocalLock => _lock != null && Convert.ToInt64(_lock.BaseConfig.BoxedValue) != 0;

        /// <summary>Shares <paramref name="configEntry"/>: on a client its value follows the server's.</summary>
        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            if (configEntry == null) throw new ArgumentNullException(nameof(configEntry));
            var existing = _entries.OfType<SyncedConfigEntry<T>>().FirstOrDefault(e => e.SourceConfig == configEntry);
            if (existing != null) return existing;
            var synced = new SyncedConfigEntry<T>(configEntry);
            _entries.Add(synced);
            Tag(configEntry);
            configEntry.SettingChanged += (s, e) => Changed(synced);
            UpdateReadOnly();
            return synced;
        }

        /// <summary>The server's switch for the lock (any value other than 0 / false locks). It is never taken from the server.</summary>
        public SyncedConfigEntry<T> AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) where T : IConvertible
        {
            if (lockingConfig == null) throw new ArgumentNullException(nameof(lockingConfig));
            if (_lock != null) throw new InvalidOperationException("There is already a locking entry for " + Name);
            var entry = new SyncedConfigEntry<T>(lockingConfig) { SynchronizedConfig = false };
            _lock = entry;
            lockingConfig.SettingChanged += (s, e) => Changed(entry);
            return entry;
        }

        // ---- the frames ----

        internal static void TickAll()
        {
            List<ConfigSync> all;
            lock (All) all = All.ToList();
            foreach (ConfigSync s in all)
            {
                try { s.Tick(); }
                catch (Exception e) { Log.LogError($"{s.Name}: {e}"); }
            }
        }

        private void Tick()
        {
            ZNet net = ZNet.instance;
            // A destroyed ZNet reads as null, so whether this side is attached is kept apart.
            if (_attached && (net == null || !ReferenceEquals(net, _net) || ZRoutedRpc.instance == null)) Detach();
            if (!_attached && net != null && ZRoutedRpc.instance != null) Attach(net, ZRoutedRpc.instance);
            if (!_attached || _server || _receiving) return;
            // A client asks the server for its values until they come.
            if (_rpc.GetServerPeerID() == 0L || _rpc.GetServerPeerID() == _rpc.GetUID()) return;
            if (_sinceAsked-- > 0) return;
            _sinceAsked = RetryTicks;
            var pkg = new ZPackage();
            pkg.Write(Request);
            pkg.Write(CurrentVersion ?? "");
            _rpc.InvokeRoutedRPC(_rpc.GetServerPeerID(), RpcName, pkg);
        }

        private void Attach(ZNet net, ZRoutedRpc rpc)
        {
            _attached = true;
            _net = net;
            _rpc = rpc;
            _server = net.IsServer();
            _sinceAsked = 0;
            rpc.Register<ZPackage>(RpcName, Received);
        }

        /// <summary>The session is over: a client goes back to its own values and saves them.</summary>
        private void Detach()
        {
            _attached = false;
            _net = null;
            _rpc = null;
            if (!_receiving) return;
            _receiving = false;
            foreach (OwnConfigEntryBase e in _entries.Where(e => e.LocalBaseValue != null))
            {
                Quietly(e.BaseConfig, () => e.BaseConfig.BoxedValue = e.LocalBaseValue);
                e.LocalBaseValue = null;
            }
            UpdateReadOnly();
            ConfigFile file = _entries.Select(e => e.BaseConfig.ConfigFile).FirstOrDefault();
            if (file != null && file.SaveOnConfigSet) file.Save();
        }

        // ---- messages ----

        private void Received(long sender, ZPackage pkg)
        {
            if (pkg == null || _rpc == null || sender == _rpc.GetUID()) return;
            byte kind = pkg.ReadByte();
            if (_server)
            {
                if (kind == Request) Answer(sender, pkg.ReadString());
                else if (kind == Change) FromClient(sender, pkg);
                return;
            }
            // A client listens to the server alone.
            if (sender != _rpc.GetServerPeerID()) return;
            if (kind == State)
            {
                string theirs = pkg.ReadString(), theirMinimum = pkg.ReadString();
                if (!Fits(CurrentVersion, theirMinimum))
                {
                    Log.LogError($"{DisplayName ?? Name}: the server needs version {theirMinimum} or newer (this is {CurrentVersion}); its settings are not used.");
                    _receiving = false;
                    _sinceAsked = int.MaxValue;
                    return;
                }
                if (!Fits(theirs, MinimumRequiredVersion))
                {
                    Log.LogError($"{DisplayName ?? Name}: the server has version {theirs}, older than {MinimumRequiredVersion}; its settings are not used.");
                    _sinceAsked = int.MaxValue;
                    return;
                }
                _receiving = true;
                Apply(pkg);
                Log.LogInfo($"{DisplayName ?? Name}: took the server's settings (locked: {_serverLocked}).");
            }
            else if (kind == Change && _receiving) Apply(pkg);
        }

        /// <summary>Server: sends the whole state to a client that asked.</summary>
        private void Answer(long client, string clientVersion)
        {
            if (!Fits(clientVersion, MinimumRequiredVersion))
                Log.LogWarning($"{DisplayName ?? Name}: a client with version {clientVersion} joined; {MinimumRequiredVersion} or newer is needed.");
            var pkg = new ZPackage();
            pkg.Write(State);
            pkg.Write(CurrentVersion ?? "");
            pkg.Write(MinimumRequiredVersion ?? "");
            WriteValues(pkg, _entries.Where(e => e.SynchronizedConfig));
            _rpc.InvokeRoutedRPC(client, RpcName, pkg);
        }

        /// <summary>Server: a client's own change, taken only while unlocked.</summary>
        private void FromClient(long client, ZPackage pkg)
        {
            pkg.ReadBool();
            if (LocalLock)
            {
                Log.LogWarning($"{DisplayName ?? Name}: a change from client {client} was refused, the settings are locked.");
                return;
            }
            // Set like a local change, so the file saves and the change goes out to everybody.
            foreach ((OwnConfigEntryBase e, string value) in ReadValues(pkg)) Set(e.BaseConfig, value);
        }

        /// <summary>Client: puts the server's values (and lock) in place without saving them to the file.</summary>
        private void Apply(ZPackage pkg)
        {
            _serverLocked = pkg.ReadBool();
            foreach ((OwnConfigEntryBase e, string value) in ReadValues(pkg))
            {
                if (!e.SynchronizedConfig) continue;
                e.LocalBaseValue ??= e.BaseConfig.BoxedValue;
                e.ServerValue = value;
                Quietly(e.BaseConfig, () => Set(e.BaseConfig, value));
            }
            UpdateReadOnly();
        }

        /// <summary>A shared entry (or the lock) changed on this side.</summary>
        private void Changed(OwnConfigEntryBase e)
        {
            if (_applying || _rpc == null) return;
            if (_server)
            {
                var pkg = new ZPackage();
                pkg.Write(Change);
                WriteValues(pkg, e == _lock ? Enumerable.Empty<OwnConfigEntryBase>() : new[] { e });
                _rpc.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcName, pkg);
                if (e == _lock) UpdateReadOnly();
                return;
            }
            if (!_receiving || e == _lock || !e.SynchronizedConfig) return;
            // The player's own value becomes the one to go back to after the session.
            e.LocalBaseValue = e.BaseConfig.BoxedValue;
            if (_serverLocked)
            {
                Quietly(e.BaseConfig, () => Set(e.BaseConfig, e.ServerValue));
                return;
            }
            var up = new ZPackage();
            up.Write(Change);
            WriteValues(up, new[] { e });
            _rpc.InvokeRoutedRPC(_rpc.GetServerPeerID(), RpcName, up);
        }

        private void WriteValues(ZPackage pkg, IEnumerable<OwnConfigEntryBase> entries)
        {
            pkg.Write(LocalLock);
            List<OwnConfigEntryBase> list = entries.ToList();
            pkg.Write(list.Count);
            foreach (OwnConfigEntryBase e in list)
            {
                pkg.Write(e.BaseConfig.Definition.Section);
                pkg.Write(e.BaseConfig.Definition.Key);
                pkg.Write(e.BaseConfig.GetSerializedValue());
            }
        }

        private IEnumerable<(OwnConfigEntryBase, string)> ReadValues(ZPackage pkg)
        {
            int n = pkg.ReadInt();
            var read = new List<(OwnConfigEntryBase, string)>(n);
            for (int i = 0; i < n; i++)
            {
                string section = pkg.ReadString(), key = pkg.ReadString(), value = pkg.ReadString();
                OwnConfigEntryBase e = _entries.FirstOrDefault(x => x.BaseConfig.Definition.Section == section && x.BaseConfig.Definition.Key == key);
                if (e != null) read.Add((e, value));
            }
            return read;
        }

        private void Set(ConfigEntryBase entry, string value)
        {
            try { entry.SetSerializedValue(value); }
            catch (Exception ex) { Log.LogWarning($"{DisplayName ?? Name}: {entry.Definition} = \"{value}\" could not be read ({ex.Message})."); }
        }

        /// <summary>Sets a value without saving the file and without sending it on.</summary>
        private void Quietly(ConfigEntryBase entry, Action set)
        {
            ConfigFile file = entry.ConfigFile;
            bool save = file.SaveOnConfigSet;
            bool was = _applying;
            file.SaveOnConfigSet = false;
            _applying = true;
            try { set(); }
            finally
            {
                _applying = was;
                file.SaveOnConfigSet = save;
            }
        }

        private static bool Fits(string version, string minimum)
        {
            if (string.IsNullOrEmpty(minimum)) return true;
            return ParseVersion(version) >= ParseVersion(minimum);
        }

        private static Version ParseVersion(string text)
        {
            string core = (text ?? "").Trim();
            int cut = core.IndexOfAny(new[] { '-', '+', ' ' });
            if (cut >= 0) core = core.Substring(0, cut);
            if (!core.Contains(".")) core += ".0";
            return Version.TryParse(core, out Version v) ? v : new Version(0, 0);
        }

        // ---- the read-only tag ----

        /// <summary>Gives the entry a ConfigurationManagerAttributes tag when it has none, so config pages can read ReadOnly.</summary>
        private void Tag(ConfigEntryBase entry)
        {
            if (FindTag(entry) != null) return;
            Type type = OwnerTypes().FirstOrDefault(t => t.Name == "ConfigurationManagerAttributes" && !t.IsAbstract && t.IsClass)
                        ?? typeof(ConfigurationManagerAttributes);
            object tag = Activator.CreateInstance(type, true);
            ConfigDescription d = entry.Description;
            entry.Description = new ConfigDescription(d.Description, d.AcceptableValues, d.Tags.Append(tag).ToArray());
        }

        private IEnumerable<Type> OwnerTypes()
        {
            if (_owner == null) return Enumerable.Empty<Type>();
            try { return _owner.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        private static object FindTag(ConfigEntryBase entry) =>
            entry.Description?.Tags?.FirstOrDefault(t => t != null && t.GetType().Name == "ConfigurationManagerAttributes");

        private void UpdateReadOnly()
        {
            bool readOnly = _receiving && _serverLocked;
            foreach (OwnConfigEntryBase e in _entries.Where(e => e.SynchronizedConfig))
            {
                object tag = FindTag(e.BaseConfig);
                if (tag == null) continue;
                Type t = tag.GetType();
                FieldInfo f = t.GetField("ReadOnly", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (f != null) { f.SetValue(tag, readOnly); continue; }
                t.GetProperty("ReadOnly", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.SetValue(tag, readOnly);
            }
        }
    }

    /// <summary>
    /// The tag config pages read: ReadOnly is on while the server's lock holds a shared entry. Given to a shared entry
    /// that has none, unless the mod that made the ConfigSync has a class of this name of its own (then that one is used).
    /// </summary>
    public sealed class ConfigurationManagerAttributes
    {
        public bool? ReadOnly;
    }

    /// <summary>Runs every ConfigSync once a frame.</summary>
    internal sealed class SyncTicker : MonoBehaviour
    {
        private static SyncTicker _instance;

        internal static void Ensure()
        {
            if (_instance != null) return;
            var go = new GameObject("ServerSync");
            UnityEngine.Object.DontDestroyOnLoad(go);
            _instance = go.AddComponent<SyncTicker>();
        }

        private void Update() => ConfigSync.TickAll();
    }
}
