using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using BestiaryRedux.Core;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using Module = BestiaryRedux.Core.Module;

// The plug-in, the stand-ins and the game keep static state, as in a real game process; the tests
// share one world and take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BestiaryRedux.Tests;

/// <summary>
/// A fresh game process for each test: every static of the plug-in and the stand-ins back at its
/// first value, an empty config folder, the loader's other plug-ins loaded, and the log collected.
/// </summary>
internal static class World
{
    static readonly Assembly[] assemblies =
    {
        typeof(Module).Assembly, typeof(StartOfRound).Assembly, typeof(UnityEngine.Object).Assembly,
        typeof(ConfigFile).Assembly, typeof(LethalConfig.LethalConfigManager).Assembly,
        typeof(LobbyCompatibility.Features.PluginHelper).Assembly, typeof(Dawn.DawnLib).Assembly,
    };

    static readonly List<(FieldInfo field, object value, object[] items)> firstValues = Snapshot();

    internal static readonly List<string> Log = new();
    internal static string ConfigDir { get; private set; }
    internal static string ConfigPath => Path.Combine(ConfigDir, MyPluginInfo.PLUGIN_GUID + ".cfg");

    static List<(FieldInfo, object, object[])> Snapshot()
    {
        var all = new List<(FieldInfo, object, object[])>();
        foreach (var type in assemblies.SelectMany(a => a.GetTypes()).Where(t => !t.ContainsGenericParameters))
        {
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(type.TypeHandle);
            foreach (var f in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (f.IsLiteral) continue;
                var v = f.GetValue(null);
                all.Add((f, v, v is ICollection c && v is not Array ? c.Cast<object>().ToArray() : null));
            }
        }
        return all;
    }

    /// <summary>Back to a fresh process: statics restored, no objects, an empty config folder.</summary>
    internal static void Reset()
    {
        StandIn.Reset();
        foreach (var (f, v, items) in firstValues)
        {
            if (!f.IsInitOnly) f.SetValue(null, v);
            if (items == null || v is not IList && v is not IDictionary && v.GetType().GetMethod("Clear") == null) continue;
            v.GetType().GetMethod("Clear", Type.EmptyTypes)?.Invoke(v, null);
            var add = v.GetType().GetMethod("Add", v is IDictionary ? new[] { v.GetType().GetGenericArguments()[0], v.GetType().GetGenericArguments()[1] } : v.GetType().GetGenericArguments());
            foreach (var item in items)
                add?.Invoke(v, item is DictionaryEntry d ? new[] { d.Key, d.Value } : KeyValue(item) ?? new[] { item });
        }
        // the engine's random numbers start from one seed, so each test plays the same way every run
        UnityEngine.Random.InitState(1);
        ConfigDir = Path.Combine(Path.GetTempPath(), "bestiaryredux-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(ConfigDir);
        Paths.ConfigPath = ConfigDir;
        Log.Clear();
        BepInEx.Logging.Logger.MessageLogged += (_, e) => Log.Add(e.Level + ": " + e.Data);
    }

    static object[] KeyValue(object item)
    {
        var t = item.GetType();
        if (!t.IsGenericType || t.GetGenericTypeDefinition() != typeof(KeyValuePair<,>)) return null;
        return new[] { t.GetProperty("Key").GetValue(item), t.GetProperty("Value").GetValue(item) };
    }

    /// <summary>
    /// Starts the plug-ins of the game through the loader stand-in, as the loader does: DawnLib,
    /// LethalConfig, LobbyCompatibility and this one, whose Awake then runs.
    /// </summary>
    internal static Plugin Start()
    {
        Chainloader.Load(new[] { typeof(Dawn.DawnPlugin), typeof(LethalConfig.LethalConfigPlugin), typeof(LobbyCompatibility.LobbyCompatibilityPlugin), typeof(Plugin) });
        return Plugin.Instance;
    }

    /// <summary>A player changes a setting in the file's entry, as the config menu does.</summary>
    internal static void Set(string section, string key, object value) =>
        Plugin.Instance.Config[new ConfigDefinition(section, key)].BoxedValue = value;

    /// <summary>The module of that kind the plug-in added.</summary>
    internal static T Module<T>() where T : Module =>
        ((List<Module>)typeof(ModuleRegistry).GetField("modules", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null)).OfType<T>().Single();

    /// <summary>
    /// A lobby on this game: the network started (as host, or as client 1), the ship with its
    /// player slots, the HUD; one frame played so the game's Start methods ran.
    /// </summary>
    internal static StartOfRound Lobby(bool host = true, int slots = 4)
    {
        var net = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        if (host) net.StartHost(); else net.StartClient(1);
        new GameObject("HUDManager").AddComponent<HUDManager>();
        var ship = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        ship.allPlayerScripts = Enumerable.Range(0, slots).Select(i =>
        {
            var p = new GameObject("Player" + i).AddComponent<PlayerControllerB>();
            p.playerUsername = "Player #" + i;
            return p;
        }).ToArray();
        var me = ship.allPlayerScripts[host ? 0 : 1];
        me.isPlayerControlled = true;
        me.actualClientId = me.playerClientId = net.LocalClientId;
        if (!host) { ship.allPlayerScripts[0].isPlayerControlled = true; }
        StandIn.Step();
        return ship;
    }

    /// <summary>Another player's game joins the host's lobby.</summary>
    internal static void Join(ulong clientId)
    {
        NetworkManager.Singleton.Connect(clientId);
        StartOfRound.Instance.OnClientConnect(clientId);
    }

    /// <summary>Hands in one of the mod's messages as coming from another game.</summary>
    internal static void Receive(ulong from, string name, Action<FastBufferWriter> write)
    {
        var w = new FastBufferWriter(256, Allocator.Temp, 65536);
        write(w);
        NetworkManager.Singleton.CustomMessagingManager.Receive("BestiaryRedux." + name, from, w.ToArray());
    }

    /// <summary>The mod's messages this game sent to others so far, taken.</summary>
    internal static List<CustomMessagingManager.Sent> Sent() => NetworkManager.Singleton.CustomMessagingManager.TakeOutbox();

    internal static bool Logged(string part) => Log.Any(l => l.Contains(part));
}
