// Stands in for Dverger Automation's DvergerAutomation.CraftFromStoragePatches: how much of an item a pool of chests holds for crafting.
using System.Collections.Generic;

namespace DvergerAutomation
{
    public static class CraftFromStoragePatches
    {
        /// <summary>How many of an item (by its shared name) the chests hold; none while crafting from storage is off.</summary>
        public static int CountAvailable(List<Container> pool, string itemName)
        {
            if (pool == null || DvergerAutomation.craftFromStorage?.Value == false) return 0;
            int n = 0;
            foreach (Container c in pool)
                if (c != null && c.GetInventory() != null) n += c.GetInventory().CountItems(itemName);
            return n;
        }
    }
}
