/*
 * Tests the plug-in's config handling: copying files over from the old mod name, migrating old
 * settings, and keeping only player settings in the file in rank order. It also checks that
 * settings of a switched-off module leave the file and the LethalConfig list, have their
 * non-default values remembered in the saved file, and come back when switched on. A test writes
 * files into World.ConfigDir, calls World.Start, then reads the config file, the saved file or the
 * migrations file. Some tests then run a frame with StandIn.Step so pending changes apply.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BestiaryRedux.Core;
using BestiaryRedux.Enemies.HoarderBug;
using BestiaryRedux.Enemies.HoarderBug.Nest;
using BestiaryRedux.Enemies.Leviathan;
using LethalConfig;
using LethalConfig.MonoBehaviours;
using UnityEngine;
using Xunit;

namespace BestiaryRedux.Tests;

public class ConfigTests
{
    const string NestSection = ModConfig.HoardingBugNestSection;

    /// <summary>
    /// xUnit creates a new instance for each test, so every test starts from a reset World.
    /// </summary>
    public ConfigTests() => World.Reset();

    static string FileText() => File.ReadAllText(World.ConfigPath);
    /// <summary>
    /// The saved file holds values of settings hidden from the file; tests below expect it to exist
    /// only while a hidden value differs from its default.
    /// </summary>
    static string Saved => Path.Combine(World.ConfigDir, ConfigLayout.SavedFileName);
    static void Write(string name, string text) => File.WriteAllText(Path.Combine(World.ConfigDir, name), text);

    /// <summary>The settings in the file, in its order.</summary>
    static List<ConfigDefinition> FileKeys()
    {
        // Keys are read back as (section, key) pairs in file order, for example "[1. General]"
        // followed by "Debug Logs = true" gives ("1. General", "Debug Logs").
        var keys = new List<ConfigDefinition>();
        string section = "";
        // A line starting with "[" sets the section. A line with " = " gives the text before the
        // first " = " as key. Lines starting with "#" are skipped even when they contain " = ".
        foreach (var line in File.ReadAllLines(World.ConfigPath))
            if (line.StartsWith("[")) section = line.Trim('[', ']');
            else if (line.Contains(" = ") && !line.StartsWith("#")) keys.Add(new ConfigDefinition(section, line[..line.IndexOf(" = ")]));
        return keys;
    }

    [Fact]
    public void OldFilesAreCopiedOnceAndKept()
    {
        Write("quaviren.bestiaryaddendum.cfg", "[1. General]\nDebug Logs = true\n");
        Write("BestiaryAddendum.saved.json", "{}");
        Write("BestiaryAddendum.migrations.txt", "old-id\n");
        // A migrations file already exists under the new name, so the test can check that the old
        // one does not replace it.
        Write("BestiaryRedux.migrations.txt", "new-id\n");

        World.Start();

        // True only if the old file's "Debug Logs = true" was read, which shows the old config was
        // copied over.
        Assert.True(ModConfig.DebugLogging);
        Assert.True(File.Exists(Path.Combine(World.ConfigDir, "quaviren.bestiaryaddendum.cfg")));
        Assert.True(File.Exists(Path.Combine(World.ConfigDir, "BestiaryAddendum.saved.json")));
        // the new name already there is not overwritten
        var migrations = File.ReadAllText(Path.Combine(World.ConfigDir, "BestiaryRedux.migrations.txt"));
        Assert.Contains("new-id", migrations);
        Assert.DoesNotContain("old-id", migrations);

        // a later start, the saved file gone as nothing is remembered: no old file comes back
        var dir = World.ConfigDir;
        // Deleting the saved file before copying the folder makes the second start see every file
        // of the first run except that one.
        File.Delete(Saved);
        World.Reset();
        // The files are copied from the first run's folder into the ConfigDir that the reset World
        // now reports.
        foreach (var file in Directory.GetFiles(dir)) File.Copy(file, Path.Combine(World.ConfigDir, Path.GetFileName(file)));
        World.Start();
        // The old files are still in the folder, yet no copy is logged on this start.
        Assert.False(World.Logged("copied to"));
        Assert.False(File.Exists(Saved));
    }

    [Fact]
    public void MigrationsMoveRenameReplaceDropAndResetOnce()
    {
        // The old layout has the hoarding bug in section 2, a boolean body-kill switch, the body
        // length at its old default of 3, a renamed debug key and a setting that no longer exists.
        Write(Path.GetFileName(World.ConfigPath),
            "[2. Hoarding Bug]\nShotgun hurts players = false\n[4. Earth Leviathan]\nSurfaced body kills = false\nBody length = 3\n"
            + "[1. General]\nDebug logging = true\nKick players without the mod = true\n");

        World.Start();

        Assert.True(ModConfig.DebugLogging);                                  // renamed, value kept
        Assert.False(HoarderBugConfig.WeaponsHurtPlayers.Value);              // section moved and key renamed
        // "Surfaced body kills = false" becomes a damage of 0 under the replacing key.
        Assert.Equal(0, LeviathanConfig.BodyHitDamage.Value);                 // replaced and converted
        // 3 was the old default, so it is reset to the new 4.5, and the reset's id is recorded in
        // the migrations file.
        Assert.Equal(4.5f, LeviathanConfig.BodyLength.Value);                 // old default reset
        Assert.Contains("leviathan-body-length-4.5-from-3", File.ReadAllText(Path.Combine(World.ConfigDir, ConfigLayout.MigrationsFileName)));
        var text = FileText();
        Assert.DoesNotContain("[2. Hoarding Bug]", text);
        Assert.DoesNotContain("Kick players", text);                          // dropped
        Assert.DoesNotContain("Surfaced body kills", text);

        // the reset is done once: a later start keeps a value set back to the old default
        World.Set(ModConfig.EarthLeviathanSection, "Body length", 3f);
        var migrations = File.ReadAllText(Path.Combine(World.ConfigDir, ConfigLayout.MigrationsFileName));
        var config = FileText();
        // The config and the migrations file are carried into a fresh World. Because the reset's
        // id is already recorded, the value of 3 now survives.
        World.Reset();
        Write(Path.GetFileName(World.ConfigPath), config);
        Write(ConfigLayout.MigrationsFileName, migrations);
        World.Start();
        Assert.Equal(3f, LeviathanConfig.BodyLength.Value);
    }

    [Fact]
    public void ValueUnderNewNameWins()
    {
        // Both the old name (true) and the new name (false) are present; false is the expected
        // result.
        Write(Path.GetFileName(World.ConfigPath), "[1. General]\nDebug logging = true\nDebug Logs = false\n");
        World.Start();
        Assert.False(ModConfig.DebugLogging);
    }

    [Fact]
    public void FileHoldsOnlyPlayerSettingsInOrder()
    {
        Write(Path.GetFileName(World.ConfigPath), "[1. General]\nAuto-blocked items = Knife\nSome old setting = 3\nDebug Logs = true\n");
        World.Start();
        var ranks = FileKeys().Select(PlayerConfig.Rank).ToList();
        // A rank of -1 would mean a key the player config does not know, such as "Some old
        // setting"; none may remain.
        Assert.DoesNotContain(-1, ranks);
        // Ranks must already be ascending, so the file order follows PlayerConfig.Rank.
        Assert.Equal(ranks.OrderBy(r => r), ranks);
        Assert.Contains("Auto-blocked items = Knife", FileText());
        Assert.Contains(new ConfigDefinition(NestSection, "Nest health"), FileKeys());
    }

    [Fact]
    public void SettingsThatDontApplyLeaveTheFileAndComeBack()
    {
        World.Start();
        var items = LethalConfigManager.Mods.Values.Single().ConfigItems;
        // Each key in the file must match a LethalConfig item name at the same position.
        Assert.Equal(FileKeys().Select(d => d.Key), items.Select(i => i.Name));   // one item per shown setting, in order
        var page = new GameObject("page").AddComponent<ConfigList>();
        // The page's Loads count starts from this load; the expected 2 below means one reload
        // after the switch.
        page.LoadConfigsForMod(items[0].Owner);
        // A non-default value, so it must be remembered when hidden.
        World.Set(NestSection, "Nest health", 9);

        World.Set(NestSection, "Nest", false);
        // The file, the saved file and the list are checked only after a frame has run.
        StandIn.Step();
        Assert.DoesNotContain("Nest health", FileText());
        Assert.Contains("\"Nest health\": \"9\"", File.ReadAllText(Saved));
        Assert.DoesNotContain(items, i => i.Name == "Nest health");
        Assert.Equal(2, page.Loads);
        Assert.Equal(ModuleState.Off, World.Module<NestModule>().State);

        World.Set(NestSection, "Nest", true);
        StandIn.Step();
        Assert.Contains("Nest health = 9", FileText());
        // With nothing hidden any more, the saved file is removed.
        Assert.False(File.Exists(Saved));
        Assert.Equal(FileKeys().Select(d => d.Key), items.Select(i => i.Name));
        Assert.Equal(ModuleState.On, World.Module<NestModule>().State);
    }

    [Fact]
    public void HiddenValueAtDefaultIsNotRemembered()
    {
        World.Start();
        World.Set(NestSection, "Nest", false);
        StandIn.Step();
        Assert.False(File.Exists(Saved));
    }
}
