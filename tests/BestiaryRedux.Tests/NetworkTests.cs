using System.Linq;
using BestiaryRedux.Core;
using BestiaryRedux.Enemies.Leviathan;
using BestiaryRedux.Net;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace BestiaryRedux.Tests;

public class NetworkTests
{
    const string Section = ModConfig.EarthLeviathanSection;
    /// <summary>
    /// The shared setting whose host value the client tests read back through SharedSettings.Get.
    /// </summary>
    static ConfigLayout.Setting<int> Damage => LeviathanConfig.BodyHitDamage;

    public NetworkTests()
    {
        // Reset must come before Start so that the plug-in's Awake runs against restored statics
        // and an empty config folder.
        World.Reset();
        World.Start();
    }

    static void Hello(ulong from, string version) => World.Receive(from, "Hello", w => w.WriteValueSafe(version));

    /// <summary>
    /// The reader sees the bytes of one sent message, decoded in the order the host wrote them.
    /// </summary>
    static FastBufferReader Read(CustomMessagingManager.Sent sent) => new(sent.Data, Allocator.None);

    [Fact]
    public void HostFlagsPlayersWithoutTheModOrWithAnotherVersion()
    {
        World.Lobby();
        World.Join(1);
        World.Join(2);
        World.Join(3);
        Hello(1, "1.0.0");
        Hello(3, "0.9.0");
        // The warnings below are asserted only after this much time has been played: client 2
        // never sent Hello, and client 3 sent a different version.
        StandIn.Run(16f);

        Assert.True(World.Logged("Player #2 (client 2) doesn't have BestiaryRedux"));
        Assert.True(World.Logged("Player #3 (client 3) has BestiaryRedux v0.9.0 instead of v1.0.0"));
        Assert.DoesNotContain(World.Log, l => l.Contains("client 1) doesn't"));
        Assert.Contains(HUDManager.Instance.shownTips, t => t.StartsWith("Player #2 doesn't have BestiaryRedux"));
        Assert.Contains("BestiaryRedux: [playerNum2] doesn't have BestiaryRedux. Everyone needs v1.0.0.", HUDManager.Instance.chatLines);
        // The pause text carries client 3's version mismatch.
        Assert.Equal("Player #3 (client 3) has BestiaryRedux v0.9.0 instead of v1.0.0", NetworkModule.ClientPause);
    }

    [Fact]
    public void HostSendsItsSettingsOnHelloAndOnChange()
    {
        World.Lobby();
        World.Join(1);
        Hello(1, "1.0.0");
        var sent = World.Sent().Single();
        Assert.Equal(("BestiaryRedux.HostConfig", 1UL), (sent.Name, sent.To));
        var r = Read(sent);
        r.ReadValueSafe(out string version);
        r.ReadValueSafe(out int count);
        var values = Enumerable.Range(0, count).Select(_ => { r.ReadValueSafe(out string id); r.ReadValueSafe(out string value); return (id, value); }).ToList();
        Assert.Equal("1.0.0", version);
        Assert.Contains(("2. Earth Leviathan/Body hit damage", "10"), values);

        // Changing a shared setting resends the settings, only to client 1, the one client that
        // said Hello.
        World.Set(Section, "Body hit damage", 12);
        StandIn.Step();
        Assert.Equal(1UL, World.Sent().Single().To);
        // a setting that isn't shared sends nothing
        World.Set(ModConfig.GeneralSection, "Debug Logs", true);
        StandIn.Step();
        Assert.Empty(World.Sent());
    }

    static void HostConfig(string version, string value) => World.Receive(0, "HostConfig", w =>
    {
        w.WriteValueSafe(version);
        w.WriteValueSafe(1);
        w.WriteValueSafe("2. Earth Leviathan/Body hit damage");
        w.WriteValueSafe(value);
    });

    [Fact]
    public void ClientSaysHelloAndReadsTheHostsValues()
    {
        World.Lobby(host: false);
        var hello = World.Sent().Single();
        Assert.Equal(("BestiaryRedux.Hello", 0UL), (hello.Name, hello.To));

        HostConfig("1.0.0", "7");
        Assert.Equal(7, SharedSettings.Get(Damage));
        HostConfig("1.0.0", "lots");
        // "lots" does not parse, so the value is the local 10, not the 7 the host sent before.
        Assert.Equal(10, SharedSettings.Get(Damage));            // a bad value keeps its own
        StandIn.Run(16f);
        Assert.False(World.Logged("no reply"));
    }

    [Fact]
    public void ClientWarnsWhenTheHostHasNoModOrAnotherVersion()
    {
        World.Lobby(host: false);
        // No HostConfig arrives while this time passes, so the client reports the host as lacking
        // the mod.
        StandIn.Run(16f);
        Assert.True(World.Logged("the host doesn't have BestiaryRedux (no reply)"));
        Assert.Contains(HUDManager.Instance.shownTips, t => t.StartsWith("The host doesn't have BestiaryRedux"));

        HostConfig("2.0.0", "30");
        Assert.True(World.Logged("the host has BestiaryRedux v2.0.0, you have v1.0.0"));
    }
}
