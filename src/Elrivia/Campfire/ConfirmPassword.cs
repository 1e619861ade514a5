namespace Elrivia.Campfire;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using HarmonyLib;

/// <summary>
/// Holds the password for one join attempt from the moment it starts until it either succeeds or
/// fails. Saved passwords live in the platform prefs, with one key for each host.
/// </summary>
internal static class Passwords
{
    // A password typed once is remembered for the next visit to the same
    // server. It's encrypted before it's stored, with a key that only works on
    // this machine and on this Steam account.
    private static readonly Dictionary<string, string> _cache = new Dictionary<string, string>();
    private const string Service = "campfire-valheim";
    private static string _pending;
    private static string _typed;
    private static bool _autoFilled;

    internal static bool RememberThis;
    private static bool _ours;
    private static byte[] _key;

    internal static string PendingHost => _pending;

    // We can always remember a password, so there is nothing to disable.
    internal static bool Available => true;
    internal static bool Has(string host) { return Get(host) != null; }

    private static bool Ok(string host)
    {
        // Only short host strings made of letters, digits and ".-:[]_" pass. Anything else is
        // never looked up or stored, and it also can't change the shape of the pref key built from
        // it.
        return !string.IsNullOrEmpty(host) && host.Length < 200 &&
               host.All(c => char.IsLetterOrDigit(c) || ".-:[]_".IndexOf(c) >= 0);
    }

    internal static void Reset()
    {
        _pending = null;
        _typed = null;
        _autoFilled = false;
        // Clears the password the menu would send, so a value left from an earlier attempt can't
        // reach another server.
        Traverse.Create(typeof(FejdStartup)).Property("ServerPassword").SetValue(null);
    }

    internal static string Get(string host)
    {
        if (!Available || !Ok(host)) return null;
        // A host with no saved password is cached as null. Later lookups then skip the prefs and
        // the decryption entirely.
        if (_cache.TryGetValue(host, out string v)) return v;
        string p = null;
        // If the lookup fails, because the key isn't ready, the base64 is bad or decryption fails,
        // the host counts as having no password. That null is cached, so it isn't tried again
        // until Set or Forget writes the entry.
        try { p = Load(host); } catch (Exception e) { Log.Warn("password lookup failed: " + e.Message); }
        // An empty password is treated the same as none, which matches how Forget stores it.
        if (string.IsNullOrEmpty(p)) p = null;
        _cache[host] = p;
        return p;
    }

    internal static void Set(string host, string pw)
    {
        if (!Available || !Ok(host)) return;
        // The cache is updated only after Store succeeds, so a failed save never leaves the cache
        // claiming a password that isn't stored.
        try { Store(host, pw); _cache[host] = pw; Log.Info("password saved for " + host); }
        catch (Exception e) { Log.Warn("password save failed: " + e.Message); }
    }

    internal static void Forget(string host)
    {
        if (!Available || !Ok(host)) return;
        try { Store(host, null); _cache[host] = null; Log.Info("password forgotten for " + host); }
        catch (Exception e) { Log.Warn("password forget failed: " + e.Message); }
    }

    internal static void BeforeJoin(string host)
    {
        // Starting another attempt gives up on the one before it. Anything set
        // aside here would otherwise stay pending and turn up in the next one.
        Reset();
        if (!Ok(host)) return;

        _pending = host;
        RememberThis = Module.RememberPasswords.Value;

        string saved = Get(host);
        // This flag is what allows ConnectFailed to forget the password later. Only a password
        // that was filled in automatically is ever dropped.
        _autoFilled = saved != null;
        Log.Info("joining " + host + ": saved password " + (_autoFilled ? "used" : "none"));
        Traverse.Create(typeof(FejdStartup)).Property("ServerPassword").SetValue(saved);

        // The JoinServer that follows is ours, so it must not drop the pending attempt.
        _ours = true;
    }

    // Runs in a patch on JoinServer: anything that didn't come from our button.
    internal static void AnyJoin()
    {
        // A join that doesn't come through BeforeJoin, such as a join from the game's own list,
        // finds _ours false and drops the pending host. Otherwise a password typed for that server
        // would be saved under the wrong host.
        if (!_ours && _pending != null)
        {
            Log.Info("a join Campfire didn't start: forgetting the pending " + _pending);
            Reset();
        }
        _ours = false;
    }

    // Runs in a prefix on ZNet.OnPasswordEntered.
    internal static void Typed(string pwd)
    {
        // A password typed with no pending join is ignored, because there is no host to save it
        // under.
        if (_pending != null) _typed = pwd;
        Log.Info("password entered for " + (_pending ?? "(no pending join)"));
    }

    // Finishes the pending join once the player is in a game on someone else's server.
    internal static void Tick()
    {
        if (_pending == null) return;
        Player lp = Player.m_localPlayer;
        // Hosting a game yourself also sets up a local player, so that case has to be excluded.
        // Only a client on someone else's server counts as a successful join.
        if (lp == null || ZNet.instance == null || ZNet.instance.IsServer()) return;
        Log.Info("in " + _pending + ": " + (_typed == null ? "no password typed"
            : RememberThis ? "remembering the password" : "not remembering (switch off)"));
        // A password that was only auto-filled and never typed again is not re-saved, because
        // _typed stays null.
        if (_typed != null && RememberThis) Set(_pending, _typed);
        _pending = null;
        _typed = null;
        Traverse.Create(typeof(FejdStartup)).Property("ServerPassword").SetValue(null);
    }

    internal static void ConnectFailed(ZNet.ConnectionStatus status)
    {
        if (_pending == null) return;
        Log.Info($"connection to {_pending} ended: {status}");
        // A remembered password the server rejected is dropped, so the prompt comes
        // back the next time. A freshly typed one is never thrown away automatically.
        if (status == ZNet.ConnectionStatus.ErrorPassword && _autoFilled)
        {
            Forget(_pending);
            CharScreen.Toast("The saved password was wrong and has been forgotten");
        }
        _pending = null;
        _typed = null;
        Traverse.Create(typeof(FejdStartup)).Property("ServerPassword").SetValue(null);
    }

    private static string PrefKey(string host) { return "campfire.pw." + host; }

    private static string Load(string host)
    {
        string stored = PlatformPrefs.GetString(PrefKey(host), "");
        if (string.IsNullOrEmpty(stored)) return null;
        byte[] raw = Convert.FromBase64String(stored);
        using (Aes a = Aes.Create())
        {
            // The first 16 bytes of the stored value are the IV and the rest is ciphertext, the
            // same layout Store writes.
            a.Key = Key();
            a.IV = raw.Take(16).ToArray();
            using (ICryptoTransform d = a.CreateDecryptor())
                return Encoding.UTF8.GetString(d.TransformFinalBlock(raw, 16, raw.Length - 16));
        }
    }

    private static void Store(string host, string pw)
    {
        // Forgetting stores an empty string rather than deleting the key. Load reads that empty
        // string as no password.
        if (pw == null) { PlatformPrefs.SetString(PrefKey(host), ""); return; }
        using (Aes a = Aes.Create())
        {
            a.Key = Key();
            // A fresh random IV is used for every save, so saving the same password twice gives
            // different stored text.
            a.GenerateIV();
            using (ICryptoTransform e = a.CreateEncryptor())
            {
                byte[] src = Encoding.UTF8.GetBytes(pw);
                byte[] enc = e.TransformFinalBlock(src, 0, src.Length);
                PlatformPrefs.SetString(PrefKey(host), Convert.ToBase64String(a.IV.Concat(enc).ToArray()));
            }
        }
    }

    // AES key, built from the machine id and the Steam id. It isn't a secret
    // anyone's hiding from their own machine; it just means the stored file is
    // no use anywhere else.
    private static byte[] Key()
    {
        if (_key != null) return _key;
        string machine = Environment.MachineName;
        try
        {
            // On Linux, the machine id files are used instead of the machine name when they exist.
            // The first one found is used.
            foreach (string p in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
                if (System.IO.File.Exists(p))
                {
                    machine = System.IO.File.ReadAllText(p).Trim();
                    break;
                }
        }
        catch { }

        string steam = "";
        try
        {
            var id = Steamworks.SteamUser.GetSteamID();
            steam = id.m_SteamID.ToString();
        }
        catch { }
        // This throws rather than building a key without the account part. The caller's catch in
        // Get, Set or Forget then turns it into a logged warning.
        if (steam.Length == 0 || steam == "0") throw new InvalidOperationException("Steam is not ready");

        using (SHA256 h = SHA256.Create())
            return _key = h.ComputeHash(Encoding.UTF8.GetBytes("campfire-valheim|" + machine + "|" + steam));
    }
}

// Runs on every join, including ones that didn't start from the menu.
[HarmonyPatch(typeof(FejdStartup), "JoinServer")]
internal static class JoinGuard { private static void Prefix() { Passwords.AnyJoin(); } }

/// Runs on the password box. A private copy is all that leaves the game's own.
[HarmonyPatch(typeof(ZNet), "OnPasswordEntered")]
internal static class CapturePassword { private static void Prefix(String pwd) { Passwords.Typed(pwd); } }

// A remembered password the server rejects is dropped, and the prompt comes
// back the next time rather than being tried again.
/// Runs when the game is about to show a connection error.
[HarmonyPatch(typeof(FejdStartup), "ShowConnectError")]
internal static class PasswordRejected { private static void Prefix(ZNet.ConnectionStatus statusOverride) { Passwords.ConnectFailed(statusOverride == ZNet.ConnectionStatus.None ? ZNet.GetConnectionStatus() : statusOverride); } }
