using System.IO;
using System.Linq;
using BestiaryRedux.Core;
using LethalConfig;
using LethalConfig.MonoBehaviours;
using LethalConfig.MonoBehaviours.Components;
using UnityEngine;
using Xunit;

namespace BestiaryRedux.Tests;

public class ConfigTests
{
    const string Nest = ModConfig.HoardingBugNestSection;

    public ConfigTests() => World.Reset();

    static string FileText() => File.ReadAllText(World.ConfigPath);
    static void Write(string name, string text) => File.WriteAllText(Path.Combine(World.ConfigDir, name), text);

    [Fact]
    public void OldFilesAreCopiedOnceAndKept()
    {
        Write("quaviren.bestiaryaddendum.cfg", "[1. General]\nDebug Logs = true\n");
        Write("BestiaryAddendum.saved.json", "{}");
        Write("BestiaryAddendum.migrations.txt", "old-id\n");
        Write("BestiaryRedux.migrations.txt", "new-id\n");

        World.Start(null, null);

        Assert.True(ModConfig.DebugLogging);
        Assert.True(File.Exists(Path.Combine(World.ConfigDir, "quaviren.bestiaryaddendum.cfg")));
        Assert.True(File.Exists(Path.Combine(World.ConfigDir, "BestiaryAddendum.saved.json")));
        // the new name already there is not overwritten
        Assert.Equal("new-id\n", File.ReadAllText(Path.Combine(World.ConfigDir, "BestiaryRedux.migrations.txt")));
    }

    [Fact]
    public void MigrationsMoveRenameReplaceDropAndResetOnce()
    {
        Write(Path.GetFileName(World.ConfigPath),
            "[2. Hoarding Bug]\nItem use = false\n[4. Earth Leviathan]\nSurfaced body kills = false\nSpeed = 1\n"
            + "[1. General]\nDebug logging = true\nKick players without the mod = true\n");
        ConfigLayout.Setting<int> damage = null;
        ConfigLayout.Setting<float> speed = null;
        World.Start(() =>
        {
            ConfigLayout.Replace(ModConfig.EarthLeviathanSection, "Surfaced body kills", "Body hit damage", v => v == "false" ? "0" : null);
            damage = ConfigLayout.Bind(ModConfig.EarthLeviathanSection, "Body hit damage", 30, "");
            ConfigLayout.ResetOldDefault("speed-1", ModConfig.EarthLeviathanSection, "Speed", 1f);
            speed = ConfigLayout.Bind(ModConfig.EarthLeviathanSection, "Speed", 2f, "");
        }, null);

        Assert.True(ModConfig.DebugLogging);                       // renamed, value kept
        Assert.Equal(0, damage.Value);                               // replaced and converted
        Assert.Equal(2f, speed.Value);                               // old default reset
        Assert.Contains("speed-1", File.ReadAllText(Path.Combine(World.ConfigDir, ConfigLayout.MigrationsFileName)));
        var text = FileText();
        Assert.Contains("[3. Hoarding Bug]", text);                  // whole section moved
        Assert.DoesNotContain("[2. Hoarding Bug]", text);
        Assert.DoesNotContain("Kick players", text);                 // dropped
        Assert.DoesNotContain("Surfaced body kills", text);

        // the reset is done once: a later start keeps a value set back to the old default
        speed.Set(1f);
        World.Reset();
        Write(Path.GetFileName(World.ConfigPath), "[2. Earth Leviathan]\nSpeed = 1\n");
        Write(ConfigLayout.MigrationsFileName, "speed-1\n");
        World.Start(() =>
        {
            ConfigLayout.ResetOldDefault("speed-1", ModConfig.EarthLeviathanSection, "Speed", 1f);
            speed = ConfigLayout.Bind(ModConfig.EarthLeviathanSection, "Speed", 2f, "");
        }, null);
        Assert.Equal(1f, speed.Value);
    }

    [Fact]
    public void ValueUnderNewNameWins()
    {
        Write(Path.GetFileName(World.ConfigPath), "[1. General]\nDebug logging = true\nDebug Logs = false\n");
        World.Start(null, null);
        Assert.False(ModConfig.DebugLogging);
    }

    [Fact]
    public void FileHoldsOnlyPlayerSettingsInOrder()
    {
        Write(Path.GetFileName(World.ConfigPath), "[1. General]\nAuto-blocked items = Knife\nSome old setting = 3\nDebug Logs = true\n");
        World.Start(null, null);
        var text = FileText();
        Assert.DoesNotContain("Some old setting", text);
        Assert.True(text.IndexOf("Debug Logs =") < text.IndexOf("Auto-blocked items ="));
        Assert.Contains("Auto-blocked items = Knife", text);
    }

    /// <summary>A group of settings as the enemy sections lay them out: shown while its switch is on.</summary>
    static (ConfigLayout.Setting<bool> on, ConfigLayout.Setting<int> health) NestGroup()
    {
        var on = ConfigLayout.Bind(Nest, "Nest", true, "");
        var group = ConfigLayout.AddGroup("Nest", Nest, () => on.Value, "the nest is off");
        var health = ConfigLayout.Bind(Nest, "Nest health", 100, "", null, group);
        return (on, health);
    }

    [Fact]
    public void SettingsThatDontApplyLeaveTheFileAndComeBack()
    {
        World.LoadOtherPlugins();
        ConfigLayout.Setting<bool> on = null; ConfigLayout.Setting<int> health = null;
        World.Start(() => (on, health) = NestGroup(), null);
        var items = LethalConfigManager.Mods.Values.Single().ConfigItems;
        var page = new GameObject("page").AddComponent<ConfigList>();
        page.LoadConfigsForMod(items[0].Owner);
        health.Set(50);

        on.Set(false);
        StandIn.Step();
        Assert.DoesNotContain("Nest health", FileText());
        Assert.Contains("\"Nest health\": \"50\"", File.ReadAllText(Path.Combine(World.ConfigDir, ConfigLayout.SavedFileName)));
        Assert.DoesNotContain(items, i => i.Name == "Nest health");
        Assert.Equal(2, page.Loads);

        on.Set(true);
        StandIn.Step();
        Assert.Contains("Nest health = 50", FileText());
        Assert.False(File.Exists(Path.Combine(World.ConfigDir, ConfigLayout.SavedFileName)));
        // one item per shown setting, in the players' order
        Assert.Equal(new[] { "Debug Logs", "Auto-blocked items", "Nest", "Nest health" }, items.Select(i => i.Name));
    }

    [Fact]
    public void HiddenValueAtDefaultIsNotRemembered()
    {
        ConfigLayout.Setting<bool> on = null;
        World.Start(() => on = NestGroup().on, null);
        on.Set(false);
        StandIn.Step();
        Assert.False(File.Exists(Path.Combine(World.ConfigDir, ConfigLayout.SavedFileName)));
    }
}
