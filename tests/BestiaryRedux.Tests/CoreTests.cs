/*
 * Tests the core pieces of the plug-in. These are modules whose state (On, Off, Broken, Faulted)
 * follows their setting on each ModuleRegistry.Refresh, the error count kept by Module.Run, and
 * pausing modules that need every client while one lacks the mod. They also cover debug logging,
 * Runner's end-of-frame and delayed actions, Symbiosis detection and LobbyCompatibility
 * registration. A Probe module is added to the registry after World.Start and started with
 * Refresh. Its switch, start failure and client need are then steered by the test through public
 * fields.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BestiaryRedux.Compat;
using BestiaryRedux.Core;
using BestiaryRedux.Enemies.HoarderBug;
using BestiaryRedux.Net;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace BestiaryRedux.Tests;

public class CoreTests
{
    public CoreTests() => World.Reset();

    /// <summary>A module as the plug-in's are built: hooks added in RegisterHooks, bodies run through Run.</summary>
    class Probe : Module
    {
        /// <summary>
        /// Run_ feeds ShouldRun, FailStart makes RegisterHooks throw, and NeedsAll feeds
        /// NeedsClients.
        /// </summary>
        public bool Run_ = true, FailStart, NeedsAll;
        public int Hooks;
        public override string Name => "Probe";
        public override bool ShouldRun => Run_;
        public override bool NeedsClients => NeedsAll;
        protected override void RegisterHooks()
        {
            // Hooks counts installed hooks: 1 while on, and back to 0 once the remove action has
            // run.
            Hook(() => Hooks++, () => Hooks--);
            // Throwing after a hook was added lets the tests check that the half-started module
            // removes it again (Hooks back to 0).
            if (FailStart) throw new MissingMethodException("gone");
        }
        public void Body(Action body) => Run(body);
        public bool Ready() => ClientsReady();
    }

    static Probe Started(Action<Probe> set = null)
    {
        var probe = new Probe();
        set?.Invoke(probe);
        World.Start();
        ModuleRegistry.Add(() => probe);
        ModuleRegistry.Refresh();
        return probe;
    }

    [Fact]
    public void PluginStartsWithItsSevenModulesSwitchedByTheSettings()
    {
        // Switching off item use in "3. Hoarding Bug" is expected to turn off both the item-use
        // and hold-at-nest modules for the bug. The other five modules stay On.
        System.IO.File.WriteAllText(World.ConfigPath, "[3. Hoarding Bug]\nItem use = false\n");
        World.Start();
        var modules = new Module[] { World.Module<NetworkModule>(), World.Module<BestiaryRedux.ItemUse.ItemUseModule>(), World.Module<BestiaryRedux.ItemUse.WeaponDamage>(),
            World.Module<HoarderBugItemUse>(), World.Module<HoarderBugHoldAtNest>(), World.Module<Enemies.HoarderBug.Nest.NestModule>(), World.Module<Enemies.Leviathan.LeviathanModule>() };
        Assert.Equal("Network=On; Item use=On; Weapon damage=On; Hoarding Bug item use=Off; Hoarding Bug hold at nest=Off; Hoarding Bug nest=On; Earth Leviathan=On",
            string.Join("; ", modules.Select(m => m.Name + "=" + m.State)));
        Assert.True(World.Logged("com.github.dordavex.bestiaryredux [1.0.0] loaded"));
    }

    [Fact]
    public void ModulesFollowTheirSwitch()
    {
        var probe = Started();
        Assert.Equal((ModuleState.On, 1), (probe.State, probe.Hooks));
        probe.Run_ = false;
        ModuleRegistry.Refresh();
        Assert.Equal((ModuleState.Off, 0), (probe.State, probe.Hooks));
    }

    [Fact]
    public void ModuleThatCantStartStaysBroken()
    {
        var probe = Started(p => p.FailStart = true);
        Assert.Equal((ModuleState.Broken, 0), (probe.State, probe.Hooks));
        // Refresh does not retry a Broken module.
        ModuleRegistry.Refresh();
        Assert.Equal(ModuleState.Broken, probe.State);
    }

    [Fact]
    public void FiveErrorsInARowFaultAModuleUntilSwitchedOffAndOn()
    {
        var probe = Started();
        // Four errors, then a success, then four more: the count must restart after the success,
        // or the ninth call would already fault.
        for (int i = 0; i < 4; i++) probe.Body(() => throw new InvalidOperationException());
        probe.Body(() => { });
        for (int i = 0; i < 4; i++) probe.Body(() => throw new InvalidOperationException());
        Assert.Equal(ModuleState.On, probe.State);
        // The fifth error in a row faults the module and removes its hooks.
        probe.Body(() => throw new InvalidOperationException());
        Assert.Equal((ModuleState.Faulted, 0), (probe.State, probe.Hooks));
        ModuleRegistry.Refresh();
        Assert.Equal(ModuleState.Faulted, probe.State);
        // Only switching the module off and on again clears Faulted; a plain Refresh keeps it.
        probe.Run_ = false;
        ModuleRegistry.Refresh();
        probe.Run_ = true;
        ModuleRegistry.Refresh();
        Assert.Equal(ModuleState.On, probe.State);
    }

    [Fact]
    public void ModulesThatNeedEveryPlayerPauseWhileOneIsFlagged()
    {
        var probe = Started(p => p.NeedsAll = true);
        World.Lobby();
        World.Join(1);
        // Client 1 joins without the mod; after 16 s it has been flagged and logged by name, so
        // Ready is false.
        StandIn.Run(16f);
        Assert.False(probe.Ready());
        Assert.True(World.Logged("[Probe] paused this round: Player #1 (client 1) doesn't have BestiaryRedux"));
        // the player leaves: the next round runs again
        NetworkManager.Singleton.Disconnect(1);
        StartOfRound.Instance.OnClientDisconnect(1);
        StartOfRound.Instance.StartGame();
        Assert.True(probe.Ready());
    }

    [Fact]
    public void DebugLinesFollowTheSetting()
    {
        World.Start();
        // Written while the setting is off, so this line must not appear in the log.
        BestiaryRedux.Core.Log.Debug("first");
        World.Set(ModConfig.GeneralSection, "Debug Logs", true);
        BestiaryRedux.Core.Log.Debug("second");
        Assert.False(World.Logged("[Debug] first"));
        Assert.True(World.Logged("[Debug] second"));
    }

    [Fact]
    public void RunnerRunsTheLastActionOfAKeyAtTheEndOfTheFrameAndDelayedOnes()
    {
        World.Start();
        string ran = "";
        Runner.EndOfFrame("k", () => ran += "a");
        Runner.EndOfFrame("k", () => ran += "b");
        Runner.EndOfFrame("x", () => throw new InvalidOperationException("boom"));
        // Trace: nothing runs before a frame. After one step only "b" has run, the later action
        // under "k" replacing "a", and the throw under "x" is logged with its key without stopping
        // the rest. "c" runs once 1 s has passed.
        Runner.After(1f, () => ran += "c");
        Assert.Equal("", ran);
        StandIn.Step();
        Assert.Equal("b", ran);
        Assert.True(World.Logged("x: System.InvalidOperationException: boom"));
        StandIn.Run(1f);
        Assert.Equal("bc", ran);
    }

    /// <summary>
    /// A plug-in named Symbiosis under another GUID; the expected log shows both the name and that
    /// GUID.
    /// </summary>
    [BepInPlugin("someone.symbiosis.fork", "Symbiosis", "2.0.0")]
    class SymbiosisCopy : BaseUnityPlugin { }

    [Fact]
    public void SymbiosisIsDetectedAFrameAfterStart()
    {
        Chainloader.Load(new[] { typeof(SymbiosisCopy) });
        World.Start();
        Assert.False(Symbiosis.Loaded);
        StandIn.Step();
        Assert.True(Symbiosis.Loaded);
        Assert.True(World.Logged("Symbiosis detected (Symbiosis v2.0.0, someone.symbiosis.fork)"));
        // Once Symbiosis is seen, the bug's item-use module is Off.
        Assert.Equal(ModuleState.Off, World.Module<HoarderBugItemUse>().State);
    }

    [Fact]
    public void LobbyCompatibilityRegistersTheModForEveryone()
    {
        World.Start();
        var r = Assert.Single(LobbyCompatibility.Features.PluginHelper.RegisteredPlugins);
        // Exactly one plug-in is registered, for every player and with Patch version strictness.
        Assert.Equal(("com.github.dordavex.bestiaryredux", "1.0.0", "Everyone", "Patch"),
            (r.GUID, r.Version.ToString(), r.CompatibilityLevel.ToString(), r.VersionStrictness.ToString()));
    }
}
