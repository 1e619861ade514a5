// Stands in for Valheim's server addressing and lists: ServerJoinData (and its dedicated form), LocalServerList, ServerListGui and MultiBackendMatchmaking.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using UnityEngine;
using UnityEngine.UI;

public class ServerJoinDataDedicated
{
    public string m_host;
    public ushort m_port;

    public ServerJoinDataDedicated(string address)
    {
        ServerJoinDataUtils.GetAddressAndPortFromString(address, out m_host, out m_port);
    }

    public ServerJoinDataDedicated(string host, ushort port)
    {
        m_host = host;
        m_port = port;
    }

    public bool IsValid => !string.IsNullOrEmpty(m_host);

    public override string ToString() => m_host + ":" + m_port;
}

public static class ServerJoinDataUtils
{
    public const ushort DefaultPort = 2456;

    /// <summary>Splits "host:port" (port optional, 2456 when missing); an empty host when the text is no address.</summary>
    public static void GetAddressAndPortFromString(string text, out string address, out ushort port)
    {
        address = "";
        port = DefaultPort;
        if (string.IsNullOrWhiteSpace(text)) return;
        text = text.Trim();
        int colon = text.LastIndexOf(':');
        string host = text;
        if (colon > 0 && text.IndexOf(':') == colon)
        {
            host = text.Substring(0, colon);
            if (!ushort.TryParse(text.Substring(colon + 1), out port)) { port = DefaultPort; return; }
        }
        if (host.Length == 0 || host.Any(c => char.IsWhiteSpace(c) || c == '/' || c == '\\')) return;
        address = host;
    }
}

/// <summary>
/// Only the dedicated host-and-port form exists in this stub, so every join target is compared and
/// hashed by its "host:port" text. The game's ServerJoinData also covers Steam and PlayFab user
/// targets.
/// </summary>
public struct ServerJoinData : IEquatable<ServerJoinData>
{
    public static readonly ServerJoinData None = default(ServerJoinData);

    private readonly ServerJoinDataDedicated m_dedicated;

    public ServerJoinData(ServerJoinDataDedicated dedicated)
    {
        m_dedicated = dedicated;
    }

    public bool IsValid => m_dedicated != null && m_dedicated.IsValid;

    public override string ToString() => m_dedicated != null ? m_dedicated.ToString() : "";

    public bool Equals(ServerJoinData other) => ToString() == other.ToString();

    public override bool Equals(object obj) => obj is ServerJoinData d && Equals(d);

    public override int GetHashCode() => ToString().GetHashCode();

    public static bool operator ==(ServerJoinData a, ServerJoinData b) => a.Equals(b);

    public static bool operator !=(ServerJoinData a, ServerJoinData b) => !a.Equals(b);
}

/// <summary>A saved list of servers (favourites, recent), one "host:port" a line.</summary>
public class LocalServerList : IDisposable
{
    private readonly string m_name;
    private readonly string[] m_locations;
    private readonly List<ServerJoinData> m_servers = new List<ServerJoinData>();
    private bool m_disposed;

    public LocalServerList(string name, string[] locations)
    {
        m_name = name;
        m_locations = locations ?? new string[0];
        foreach (string path in m_locations)
        {
            if (!File.Exists(path)) continue;
            foreach (string line in File.ReadAllLines(path))
            {
                var d = new ServerJoinDataDedicated(line);
                if (d.IsValid) m_servers.Add(new ServerJoinData(d));
            }
            break;
        }
    }

    public int Count => m_servers.Count;

    public ServerJoinData this[int index] => m_servers[index];

    public bool Contains(ServerJoinData server) => m_servers.Contains(server);

    public void Add(ServerJoinData server)
    {
        if (server.IsValid) m_servers.Add(server);
    }

    public bool Remove(ServerJoinData server) => m_servers.Remove(server);

    public void Insert(int index, ServerJoinData server) => m_servers.Insert(index, server);

    /// <summary>Writes the list to its first location; what it says is whether that worked.</summary>
    public bool Save(bool logErrors)
    {
        if (m_disposed || m_locations.Length == 0) return false;
        try
        {
            string dir = Path.GetDirectoryName(m_locations[0]);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllLines(m_locations[0], m_servers.Select(s => s.ToString()));
            return true;
        }
        catch (IOException e)
        {
            if (logErrors) Debug.LogWarning("Saving server list " + m_name + " failed: " + e.Message);
            return false;
        }
    }

    public void Dispose() => m_disposed = true;

    /// <summary>Puts a joined server first in the recent list.</summary>
    public static void AddRecent(ServerJoinData server)
    {
        var list = new LocalServerList("recent", ServerListGui.GetServerListLocations("recent"));
        list.Remove(server);
        list.Insert(0, server);
        while (list.Count > 20) list.m_servers.RemoveAt(list.Count - 1);
        list.Save(false);
        list.Dispose();
    }
}

public class ServerListGui : MonoBehaviour
{
    public RectTransform m_serverListRoot;
    public GameObject m_serverListElement;
    public float m_serverListElementStep = 32f;
    private Button m_joinGameButton;
    private TMPro.TMP_InputField m_filterInputField;
    private readonly List<GameObject> m_serverListElements = new List<GameObject>();
    private ServerJoinData m_selectedServer = ServerJoinData.None;

    public void Awake()
    {
        m_serverListRoot = GuiKit.Node(transform, "ServerList/ListRoot");
        GuiKit.Place(m_serverListRoot, 0f, 0f, 1f, 1f);
        m_serverListElement = GuiKit.Go(transform, "ServerElement");
        // A row is a strip across the list, hung from its top: its background and picked marker under its texts, side by side.
        var row = (RectTransform)m_serverListElement.transform;
        GuiKit.Place(row, 0f, 1f, 1f, 1f);
        row.pivot = new Vector2(0.5f, 1f);
        row.sizeDelta = new Vector2(0f, m_serverListElementStep);
        Image bkg = GuiKit.Image(row, "bkg");
        GuiKit.Place(bkg.rectTransform, 0f, 0f, 1f, 1f);
        GuiKit.Place(GuiKit.Image(row, "selected").rectTransform, 0f, 0f, 1f, 1f);
        string[] texts = { "name", "modifiers", "version", "players", "status" };
        float[] at = { 0f, 0.45f, 0.65f, 0.78f, 0.9f, 1f };
        for (int i = 0; i < texts.Length; i++) GuiKit.Place(GuiKit.Text(row, texts[i]).rectTransform, at[i], 0f, at[i + 1], 1f);
        m_serverListElement.AddComponent<Button>().targetGraphic = bkg;
        m_serverListElement.SetActive(false);
        m_joinGameButton = transform.Find("Join").GetComponent<Button>();
        m_filterInputField = transform.Find("FilterField").GetComponent<TMPro.TMP_InputField>();
        m_filterInputField.onValueChanged.AddListener(_ => UpdateServerList());
    }

    public void OnEnable() => UpdateServerList();

    /// <summary>One row per favourite and recent server whose name holds the search text; a click on a row picks its server, and Join is ready while a picked row shows.</summary>
    public void UpdateServerList()
    {
        foreach (GameObject go in m_serverListElements) Destroy(go);
        m_serverListElements.Clear();
        var seen = new HashSet<string>();
        string filter = m_filterInputField.text;
        foreach (string kind in new[] { "favorite", "recent" })
        {
            var list = new LocalServerList(kind, GetServerListLocations(kind));
            for (int i = 0; i < list.Count; i++)
            {
                ServerJoinData s = list[i];
                if (!seen.Add(s.ToString()) || s.ToString().IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0) continue;
                GameObject row = Instantiate(m_serverListElement, m_serverListRoot);
                row.SetActive(true);
                ((RectTransform)row.transform).anchoredPosition = new Vector2(0f, -m_serverListElements.Count * m_serverListElementStep);
                row.transform.Find("name").GetComponent<TMPro.TMP_Text>().text = s.ToString();
                row.transform.Find("selected").gameObject.SetActive(s == m_selectedServer);
                row.GetComponent<Button>().onClick.AddListener(() => OnSelectServer(row, s));
                m_serverListElements.Add(row);
            }
            list.Dispose();
        }
        m_joinGameButton.interactable = m_serverListElements.Any(r => r.transform.Find("selected").gameObject.activeSelf);
        Transform count = transform.Find("serverCount");
        if (count != null) count.GetComponent<TMPro.TMP_Text>().text = m_serverListElements.Count.ToString();
    }

    private void OnSelectServer(GameObject row, ServerJoinData server)
    {
        m_selectedServer = server;
        foreach (GameObject r in m_serverListElements) r.transform.Find("selected").gameObject.SetActive(r == row);
        m_joinGameButton.interactable = true;
        FejdStartup.instance.SetServerToJoin(server);
    }

    public static string[] GetServerListLocations(string name)
    {
        return new[] { Path.Combine(Application.persistentDataPath, name + "_servers.txt") };
    }
}

public static class MultiBackendMatchmaking
{
    private static readonly Dictionary<string, string> s_names = new Dictionary<string, string>();

    /// <summary>Looks the server's host up; the callback gets whether that worked and the address found.</summary>
    public static void GetServerIPAsync(ServerJoinDataDedicated server, Action<bool, (IPAddress address, ushort port)?> callback)
    {
        // In this stub nothing runs in the background: the DNS lookup blocks the caller, and the
        // callback runs before the method returns. The game's version answers through the callback
        // later.
        if (server == null || !server.IsValid)
        {
            callback(false, null);
            return;
        }
        IPAddress found = null;
        if (!IPAddress.TryParse(server.m_host, out found))
        {
            try
            {
                found = Dns.GetHostAddresses(server.m_host).FirstOrDefault();
            }
            catch (Exception)
            {
                found = null;
            }
        }
        if (found == null) callback(false, null);
        else callback(true, (found, server.m_port));
    }

    public static bool TryGetServerName(ServerJoinData server, out string name) => s_names.TryGetValue(server.ToString(), out name);

    /// <summary>Stand-in only: the name a server answers with (what the matchmaking backend would report).</summary>
    public static void SetServerName(ServerJoinData server, string name) => s_names[server.ToString()] = name;
}
