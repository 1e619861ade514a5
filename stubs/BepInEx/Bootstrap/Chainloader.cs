// Stands in for BepInEx's Chainloader: finds the plugins in the given assemblies, orders them by dependency and starts them on one GameObject.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        // A fresh engine (Host.Reset) has destroyed every plugin, so the loader starts over too.
        static Chainloader() { Host.Resetting += Reset; }

        /// <summary>Every loaded plugin by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>The "BepInEx_Manager" object that carries every plugin as a component (null before Start).</summary>
        public static GameObject ManagerObject { get; private set; }

        /// <summary>
        /// Stand-in only (what the loader does at game start): finds every non-abstract BaseUnityPlugin class with
        /// [BepInPlugin] in <paramref name="assemblies"/>, orders them so that dependencies come first, skips any whose
        /// hard dependency is missing, too old or fails, and adds each to the "BepInEx_Manager" object (its Awake runs
        /// then; Start and Update in the frames). Plugins already loaded count as present. Returns the plugins started.
        /// </summary>
        public static List<PluginInfo> Start(params Assembly[] assemblies)
        {
            var found = new Dictionary<string, PluginInfo>();
            foreach (Assembly asm in assemblies ?? Array.Empty<Assembly>())
            {
                if (asm == null) continue;
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (Type t in types.OrderBy(t => t.FullName, StringComparer.Ordinal))
                {
                    if (t.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(t)) continue;
                    BepInPlugin meta = MetadataOf(t);
                    if (meta == null) continue;
                    if (string.IsNullOrEmpty(meta.GUID)) { Log.LogWarning($"Skipping {t.FullName}: its BepInPlugin has no GUID."); continue; }
                    if (found.ContainsKey(meta.GUID) || PluginInfos.ContainsKey(meta.GUID))
                    {
                        Log.LogWarning($"Skipping [{meta.Name} {meta.Version}] ({t.FullName}): a plugin with GUID {meta.GUID} is already there.");
                        continue;
                    }
                    found[meta.GUID] = InfoOf(t);
                }
            }

            // Dependencies first: a depth-first walk over the GUIDs in name order, so the order is the same every run.
            var order = new List<PluginInfo>();
            var state = new Dictionary<string, int>(); // 1 = being walked, 2 = done
            void Visit(PluginInfo p, Stack<string> path)
            {
                string guid = p.Metadata.GUID;
                if (state.TryGetValue(guid, out int s))
                {
                    if (s == 1) Log.LogWarning($"Dependency loop: {string.Join(" -> ", path.Reverse())} -> {guid}");
                    return;
                }
                state[guid] = 1;
                path.Push(guid);
                foreach (BepInDependency d in p.Dependencies)
                    if (found.TryGetValue(d.DependencyGUID, out PluginInfo dep)) Visit(dep, path);
                path.Pop();
                state[guid] = 2;
                order.Add(p);
            }
            foreach (PluginInfo p in found.Values.OrderBy(p => p.Metadata.GUID, StringComparer.Ordinal)) Visit(p, new Stack<string>());

            var started = new List<PluginInfo>();
            var failed = new HashSet<string>();
            foreach (PluginInfo p in order)
            {
                BepInPlugin meta = p.Metadata;
                var missing = new List<string>();
                foreach (BepInDependency d in p.Dependencies.Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0))
                {
                    bool ok = PluginInfos.TryGetValue(d.DependencyGUID, out PluginInfo have) && !failed.Contains(d.DependencyGUID);
                    if (!ok) missing.Add(d.DependencyGUID + (d.MinimumVersion > new Version(0, 0) ? " v" + d.MinimumVersion + "+" : ""));
                    else if (have.Metadata.Version < d.MinimumVersion) missing.Add($"{d.DependencyGUID} v{d.MinimumVersion}+ (installed: v{have.Metadata.Version})");
                }
                if (missing.Count > 0)
                {
                    failed.Add(meta.GUID);
                    Log.LogError($"Could not load [{meta.Name} {meta.Version}] because it has missing dependencies: {string.Join(", ", missing)}");
                    continue;
                }

                if (ManagerObject == null)
                {
                    ManagerObject = new GameObject("BepInEx_Manager");
                    UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
                }
                Log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
                PluginInfos[meta.GUID] = p;
                try
                {
                    ManagerObject.AddComponent(p.PluginType);
                    started.Add(p);
                }
                catch (Exception e)
                {
                    failed.Add(meta.GUID);
                    PluginInfos.Remove(meta.GUID);
                    Log.LogError($"Error loading [{meta.Name} {meta.Version}]: {(e is TargetInvocationException && e.InnerException != null ? e.InnerException : e)}");
                }
            }
            Log.LogMessage($"Chainloader startup complete: {started.Count} plugin(s) loaded");
            return started;
        }

        /// <summary>Stand-in only, for tests: forgets every plugin and destroys the manager object with them.</summary>
        public static void Reset()
        {
            if (ManagerObject != null) UnityEngine.Object.DestroyImmediate(ManagerObject);
            ManagerObject = null;
            lock (PluginInfos) PluginInfos.Clear();
        }

        // ---- reading a plugin class ----

        internal static BepInPlugin MetadataOf(Type t) => t.GetCustomAttribute<BepInPlugin>(false);

        internal static PluginInfo InfoOf(Type t)
        {
            return new PluginInfo
            {
                PluginType = t,
                Metadata = MetadataOf(t),
                Dependencies = t.GetCustomAttributes<BepInDependency>(true).ToList(),
                TypeName = t.FullName,
                Location = t.Assembly.IsDynamic ? "" : t.Assembly.Location,
            };
        }
    }
}
