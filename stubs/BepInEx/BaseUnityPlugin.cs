// Stands in for BepInEx's BaseUnityPlugin: the base of every plugin, a MonoBehaviour with its PluginInfo, config file and log.
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>What the chainloader knows of this plugin (its Instance is this plugin).</summary>
        public PluginInfo Info { get; }

        /// <summary>The plugin's own settings: BepInEx/config/&lt;GUID&gt;.cfg.</summary>
        public ConfigFile Config { get; }

        /// <summary>A log source named after the plugin.</summary>
        protected ManualLogSource Logger { get; }

        /// <summary>
        /// Finds the plugin's entry in Chainloader.PluginInfos by the GUID of its BepInPlugin attribute; a plugin
        /// created outside the chainloader gets a new entry there.
        /// </summary>
        protected BaseUnityPlugin()
        {
            Type type = GetType();
            BepInPlugin meta = Chainloader.MetadataOf(type)
                ?? throw new InvalidOperationException(type.FullName + " has no BepInPlugin attribute.");
            lock (Chainloader.PluginInfos)
            {
                if (!Chainloader.PluginInfos.TryGetValue(meta.GUID, out PluginInfo info) || info.PluginType != type)
                {
                    info = Chainloader.InfoOf(type);
                    Chainloader.PluginInfos[meta.GUID] = info;
                }
                info.Instance = this;
                Info = info;
            }
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }
    }
}
