using HarmonyLib; using TMPro;
using UnityEngine; using UnityEngine.EventSystems;

namespace PriteVel
{
    // A dialog's fields are plain input fields, so while you type in one the game would still take
    // its own key bindings. While a field we own has focus, or one of our dialogs is open, the game
    // is told the chat or a text input has the keyboard.
    [HarmonyPatch]
    internal static class Typing
    {
        const bool DevPanelOpen = false;
        internal static bool Active
        {
            get
            {
                // With no event system or nothing selected, nothing of ours can be typing.
                var go = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
                if (go == null) return false;
                var f = go.GetComponent<TMP_InputField>();
                // The field must be focused and sit under one of our objects; a focused field of
                // the game's own UI does not count.
                return f != null && f.isFocused && Ours(go.transform);
            }
        }
        // a field may sit deeper than the names we stamp, walk up until one of ours shows
        static bool Ours(Transform t)
        {
            // For example a field nested three levels under a "elrivia..." panel matches when the
            // walk reaches that panel.
            for (; t != null; t = t.parent)
                if (t.name.StartsWith("elrivia") || t.name == "ModsPage" || t.name == "ElriviaPage") return true;
            return false;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Chat), nameof(Chat.HasFocus))]
        static void ChatFocus(ref bool __result) { if (!__result) if (Active || ConfigPage.Open != null || WhatsNew.Open || SmelterCard.Open) __result = true; }

        [HarmonyPostfix, HarmonyPatch(typeof(TextInput), nameof(TextInput.IsVisible))]
        static void TextVisible(ref bool __result) { if (!__result) if (Active || ConfigPage.Open != null || WhatsNew.Open || SmelterCard.Open) __result = true; }
    }
}
