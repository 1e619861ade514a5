using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Elrivia.Campfire
{
    // no carregamento inicial do jogo a barra do vanilla some e a nossa toma o lugar
    [HarmonyPatch(typeof(LoadingIndicator), "SetProgress")]
    internal static class StartupBar
    {
        private static void Postfix(LoadingIndicator __instance, float progress)
        {
            if (!Module.On || !Module.LoadingScreen.Value) return;
            // SceneLoader exists only during the initial scene load, so later loading indicators
            // stay untouched.
            if (Object.FindObjectOfType<SceneLoader>() == null) return;   // so enquanto a cena inicial carrega

            var traverse = Traverse.Create(__instance);
            foreach (var name in new[] { "m_spinner", "m_progressIndicator", "m_background" })
            {
                var img = traverse.Field(name).GetValue<Image>();
                if (img != null) img.enabled = false;
            }
            var text = traverse.Field("m_text").GetValue<TMP_Text>();
            if (text != null) text.enabled = false;
            // The vanilla text's font is handed over to serve as the fallback font.
            LoadBar.Startup(progress, text != null ? text.font : null);
        }
    }
}
