// Stands in for Dverger Automation's DvergerAutomation.ContainerNetwork: the chests linked into the storage network, and those of them within reach of a player.
using System.Collections.Generic;
using UnityEngine;

namespace DvergerAutomation
{
    public static class ContainerNetwork
    {
        private static readonly List<Container> linked = new List<Container>();

        static ContainerNetwork() { Host.Resetting += Clear; }

        /// <summary>Adds a chest to the network.</summary>
        public static void Link(Container container)
        {
            if (container != null && !linked.Contains(container)) linked.Add(container);
        }

        public static bool IsLinked(Container container) => container != null && linked.Contains(container);

        /// <summary>The linked chests still standing within the network range of the player.</summary>
        public static List<Container> PoolFor(Player player)
        {
            linked.RemoveAll(c => c == null);
            var pool = new List<Container>();
            if (player == null) return pool;
            float range = DvergerAutomation.networkRange?.Value ?? 50f;
            foreach (Container c in linked)
                if (c.GetInventory() != null && Vector3.Distance(c.transform.position, player.transform.position) <= range) pool.Add(c);
            return pool;
        }

        internal static void Clear() => linked.Clear();
    }
}
