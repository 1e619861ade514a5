// Stands in for the Quick Stack Store mod's plugin: its GUID, its keys, and its patches that keep its buttons and trash can in step with the inventory window.
using BepInEx;
using HarmonyLib;

namespace QuickStackStore
{
    [BepInPlugin(GUID, NAME, VERSION)]
    public class QuickStackStorePlugin : BaseUnityPlugin
    {
        public const string GUID = "goldenrevolver.quick_stack_store";
        public const string NAME = "Quick Stack Store";
        public const string VERSION = "1.0.0";

        private Harmony _harmony;

        private void Awake()
        {
            QSSConfig.Bind(Config);
            _harmony = new Harmony(GUID);
            _harmony.Patch(AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.Update)),
                postfix: new HarmonyMethod(typeof(QuickStackStorePlugin), nameof(AfterInventoryUpdate)));
        }

        private static void AfterInventoryUpdate(InventoryGui __instance)
        {
            if (!InventoryGui.IsVisible()) return;
            ButtonRenderer.MainButtonUpdate.UpdateInventoryGuiButtons(__instance);
            TrashModule.TrashItemsPatches.UpdateTrashCanUI(__instance);
        }

        private void Update()
        {
            Player player = Player.m_localPlayer;
            if (player == null || Console.IsVisible() || TextInput.IsVisible()) return;
            if (QSSConfig.QuickStackConfig.QuickStackKeybind.Value.IsDown()) QuickStackModule.DoQuickStack(player);
            if (QSSConfig.RestockConfig.RestockKeybind.Value.IsDown()) RestockModule.DoRestock(player);
            if (QSSConfig.SortConfig.SortKeybind.Value.IsDown()) SortModule.DoSort(player);
            if (QSSConfig.TrashConfig.QuickTrashKeybind.Value.IsDown()) TrashModule.AttemptQuickTrash();
        }

        private void OnDestroy()
        {
            _harmony?.UnpatchAll(GUID);
            ButtonRenderer.Remove();
            TrashModule.Remove();
        }
    }
}
