// Stand-in for the LobbyCompatibility plug-in: a small working replacement that keeps the plug-ins
// registered with it and how strictly each must match.
using System;
using System.Collections.Generic;
using BepInEx;
using LobbyCompatibility.Enums;

namespace LobbyCompatibility
{
    [BepInPlugin("BMX.LobbyCompatibility", "LobbyCompatibility", "1.5.1")]
    public class LobbyCompatibilityPlugin : BaseUnityPlugin { }
}

namespace LobbyCompatibility.Enums
{
    public enum CompatibilityLevel { ClientOnly, ServerOnly, Everyone, ClientOptional }
    public enum VersionStrictness { None, Major, Minor, Patch }
}

namespace LobbyCompatibility.Features
{
    public static class PluginHelper
    {
        public readonly struct Registered
        {
            public Registered(string guid, Version version, CompatibilityLevel level, VersionStrictness strictness) { GUID = guid; Version = version; CompatibilityLevel = level; VersionStrictness = strictness; }
            public string GUID { get; }
            public Version Version { get; }
            public CompatibilityLevel CompatibilityLevel { get; }
            public VersionStrictness VersionStrictness { get; }
        }

        public static readonly List<Registered> RegisteredPlugins = new();

        public static void RegisterPlugin(string guid, Version version, CompatibilityLevel compatibilityLevel, VersionStrictness versionStrictness)
        {
            RegisteredPlugins.RemoveAll(p => p.GUID == guid);
            RegisteredPlugins.Add(new Registered(guid, version, compatibilityLevel, versionStrictness));
        }
    }
}
