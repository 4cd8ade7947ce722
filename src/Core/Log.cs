/*
 * Wraps the BepInEx log source given to Init, and calls made before Init are dropped. Debug
 * messages go out at info level with a prefix, and only while DebugLogging is on.
 */
using BepInEx.Logging;

namespace BestiaryRedux.Core;

internal static class Log
{
    private static ManualLogSource source;

    internal static void Init(ManualLogSource logSource) => source = logSource;

    internal static void Info(string msg) => source?.LogInfo(msg);
    internal static void Warning(string msg) => source?.LogWarning(msg);
    internal static void Error(string msg) => source?.LogError(msg);
    internal static void Debug(string msg)
    {
        if (ModConfig.DebugLogging) source?.LogInfo("[Debug] " + msg);
    }
}
