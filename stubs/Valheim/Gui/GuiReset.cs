// Stand-in-only (not part of the game): when the host resets the engine between runs, the GUI's and platform's static state starts fresh too.
using System.Runtime.CompilerServices;
using UnityEngine;

internal static class GuiReset
{
    [ModuleInitializer]
    internal static void Init() => Host.Resetting += Reset;

    internal static void Reset()
    {
        InventoryGui.instance = null;
        Hud.instance = null;
        Minimap.instance = null;
        Menu.instance = null;
        MessageHud.instance = null;
        FejdStartup.instance = null;
        FejdStartup.s_startAsServer = true;
        FejdStartup.s_joinTarget = ServerJoinData.None;
        StoreGui.instance = null;
        TextInput.instance = null;
        Chat.instance = null;
        Console.instance = null;
        Terminal.m_cheat = false;
        EnemyHud.instance = null;
        DamageText.instance = null;
        KeyHints.instance = null;
        Settings.instance = null;
        LoadingIndicator.s_instance = null;
        UITooltip.HideTooltip();
        Hud.ResetUserHidden();
        ZInput.ResetInput();
        ZPlayFabMatchmaking.JoinCode = "";
        Steamworks.SteamAPI.Shutdown();
        Steamworks.SteamUserStats.ClearAchievements();
    }
}
