// Stands in for the Fate Woven mod's plugin: its id, its key and bar settings, and the button and ability bar it adds to the game's windows each frame.
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using ValheimWildcard.UI;

namespace ValheimWildcard
{
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    public class FateWovenPlugin : BaseUnityPlugin
    {
        public const string ModGuid = "FateWoven";
        public const string ModName = "FateWoven";
        public const string ModVersion = "1.0.0";

        /// <summary>Opens or closes the Fate Woven panel.</summary>
        public static ConfigEntry<KeyboardShortcut> toggleKey;
        /// <summary>How far the player has moved the ability bar from its own place.</summary>
        public static ConfigEntry<float> barOffsetX;
        public static ConfigEntry<float> barOffsetY;

        private void Awake()
        {
            toggleKey = Config.Bind("General", "ToggleKey", new KeyboardShortcut(KeyCode.J), "Opens or closes the Fate Woven panel.");
            barOffsetX = Config.Bind("Ability bar", "OffsetX", 0f, "Moves the ability bar sideways from its own place above the hotbar.");
            barOffsetY = Config.Bind("Ability bar", "OffsetY", 0f, "Moves the ability bar up or down from its own place above the hotbar.");
            barOffsetX.SettingChanged += (_, _) => HudBar.Place();
            barOffsetY.SettingChanged += (_, _) => HudBar.Place();
        }

        private void Update()
        {
            FateWovenUi.AddButton();
            HudBar.Build();
            if (toggleKey.Value.IsDown()) FateWovenUi.Toggle();
        }

        private void OnDestroy()
        {
            FateWovenUi.Remove();
            HudBar.Remove();
        }
    }
}
