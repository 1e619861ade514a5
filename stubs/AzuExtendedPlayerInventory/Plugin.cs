// Stands in for the AzuExtendedPlayerInventory mod's plugin: its GUID, its settings, and the rows it adds to the player's inventory for its equipment and quick slots.
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace AzuEPI
{
    public enum Toggle { Off = 0, On = 1 }

    [BepInPlugin(ModGUID, ModName, ModVersion)]
    public class AzuExtendedPlayerInventoryPlugin : BaseUnityPlugin
    {
        public const string ModGUID = "Azumatt.AzuExtendedPlayerInventory";
        public const string ModName = "AzuExtendedPlayerInventory";
        public const string ModVersion = "2.0.0";

        public static ConfigEntry<Toggle> EquipmentRow;
        public static ConfigEntry<int> ExtraRows;
        public static ConfigEntry<Toggle> OneUtility;
        public static ConfigEntry<Toggle> QuickSlotsOnHud;

        private static Harmony _harmony;

        private void Awake()
        {
            EquipmentRow = Config.Bind("2 - Inventory", "Enable Equipment Row", Toggle.On, "Adds rows below the bag for the worn gear and the quick slots.");
            ExtraRows = Config.Bind("2 - Inventory", "Extra Inventory Rows", 0, "Bag rows added to the game's four.");
            OneUtility = Config.Bind("3 - Equipment", "One Utility Item At A Time", Toggle.On, "Only one utility item may be worn at a time.");
            QuickSlotsOnHud = Config.Bind("4 - Quick Slots", "Show Quick Slots on HUD", Toggle.On, "Shows the quick slots on the HUD.");
            // A changed row setting resizes the local player's bag at once.
            EquipmentRow.SettingChanged += (_, __) => Layout.Apply(Player.m_localPlayer);
            ExtraRows.SettingChanged += (_, __) => Layout.Apply(Player.m_localPlayer);
            _harmony ??= new Harmony(ModGUID);
            _harmony.PatchAll(typeof(AzuExtendedPlayerInventoryPlugin).Assembly);
        }

        private void OnDestroy()
        {
            _harmony?.UnpatchAll(ModGUID);
            _harmony = null;
        }
    }
}
