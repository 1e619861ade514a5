// Stands in for AzuCraftyBoxes' AzuCraftyBoxes.API: the chests near something, what one holds, and whether an item may be taken from a kind of chest.
using System;
using System.Collections.Generic;
using AzuCraftyBoxes.IContainers;
using UnityEngine;

namespace AzuCraftyBoxes
{
    public static class API
    {
        /// <summary>Every chest within range of the object that its player may open (chests carried by a player left out).</summary>
        public static List<IContainer> GetNearbyContainers<T>(T gameObject, float rangeToUse) where T : Component
        {
            var found = new List<IContainer>();
            if (gameObject == null) return found;
            Vector3 here = gameObject.transform.position;
            long id = gameObject is Player player ? player.GetPlayerID() : 0L;
            foreach (Container chest in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
            {
                if (chest.GetInventory() == null || Vector3.Distance(here, chest.transform.position) > rangeToUse) continue;
                if (chest.GetComponentInParent<Player>() != null) continue;
                if (!Access(chest, id)) continue;
                found.Add(new VanillaContainer(chest));
            }
            return found;
        }

        private static bool Access(Container chest, long player)
        {
            if (chest.m_privacy == Container.PrivacySetting.Public) return true;
            Piece piece = chest.GetComponent<Piece>();
            return piece == null || piece.GetCreator() == 0L || piece.GetCreator() == player;
        }

        /// <summary>How many of an item (by its shared name) the chest holds.</summary>
        public static int CountItemInContainer(IContainer container, string itemName) => container?.ItemCount(itemName) ?? 0;

        /// <summary>Whether the item prefab may be taken from a chest of that prefab.</summary>
        public static bool CanItemBePulled(string container, string prefab)
        {
            string rules = AzuCraftyBoxesPlugin.pullExclusions?.Value ?? "";
            foreach (string raw in rules.Split(','))
            {
                string rule = raw.Trim();
                if (rule.Length == 0) continue;
                int colon = rule.IndexOf(':');
                if (colon < 0 ? string.Equals(rule, prefab, StringComparison.OrdinalIgnoreCase)
                    : string.Equals(rule.Substring(0, colon), container, StringComparison.OrdinalIgnoreCase)
                      && string.Equals(rule.Substring(colon + 1), prefab, StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            return true;
        }
    }
}
