using UnityEngine;
using UnityEngine.UI;

namespace PriteVel
{
    /// The shared look for every rounded box Elrivia builds by hand.
    internal static class Card
    {
        /// <summary>
        /// Corner radius shared by every card, so hand-built boxes match.
        /// </summary>
        internal const int R = 12;
        internal const float Pad = 14f;

        // The set has one size ladder: a card title sits at 15px, with text beneath it
        // trimmed to 12.5 (a secondary sentence) and 10.5 (a caption or figure).
        internal const float Title = 15f;
        internal const float Body = 12.5f;   // descriptions and secondary sentences
        internal const float Meta = 10.5f;   // counts, timestamps, captions

        /// <summary>
        /// Every card uses the theme's glass fill and glass line edge.
        /// </summary>
        internal static (Image edge, Image fill) Box(Transform parent, string name, ThemeData t)
            => Kit.Box(parent, name, Theme.C(t.glass), Theme.C(t.glassLine), R);
    }
}
