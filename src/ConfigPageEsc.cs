using HarmonyLib;
using UnityEngine;

namespace PriteVel;

// Escape (or the pad's back button) closes whatever Elrivia page is open
// before the game's own menu gets to see the key.
[HarmonyPatch(typeof(Menu), "Update")]
internal static class ConfigPageEsc
{
    /// <summary>
    /// Returning false skips Menu.Update for this frame, so the game's menu never also reacts to
    /// the press that closed a page.
    /// </summary>
    private static bool Prefix()
    {
        // Only Escape closes the card; the pad's back button falls through to the checks below.
        if (SmelterCard.Open && ZInput.GetKeyDown(KeyCode.Escape, true))
        {
            SmelterCard.Close();
            return false;
        }
        if (WhatsNew.Open)
        {
            if (!WhatsNew.MustRead)
            {
                if (ZInput.GetKeyDown(KeyCode.Escape, true) || ZInput.GetButtonDown("JoyButtonB"))
                {
                    WhatsNew.Close();
                }
            }
            // While the notes are open the game menu stays blocked, and a must-read page ignores
            // both Escape and back.
            return false;
        }
        ConfigPage page = ConfigPage.Open;
        if (page == null && !PlayersPage.Open)
        {
            return true;
        }
        if (!ZInput.GetKeyDown(KeyCode.Escape, true) && !ZInput.GetButtonDown("JoyButtonB"))
        {
            return true;
        }
        if (page != null)
        {
            page.Escape();
        }
        else
        {
            PlayersPage.Close();
        }
        return false;
    }
}
