/*
 * Plain data filled in by Model and read by the HUD: a Criterion is one have/need line, and a Deed
 * wraps a game Achievement with its display text, criteria and earned records.
 */
using System.Collections.Generic;

namespace PriteVel.Deeds
{
    // One objective inside a deed.
    internal sealed class Criterion
    {
        public string Label;
        public float Have, Need;
        public bool Met;
    }

    internal sealed class Deed
    {
        public Achievement A;
        public string Category;
        public string Name, Desc;
        public bool Met;
        public List<Criterion> Criteria = new List<Criterion>();
        public string Earned;
        public string SteamEarned;

        public int Done
        {
            get { int n = 0; foreach (var c in Criteria) if (c.Met) n++; return n; }
        }
        /// <summary>
        /// Earned counts if any source says so: the met flag, a locally recorded date or a Steam
        /// unlock date.
        /// </summary>
        public bool IsEarned { get { return Met || !string.IsNullOrEmpty(Earned) || !string.IsNullOrEmpty(SteamEarned); } }

        public int Points { get { return 10; } }
    }
}
