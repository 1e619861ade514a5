// Stands in for AzuExtendedPlayerInventory's favourites (AzuEPI.Game.Favoriting.UserConfig): the cells and item names a player has marked to stay put.
using System.Collections.Generic;

namespace AzuEPI.Game.Favoriting
{
    public class UserConfig
    {
        static readonly Dictionary<long, UserConfig> _byPlayer = new Dictionary<long, UserConfig>();

        static UserConfig() { UnityEngine.Host.Resetting += _byPlayer.Clear; }

        private readonly HashSet<Vector2i> _slots = new HashSet<Vector2i>();
        private readonly HashSet<string> _itemNames = new HashSet<string>();

        /// <summary>The favourites of a player, by player ID, made empty on the first ask.</summary>
        public static UserConfig GetPlayerConfig(long playerId)
        {
            if (!_byPlayer.TryGetValue(playerId, out UserConfig cfg)) _byPlayer[playerId] = cfg = new UserConfig();
            return cfg;
        }

        public bool IsSlotFavorited(Vector2i slot) => _slots.Contains(slot);

        private bool IsItemNameFavorited(ItemDrop.ItemData item) => item != null && _itemNames.Contains(item.m_shared.m_name);

        public bool IsItemNameOrSlotFavorited(ItemDrop.ItemData item) => item != null && (IsItemNameFavorited(item) || IsSlotFavorited(item.m_gridPos));

        public void ToggleSlotFavoriting(Vector2i slot)
        {
            if (!_slots.Remove(slot)) _slots.Add(slot);
        }

        public void ToggleItemNameFavoriting(ItemDrop.ItemData item)
        {
            if (item != null && !_itemNames.Remove(item.m_shared.m_name)) _itemNames.Add(item.m_shared.m_name);
        }
    }
}
