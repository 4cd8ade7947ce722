using System;
using System.Linq;
using BestiaryRedux.Core;
using BestiaryRedux.Enemies.Leviathan;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace BestiaryRedux.Tests.Leviathan;

/// <summary>The Earth Leviathan's world: the plug-in started with its module as Plugin.Awake does, a lobby, and
/// the ship landed on a moon of the game stand-in's.</summary>
internal static class Moon
{
    internal const string Planet = "41 Experimentation";

    /// <summary>A fresh game, <paramref name="settings"/> set once the config is loaded, landed on the moon.</summary>
    internal static StartOfRound Land(bool host = true, Action settings = null)
    {
        World.Reset();
        World.Start();
        // the tuning kept in memory starts at its defaults, as in a new game
        foreach (var value in LeviathanTuning.All.Where(v => !v.FromConfig)) value.Reset();
        ConfigLayout.Bind(ModConfig.GeneralSection, "Debug Logs", false, "").Set(true);
        settings?.Invoke();
        var ship = World.Lobby(host);
        new GameObject("RoundManager").AddComponent<RoundManager>();
        new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>().localPlayerController = Me;
        ship.levels = new[] { MoonScene.Level(Planet, "Level1Experimentation", 0), MoonScene.Level("71 Gordion", "CompanyBuilding", 1) };
        ship.ChangeLevel(0);
        RoundManager.Instance.LoadNewLevel(1234, ship.currentLevel);
        ship.StartGame();
        StandIn.Step();
        return ship;
    }

    internal static PlayerControllerB Me =>
        StartOfRound.Instance.allPlayerScripts.First(p => p.isPlayerControlled && p.actualClientId == NetworkManager.Singleton.LocalClientId);

    /// <summary>A sand worm spawned outside at the spot, its Start run.</summary>
    internal static SandWormAI Spawn(Vector3 at)
    {
        NetworkObject made = RoundManager.Instance.SpawnEnemyGameObject(at, 0f, 0, MoonScene.SandWorm());
        StandIn.Step();
        return made.GetComponent<SandWormAI>();
    }

    internal static LeviathanBrain Brain(SandWormAI worm) => worm.GetComponent<LeviathanBrain>();

    /// <summary>The ground over its body where the body breaks through it, the first spot <paramref name="behind"/>
    /// metres or more behind the head; null while it is all under.</summary>
    internal static Vector3? Out(LeviathanBrain worm, float behind)
    {
        for (var k = behind; k <= worm.Body.Length; k += 2f)
            if (worm.Rise(worm.Head - k, out var ground) + worm.Radius > 1f) return ground;
        return null;
    }

    /// <summary>Steps frames of dt until the condition holds or the seconds run out; whether it held.</summary>
    internal static bool Until(Func<bool> done, float seconds, float dt = 0.05f)
    {
        for (var t = 0f; t < seconds; t += dt)
        {
            if (done()) return true;
            StandIn.Step(dt);
        }
        return done();
    }
}
