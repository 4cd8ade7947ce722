using System;
using System.IO;
using System.Linq;
using BestiaryRedux.Enemies.HoarderBug;
using BestiaryRedux.Enemies.HoarderBug.Nest;
using BestiaryRedux.ItemUse;
using Unity.Netcode;
using UnityEngine;

namespace BestiaryRedux.Tests.Nest;

/// <summary>
/// The game with the Hoarding Bug modules started as Plugin.Awake does (a config file with the given
/// lines in "4. Hoarding Bug Nest"), a lobby, and a room of the level to land in: a floor of 30 × 30 m
/// at y 0 with walls round it.
/// </summary>
internal static class Nests
{
    internal static void Start(string settings = "", bool host = true)
    {
        World.Reset();
        File.WriteAllText(World.ConfigPath, "[1. General]\nDebug Logs = true\n[4. Hoarding Bug Nest]\n"
            + (settings.Contains("Pre-formed nest chance") ? "" : "Pre-formed nest chance = 0\n") + settings + "\n");
        World.Start();
        World.Lobby(host);
        new GameObject("RoundManager").AddComponent<RoundManager>();
        new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>().localPlayerController = StartOfRound.Instance.allPlayerScripts[host ? 0 : 1];
        StartOfRound.Instance.propsContainer = new GameObject("Props").transform;
        Solid("Floor", new Vector3(0, -0.5f, 0), new Vector3(30, 1, 30));
        foreach (var side in new[] { Vector3.right, Vector3.left, Vector3.forward, Vector3.back })
            Solid("Wall", side * 15.5f + Vector3.up * 3, new Vector3(side.x != 0 ? 1 : 32, 6, side.z != 0 ? 1 : 32));
    }

    /// <summary>A prefab of the game: kept apart, under an object that is switched off.</summary>
    internal static GameObject Prefab(string name, params Type[] components)
    {
        var holder = new GameObject("Prefabs");
        holder.SetActive(false);
        var prefab = new GameObject(name, components);
        prefab.transform.SetParent(holder.transform, false);
        return prefab;
    }

    /// <summary>A fixed box of the level (the Room layer).</summary>
    internal static BoxCollider Solid(string name, Vector3 center, Vector3 size)
    {
        var box = new GameObject(name) { layer = 8 }.AddComponent<BoxCollider>();
        box.transform.position = center;
        box.size = size;
        return box;
    }

    /// <summary>The round under way: the ship landed.</summary>
    internal static void Land()
    {
        StartOfRound.Instance.StartGame();
        StandIn.Step();
    }

    /// <summary>A Hoarding Bug (a body drawn, a mouth) inside the building, standing at the spot; it has chosen its nest.</summary>
    internal static HoarderBugAI Bug(Vector3 at)
    {
        var go = new GameObject("HoarderBug");
        go.transform.position = at;
        go.AddComponent<NetworkObject>().Spawn();
        go.AddComponent<UnityEngine.AI.NavMeshAgent>();
        new GameObject("Body", typeof(MeshRenderer)).transform.SetParent(go.transform, false);
        var bug = go.AddComponent<HoarderBugAI>();
        bug.agent = go.GetComponent<UnityEngine.AI.NavMeshAgent>();
        bug.enemyType = ScriptableObject.CreateInstance<EnemyType>();
        bug.enemyType.enemyName = "Hoarding bug";
        bug.grabTarget = bug.eye = new GameObject("Mouth").transform;
        bug.grabTarget.SetParent(go.transform, false);
        bug.grabTarget.localPosition = new Vector3(0, 1, 0.3f);
        RoundManager.Instance.SpawnedEnemies.Add(bug);
        bug.ChooseNestPosition();
        StandIn.Step();
        return bug;
    }

    internal static T Item<T>(string name, Vector3 at) where T : GrabbableObject
    {
        var go = new GameObject(name);
        go.transform.position = at;
        go.AddComponent<NetworkObject>().Spawn();
        go.AddComponent<BoxCollider>().size = Vector3.one * 0.3f;
        var item = go.AddComponent<T>();
        item.itemProperties = ScriptableObject.CreateInstance<Item>();
        item.itemProperties.itemName = name;
        return item;
    }

    /// <summary>
    /// Frames until the condition holds (at most the given seconds of the game); whether it did. While
    /// a nest model is being made on a worker thread the frames take no game time, so the game's own
    /// waits for it hold on a slower machine too.
    /// </summary>
    internal static bool Until(Func<bool> done, float seconds)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        for (var t = 0f; t < seconds && clock.Elapsed.TotalSeconds < 60;)
        {
            if (done()) return true;
            var making = BugNest.Current is { Making: true };
            if (making) System.Threading.Thread.Sleep(2);
            else t += 0.02f;
            StandIn.Step(making ? 0f : 0.02f);
        }
        return done();
    }

    internal static BugNest Nest => BugNest.Current;

    /// <summary>A player of the lobby, in the game and standing at the spot.</summary>
    internal static GameNetcodeStuff.PlayerControllerB Player(int slot, Vector3 at)
    {
        var player = StartOfRound.Instance.allPlayerScripts[slot];
        player.isPlayerControlled = true;
        player.transform.position = at;
        return player;
    }

    /// <summary>What the game has loaded that the nest's break draws on: an opaque lit material and its sounds.</summary>
    internal static void GameAssets()
    {
        new Material(Shader.Find("HDRP/Lit")) { name = "Concrete" };
        foreach (var name in new[] { "HitDirt", "RockCrumble1", "BeeHiveDrop" })
            Clip(name, 0.5f);
    }

    /// <summary>A sound of the game: a tone of that length.</summary>
    internal static AudioClip Clip(string name, float seconds)
    {
        var clip = AudioClip.Create(name, (int)(44100 * seconds), 1, 44100, false);
        clip.SetData(Enumerable.Range(0, clip.samples).Select(i => Mathf.Sin(i * 0.05f) * 0.5f).ToArray(), 0);
        return clip;
    }

    /// <summary>The player swings at the nest until it breaks, a hit every 0.3 s; how many hits it took.</summary>
    internal static int Break(GameNetcodeStuff.PlayerControllerB player)
    {
        var hits = 0;
        while (!Nest.Growth.Broken && hits < 20)
        {
            Nest.Model.GetComponent<NestHitbox>().Hit(1, Vector3.forward, player);
            hits++;
            StandIn.Run(0.3f);
        }
        return hits;
    }

    /// <summary>The bug brings the item home: takes it, then drops it in its nest.</summary>
    internal static T BringHome<T>(HoarderBugAI bug, T item) where T : GrabbableObject
    {
        bug.GrabItem(item.NetworkObject);
        bug.DropItem(item.NetworkObject, bug.nestPosition, true);
        return item;
    }

    /// <summary>
    /// A landed round whose one bug (returned) chose its nest at the origin and brought items home
    /// ("Nest growth speed" 1000 %) until the nest reached the stage.
    /// </summary>
    internal static HoarderBugAI Grown(int stage, string settings = "")
    {
        Start("Nest growth speed = 1000\n" + settings);
        Land();
        var bug = Bug(Vector3.zero);
        Until(() => Nest != null, 2f);
        Until(() =>
        {
            if (Nest.Growth.Stage >= stage) return Nest.Model != null;
            if (!Nest.Growth.ReadyToGrow) BringHome(bug, Item<PhysicsProp>("Bolt", bug.nestPosition));
            return false;
        }, 45f * stage);
        return bug;
    }
}
