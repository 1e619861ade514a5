// Stands in for the RustyBags mod's plugin: its GUID, which prefabs are bags and quivers, and turning the local player's bag items into bags that carry an inventory.
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace RustyBags
{
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    public class RustyBagsPlugin : BaseUnityPlugin
    {
        public const string ModGUID = "RustyMods.RustyBags";
        public const string ModName = "RustyBags";
        public const string ModVersion = "1.0.0";

        public static ConfigEntry<string> bagPrefabs;
        public static ConfigEntry<string> quiverPrefabs;

        private Harmony _harmony;

        private void Awake()
        {
            bagPrefabs = Config.Bind("General", "BagPrefabs", "RustyBag", "Comma separated beginnings of the prefab names that are bags.");
            quiverPrefabs = Config.Bind("General", "QuiverPrefabs", "RustyQuiver", "Comma separated beginnings of the prefab names that are quivers.");
            _harmony = new Harmony(ModGUID);
            _harmony.PatchAll(typeof(RustyBagsPlugin).Assembly);
        }

        /// <summary>Each bag or quiver the local player carries becomes one that carries its inventory, keeping its place and whether it is worn.</summary>
        private void Update()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            List<ItemDrop.ItemData> items = player.GetInventory().GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData item = items[i];
                if (item is Bag || item.m_dropPrefab == null) continue;
                Bag bag = Matches(quiverPrefabs, item.m_dropPrefab.name) ? new Quiver(item)
                    : Matches(bagPrefabs, item.m_dropPrefab.name) ? new Bag(item) : null;
                if (bag == null) continue;
                bool worn = player.IsItemEquiped(item);
                if (worn) player.UnequipItem(item, false);
                items[i] = bag;
                if (worn) player.EquipItem(bag, false);
            }
        }

        private static bool Matches(ConfigEntry<string> list, string prefab)
        {
            foreach (string raw in (list?.Value ?? "").Split(','))
                if (raw.Trim().Length > 0 && prefab.StartsWith(raw.Trim(), StringComparison.Ordinal)) return true;
            return false;
        }

        private void OnDestroy()
        {
            _harmony?.UnpatchAll(ModGUID);
            BagGui.m_currentBag = null;
        }
    }
}
