// Stand-in for MultiUserChest's Log helper, written from the bundled copy's calls: it writes through the
// logger the bundled copy is activated with.
using BepInEx.Logging;

namespace PRILERO.Vendor.MultiUserChest
{
    internal static class Log
    {
        private static ManualLogSource logger;

        public static void Init(ManualLogSource source) => logger = source;

        public static void LogInfo(string text) => logger?.LogInfo(text);

        public static void LogWarning(string text) => logger?.LogWarning(text);
    }
}
