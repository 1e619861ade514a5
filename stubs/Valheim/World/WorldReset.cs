// Stand-in-only (not part of the game): when the host resets the engine between runs, the world's static state starts fresh too.
using System.Runtime.CompilerServices;
using UnityEngine;

internal static class WorldReset
{
    [ModuleInitializer]
    internal static void Init() => Host.Resetting += Reset;

    internal static void Reset()
    {
        Player.m_localPlayer = null;
        Player.s_players.Clear();
        Player.m_debugMode = false;
        Character.s_characters.Clear();
        ItemDrop.s_instances.Clear();
        Piece.s_allPieces.Clear();
        CraftingStation.s_allStations.Clear();
        Container.s_containers.Clear();
        Location.s_allLocations.Clear();
        PrivateArea.s_allAreas.Clear();
        ZNet.instance = null;
        ZNet.m_world = null;
        ZNet.m_isServer = true;
        ZNet.m_isDedicated = false;
        ZNet.m_connectionStatus = ZNet.ConnectionStatus.None;
        ZNet.m_serverPassword = "";
        ZNet.m_openServer = false;
        ZNet.m_publicServer = false;
        FejdStartup.ServerPassword = null;
        ZNetView.m_forceDisableInit = false;
        ZNetScene.instance = null;
        ZDOMan.instance = null;
        ZDOMan.s_sessionID = 0L;
        ZRoutedRpc.instance = null;
        ZRoutedRpc.s_all.Clear();
        ObjectDB.instance = null;
        Game.instance = null;
        Game.m_worldLevel = 0;
        Game.m_profile = null;
        DLCMan.s_instance = null;
        Localization.s_instance = null;
        WorldGenerator.instance = null;
        ZoneSystem.instance = null;
        EnvMan.instance = null;
        GameCamera.instance = null;
        RandEventSystem.instance = null;
        Achievements.m_instance = null;
        SaveSystem.s_cache = null;
        SaveSystem.s_worldCache = null;
        WorldSession.s_root = null;
        WorldSession.s_prefabs = null;
    }
}
