using HarmonyLib;
using UnityEngine;

namespace PriteVel;

/// <summary>Map input is not taken while the pointer is off the map.</summary>
[HarmonyPatch(typeof(Minimap), "UpdateMap")]
internal static class MapInputOnMap
{
    /// <summary>
    /// Clearing takeInput before the original runs keeps clicks and scrolls that land outside the
    /// map from panning, zooming or pinning.
    /// </summary>
    private static void Prefix(ref bool takeInput)
    {
        if (takeInput && MapStyle.PointerOffMap())
        {
            takeInput = false;
        }
    }
}

/// <summary>
/// The removal history. Recorded from the hand path only (the position overload
/// of <see cref="Minimap.RemovePin(Vector3, float)"/>), so bulk removals never
/// flood it. Oldest out past the cap.
/// </summary>
[HarmonyPatch(typeof(Minimap))]
internal static class MapUndo
{
    /// <summary>
    /// Set only while the position overload runs, so a direct RemovePin(PinData) call from
    /// elsewhere is not recorded.
    /// </summary>
    private static bool _byHand;

    [HarmonyPrefix]
    [HarmonyPatch(nameof(Minimap.RemovePin), new[] { typeof(Vector3), typeof(float) })]
    private static void Begin() => _byHand = true;

    /// <summary>
    /// A finalizer runs even when the original throws, so the flag cannot stay set and make later
    /// bulk removals land in the history.
    /// </summary>
    [HarmonyFinalizer]
    [HarmonyPatch(nameof(Minimap.RemovePin), new[] { typeof(Vector3), typeof(float) })]
    private static void End() => _byHand = false;

    [HarmonyPrefix]
    [HarmonyPatch(nameof(Minimap.RemovePin), new[] { typeof(Minimap.PinData) })]
    private static void Record(Minimap.PinData pin)
    {
        // Only saved pins are kept; the kind is read here because the postfix on this overload
        // forgets it afterwards.
        if (_byHand && pin != null && pin.m_save)
        {
            MapStyle.Removed.Add((pin.m_pos, pin.m_type, pin.m_name, pin.m_checked, pin.m_ownerID, pin.m_author, PinKinds.Of(pin)));
            // The cap is 20 entries; adding a 21st drops the oldest at index 0.
            if (MapStyle.Removed.Count > 20)
            {
                MapStyle.Removed.RemoveAt(0);
            }
        }
    }
}
