/*
 * Holds the deed data the HUD reads: a Deed wraps a game Achievement with display text, an earned
 * state taken from three sources, and a list of Criterion progress entries, while Log forwards to
 * PriteVel.Log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel.Deeds
{
    // ══════════════════════════════════════════════════════════════════════
    //  VALHEIM ACHIEVEMENTS — deed and criterion data
    // ══════════════════════════════════════════════════════════════════════

    static class Log
    {
        internal static void Info(string m) => PriteVel.Log.Info(m);
        internal static void Warn(string m) => PriteVel.Log.Warn(m);
    }


    /// <summary>
    /// Met is stored separately rather than derived from Have and Need, and Have may exceed Need,
    /// so display code caps it with Mathf.Min.
    /// </summary>
    sealed class Criterion { public string Label; public float Have, Need; public bool Met; }
    sealed class Deed
    {
        public Achievement A;
        public string Category, Name, Desc;
        // earned once met or dated by either source
        public bool Met;
        public string Earned;
        public string SteamEarned;     // Steam's date
        public List<Criterion> Criteria = new List<Criterion>();
        public int Done => Criteria.Count(c => c.Met);
        /// <summary>
        /// True if any one of the three sources holds, so a date from either source alone marks the
        /// deed earned.
        /// </summary>
        public bool IsEarned => Met || !string.IsNullOrEmpty(Earned)
                             || !string.IsNullOrEmpty(SteamEarned);
        /// <summary>
        /// Every deed is worth a flat 10 points.
        /// </summary>
        public int Points => 10;
    }

}
