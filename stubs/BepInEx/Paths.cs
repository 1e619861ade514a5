// Stands in for BepInEx's Paths: the game and loader folders, all under one root the host chooses.
using System;
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        private static string _root;

        /// <summary>
        /// Stand-in only: puts the game folder (and so BepInEx/, its config/, cache/ and plugins/) under
        /// <paramref name="root"/> and creates those folders. Without a call, a fresh temp folder is used.
        /// </summary>
        public static void SetRoot(string root)
        {
            if (string.IsNullOrEmpty(root)) throw new ArgumentException("A root folder is needed.", nameof(root));
            _root = Path.GetFullPath(root);
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(CachePath);
            Directory.CreateDirectory(PluginPath);
            Directory.CreateDirectory(PatcherPluginPath);
        }

        /// <summary>The game's folder, the one that holds BepInEx/.</summary>
        public static string GameRootPath
        {
            get
            {
                if (_root == null) SetRoot(Path.Combine(Path.GetTempPath(), "bepinex-" + Guid.NewGuid().ToString("N")));
                return _root;
            }
        }

        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string BepInExConfigPath => Path.Combine(ConfigPath, "BepInEx.cfg");
        public static string CachePath => Path.Combine(BepInExRootPath, "cache");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
        public static string PatcherPluginPath => Path.Combine(BepInExRootPath, "patchers");
    }
}
