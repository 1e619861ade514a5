// Stands in for the VNEI mod's plugin: its GUID, its blacklist setting, its tab on the crafting panel, and the catalogue it builds once the game's items are there.
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using VNEI.Logic;

namespace VNEI
{
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string ModGuid = "com.maxsch.valheim.vnei";
        public const string ModName = "VNEI";
        public const string ModVersion = "1.0.0";

        /// <summary>Comma separated prefab names whose recipes are left out of the catalogue.</summary>
        public static ConfigEntry<string> itemBlacklist;

        private void Awake()
        {
            itemBlacklist = Config.Bind("General", "ItemBlacklist", "", "Comma separated prefab names; recipes that use or make one of them are hidden.");
            itemBlacklist.SettingChanged += (_, _) => RecipeInfo.ReadBlacklist();
            RecipeInfo.ReadBlacklist();
            Indexing.Clear();
        }

        private void Update()
        {
            // The catalogue is built once the game's item list is there, and again for a new one.
            if (ObjectDB.instance != null && ObjectDB.instance.m_items.Count > 0 && !Indexing.IndexedFor(ObjectDB.instance))
                Indexing.IndexAll(ObjectDB.instance);
            AddTab();
        }

        /// <summary>VNEI's own tab on the crafting panel.</summary>
        private static void AddTab()
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || gui.m_crafting == null || gui.m_crafting.Find("VNEI") != null) return;
            var tab = new GameObject("VNEI", typeof(RectTransform));
            tab.transform.SetParent(gui.m_crafting, false);
        }

        private void OnDestroy()
        {
            Indexing.Clear();
        }
    }
}
