using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Elrivia;

namespace PriteVel
{
    // a keypress in one of our inputs would also reach the game (chat, emotes, the hotbar).
    // Active says whether one of our text inputs has focus, and the patches below make the game
    // treat that, and our open panels, as typing.
    [HarmonyPatch]
    internal static class Typing
    {
        private const bool DevPanelOpen = false;

        internal static bool Active
        {
            get
            {
                GameObject go = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
                if (go == null) return false;
                TMP_InputField fld = go.GetComponent<TMP_InputField>();
                // Focus alone is not enough: only inputs under this mod's panels count, so the
                // game's own inputs keep their normal handling.
                return fld != null && fld.isFocused && Ours(go.transform);
            }
        }

        // ours when any parent is named elrivia*, or is the ModsPage or ElriviaPage page.
        private static bool Ours(Transform t)
        {
            for (; t != null; t = t.parent)
                if (t.name.StartsWith("elrivia") || t.name == "ModsPage" || t.name == "ElriviaPage") return true;
            return false;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Chat), nameof(Chat.HasFocus))]
        private static void ChatFocus(ref bool __result)
        {
            // This only turns false into true and never clears the game's own true. The frame in
            // which layout mode exits still counts, so the key that closed it doesn't also reach
            // the game.
            if (!__result && (Active || ConfigPage.Open != null || WhatsNew.Open || SmelterCard.Open || LayoutOptions.Current != null || LayoutMode.On || LayoutMode.ExitFrame == Time.frameCount)) __result = true;
        }

        // the same where the game asks whether a text input is up.
        [HarmonyPostfix, HarmonyPatch(typeof(TextInput), nameof(TextInput.IsVisible))]
        private static void TextVisible(ref bool __result)
        {
            // UpdateWizard.Visible blocks input only through this check, not through
            // Chat.HasFocus.
            if (!__result && (Active || ConfigPage.Open != null || WhatsNew.Open
                || UpdateWizard.Visible || SmelterCard.Open || LayoutOptions.Current != null || LayoutMode.On || LayoutMode.ExitFrame == Time.frameCount)) __result = true;
        }
    }
}
