namespace PriteVel.Deeds
{
    /// <summary>
    /// Inside this namespace, the name Log resolves to this forwarder to PriteVel.Log.
    /// </summary>
    internal static class Log
    {
        internal static void Info(string m) => global::PriteVel.Log.Info(m);
        internal static void Warn(string m) => global::PriteVel.Log.Warn(m);
    }
}
