// Stands in for the RossPortals mod's plugin: its GUID, and its portal window opened in place of the game's tag box when a portal is used.
using BepInEx;
using HarmonyLib;
using RossPortals.Game.UI;

namespace RossPortals
{
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string ModGuid = "com.rossdwest.rossportals";
        public const string ModName = "RossPortals";
        public const string ModVersion = "1.0.0";

        /// <summary>The ZDO key of a portal's show-on-map flag; a portal without it is shown.</summary>
        public const string ShowOnMapKey = "RossPortals_ShowOnMap";

        private Harmony _harmony;

        private void Awake()
        {
            _harmony = new Harmony(ModGuid);
            _harmony.Patch(AccessTools.Method(typeof(TeleportWorld), nameof(TeleportWorld.Interact)),
                prefix: new HarmonyMethod(typeof(Plugin), nameof(OpenInstead)));
        }

        private void OnDestroy()
        {
            _harmony?.UnpatchAll(ModGuid);
            PortalConfigPanel.Destroy();
        }

        /// <summary>Using a portal opens the portal window instead of the game's tag box.</summary>
        private static bool OpenInstead(TeleportWorld __instance, bool hold, ref bool __result)
        {
            if (hold) return true;
            PortalConfigPanel.Instance.Open(__instance);
            __result = true;
            return false;
        }
    }
}
