using HarmonyLib;
using UnityEngine;

namespace PriteVel;

//  Optional hiding of treasure chests the local player has not
//  opened yet. Player-built ones are never hidden. Opening one
//  marks it for that player on the chest itself.
internal static class UnopenedChests
{
    //  A granted open, remembered for the local player.
    [HarmonyPatch(typeof(Container), "RPC_OpenResponse")]
    private static class RememberOpened
    {
        private static void Postfix(bool granted, ZNetView ___m_nview)
        {
            var player = Player.m_localPlayer;
            // The flag lives on the chest's networked data, so opens are remembered across
            // sessions and for other clients that see it.
            var zdo = ___m_nview != null && ___m_nview.IsValid() ? ___m_nview.GetZDO() : null;
            if (!granted || player == null || zdo == null) return;

            if (!zdo.GetBool(Key(player))) zdo.Set(Key(player), true);  //  Not written back when already open.
        }
    }

    private const string OpenedKeyStart = "ElriviaTweaks_Opened_";

    //  Per player, per container.
    private static int Key(Player player) =>
        $"{OpenedKeyStart}{player.GetPlayerID()}".GetStableHashCode();

    //  Hidden until the local player has opened it.
    internal static bool Hidden(Container container)
    {
        if (!Extras.HideUnopened.Value || container == null) return false;

        var player = Player.m_localPlayer;
        // With no local player, chests are shown.
        if (player == null) return false;

        var placed = container.GetComponentInParent<Piece>();
        // Creator 0 means the world placed it. Any creator means a player built it.
        if (placed != null && placed.GetCreator() != 0L) return false;  //  Player-built: never hidden.

        var sync = container.GetComponentInParent<ZNetView>();
        var zdo = sync != null && sync.IsValid() ? sync.GetZDO() : null;  //  Loot chests store the flag itself.
        // A chest with no networked data cannot hold the flag, so it stays hidden.
        return zdo == null || !zdo.GetBool(Key(player));
    }
}
