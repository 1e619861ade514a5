// Stands in for Jewelcrafting's Visual: per wearer, the necklace and ring worn in Jewelcrafting's own slots.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Jewelcrafting
{
    public class Visual
    {
        /// <summary>Each wearer's worn jewellery, by its VisEquipment.</summary>
        public static readonly Dictionary<VisEquipment, Visual> visuals = new Dictionary<VisEquipment, Visual>();

        public ItemDrop.ItemData equippedNeckItem;
        public ItemDrop.ItemData equippedFingerItem;

        public static bool IsNeckItem(ItemDrop.ItemData item) => item != null && Prefab(item).StartsWith("JC_Necklace_");

        public static bool IsFingerItem(ItemDrop.ItemData item) => item != null && Prefab(item).StartsWith("JC_Ring_");

        private static string Prefab(ItemDrop.ItemData item) =>
            item.m_dropPrefab != null ? Utils.GetPrefabName(item.m_dropPrefab) : "";

        /// <summary>The wearer's entry, made when it has none.</summary>
        internal static Visual Of(Component wearer)
        {
            VisEquipment vis = wearer != null ? wearer.GetComponent<VisEquipment>() : null;
            if (vis == null) return null;
            if (!visuals.TryGetValue(vis, out Visual v)) visuals[vis] = v = new Visual();
            return v;
        }

        /// <summary>Every live player gets an entry; destroyed wearers lose theirs.</summary>
        internal static void Tick()
        {
            foreach (VisEquipment gone in visuals.Keys.Where(k => k == null).ToList()) visuals.Remove(gone);
            foreach (Player p in Player.GetAllPlayers()) if (p != null) Of(p);
        }
    }
}
