/*
 * Forwards messages to the shared log with a "Campfire: " prefix.
 */
using JOut = PriteVel.Log;

namespace Elrivia.Campfire
{
    internal static class Log
    {
        internal static void Info(string m)  => JOut.Info("Campfire: "  + m);
        internal static void Warn(string m)  => JOut.Warn("Campfire: "  + m);
        internal static void Error(string m) => JOut.Error("Campfire: " + m);
    }
}
