/*
 * Stops a mouse-button Ping shortcut from also swinging or blocking. For the local player only,
 * while all of Ping's modifiers are held, it clears the attack, block or secondary-attack input
 * that matches the button.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PriteVel
{
    /// A click that claims Ping swallows no action - otherwise a sword or shield swings.
    [HarmonyPatch(typeof(Player), "SetControls")]
    internal static class PingNoAttack
    {
        static void Prefix(Player __instance, ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold)
        {
            if (__instance != Player.m_localPlayer || HotKeys.Ping == null) return;
            var s = HotKeys.Ping.Value;
            // Mouse0 through Mouse2 are adjacent KeyCode values, so this range check keeps only
            // the three main buttons.
            if (s.MainKey < KeyCode.Mouse0 || s.MainKey > KeyCode.Mouse2) return;
            // Ping needs at least one modifier, so a plain click still attacks.
            if (!s.Modifiers.Any() || !s.Modifiers.All(Input.GetKey)) return;

            if (s.MainKey == KeyCode.Mouse0) { attack = attackHold = false; return; }
            if (s.MainKey == KeyCode.Mouse1) { block = blockHold = false; return; }
            // Only Mouse2 gets this far, and it clears the secondary attack.
            secondaryAttack = secondaryAttackHold = false;
        }
    }
}
