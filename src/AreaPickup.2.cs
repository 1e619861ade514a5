using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PriteVel
{
    /// <summary>
    /// Hold the area key and use a berry bush, crop, shrub or hive, and everything
    /// pickable within reach is taken, each through its own Interact. Stays off
    /// when PlantEasily is loaded.
    /// </summary>
    [HarmonyPatch]
    internal static class AreaPickup
    {
        internal static ConfigEntry<bool> On;
        /// For those who would not have things picked they did not aim at: only
        /// the same kind as the one taken stands to be.
        internal static ConfigEntry<bool> SameOnly;
        internal static ConfigEntry<float> Radius;
        internal static ConfigEntry<KeyboardShortcut> Key;

        static int _mask;

        internal static void Bind(ConfigFile c)
        {
            On = c.Bind("Automation", "AreaPickup", true,
                "Hold the area key and use a berry bush, crop, mushroom or beehive to pick everything around it.");
            Radius = c.Bind("Automation", "AreaRadius", 3f, new ConfigDescription(
                "How far around the target area pickup reaches, in metres.",
                new AcceptableValueRange<float>(1f, 10f)));
            SameOnly = c.Bind("Automation", "AreaSameOnly", false,
                "Area pickup only takes the same kind as the one you use (only raspberries around a raspberry bush).");
            Key = c.Bind("Keys", "AreaPickup", new KeyboardShortcut(KeyCode.LeftAlt),
                "Held with the use key for area pickup.");
        }

        static bool? _plantEasily;
        static bool Active
        {
            get
            {
                // The plugin table is read once and cached; a PlantEasily that loads after the
                // first hover or use is not seen.
                _plantEasily ??= Chainloader.PluginInfos.ContainsKey("advize.PlantEasily");
                return On.Value && _plantEasily == false;
            }
        }

        static bool Held()
        {
            var k = Key.Value;
            if (k.MainKey == KeyCode.None) return false;
            if (!Input.GetKey(k.MainKey)) return false;
            foreach (var m in k.Modifiers) if (!Input.GetKey(m)) return false;
            return true;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Player), "Update")]
        static void Watch(Player __instance)
        {
            // Remembered a few frames: letting go the same instant keeps working,
            // which makes key chords with the use key more forgiving to use.
            if (__instance == Player.m_localPlayer && Held()) _heldAt = Time.unscaledTime;
        }

        static readonly System.Func<Beehive, int> Honey =
            AccessTools.MethodDelegate<System.Func<Beehive, int>>(
                AccessTools.Method(typeof(Beehive), "GetHoneyLevel"));

        [HarmonyPrefix, HarmonyPatch(typeof(Player), "Interact")]
        static void Interact(Player __instance, GameObject go, bool hold, bool alt)
        {
            // A held use (hold true) is the repeat of a press, so only the first press sweeps the
            // area.
            if (hold || go == null || __instance != Player.m_localPlayer || !Active) return;
            // Either the key is down now or it was seen down within the last 0.15 s of unscaled
            // time; attacking or dodging never triggers a sweep.
            if (!Held() && Time.unscaledTime - _heldAt > 0.15f ||
                __instance.InAttack() || __instance.InDodge()) return;
            // A hive's honey counts as picking.
            var target = go.GetComponentInParent<Interactable>();
            if (target is not Pickable && target is not Beehive) return;
            Collect((Component)target);
            // The one aimed at goes through the game's own Interact after this;
            // the rest are taken one at a time here.
            foreach (var it in _found) it.Interact(__instance, false, alt);
            // Cleared so the list holds no references to scene objects between uses.
            _found.Clear();
        }

        /// <summary>
        /// Grows by doubling when a query fills it, up to 8192 slots; it never shrinks back.
        /// </summary>
        static Collider[] _hits = new Collider[256];
        static readonly HashSet<int> _seen = new();
        static readonly List<Interactable> _found = new(64);
        // In unscaled time, so a slowed or paused game clock does not stretch it.
        static float _heldAt = -10f;

        /// <summary>
        /// Everything pickable inside the radius, each at most once.
        /// </summary>
        static void Collect(Component target)
        {
            _found.Clear();
            _seen.Clear();
            if (_mask == 0)
                _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece",
                    "piece_nonsolid", "item");
            var center = target.transform.position;
            int n = Physics.OverlapSphereNonAlloc(center, Radius.Value, _hits, _mask);
            // A full buffer may mean colliders were cut off, so the query is repeated with twice
            // the room: 256, 512, ... up to 8192.
            while (n == _hits.Length && _hits.Length < 8192)
            {
                _hits = new Collider[_hits.Length * 2];
                n = Physics.OverlapSphereNonAlloc(center, Radius.Value, _hits, _mask);
            }
            // Only the same kind when asked.
            var kind = SameOnly.Value ? Utils.GetPrefabName(target.gameObject) : null;
            // The aimed target is marked seen so it is not taken twice, once here and once by the
            // game's own Interact.
            _seen.Add(target.GetInstanceID());
            for (int i = 0; i < n; i++)
            {
                var col = _hits[i];
                // Entries are nulled as they are read so the shared buffer keeps no stale
                // colliders alive.
                _hits[i] = null;
                if (col == null) continue;
                var pickable = col.GetComponentInParent<Pickable>();
                // A Pickable wins over a Beehive when one collider has both above it.
                var hive = pickable == null ? col.GetComponentInParent<Beehive>() : null;
                Component c = pickable != null ? pickable : hive;
                // Several colliders of one plant or hive resolve to one component; the instance ID
                // keeps it to one entry.
                if (c == null || !_seen.Add(c.GetInstanceID())) continue;
                if (kind != null && Utils.GetPrefabName(c.gameObject) != kind) continue;
                if (pickable != null)
                {
                    if (pickable.CanBePicked()) _found.Add(pickable);
                }
                else if (Honey(hive) > 0 && PrivateArea.CheckAccess(hive.transform.position, 0f, false, false))
                    _found.Add(hive);
            }
        }

        static string Hint() => Localization.instance.Localize(
            "\n[<color=yellow><b>" + Key.Value + " + $KEY_Use</b></color>] Pick all around");

        [HarmonyPostfix, HarmonyPatch(typeof(Pickable), nameof(Pickable.GetHoverText))]
        static void PickHover(Pickable __instance, ref string __result)
        {
            // An empty hover text means the game shows nothing there, so no hint is added to it.
            if (Active && __instance.CanBePicked() && !string.IsNullOrEmpty(__result))
                __result += Hint();
        }
        [HarmonyPostfix, HarmonyPatch(typeof(Beehive), nameof(Beehive.GetHoverText))]
        static void HiveHover(Beehive __instance, ref string __result)
        {
            if (Active && Honey(__instance) > 0 && !string.IsNullOrEmpty(__result))
                __result += Hint();
        }
    }
}
