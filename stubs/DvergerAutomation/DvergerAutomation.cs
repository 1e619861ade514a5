// Stands in for the Dverger Automation mod's plugin: its GUID, its settings, and its buttons kept in step with the inventory window each frame.
using BepInEx;
using BepInEx.Configuration;

namespace DvergerAutomation
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class DvergerAutomation : BaseUnityPlugin
    {
        public const string PluginGUID = "MidngightsFX.DvergerAutomation";
        public const string PluginName = "DvergerAutomation";
        public const string PluginVersion = "1.0.0";

        /// <summary>How far from the player linked chests count towards crafting.</summary>
        public static ConfigEntry<float> networkRange;
        /// <summary>On: recipes may use what the linked chests hold.</summary>
        public static ConfigEntry<bool> craftFromStorage;

        private void Awake()
        {
            networkRange = Config.Bind("Storage", "NetworkRange", 50f, "How far from you linked chests count towards crafting.");
            craftFromStorage = Config.Bind("Storage", "CraftFromStorage", true, "Recipes may use what the linked chests hold.");
        }

        private void Update()
        {
            InventoryButtons.Tick(InventoryGui.instance);
        }

        private void OnDestroy()
        {
            InventoryButtons.Remove();
            ContainerNetwork.Clear();
        }
    }
}
