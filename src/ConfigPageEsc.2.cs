using HarmonyLib;
using UnityEngine;

namespace PriteVel
{
    /// <summary>
    /// Escape (or B on a pad) closes whichever of our pages is on top before the menu sees it.
    /// </summary>
    [HarmonyPatch(typeof(Menu), "Update")]
    internal static class ConfigPageEsc
    {
        /// <summary>
        /// Returning false skips the menu's own Update for this frame, so the same Escape press
        /// can't also close or open a menu page. The checks run topmost first: smelter card, then
        /// What's new, then config or players page.
        /// </summary>
        static bool Prefix()
        {
            if (SmelterCard.Open && ZInput.GetKeyDown(KeyCode.Escape, true))
            {
                SmelterCard.Close();
                return false;
            }
            if (WhatsNew.Open)
            {
                // While What's new is open the menu is always blocked. A page that must be read
                // can't be dismissed by key, only from inside.
                if (!WhatsNew.MustRead
                    && (ZInput.GetKeyDown(KeyCode.Escape, true) || ZInput.GetButtonDown("JoyButtonB")))
                    WhatsNew.Close();
                return false;
            }
            ConfigPage page = ConfigPage.Open;
            // With none of our pages open the menu runs as usual.
            if (page == null && !PlayersPage.Open) return true;
            if (!ZInput.GetKeyDown(KeyCode.Escape, true) && !ZInput.GetButtonDown("JoyButtonB")) return true;
            // A config page gets its own Escape handler rather than a plain close, and takes
            // precedence over the players page.
            if (page != null) page.Escape(); else PlayersPage.Close();
            return false;
        }
    }
}
