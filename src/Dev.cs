using System;

namespace PriteVel {
  static class Dev {
    const string Key = "elrivia.ui.loads";
    // A development build: loaded from no file, or from a scripts folder.
    internal static readonly bool Build = string.IsNullOrEmpty(typeof(Dev).Assembly.Location) || typeof(Dev).Assembly.Location.Replace('\\', '/').Contains("/scripts/");
    internal static int Loads { get; private set; }
    internal static void CountLoad() {
      // Counts loads across hot reloads in the same process: the first load gives 1, the next 2.
      Loads = (AppDomain.CurrentDomain.GetData(Key) as int? ?? 0) + 1; // kept on the domain, which outlives a reload of the plugin
      AppDomain.CurrentDomain.SetData(Key, Loads);
    }
  }
}
