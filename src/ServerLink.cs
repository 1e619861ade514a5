using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PriteVel;

// Stations that live on the SERVER can't be changed from a client at all –
// their part of the ZDO is owner-only, so a client's Set() goes nowhere and
// the slot reverts. This asks the server who's allowed to switch it.
internal static class ServerLink
{
    private const string Req  = "Elrivia_StationsReq";
    private const string List = "Elrivia_Stations";
    private const string Set  = "Elrivia_SetAuto";
    /// <summary>
    /// Sent first in each list; a client with another value ignores the whole answer.
    /// </summary>
    private const int    Version = 2;

    private static ZRoutedRpc _for;
    private static float     _askedAt = -99f;

    internal struct Station
    {
        public ZDOID Id;
        public string Prefab;
        public Vector3 Pos;
        public bool Auto;
        public long By, Creator;   // By 0: nobody has switched it on
    }

    internal static List<Station> Remote;
    internal static float RemoteAt;

    internal static void Tick()
    {
        var rpc = ZRoutedRpc.instance;
        // Runs once per routed RPC instance, so handlers are registered again after each
        // reconnect.
        if (rpc == null || rpc == _for) return;
        _for   = rpc;
        Remote = null;

        var fns = AccessTools.FieldRefAccess<ZRoutedRpc, IDictionary>("m_functions").Invoke(rpc);
        // drop any handlers of ours that are still registered before registering again
        foreach (var name in new[] { Req, List, Set })
            fns.Remove(name.GetStableHashCode());
        rpc.Register<ZPackage>(Req,  OnRequest);
        rpc.Register<ZPackage>(List, OnList);
        rpc.Register<ZPackage>(Set,  OnSet);
    }

    private static void OnRequest(long sender, ZPackage _)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
        var kinds = AutomationPage.Kinds();
        if (kinds == null) return;

        long player = PlayerOf(sender);
        // Without a live player character the sender can't be matched to any station.
        if (player == 0) return;                   // no character, no answer

        var own = new List<ZDO>();
        foreach (var z in AutomationPage.AllZdos())
            if (z != null && kinds.ContainsKey(z.GetPrefab())
             && (z.GetLong("elrivia.autoby", 0L) == player || z.GetLong(ZDOVars.s_creator, 0L) == player))
                own.Add(z);

        var pkg = new ZPackage();
        pkg.Write(Version);
        pkg.Write(own.Count);
        foreach (var z in own)
        {
            pkg.Write(z.m_uid.UserID);
            pkg.Write(z.m_uid.ID);
            pkg.Write(z.GetPrefab());
            pkg.Write(z.GetPosition());
            // Only 1 counts as on; other values reach the client as off.
            pkg.Write(z.GetInt("elrivia.auto", 0) == 1);
            pkg.Write(z.GetLong("elrivia.autoby", 0L));
            pkg.Write(z.GetLong(ZDOVars.s_creator, 0L));
        }
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, List, pkg);
    }

    private static void OnSet(long sender, ZPackage pkg)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
        var id = new ZDOID(pkg.ReadLong(), pkg.ReadUInt());
        var on = pkg.ReadBool();

        long player = PlayerOf(sender);
        if (player == 0) return;

        var z = ZDOMan.instance.GetZDO(id);
        if (z == null || AutomationPage.Kinds() == null || !AutomationPage.Kinds().ContainsKey(z.GetPrefab()))
            return;                                // not something this can drive

        // the server trusts who the connection is, not what the client says –
        // a station is switched by the character built at it, or by whoever's
        // switching it now if it's already running
        long by = z.GetLong("elrivia.autoby", 0L);
        // A running station answers only to the player who switched it on; an idle one only to its
        // builder.
        if (by != player && (by != 0 || z.GetLong(ZDOVars.s_creator, 0L) != player)) return;

        z.Set("elrivia.auto",   on ? 1 : 0);
        z.Set("elrivia.autoby", on ? player : 0L);
    }

    // who the sender's character is
    private static long PlayerOf(long sender)
    {
        var peer = ZNet.instance != null ? ZNet.instance.GetPeer(sender) : null;
        var chr  = peer != null && ZDOMan.instance != null ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
        // The character must be a Player owned by the sending peer, so a client can't act under
        // another player's id.
        return chr != null && chr.GetOwner() == sender && chr.GetPrefab() == "Player".GetStableHashCode()
            ? chr.GetLong(ZDOVars.s_playerID, 0L) : 0L;
    }

    // ask the server for this player's stations, at most every three seconds
    internal static void Ask()
    {
        if (ZRoutedRpc.instance == null || ZNet.instance == null || ZNet.instance.IsServer()) return;
        // Unscaled time, so the limit still holds while the game is paused.
        if (Time.unscaledTime - _askedAt < 3f) return;
        _askedAt = Time.unscaledTime;
        ZRoutedRpc.instance.InvokeRoutedRPC(Req, new ZPackage());
    }

    private static void OnList(long sender, ZPackage pkg)
    {
        // only the server is allowed to send this, and only stations of a kind
        // this can drive are kept
        var srv = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
        // Answers from anyone but the server, or of another version, are dropped before any read.
        if (ZNet.instance == null || ZNet.instance.IsServer() || srv == null
            || sender != srv.m_uid || pkg.ReadInt() != Version) return;
        var kinds = AutomationPage.Kinds();
        int n     = pkg.ReadInt();
        var list  = new List<Station>(n);
        for (int i = 0; i < n; i++)
        {
            var id = new ZDOID(pkg.ReadLong(), pkg.ReadUInt());
            int kind = pkg.ReadInt();
            var pos  = pkg.ReadVector3();
            bool on  = pkg.ReadBool();
            long by  = pkg.ReadLong();
            long who = pkg.ReadLong();
            // Entries of unknown kinds are still fully read so the package stays aligned for the
            // next entry.
            if (kinds == null || !kinds.TryGetValue(kind, out var prefab)) continue;
            list.Add(new Station { Id = id, Prefab = prefab, Pos = pos, Auto = on, By = by, Creator = who });
        }
        Remote   = list;
        RemoteAt = Time.unscaledTime;
    }

    // optimistic, and the server's next answer confirms or overrules it
    internal static void Flip(ZDOID id, bool on)
    {
        if (Remote == null) return;
        long me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0;
        for (int i = 0; i < Remote.Count; i++)
            if (Remote[i].Id == id)
            {
                // Station is a struct, so the changed copy must be written back into the list.
                var s = Remote[i]; s.Auto = on; s.By = on ? me : 0L; Remote[i] = s;
            }
    }

    internal static void SetAuto(ZDOID id, bool on)
    {
        var rpc = ZRoutedRpc.instance;
        var me  = Player.m_localPlayer;
        if (rpc == null || me == null) return;
        var pkg = new ZPackage();
        pkg.Write(id.UserID);
        pkg.Write(id.ID);
        pkg.Write(on);
        rpc.InvokeRoutedRPC(Set, pkg);
    }
}
