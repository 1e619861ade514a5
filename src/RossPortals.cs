using BepInEx.Bootstrap;
using UnityEngine;

namespace PriteVel;

/// <summary>
/// Whether a portal should be drawn on the map when RossPortals is loaded: only portals whose
/// ZDO carries its show-on-map flag, which defaults to shown.
/// </summary>
internal static class RossPortals
{
    private const string Guid = RossPortalsSkin.Guid;

    private static bool? loaded;

    /// <summary>
    /// Checked once and cached, so a plugin registered after the first call does not change the
    /// answer.
    /// </summary>
    private static bool Loaded => loaded ??= Chainloader.PluginInfos.ContainsKey(Guid);

    internal static bool ShowsOnMap(ZDO portal)
    {
        // A null portal or a ZDO without the flag counts as shown.
        return portal == null || !Loaded || portal.GetBool(ShowOnMapKey, true);
    }

    /// <summary>
    /// The ZDO key of RossPortals' show-on-map flag.
    /// </summary>
    private static readonly int ShowOnMapKey = "RossPortals_ShowOnMap".GetStableHashCode();
}
