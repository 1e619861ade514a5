/*
 * Forwards info, warning and error messages to a bound BepInEx source, and drops them while none
 * is bound.
 */
using BepInEx.Logging;

namespace PriteVel;

internal static class Log
{
    private static ManualLogSource _s;

    internal static void Bind(ManualLogSource s) => _s = s;

    internal static void Info(string m) => _s?.LogInfo(m);

    internal static void Warn(string m) => _s?.LogWarning(m);

    internal static void Error(string m) => _s?.LogError(m);
}
