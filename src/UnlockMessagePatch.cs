using HarmonyLib;
using UnityEngine;

namespace PriteVel
{
    // First-time discoveries land in the unlock-card panel instead of the stock unlock list.
    [HarmonyPatch(typeof(MessageHud), nameof(MessageHud.QueueUnlockMsg))]
    internal static class UnlockMessagePatch
    {
        private static bool Prefix(Sprite icon, string topic, string description)
        {
            // Off suppresses the stock unlock list too, not only the cards.
            if (Cfg.UnlockNotices.Value == Cfg.Unlock.Off) return false;
            // The card panel is used only while the skill banner setting is on; otherwise the
            // stock list shows.
            if (Root.Canvas == null || !Cfg.SkillBanner.Value) return true;
            UnlockCards.Show(icon, Localization.instance.Localize(topic ?? ""), Localization.instance.Localize(description ?? ""));
            return false;
        }
    }
}
