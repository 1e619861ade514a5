using HarmonyLib;
using System.Collections.Generic;
using UnityEngine.UI;

namespace PriteVel
{
    // Group handlers under the menu set their default selection only while the mouse is not in use.
    // Each handler's own setting is remembered so Restore can put it back.
    [HarmonyPatch(typeof(UIGroupHandler), "Update")]
    internal static class MenuDefaultButton
    {
        /// <summary>
        /// A handler's own value is captured the first time it is seen, so a value forced later is
        /// never mistaken for it.
        /// </summary>
        private static readonly Dictionary<UIGroupHandler, bool> originalSetDefault = new Dictionary<UIGroupHandler, bool>();

        private static void Prefix(UIGroupHandler __instance)
        {
            // Handlers outside the menu are left untouched.
            if (Menu.instance == null || !__instance.transform.IsChildOf(Menu.instance.transform))
                return;
            if (!originalSetDefault.TryGetValue(__instance, out bool original))
            {
                original = __instance.m_setDefaultOnKBM;
                originalSetDefault[__instance] = original;
            }
            // A default is set only if the handler asked for one and the mouse is not in use.
            __instance.m_setDefaultOnKBM = original && !ZInput.IsMouseActive();
        }

        internal static void Restore()
        {
            foreach (KeyValuePair<UIGroupHandler, bool> entry in originalSetDefault)
                if (entry.Key != null)
                    entry.Key.m_setDefaultOnKBM = entry.Value;
            originalSetDefault.Clear();
        }
    }
}
