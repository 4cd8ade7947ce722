using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;

namespace BestiaryRedux.Core;

internal static class OldNames
{
    // Files under their old names in the config directory, copied to the new names on a start where
    // the plugin's own file is not written yet, and only where the new name does not exist yet; the
    // old files are left where they are.
    private const string OldConfig = "quaviren.bestiaryaddendum.cfg";

    /// <summary>
    /// Each pair is old name, then new name, both in the config directory.
    /// </summary>
    private static readonly (string from, string to)[] files =
    {
        ("BestiaryAddendum.saved.json", "BestiaryRedux.saved.json"),
        ("BestiaryAddendum.migrations.txt", "BestiaryRedux.migrations.txt"),
    };

    internal static void CopyOldFiles(ConfigFile config)
    {
        // only where nothing of this plugin is there yet: its own file is written from the first
        // start on, while its side files may go away by design
        if (File.Exists(config.ConfigFilePath)) return;
        // the plugin's own file is seeded from its old one first and then reloaded, so the
        // settings read the copied values rather than defaults
        if (CopyOnce(OldConfig, Path.GetFileName(config.ConfigFilePath))) config.Reload();
        foreach (var (from, to) in files) CopyOnce(from, to);
    }

    private static bool CopyOnce(string from, string to)
    {
        string oldPath = Path.Combine(Paths.ConfigPath, from);
        string newPath = Path.Combine(Paths.ConfigPath, to);
        // a file already under the new name is not overwritten
        if (!File.Exists(oldPath) || File.Exists(newPath)) return false;
        try
        {
            // overwrite is false here; a new file made in the meantime makes this throw, and that
            // goes to the warning.
            File.Copy(oldPath, newPath);
            Log.Info("Renamed to Bestiary Redux: " + from + " copied to " + to
                + " (once; the old file is left as it was)");
            return true;
        }
        catch (Exception e)
        {
            Log.Warning("Renamed to Bestiary Redux: " + from + " could not be copied to " + to + " ("
                + e.GetType().Name + ": " + e.Message + "); starting from the defaults");
            return false;
        }
    }
}
