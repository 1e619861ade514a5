// Stands in for Quick Stack Store's QuickStackStore.CompatibilitySupport, UserConfig and FavoritingMode: which slots its sweeps leave alone (worn gear, favourited slots) and which items are flagged as trash.
using System.Collections.Generic;

namespace QuickStackStore
{
    public static class CompatibilitySupport
    {
        /// <summary>Whether the slot of the local player's inventory holds worn gear.</summary>
        public static bool IsEquipSlot(int inventoryHeight, Vector2i itemPos)
        {
            Player player = Player.m_localPlayer;
            if (player == null || inventoryHeight != player.GetInventory().GetHeight()) return false;
            ItemDrop.ItemData item = player.GetInventory().GetItemAt(itemPos.x, itemPos.y);
            return item != null && player.IsItemEquiped(item);
        }

        /// <summary>Whether the slot is worn gear or a quick slot (the hotbar row, unless set to be included).</summary>
        public static bool IsEquipOrQuickSlot(int inventoryHeight, Vector2i itemPos)
        {
            if (IsEquipSlot(inventoryHeight, itemPos)) return true;
            Player player = Player.m_localPlayer;
            return player != null && inventoryHeight == player.GetInventory().GetHeight()
                && itemPos.y == 0 && !QSSConfig.GeneralConfig.IncludeHotbar.Value;
        }
    }

    /// <summary>One player's favourited slots and items flagged as trash.</summary>
    public class UserConfig
    {
        private static readonly Dictionary<long, UserConfig> configs = new Dictionary<long, UserConfig>();

        private readonly HashSet<Vector2i> favoritedSlots = new HashSet<Vector2i>();
        private readonly HashSet<string> trashFlaggedItems = new HashSet<string>();

        public static UserConfig GetPlayerConfig(long playerID)
        {
            if (!configs.TryGetValue(playerID, out UserConfig config)) configs[playerID] = config = new UserConfig();
            return config;
        }

        public bool IsSlotFavorited(Vector2i position) => favoritedSlots.Contains(position);

        public void ToggleSlotFavoriting(Vector2i position)
        {
            if (!favoritedSlots.Remove(position)) favoritedSlots.Add(position);
        }

        public bool IsItemNameConsideredTrashFlagged(string name) => trashFlaggedItems.Contains(name);

        public void ToggleItemNameTrashFlagging(string name)
        {
            if (!trashFlaggedItems.Remove(name)) trashFlaggedItems.Add(name);
        }

        internal static UserConfig Local => Player.m_localPlayer != null ? GetPlayerConfig(Player.m_localPlayer.GetPlayerID()) : null;

        /// <summary>Whether a slot of the player's inventory is left out of every sweep.</summary>
        internal static bool Kept(Inventory inventory, ItemDrop.ItemData item)
            => CompatibilitySupport.IsEquipOrQuickSlot(inventory.GetHeight(), item.m_gridPos)
               || (Local?.IsSlotFavorited(item.m_gridPos) ?? false);
    }

    public static class FavoritingMode
    {
        /// <summary>True while the favouriting key is held or the favouriting button has turned it on.</summary>
        public static bool IsInFavoritingMode() => ButtonRenderer.favoritingToggled || (QSSConfig.FavoriteConfig.FavoritingModifierKeybind1?.Value.IsPressed() ?? false);
    }
}
