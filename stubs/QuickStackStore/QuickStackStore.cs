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
            _harmony.Patch(AccessTools.Method(typeof(InventoryGui), "OnSelectedItem"),
                prefix: new HarmonyMethod(typeof(QuickStackStorePlugin), nameof(FavouriteOnClick)));
        }

        /// <summary>In favouriting mode a click on a slot of the player's grid favourites or unfavourites it instead of picking the item up.</summary>
        private static bool FavouriteOnClick(InventoryGui __instance, InventoryGrid grid, Vector2i pos)
        {
            Player player = Player.m_localPlayer;
            if (player == null || grid != __instance.m_playerGrid || !FavoritingMode.IsInFavoritingMode()) return true;
            UserConfig.GetPlayerConfig(player.GetPlayerID()).ToggleSlotFavoriting(pos);
            return false;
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
