// The host's part, as BepInEx and the game do it: loads PriteVel (and any mod stand-ins named on the
// command line) through the Chainloader, runs frames on the title screen, enters a world with a local
// player, opens and closes the inventory, a chest, the map and the pause menu, leaves and quits.
// With --server it starts as a dedicated server (no graphics device) instead; with --script it loads
// PriteVel as BepInEx's script engine loads a plugin (a development build), then plays the same session.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;

namespace PriteVel.Example
{
    public static class Run
    {
        public static int Main(string[] args)
        {
            bool server = args.Contains("--server");
            Script = args.Contains("--script");
            var mods = args.Where(a => !a.StartsWith("--")).ToArray();
            List<string> log = server ? Server(mods) : Client(mods);
            System.Console.WriteLine($"{log.Count} log lines");
            return 0;
        }

        // As BepInEx does, a plugin's name resolves to the plugin already loaded.
        static Run() => System.AppDomain.CurrentDomain.AssemblyResolve += (_, e) =>
            System.AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == new AssemblyName(e.Name).Name);

        /// <summary>The game folder of the next load; a fresh one each time unless a caller keeps one.</summary>
        public static string Root;

        /// <summary>PriteVel loaded as BepInEx's script engine loads a plugin: read into memory, from no file.</summary>
        public static bool Script;

        /// <summary>The game folder, the boot scene, and the plugins loaded as BepInEx loads them.</summary>
        public static void Load(bool server, params string[] mods)
        {
            Host.Reset();
            string root = Root ?? Path.Combine(Path.GetTempPath(), "pritevel-" + System.Guid.NewGuid().ToString("N"));
            Paths.SetRoot(root);
            SaveSystem.m_saveRoot = Path.Combine(root, "saves");
            Application.persistentDataPath = root;
            // The graphics device is known before any plugin loads; a dedicated server has none.
            SystemInfo.graphicsDeviceType = server ? GraphicsDeviceType.Null : GraphicsDeviceType.Direct3D11;
            lock (ManualLogSource.Lines) ManualLogSource.Lines.Clear();
            GameHost.Boot();
            var assemblies = new List<Assembly> { Script ? ScriptCopy() : typeof(Plugin).Assembly };
            assemblies.AddRange(mods.Select(Mod));
            Chainloader.Start(assemblies.ToArray());
        }

        /// <summary>PriteVel's file read into memory and loaded from there, with a module id of its own: this host
        /// already holds the file's copy (the game would not), and Harmony tells patch methods apart by module id.</summary>
        static Assembly ScriptCopy()
        {
            byte[] bytes = File.ReadAllBytes(typeof(Plugin).Assembly.Location);
            using (var pe = new PEReader(new MemoryStream(bytes)))
            {
                MetadataReader md = pe.GetMetadataReader();
                int at = pe.PEHeaders.MetadataStartOffset + md.GetHeapMetadataOffset(HeapIndex.Guid) + (MetadataTokens.GetHeapOffset(md.GetModuleDefinition().Mvid) - 1) * 16;
                System.Guid.NewGuid().ToByteArray().CopyTo(bytes, at);
            }
            return Assembly.Load(bytes);
        }

        /// <summary>An installed mod: from plugins/ beside the host, or one the build already carries.</summary>
        static Assembly Mod(string name)
        {
            // A mod loaded by an earlier session in this process is the same assembly again.
            Assembly loaded = System.AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name);
            if (loaded != null) return loaded;
            string file = Path.Combine(Path.GetDirectoryName(typeof(Run).Assembly.Location), "plugins", name + ".dll");
            return File.Exists(file) ? Assembly.LoadFrom(file) : Assembly.Load(new AssemblyName(name));
        }

        /// <summary>From the title screen into a world as a new character, with a chest beside the player.</summary>
        public static Player EnterWorld(out Container chest)
        {
            Host.FrameUntil(() => FejdStartup.instance != null);
            Host.Frame(30);
            GameHost.CreateCharacter("Tester");
            Host.Frame(10);
            Player player = GameHost.EnterWorld("Tester", "Example");
            Host.Frame(60);

            // The game's own chest, and something to carry.
            WorldSession.AddItemPrefab("Wood", "$item_wood", ItemDrop.ItemData.ItemType.Material, 50, 2f);
            player.GetInventory().AddItem("Wood", 20, 1, 0, 0L, "");
            var prefab = new GameObject("piece_chest_wood");
            prefab.transform.SetParent(WorldSession.PrefabRoot, false);
            prefab.AddComponent<ZNetView>();
            prefab.AddComponent<Piece>().m_name = "$piece_chestwood";
            prefab.AddComponent<Container>().m_name = "$piece_chestwood";
            WorldSession.AddPrefab(prefab);
            chest = WorldSession.Spawn("piece_chest_wood", player.transform.position + Vector3.forward * 2f).GetComponent<Container>();
            Host.Frame(5);
            return player;
        }

        /// <summary>Leaves the world, quits, and hands back the log.</summary>
        public static List<string> Quit()
        {
            if (Player.m_localPlayer != null) { GameHost.LeaveWorld(); Host.Frame(30); }
            Host.Quit();
            lock (ManualLogSource.Lines) return new List<string>(ManualLogSource.Lines);
        }

        /// <summary>The client path: title screen, a world, each window opened and closed, back out, quit.</summary>
        public static List<string> Client(params string[] mods)
        {
            Load(false, mods);
            EnterWorld(out Container chest);
            GameHost.OpenInventory(); Host.Frame(30);
            GameHost.CloseInventory(); Host.Frame(10);
            GameHost.OpenContainer(chest); Host.Frame(30);
            GameHost.CloseContainer(); Host.Frame(10);
            GameHost.OpenMap(); Host.Frame(30);
            GameHost.CloseMap(); Host.Frame(10);
            GameHost.OpenMenu(); Host.Frame(30);
            GameHost.CloseMenu(); Host.Frame(10);
            return Quit();
        }

        /// <summary>The dedicated server: no graphics device, a world with no local player, its ticks, quit.</summary>
        public static List<string> Server(params string[] mods)
        {
            Load(true, mods);
            GameHost.StartDedicated("Example");
            Host.Frame(120);
            return Quit();
        }
    }
}
