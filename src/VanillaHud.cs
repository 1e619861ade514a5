using System;
using System.Collections.Generic;
using UnityEngine;

namespace PriteVel;

// The game's own status bars, held back while the theme's bars are up: all three
// resources, status effects, and the guardian power.
internal static class VanillaHud
{
    private static readonly List<CanvasGroup> _added = new();
    private static Hud _for;

    internal static void Tick()
    {
        var h = Hud.instance;
        // The Hud and its added groups are gone together, so the list is cleared without
        // destroying.
        if (h == null)
        {
            _added.Clear();
            _for = null;
            return;
        }
        // A new Hud instance first gets the old groups removed, then hides its own elements once.
        if (_for != h)
        {
            Restore();
            _for = h;
            Hide(h.m_healthPanel);
            Hide(h.m_staminaBar2Root);
            Hide(h.m_eitrBarRoot);
            Hide(h.m_statusEffectListRoot);
            Hide(h.m_gpRoot);
            Hide(h.GetComponentInChildren<HotkeyBar>(true));
            // the saving / connection indicator sits in the bottom right, and
            // so does the location and event text - which was running off the
            // edge with the theme's right column over the top of it
            Hide(h.m_saveIcon != null ? h.m_saveIcon.transform : null);
            Hide(h.m_hoverName != null ? h.m_hoverName.transform : null);
            Hide(h.m_badConnectionIcon != null ? h.m_badConnectionIcon.transform : null);
            Hide(h.m_eventBar != null ? h.m_eventBar.transform : null);
            // its own card carries the mount's health and stamina, lit up in
            // the right colours - the game's stamina bar left at its fixed alpha
            // was the odd one out
            Hide(h.m_mountPanel != null ? h.m_mountPanel.transform : null);
            // the key-hint cards in the bottom-right corner overlap the chat
            // entry and wrap our panel; the icons they show are already
            // painted on the action pill
            var hints = UnityEngine.Object.FindFirstObjectByType<KeyHints>();
            if (hints != null)
            {
                Hide(hints.m_combatHints.transform);
                Hide(hints.m_inventoryHints.transform);
                Hide(hints.m_inventoryWithContainerHints.transform);
                Hide(hints.m_buildHints.transform);
            }
        }
        // Hud re-enables these as status effects come and go
        foreach (var cg in _added)
            if (cg != null)
            {
                cg.alpha = 0f;
                cg.blocksRaycasts = false;
                cg.interactable = false;
            }
    }

    private static void Hide(Component c)
    {
        // An element that already has a CanvasGroup is left alone. Only groups added here are
        // tracked, and only those are removed later.
        if (c == null || c.GetComponent<CanvasGroup>() != null) return;
        _added.Add(c.gameObject.AddComponent<CanvasGroup>());
    }

    internal static void Restore()
    {
        foreach (var cg in _added)
            if (cg != null) UnityEngine.Object.Destroy(cg);
        _added.Clear();
        _for = null;
    }
}
