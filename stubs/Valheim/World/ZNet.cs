// Stands in for Valheim's ZNet, ZNetPeer and ZRpc: the session (server or client), its peers and the player list, in one process.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public enum ConnectionStatus
    {
        None, Connecting, Connected, ErrorVersion, ErrorDisconnected, ErrorConnectFailed, ErrorPassword,
        ErrorAlreadyConnected, ErrorBanned, ErrorFull, ErrorPlatformExcluded, ErrorCrossplayPrivilege, ErrorKicked,
    }

    public struct PlayerInfo
    {
        public string m_name;
        public string m_host;
        public ZDOID m_characterID;
        public bool m_publicPosition;
        public Vector3 m_position;
    }

    public static ZNet instance;

    internal static World m_world;
    internal static bool m_isServer = true;
    internal static bool m_isDedicated;
    internal static ConnectionStatus m_connectionStatus = ConnectionStatus.None;
    internal static string m_serverPassword = "";
    internal static bool m_openServer;
    internal static bool m_publicServer;

    public static World World => m_world;

    public RectTransform m_passwordDialog;

    private ZDOMan m_zdoMan;
    private ZRoutedRpc m_routedRpc;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private List<PlayerInfo> m_players = new List<PlayerInfo>();
    private ZRpc m_tempPasswordRPC;
    private Vector3 m_referencePosition = Vector3.zero;
    private bool m_publicReferencePosition;
    private double m_netTime = 2040.0;
    private float m_serverPing;
    private long m_sessionID;
    // A client's server, reached in this process: the world it runs, the password it asks for (empty: none), the connection.
    private World m_joinWorld;
    private string m_joinPassword = "";
    private ZRpc m_joinRpc;
    private bool m_joinAsked;
    private bool m_saving;

    /// <summary>
    /// Makes the session before anything else looks for it: server or client, dedicated or not, in the given world. A client
    /// connects to a server running that world and asking that password; the world is its own once the server lets it in.
    /// </summary>
    public static ZNet StartSession(bool server, bool dedicated, World world, long sessionID = 1L, string joinPassword = "")
    {
        m_isServer = server;
        m_isDedicated = dedicated;
        m_world = server ? world : null;
        m_connectionStatus = server ? ConnectionStatus.Connected : ConnectionStatus.Connecting;
        var go = new GameObject("_NetworkRoot");
        var net = go.AddComponent<ZNet>();
        net.Open(sessionID);
        if (!server)
        {
            net.m_joinWorld = world;
            net.m_joinPassword = joinPassword ?? "";
            net.m_joinRpc = new ZRpc();
        }
        return net;
    }

    private void Awake()
    {
        instance = this;
    }

    private void Open(long sessionID)
    {
        instance = this;
        m_sessionID = sessionID;
        m_zdoMan = new ZDOMan(sessionID);
        m_routedRpc = new ZRoutedRpc(m_isServer, sessionID);
        m_netTime = 2040.0;
        UpdatePlayerList();
    }

    private void OnDestroy()
    {
        m_routedRpc?.Close();
        m_zdoMan?.ShutDown();
        if (instance == this) instance = null;
    }

    private void Update()
    {
        m_netTime += Time.deltaTime;
        UpdatePlayerList();
    }

    // A save asked for is written at the end of the frame. A client's server answers then too, as the network brings
    // it: first its handshake (asking for the password when it has one), then, once it has let the client in, its world.
    private void LateUpdate()
    {
        if (m_saving)
        {
            m_world?.SaveWorldMetaData();
            m_saving = false;
            if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, "$msg_worldsaved");
        }
        if (m_joinRpc == null || !m_joinRpc.IsConnected()) return;
        if (!m_joinAsked)
        {
            m_joinAsked = true;
            RPC_ClientHandshake(m_joinRpc, m_joinPassword.Length > 0, "");
        }
        if (m_connectionStatus == ConnectionStatus.Connected && m_world == null) m_world = m_joinWorld;
    }

    public static void SetServer(bool server, bool openServer, bool publicServer, string serverName, string password, World world)
    {
        m_isServer = server;
        m_openServer = openServer;
        m_publicServer = publicServer;
        m_world = world;
        m_serverPassword = password ?? "";
    }

    public bool IsServer() => m_isServer;
    public long GetUID() => m_sessionID;
    public string GetWorldName() => m_world != null ? m_world.m_name : null;
    public static ConnectionStatus GetConnectionStatus() => m_connectionStatus;
    public static void SetConnectionStatus(ConnectionStatus status) => m_connectionStatus = status;

    public DateTime GetTime() => new DateTime((long)(m_netTime * 1000.0) * 10000L);
    public double GetTimeSeconds() => m_netTime;

    public void SetReferencePosition(Vector3 pos) => m_referencePosition = pos;
    public Vector3 GetReferencePosition() => m_referencePosition;
    public void SetPublicReferencePosition(bool pub) => m_publicReferencePosition = pub;

    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
    public ZNetPeer GetPeerByPlayerName(string name) => m_peers.FirstOrDefault(p => p.m_playerName == name);
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.FirstOrDefault(p => p.m_server);

    /// <summary>Joins another session's side to this one: a peer with its own id, name and character.</summary>
    public ZNetPeer AddPeer(long uid, string playerName, bool server)
    {
        var peer = new ZNetPeer(new ZRpc(), server) { m_uid = uid, m_playerName = playerName };
        m_peers.Add(peer);
        if (server) m_connectionStatus = ConnectionStatus.Connected;
        UpdatePlayerList();
        return peer;
    }

    public void RemovePeer(ZNetPeer peer)
    {
        m_peers.Remove(peer);
        UpdatePlayerList();
    }

    public int GetNrOfPlayers() => m_players.Count;
    public List<PlayerInfo> GetPlayerList() => m_players;

    /// <summary>The players of the session: the local one (unless a dedicated server) and every peer with a name.</summary>
    private void UpdatePlayerList()
    {
        var list = new List<PlayerInfo>();
        if (!m_isDedicated && Player.m_localPlayer != null)
            list.Add(new PlayerInfo
            {
                m_name = Player.m_localPlayer.GetPlayerName(),
                m_host = "",
                m_characterID = Player.m_localPlayer.GetNView() != null && Player.m_localPlayer.GetNView().GetZDO() != null
                    ? Player.m_localPlayer.GetNView().GetZDO().m_uid : ZDOID.None,
                m_publicPosition = m_publicReferencePosition,
                m_position = m_publicReferencePosition ? Player.m_localPlayer.transform.position : Vector3.zero,
            });
        foreach (var p in m_peers)
        {
            if (string.IsNullOrEmpty(p.m_playerName)) continue;
            list.Add(new PlayerInfo
            {
                m_name = p.m_playerName,
                m_host = p.m_socketHost,
                m_characterID = p.m_characterID,
                m_publicPosition = p.m_publicRefPos,
                m_position = p.m_publicRefPos ? p.m_refPos : Vector3.zero,
            });
        }
        m_players = list;
    }

    private float GetServerPing() => m_serverPing;

    public void SetServerPing(float seconds) => m_serverPing = seconds;

    /// <summary>A client whose server takes over a second to answer.</summary>
    public bool HasBadConnection() => !m_isServer && GetServerPing() > 1f;

    /// <summary>The host saves the world, written at the end of the frame, so the save icon shows while it is under way.</summary>
    public void Save(bool sync)
    {
        if (m_isServer) m_saving = true;
    }

    public bool IsSaving() => m_saving;

    /// <summary>A client asked for a password: the one set for the join is sent, else the pending connection waits for OnPasswordEntered.</summary>
    private void RPC_ClientHandshake(ZRpc rpc, bool needPassword, string serverPasswordSalt)
    {
        if (needPassword && !string.IsNullOrEmpty(FejdStartup.ServerPassword))
        {
            SendPeerInfo(rpc, FejdStartup.ServerPassword);
            return;
        }
        if (needPassword)
        {
            m_tempPasswordRPC = rpc;
            if (m_passwordDialog != null) m_passwordDialog.gameObject.SetActive(true);
            return;
        }
        SendPeerInfo(rpc, "");
    }

    public bool InPasswordDialog() => m_passwordDialog != null && m_passwordDialog.gameObject.activeSelf;

    private void OnPasswordEntered(string pwd)
    {
        if (m_passwordDialog != null) m_passwordDialog.gameObject.SetActive(false);
        if (m_tempPasswordRPC == null || !m_tempPasswordRPC.IsConnected()) return;
        SendPeerInfo(m_tempPasswordRPC, pwd);
        m_tempPasswordRPC = null;
    }

    /// <summary>The server checks the password it is sent: it lets the client in, or answers a wrong one with its error.</summary>
    private void SendPeerInfo(ZRpc rpc, string password)
    {
        if (m_joinPassword.Length == 0 || password == m_joinPassword) m_connectionStatus = ConnectionStatus.Connected;
        else RPC_Error(rpc, (int)ConnectionStatus.ErrorPassword);
    }

    /// <summary>The server's error: the connection closes and the client goes back to the title screen, which tells why.</summary>
    private void RPC_Error(ZRpc rpc, int error)
    {
        m_connectionStatus = (ConnectionStatus)error;
        rpc.Dispose();
        Game.instance?.Logout(false, true);
    }

    public void Disconnect(ZNetPeer peer) => RemovePeer(peer);

    public void Shutdown(bool save = true)
    {
        // An error stays for the title screen to show.
        if (m_connectionStatus <= ConnectionStatus.Connected) m_connectionStatus = ConnectionStatus.None;
        Destroy(gameObject);
    }
}

public class ZNetPeer : IDisposable
{
    public ZRpc m_rpc;
    public long m_uid;
    public bool m_server;
    public Vector3 m_refPos = Vector3.zero;
    public bool m_publicRefPos;
    public ZDOID m_characterID = ZDOID.None;
    public string m_playerName = "";
    public string m_socketHost = "";

    public ZNetPeer(ZRpc rpc, bool server)
    {
        m_rpc = rpc;
        m_server = server;
    }

    public Vector3 GetRefPos() => m_refPos;
    public void Dispose() => m_rpc?.Dispose();
}

/// <summary>Stands in for Valheim's ZRpc: one connection's calls by name, here delivered in the same process.</summary>
public class ZRpc : IDisposable
{
    private bool m_connected = true;
    private readonly Dictionary<int, Action<ZRpc, ZPackage>> m_functions = new Dictionary<int, Action<ZRpc, ZPackage>>();

    public bool IsConnected() => m_connected;

    public void Register(string name, Action<ZRpc> f) => m_functions[name.GetStableHashCode()] = (r, p) => f(r);

    public void Register(string name, Action<ZRpc, ZPackage> f) => m_functions[name.GetStableHashCode()] = f;

    public void Invoke(string method, ZPackage pkg = null)
    {
        if (m_connected && m_functions.TryGetValue(method.GetStableHashCode(), out var f))
            f(this, pkg != null ? new ZPackage(pkg.GetArray()) : new ZPackage());
    }

    public void Dispose() => m_connected = false;
}
