using BepInEx.Logging;

namespace ObbeZo
{
    /// <summary>The mod's log, written through the plug-in's Logger once DALVEVIKPlugin.Awake has set it.</summary>
    internal static class Log
    {
        private static ManualLogSource logSource;

        internal static void Init(ManualLogSource source) => logSource = source;

        internal static void Debug(string data) => logSource?.LogDebug(data);
        internal static void Info(string data) => logSource?.LogInfo(data);
        internal static void Warning(string data) => logSource?.LogWarning(data);
        internal static void Error(string data) => logSource?.LogError(data);
    }
}
