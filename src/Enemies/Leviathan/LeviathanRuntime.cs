/*
 * Static slots through which the worm's code reaches the game's services. The log shortcuts call
 * Log directly, so Log must be assigned before any of them runs, or they throw.
 */
namespace BestiaryRedux.Enemies.Leviathan;

/// <summary>The services the worm's code reaches the game through, and the log shortcuts.</summary>
internal static class LeviathanRuntime
{
    internal static ILeviathanInput    Input;
    internal static ILeviathanAssets   Assets;
    internal static ILeviathanHooks    Hooks;
    internal static ILeviathanLog      Log;
    internal static ILeviathanSettings Settings;
    internal static ILeviathanWorld    World;

    internal static ILeviathanQuicksand Quicksand { get; set; }

    internal static ILeviathanNet Net { get; set; }

    internal static void Debug(string msg) => Log.Debug(msg);

    /// <summary>
    /// Reads false, instead of throwing, while Settings is still unassigned.
    /// </summary>
    internal static bool Debugging => Settings != null && Settings.DebugLogging;

    internal static void Info(string msg) => Log.Info(msg);

    internal static void Warning(string msg) => Log.Warning(msg);

    internal static void Error(string msg) => Log.Error(msg);
}
