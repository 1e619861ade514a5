/*
 * Watches Unity's log for errors that suggest a mod was built against older game code. It works
 * out which installed plugin the stack trace points at and warns once per plugin. Start and Stop
 * attach and detach the handler. OnLog can run on any thread, so it only queues traces under the
 * lock, keeping at most 64. Tick handles one queued trace per call, and TickLate shows one
 * postponed message per call once the HUD and the local player exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace PriteVel {
  static class DeadMods {
    static readonly string[] Signs = { "MissingFieldException", "MissingMethodException", "TypeLoadException", "TypeInitializationException", "EntryPointNotFoundException" };
    static readonly object _lock = new object();
    static readonly Queue<string> _found = new Queue<string>();
    /// <summary>
    /// Plugin names already warned about; a later trace from the same plugin is dropped.
    /// </summary>
    static readonly HashSet<string> _said = new HashSet<string>();
    /// <summary>
    /// Messages raised before the HUD or the local player existed, shown later by TickLate in the
    /// order they were added.
    /// </summary>
    static readonly List<string> _late = new List<string>();
    static Dictionary<System.Reflection.Assembly, PluginInfo> _byAsm;
    static bool _on;

    internal static void Start() { if (_on) return; _on = true; Application.logMessageReceivedThreaded += OnLog; }
    internal static void Stop() { if (!_on) return; _on = false; Application.logMessageReceivedThreaded -= OnLog; }

    static void OnLog(string condition, string stack, LogType type) {
      if (type != LogType.Exception && type != LogType.Error) return;
      if (!Signs.Any(s => condition.Contains(s) || (stack != null && stack.Contains(s)))) return;
      lock (_lock) { if (_found.Count < 64) _found.Enqueue(condition + "\n" + stack); }
    }

    internal static void Tick() {
      if (!_on) return;
      string trace;
      lock (_lock) { if (_found.Count == 0) return; trace = _found.Dequeue(); }
      PluginInfo p = Owner(trace);
      // A trace that no plugin claims is dropped and not requeued.
      if (p == null) return;
      string name = p.Metadata.Name;
      if (!_said.Add(name)) return;
      string msg = name + " " + p.Metadata.Version + " is failing on this Valheim version (it was made for an older one). It can break saving and other mods: update it (it may have moved to another site: Hexium or Nexus Mods) or remove it.";
      Log.Warn(msg + " First error: " + trace.Split('\n')[0]);
      if (MessageHud.instance != null && Player.m_localPlayer != null)
        MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, msg, 0, null, false, true);
      else _late.Add(msg);
    }

    internal static void TickLate() {
      if (_late.Count == 0 || MessageHud.instance == null || Player.m_localPlayer == null) return;
      MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, _late[0], 0, null, false, true); _late.RemoveAt(0);
    }

    // Which installed mod made this code: the first frame whose class it knows, this mod left out.
    static PluginInfo Owner(string trace) {
      // The assembly-to-plugin map is built on first use and kept afterwards; plugins without an
      // instance are left out of it.
      if (_byAsm == null) {
        _byAsm = new Dictionary<System.Reflection.Assembly, PluginInfo>();
        foreach (PluginInfo p in Chainloader.PluginInfos.Values)
          if (p?.Instance != null) _byAsm[p.Instance.GetType().Assembly] = p;
      }
      // Example: the frame "at Foo.Bar.Baz (System.String x)" gives full "Foo.Bar.Baz" and type
      // "Foo.Bar", and "Foo.Bar[T].Baz" is cut back to "Foo.Bar". Frames in System, UnityEngine,
      // HarmonyLib or wrappers are skipped, so the first frame from mod code decides.
      foreach (string raw in trace.Split('\n')) {
        string line = raw.Trim(); if (!line.StartsWith("at ")) continue;
        int p = line.IndexOf(" ("); if (p < 0) p = line.IndexOf('(');
        if (p < 4) continue;
        string full = line.Substring(3, p - 3).Trim();
        int d = full.LastIndexOf('.'); if (d <= 0) continue;
        string type = full.Substring(0, d);
        int bracket = type.IndexOf('['); if (bracket > 0) type = type.Substring(0, bracket); // a generic method's nested type
        if (type.EndsWith(".")) type = type.TrimEnd('.');
        if (type.StartsWith("(wrapper") || type.StartsWith("System.") || type.StartsWith("UnityEngine.") || type.StartsWith("HarmonyLib.")) continue;
        foreach (KeyValuePair<System.Reflection.Assembly, PluginInfo> kv in _byAsm) {
          if (kv.Key == typeof(DeadMods).Assembly) continue;
          Type ty = null;
          try { ty = kv.Key.GetType(type, false); } catch { }
          if (ty != null) return kv.Value;
        }
      }
      return null;
    }
  }
}
