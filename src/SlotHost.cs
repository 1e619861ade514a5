using HarmonyLib;
using UnityEngine;

namespace PriteVel
{
    // Whether another mod hosts its own slots in the inventory grid.
    internal static class SlotHost
    {
        /// <summary>
        /// True when either host is driving the grid; every row change here then steps aside.
        /// </summary>
        internal static bool Other => Azu.Drives || Es.Drives;
    }
}
