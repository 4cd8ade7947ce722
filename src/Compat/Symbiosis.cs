using System;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BestiaryRedux.Core;

namespace BestiaryRedux.Compat;

// Symbiosis also makes Hoarding Bugs use items: detected, logged, and remembered in Loaded.
internal static class Symbiosis
{
    private const string Guid = "niceh.Symbiosis";

    internal static bool Loaded { get; private set; }

    internal static void Check()
    {
        var found = Find();
        // Set before logging, so the flag is right whether or not it was found.
        Loaded = found != null;
        if (found == null) { Log.Debug("Symbiosis: not installed"); return; }
        Log.Error("Symbiosis detected (" + found.Metadata.Name + " v" + found.Metadata.Version
            + ", " + found.Metadata.GUID + "). It also makes Hoarding Bugs use items, so BestiaryRedux's "
            + "Hoarding Bug item use is paused. Remove Symbiosis to use it; the rest of BestiaryRedux works normally.");
    }

    private static BepInEx.PluginInfo Find()
    {
        // The exact id first; otherwise a plugin named Symbiosis, or with symbiosis anywhere in
        // its id, whatever the case.
        if (Chainloader.PluginInfos.TryGetValue(Guid, out var exact)) return exact;
        // any copy of it under another id: by display name or id
        return Chainloader.PluginInfos.Values.FirstOrDefault(p =>
            p?.Metadata != null
            && (string.Equals(p.Metadata.Name, "Symbiosis", StringComparison.OrdinalIgnoreCase)
                || p.Metadata.GUID.IndexOf("symbiosis", StringComparison.OrdinalIgnoreCase) >= 0));
    }
}
