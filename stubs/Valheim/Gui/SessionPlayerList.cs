// Stands in for Valheim.UI's SessionPlayerList and SessionPlayerListEntry: the "current players" panel of the pause menu.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Splatform;
using UserManagement;

namespace Valheim.UI
{
    /// <summary>
    /// Builds the pause menu's player list: Refresh destroys the old rows, takes ZNet's player
    /// list, sorts the player whose name matches the local player's to the top and adds one entry
    /// per player. Each entry holds the name, a PlatformUserID made from the player's host string,
    /// and own and host flags. Only the local row on a server is flagged host, and the kick,
    /// report, block and mute handlers do nothing for the local row.
    /// </summary>
    public class SessionPlayerListEntry : MonoBehaviour
    {
        public Image m_gamerPic;
        public TMP_Text m_characterName;
        public TMP_Text m_gamertag;
        private PlatformUserID m_user;
        private bool m_isOwnPlayer;
        private bool m_isHost;

        public bool IsOwnPlayer => m_isOwnPlayer;
        public bool IsHost => m_isHost;
        public string CharacterName => m_characterName != null ? m_characterName.text : "";
        public string Gamertag => m_gamertag != null ? m_gamertag.text : "";
        public string PlatformUserID => m_user.ToString();
        public PlatformUserID User => m_user;
        public Image GamerPic => m_gamerPic;
        public bool HasKick => !m_isOwnPlayer && ZNet.instance != null && ZNet.instance.IsServer();
        public bool HasReport => !m_isOwnPlayer && m_user.IsValid;
        public bool HasBlock => !m_isOwnPlayer && m_user.IsValid;
        public bool HasMute => !m_isOwnPlayer && m_user.IsValid;

        internal void Setup(string characterName, PlatformUserID user, bool own, bool host)
        {
            m_gamerPic = GuiKit.Image(transform, "GamerPic");
            m_characterName = GuiKit.Text(transform, "CharacterName", characterName);
            m_gamertag = GuiKit.Text(transform, "Gamertag", user.IsValid ? user.m_userID : "");
            m_user = user;
            m_isOwnPlayer = own;
            m_isHost = host;
        }

        public void OnKick()
        {
            if (!HasKick) return;
            ZNetPeer peer = ZNet.instance.GetPeerByPlayerName(CharacterName);
            if (peer != null) ZNet.instance.Disconnect(peer);
        }

        public void OnReport()
        {
            if (HasReport) Debug.Log("Reported player " + m_user);
        }

        public void OnBlock()
        {
            if (HasBlock) BlockList.Instance.Toggle(m_user);
        }

        public void OnMute()
        {
            if (HasMute) MuteList.Instance.Toggle(m_user);
        }
    }

    public class SessionPlayerList : MonoBehaviour
    {
        private readonly List<SessionPlayerListEntry> _allPlayers = new List<SessionPlayerListEntry>();
        private RectTransform m_content;

        public void Awake()
        {
            m_content = GuiKit.Node(transform, "List/Viewport/Content");
        }

        /// <summary>One entry per player in the session, the local one first.</summary>
        public void Refresh()
        {
            foreach (SessionPlayerListEntry e in _allPlayers) if (e != null) Destroy(e.gameObject);
            _allPlayers.Clear();
            if (ZNet.instance == null) return;
            string own = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "";
            List<ZNet.PlayerInfo> players = ZNet.instance.GetPlayerList();
            players.Sort((a, b) => (b.m_name == own).CompareTo(a.m_name == own));
            for (int i = 0; i < players.Count; i++)
            {
                ZNet.PlayerInfo p = players[i];
                GameObject go = GuiKit.Go(m_content, "Entry" + i);
                var entry = go.AddComponent<SessionPlayerListEntry>();
                bool mine = p.m_name == own;
                entry.Setup(p.m_name, new PlatformUserID(p.m_host), mine, mine && ZNet.instance.IsServer());
                ((RectTransform)go.transform).anchoredPosition = new Vector2(0f, -i * 60f);
                _allPlayers.Add(entry);
            }
        }

        internal static GameObject MakePrefab()
        {
            GameObject go = GuiKit.Root("CurrentPlayers");
            go.SetActive(false);
            GuiKit.Image(go.transform, "bkg");
            GuiKit.Text(go.transform, "Header", "$menu_players");
            GameObject list = GuiKit.Go(go.transform, "Players");
            list.AddComponent<SessionPlayerList>();
            Transform root = go.transform;
            GuiKit.Button(root, "Back", "$menu_back").onClick.AddListener(() =>
            {
                if (Menu.instance != null) Menu.instance.OnCloseCurrentPlayers();
            });
            return go;
        }
    }
}
