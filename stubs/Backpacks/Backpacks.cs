// Stands in for the Backpacks mod's plugin: its GUID, its settings, an inventory for every pack the local player carries, and its patches on the inventory window.
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace Backpacks
{
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    public class Backpacks : BaseUnityPlugin
    {
        public const string ModGUID = "org.bepinex.plugins.backpacks";
        public const string ModName = "Backpacks";
        public const string ModVersion = "1.0.0";

        /// <summary>Prefab names of packs start with this.</summary>
        public const string PackPrefix = "bp_";

        public enum Toggle { Off = 0, On = 1 }

        /// <summary>On: opening the inventory also opens the pack worn.</summary>
        public static ConfigEntry<Toggle> autoOpenBackpack;
        public static ConfigEntry<int> backpackColumns;
        public static ConfigEntry<int> backpackRows;

        private Harmony _harmony;

        private void Awake()
        {
            autoOpenBackpack = Config.Bind("General", "AutoOpenBackpack", Toggle.On, "Opening the inventory also opens the backpack you wear.");
            backpackColumns = Config.Bind("General", "BackpackColumns", 5, "Columns of a backpack's inventory.");
            backpackRows = Config.Bind("General", "BackpackRows", 3, "Rows of a backpack's inventory.");
            _harmony = new Harmony(ModGUID);
            _harmony.PatchAll(typeof(Backpacks).Assembly);
        }

        private void Update()
        {
            // Every pack carried by the local player has its inventory.
            Player player = Player.m_localPlayer;
            if (player == null) return;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                if (IsPack(item)) ItemContainer.For(item);
        }

        public static bool IsPack(ItemDrop.ItemData item)
            => item?.m_dropPrefab != null && item.m_dropPrefab.name.StartsWith(PackPrefix, System.StringComparison.Ordinal);

        private void OnDestroy()
        {
            _harmony?.UnpatchAll(ModGUID);
            CustomContainer.OpenFakeItemsContainer.Close();
        }
    }
}
