/*
 * Registers the plugin with LobbyCompatibility when that plugin is loaded. It reaches
 * LobbyCompatibility's types by reflection and calls PluginHelper.RegisterPlugin with this
 * plugin's id, its parsed version and the enum values Everyone and Patch. If LobbyCompatibility is
 * absent, only a debug line is written; any lookup or call failure is caught and logged as a
 * warning.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BestiaryRedux.Core;

namespace BestiaryRedux.Compat;

// Registers with LobbyCompatibility through reflection when it is installed; without it,
// nothing changes.
internal static class LobbyCompatibility
{
    public const string Guid = "BMX.LobbyCompatibility";

    internal static void Register()
    {
        if (!Chainloader.PluginInfos.TryGetValue(Guid, out var info)) { Log.Debug("LobbyCompatibility: not installed"); return; }
        try
        {
            var asm = info.Instance.GetType().Assembly;
            var helper = asm.GetType("LobbyCompatibility.Features.PluginHelper", true);
            var level = asm.GetType("LobbyCompatibility.Enums.CompatibilityLevel", true);
            var strictness = asm.GetType("LobbyCompatibility.Enums.VersionStrictness", true);
            // The overload is picked by its exact four parameter types; a null result throws, and
            // the catch below handles it.
            var register = helper.GetMethod("RegisterPlugin", new[] { typeof(string), typeof(Version), level, strictness })
                ?? throw new MissingMethodException("PluginHelper.RegisterPlugin");
            register.Invoke(null, new object[] { MyPluginInfo.PLUGIN_GUID, Version.Parse(MyPluginInfo.PLUGIN_VERSION),
                Enum.Parse(level, "Everyone"), Enum.Parse(strictness, "Patch") });
            Log.Info("LobbyCompatibility: registered as needed by every player, same version (v" + MyPluginInfo.PLUGIN_VERSION + ")");
        }
        catch (Exception e) { Log.Warning("LobbyCompatibility: registration failed, lobbies won't show BestiaryRedux (" + e.GetType().Name + ": " + e.Message + "). The in-game warnings still work."); }
    }
}
