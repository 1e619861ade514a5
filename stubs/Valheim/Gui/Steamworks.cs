// Stands in for Steamworks.NET: the Steam client API as the game and the mod use it (running state, the user, achievements and their stats, images, callbacks).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Steamworks
{
    /// <summary>
    /// Imitates the parts of Steamworks.NET the game uses, keeping all state in static fields of
    /// this process. Achievements and images exist only after DefineAchievement and DefineImage
    /// have been called. RequestGlobalAchievementPercentages and Callback&lt;T&gt;.Post queue
    /// actions on SteamAPI, and RunCallbacks runs them. Call results go to every CallResult, and
    /// only an active one holding the matching handle invokes its delegate, once.
    /// </summary>
    public struct CSteamID
    {
        public ulong m_SteamID;

        public CSteamID(ulong id) { m_SteamID = id; }

        public override string ToString() => m_SteamID.ToString();
    }

    public struct SteamAPICall_t
    {
        public ulong m_SteamAPICall;

        public SteamAPICall_t(ulong value) { m_SteamAPICall = value; }
    }

    public struct UserAchievementIconFetched_t
    {
        public string m_rgchAchievementName;
        public bool m_bAchieved;
        public int m_nIconHandle;
    }

    public struct GlobalAchievementPercentagesReady_t
    {
        public ulong m_nGameID;
        public int m_eResult;
    }

    /// <summary>The in-process Steam client: off until Init; a host can define achievements and unlock them.</summary>
    public static class SteamAPI
    {
        internal static bool s_running;
        internal static readonly Queue<Action> s_pending = new Queue<Action>();

        /// <summary>
        /// Always starts the client and returns true, unlike Steamworks.NET, whose Init fails when
        /// no Steam client is running.
        /// </summary>
        public static bool Init()
        {
            s_running = true;
            return true;
        }

        public static void Shutdown()
        {
            s_running = false;
            s_pending.Clear();
        }

        public static bool IsSteamRunning() => s_running;

        /// <summary>Delivers the answers and notices that came in since the last call.</summary>
        public static void RunCallbacks()
        {
            while (s_pending.Count > 0) s_pending.Dequeue()();
        }
    }

    public static class SteamUser
    {
        internal static CSteamID s_id = new CSteamID(76561190000000001UL);

        public static bool BLoggedOn() => SteamAPI.s_running;

        public static CSteamID GetSteamID()
        {
            if (!SteamAPI.s_running) throw new InvalidOperationException("Steamworks is not initialized.");
            return s_id;
        }
    }

    public static class SteamUserStats
    {
        private class Ach
        {
            public string m_id;
            public Dictionary<string, string> m_attributes = new Dictionary<string, string>();
            public bool m_achieved;
            public uint m_unlockTime;
            public float m_percent;
            public int m_icon;
        }

        private static readonly List<Ach> s_achievements = new List<Ach>();
        private static bool s_percentsReady;
        private static ulong s_nextCall = 1;

        /// <summary>Stand-in only: defines one of the game's achievements (what Steam's servers would hold).</summary>
        public static void DefineAchievement(string id, string name, string desc, bool hidden = false, float globalPercent = 0f, int iconHandle = 0)
        {
            s_achievements.RemoveAll(a => a.m_id == id);
            var ach = new Ach { m_id = id, m_percent = globalPercent, m_icon = iconHandle };
            ach.m_attributes["name"] = name ?? "";
            ach.m_attributes["desc"] = desc ?? "";
            ach.m_attributes["hidden"] = hidden ? "1" : "0";
            s_achievements.Add(ach);
        }

        /// <summary>Stand-in only: forgets every achievement.</summary>
        public static void ClearAchievements()
        {
            s_achievements.Clear();
            s_percentsReady = false;
        }

        /// <summary>
        /// Before Init, the SteamUserStats calls here return 0, empty strings, false or a zero call
        /// handle, where Steamworks.NET throws InvalidOperationException.
        /// </summary>
        private static Ach Find(string id) => SteamAPI.s_running ? s_achievements.FirstOrDefault(a => a.m_id == id) : null;

        public static uint GetNumAchievements() => SteamAPI.s_running ? (uint)s_achievements.Count : 0u;

        public static string GetAchievementName(uint index) => SteamAPI.s_running && index < s_achievements.Count ? s_achievements[(int)index].m_id : "";

        public static bool GetAchievementAndUnlockTime(string name, out bool achieved, out uint unlockTime)
        {
            Ach a = Find(name);
            achieved = a != null && a.m_achieved;
            unlockTime = a != null ? a.m_unlockTime : 0u;
            return a != null;
        }

        public static bool SetAchievement(string name)
        {
            Ach a = Find(name);
            if (a == null) return false;
            if (!a.m_achieved)
            {
                a.m_achieved = true;
                a.m_unlockTime = (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            }
            return true;
        }

        public static string GetAchievementDisplayAttribute(string name, string key)
        {
            Ach a = Find(name);
            return a != null && a.m_attributes.TryGetValue(key, out string v) ? v : "";
        }

        public static int GetAchievementIcon(string name)
        {
            Ach a = Find(name);
            return a != null ? a.m_icon : 0;
        }

        /// <summary>Asks for every achievement's global unlock rate; the answer comes with RunCallbacks.</summary>
        public static SteamAPICall_t RequestGlobalAchievementPercentages()
        {
            var call = new SteamAPICall_t(s_nextCall++);
            if (!SteamAPI.s_running) return new SteamAPICall_t(0);
            SteamAPI.s_pending.Enqueue(() =>
            {
                s_percentsReady = true;
                CallResults.Deliver(call, new GlobalAchievementPercentagesReady_t { m_nGameID = 892970UL, m_eResult = 1 }, false);
            });
            return call;
        }

        public static bool GetAchievementAchievedPercent(string name, out float percent)
        {
            Ach a = Find(name);
            percent = a != null ? a.m_percent : 0f;
            return a != null && s_percentsReady;
        }
    }

    /// <summary>Images Steam hands out by handle (achievement icons), RGBA rows top-down.</summary>
    public static class SteamUtils
    {
        private static readonly Dictionary<int, (uint w, uint h, byte[] rgba)> s_images = new Dictionary<int, (uint, uint, byte[])>();

        /// <summary>Stand-in only: registers an image under a handle.</summary>
        public static void DefineImage(int handle, uint width, uint height, byte[] rgba) => s_images[handle] = (width, height, rgba);

        public static bool GetImageSize(int iImage, out uint pnWidth, out uint pnHeight)
        {
            bool ok = s_images.TryGetValue(iImage, out var img);
            pnWidth = ok ? img.w : 0u;
            pnHeight = ok ? img.h : 0u;
            return ok;
        }

        public static bool GetImageRGBA(int iImage, byte[] pubDest, int nDestBufferSize)
        {
            if (!s_images.TryGetValue(iImage, out var img) || pubDest == null || nDestBufferSize < img.rgba.Length) return false;
            Array.Copy(img.rgba, pubDest, img.rgba.Length);
            return true;
        }
    }

    internal static class CallResults
    {
        internal static readonly List<Action<object, SteamAPICall_t, bool>> s_results = new List<Action<object, SteamAPICall_t, bool>>();

        internal static void Deliver(SteamAPICall_t call, object result, bool failed)
        {
            foreach (var r in s_results.ToArray()) r(result, call, failed);
        }
    }

    /// <summary>A notice Steam sends whenever it happens (for example an achievement icon arriving).</summary>
    public sealed class Callback<T>
    {
        public delegate void DispatchDelegate(T param);

        private static readonly List<Callback<T>> s_registered = new List<Callback<T>>();
        private readonly DispatchDelegate m_func;

        private Callback(DispatchDelegate func) { m_func = func; }

        public static Callback<T> Create(DispatchDelegate func)
        {
            var cb = new Callback<T>(func);
            s_registered.Add(cb);
            return cb;
        }

        /// <summary>Stand-in only: Steam sending this notice (delivered on the next RunCallbacks).</summary>
        public static void Post(T param)
        {
            SteamAPI.s_pending.Enqueue(() =>
            {
                foreach (Callback<T> cb in s_registered.ToArray()) cb.m_func(param);
            });
        }
    }

    /// <summary>The answer to one call (set with its handle), delivered once.</summary>
    public sealed class CallResult<T>
    {
        public delegate void APIDispatchDelegate(T param, bool bIOFailure);

        private readonly APIDispatchDelegate m_func;
        private SteamAPICall_t m_call;
        private bool m_active;

        private CallResult(APIDispatchDelegate func)
        {
            m_func = func;
            CallResults.s_results.Add(OnResult);
        }

        public static CallResult<T> Create(APIDispatchDelegate func = null) => new CallResult<T>(func);

        /// <summary>
        /// The func argument is ignored in this stub; in Steamworks.NET a non-null func replaces
        /// the delegate given to Create.
        /// </summary>
        public void Set(SteamAPICall_t hAPICall, APIDispatchDelegate func = null)
        {
            m_call = hAPICall;
            m_active = hAPICall.m_SteamAPICall != 0;
        }

        private void OnResult(object result, SteamAPICall_t call, bool failed)
        {
            if (!m_active || call.m_SteamAPICall != m_call.m_SteamAPICall || !(result is T t)) return;
            m_active = false;
            m_func?.Invoke(t, failed);
        }
    }
}
