using HarmonyLib;
using UnityEngine;

namespace PriteVel
{
    // Whether another mod hosts its own slots in the inventory grid.
    internal static class SlotHost
    {
        /// <summary>
        /// True when any host (AzuEPI, ExtraSlots or Path of Valheiman) is driving the grid; every
        /// row change here then steps aside.
        /// </summary>
        internal static bool Other => Azu.Drives || Es.Drives || Pov.Drives;
    }
}
