/*
 * When the local player uses a pickable or beehive while holding the configured shortcut, every
 * other ripe pickable, and every hive with honey that passes the access check, inside the radius
 * is interacted with before the game handles the used object itself. A postfix on Player.Update
 * stamps the time the shortcut is held, which gives Interact a short grace window after release.
 * Collect fills the shared static lists _found and _seen, and Interact drains and clears them
 * right away, so the two run as one step. Hover text for pickables and hives gets a key hint
 * whenever the feature is active.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PriteVel
{
  // Hold the area key and use a berry bush, crop, mushroom or beehive: every ripe pickable, or hive with honey,
  // inside the radius around it is taken as well, each through its own Interact.
  [HarmonyPatch]
  internal static class AreaPickup
  {
    /// <summary>
    /// On gates the feature and the hints; SameOnly limits matches to the used object's prefab
    /// name.
    /// </summary>
    internal static ConfigEntry<bool> On, SameOnly;
    internal static ConfigEntry<float> Radius;
    internal static ConfigEntry<KeyboardShortcut> Key;

    /// <summary>
    /// Must run before any patch fires, because every entry stays null until it is bound here.
    /// </summary>
    internal static void Bind(ConfigFile c)
    {
      On     = c.Bind("Automation", "AreaPickup",   true,     "Hold the area key and use a berry bush, crop, mushroom or beehive to pick everything around it.");
      // AcceptableValueRange keeps the radius between 1 and 10 metres.
      Radius = c.Bind("Automation", "AreaRadius",   3f,       new ConfigDescription("How far around the target area pickup reaches, in metres.", new AcceptableValueRange<float>(1f, 10f)));
      SameOnly=c.Bind("Automation", "AreaSameOnly", false,    "Area pickup only takes the same kind as the one you use (only raspberries around a raspberry bush).");
      Key    = c.Bind("Keys",       "AreaPickup",   new KeyboardShortcut(KeyCode.LeftAlt), "Held with the use key for area pickup.");
    }

    /// <summary>
    /// Null until Active is first read, then holds whether a plugin with the given id is loaded, so
    /// the lookup happens only once.
    /// </summary>
    private static bool? _plantEasily;

    private static bool Active
    {
      get
      {
        if (!_plantEasily.HasValue) _plantEasily = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("advize.PlantEasily");
        // Comparing the nullable with false is true only once the lookup has run and found no such
        // plugin.
        return On.Value && _plantEasily == false;
      }
    }

    /// <summary>
    /// True only when the main key and each modifier are all down; a main key of None turns the
    /// shortcut off.
    /// </summary>
    private static bool Held()
    {
      var k = Key.Value;
      if (k.MainKey == KeyCode.None) return false;
      if (!Input.GetKey(k.MainKey)) return false;
      foreach (var m in k.Modifiers) if (!Input.GetKey(m)) return false;
      return true;
    }

    /// <summary>
    /// Runs every frame, so _heldAt always holds the last frame on which the shortcut was down.
    /// </summary>
    [HarmonyPostfix, HarmonyPatch(typeof(Player), "Update")]
    private static void Watch(Player __instance) { if (__instance == Player.m_localPlayer && Held()) _heldAt = Time.unscaledTime; }

    [HarmonyPrefix, HarmonyPatch(typeof(Player), "Interact")]
    private static void Interact(Player __instance, GameObject go, bool hold, bool alt)
    {
      // Calls with hold set, calls from other players and calls while inactive are all passed
      // through untouched.
      if (hold || go == null || __instance != Player.m_localPlayer || !Active) return;
      // Held now, or let go only a moment ago.
      if (!Held() && Time.unscaledTime - _heldAt > 0.15f) return;
      // No area pickup during an attack or a dodge.
      if (__instance.InAttack() || __instance.InDodge()) return;

      // Searching the parents finds the Interactable even when the collider hit sits on a child
      // object.
      var target = go.GetComponentInParent<Interactable>();
      if (!(target is Pickable) && !(target is Beehive)) return;

      // The prefix returns nothing, so the game's own Interact still runs afterwards on the used
      // object, which Collect leaves out.
      Collect((Component)target);
      // Each neighbour is used as a single press, with alt passed on unchanged.
      foreach (var i in _found) i.Interact(__instance, false, alt);
      _found.Clear();
    }

    /// <summary>
    /// Zero means not built yet; Collect fills it on first use.
    /// </summary>
    private static int _mask;
    /// <summary>
    /// Grows in Collect and never shrinks, so the biggest size reached is kept for later calls.
    /// </summary>
    private static Collider[] _hits = new Collider[256];
    private static readonly HashSet<int> _seen = new HashSet<int>();
    private static readonly List<Interactable> _found = new List<Interactable>(64);

    // The hive's honey level, through a delegate to GetHoneyLevel.
    private static readonly System.Func<Beehive, int> Honey = AccessTools.MethodDelegate<System.Func<Beehive, int>>(AccessTools.Method(typeof(Beehive), "GetHoneyLevel"));

    // Everything ripe around the target, the target itself left to the game's own interact.
    private static void Collect(Component target)
    {
      _found.Clear(); _seen.Clear();
      // Layer names are turned into a mask only once.
      if (_mask == 0) _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "item");
      var centre = target.transform.position;
      float r = Radius.Value;
      // Doubling while the buffer comes back full, up to a cap.
      int n = Physics.OverlapSphereNonAlloc(centre, r, _hits, _mask);
      // From 256, a full result doubles the buffer and queries again: 512, 1024, 2048, 4096, 8192,
      // then it stops even if still full.
      while (n == _hits.Length && _hits.Length < 8192) { _hits = new Collider[_hits.Length * 2]; n = Physics.OverlapSphereNonAlloc(centre, r, _hits, _mask); }

      // Null means any kind is taken.
      string kind = SameOnly.Value ? Utils.GetPrefabName(target.gameObject) : null;
      // Seeding the target's id makes its own colliders get skipped, so it is not used twice.
      _seen.Add(target.GetInstanceID());
      for (int i = 0; i < n; i++)
      {
        var col = _hits[i];
        _hits[i] = null; // no colliders kept alive between calls
        if (col == null) continue;
        var pickable = col.GetComponentInParent<Pickable>();
        var hive = pickable == null ? col.GetComponentInParent<Beehive>() : null;
        // A Pickable wins over a Beehive when a collider has both among its parents.
        var t = pickable != null ? (Component)pickable : hive;
        // An object with several colliders is handled once, since a repeated Add returns false.
        if (t == null || !_seen.Add(t.GetInstanceID())) continue;
        if (kind != null && Utils.GetPrefabName(t.gameObject) != kind) continue;
        // Pickables count only when CanBePicked, hives only with honey and when
        // PrivateArea.CheckAccess allows their position.
        if (pickable != null) { if (pickable.CanBePicked()) _found.Add(pickable); }
        else if (Honey(hive) > 0 && PrivateArea.CheckAccess(t.transform.position, 0, false, false)) _found.Add(hive);
      }
    }

    /// <summary>
    /// Localize resolves the $KEY_Use token; the configured shortcut is printed through its
    /// ToString.
    /// </summary>
    private static string Hint() => Localization.instance.Localize($"\n[<color=yellow><b>{Key.Value} + $KEY_Use</b></color>] Pick all around");

    [HarmonyPostfix, HarmonyPatch(typeof(Pickable), nameof(Pickable.GetHoverText))]
    private static void PickHover(Pickable __instance, ref string __result)
    {
      // Added only to non-empty hover text on something that can be picked now.
      if (Active && __instance.CanBePicked() && !string.IsNullOrEmpty(__result)) __result += Hint();
    }

    [HarmonyPostfix, HarmonyPatch(typeof(Beehive), nameof(Beehive.GetHoverText))]
    private static void HiveHover(Beehive __instance, ref string __result)
    {
      // Only hives with honey advertise area pickup.
      if (Active && Honey(__instance) > 0 && !string.IsNullOrEmpty(__result)) __result += Hint();
    }

    /// <summary>
    /// Starts far in the past, so without a hold the 0.15 second grace window is already over.
    /// </summary>
    private static float _heldAt = -10f;
  }
}
