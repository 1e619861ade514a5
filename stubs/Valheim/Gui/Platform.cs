// Stands in for Valheim's platform layer: Splatform (user ids, the platform manager), UserManagement (block and mute lists), PlatformPrefs and the crossplay join code.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Splatform
{
    /// <summary>A user on a platform: "Platform_id" (for example "Steam_76561198000000000"); default is nobody.</summary>
    public struct PlatformUserID : IEquatable<PlatformUserID>
    {
        public readonly string m_platform;
        public readonly string m_userID;

        public PlatformUserID(string platform, string userID)
        {
            m_platform = platform ?? "";
            m_userID = userID ?? "";
        }

        public PlatformUserID(string combined)
        {
            int i = combined != null ? combined.IndexOf('_') : -1;
            m_platform = i > 0 ? combined.Substring(0, i) : "";
            m_userID = i > 0 ? combined.Substring(i + 1) : combined ?? "";
        }

        public bool IsValid => !string.IsNullOrEmpty(m_userID);

        public override string ToString() => IsValid ? m_platform + "_" + m_userID : "";

        public bool Equals(PlatformUserID other) => ToString() == other.ToString();

        public override bool Equals(object obj) => obj is PlatformUserID p && Equals(p);

        public override int GetHashCode() => ToString().GetHashCode();

        public static bool operator ==(PlatformUserID a, PlatformUserID b) => a.Equals(b);

        public static bool operator !=(PlatformUserID a, PlatformUserID b) => !a.Equals(b);
    }

    /// <summary>The platform this game runs on, and the local user there.</summary>
    public static class PlatformManager
    {
        public static PlatformUserID LocalUser { get; set; } = new PlatformUserID("Steam", "76561190000000001");
    }
}

namespace UserManagement
{
    using Splatform;

    /// <summary>A saved set of users (blocked or muted), kept in PlayerPrefs.</summary>
    public class UserList
    {
        private readonly string m_key;
        private readonly HashSet<string> m_users = new HashSet<string>();

        protected UserList(string key)
        {
            m_key = key;
            foreach (string u in PlayerPrefs.GetString(key, "").Split('\n'))
                if (u.Length > 0) m_users.Add(u);
        }

        public bool Contains(PlatformUserID user) => m_users.Contains(user.ToString());

        public void Add(PlatformUserID user)
        {
            if (user.IsValid && m_users.Add(user.ToString())) Save();
        }

        public void Remove(PlatformUserID user)
        {
            if (m_users.Remove(user.ToString())) Save();
        }

        public void Toggle(PlatformUserID user)
        {
            if (Contains(user)) Remove(user);
            else Add(user);
        }

        private void Save() => PlayerPrefs.SetString(m_key, string.Join("\n", m_users));
    }

    public class BlockList : UserList
    {
        private static BlockList s_instance;

        private BlockList() : base("blocklist") { }

        public static BlockList Instance => s_instance ??= new BlockList();
    }

    public class MuteList : UserList
    {
        private static MuteList s_instance;

        private MuteList() : base("mutelist") { }

        public static MuteList Instance => s_instance ??= new MuteList();
    }
}

/// <summary>Preferences kept per platform user (the game's wrapper around PlayerPrefs).</summary>
public static class PlatformPrefs
{
    private static string Key(string key) => Splatform.PlatformManager.LocalUser.ToString() + "." + key;

    public static string GetString(string key, string defaultValue = "") => PlayerPrefs.GetString(Key(key), defaultValue);

    public static void SetString(string key, string value) => PlayerPrefs.SetString(Key(key), value);
}

/// <summary>The crossplay session's join code (empty when the session is not listed for crossplay).</summary>
public static class ZPlayFabMatchmaking
{
    public static string JoinCode { get; set; } = "";
}
