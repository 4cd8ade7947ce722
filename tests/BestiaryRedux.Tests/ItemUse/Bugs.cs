using System;
using System.Collections.Generic;
using System.IO;
using BestiaryRedux.Core;
using BestiaryRedux.Enemies.HoarderBug;
using BestiaryRedux.ItemUse;
using Unity.Netcode;
using UnityEngine;

namespace BestiaryRedux.Tests.ItemUse;

/// <summary>
/// The game with the item-use modules started as Plugin.Awake does (after a config file with the
/// given lines in "3. Hoarding Bug"; bugs get ready every 2 s), a lobby hosted, and its bugs and items.
/// </summary>
internal static class Bugs
{
    internal static void Start(string settings = "", string general = "", bool weaponDamage = true, bool host = true)
    {
        World.Reset();
        File.WriteAllText(World.ConfigPath, "[1. General]\n" + general + "\n[3. Hoarding Bug]\nUse frequency = Custom\n"
            + "Custom min cooldown = 2\nCustom max cooldown = 2\n" + settings + "\n");
        World.Start();
        // the damage hooks failed to install
        if (!weaponDamage) World.Module<WeaponDamage>().Disable(ModuleState.Broken);
        World.Lobby(host);
        new GameObject("RoundManager").AddComponent<RoundManager>();
        new GameObject("SoundManager").AddComponent<SoundManager>();
        new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>().localPlayerController = Player(0, new Vector3(0, 0, 50));
    }

    /// <summary>A player slot of the lobby, in the game and standing at the given spot.</summary>
    internal static GameNetcodeStuff.PlayerControllerB Player(int slot, Vector3 at)
    {
        var player = StartOfRound.Instance.allPlayerScripts[slot];
        player.isPlayerControlled = true;
        player.transform.position = at;
        return player;
    }

    /// <summary>A 0.6 x 2 x 0.6 m body on the layer given, standing at the spot.</summary>
    internal static GameObject Body(GameObject go, Vector3 at, int layer)
    {
        go.transform.position = at;
        go.layer = layer;
        var box = go.AddComponent<BoxCollider>();
        box.center = Vector3.up;
        box.size = new Vector3(0.6f, 2f, 0.6f);
        return go;
    }

    internal static AudioSource Audio(Component on) => on.gameObject.AddComponent<AudioSource>();
    internal static AudioClip Clip(string name) => AudioClip.Create(name, 10, 1, 44100, false);

    /// <summary>A bug at the spot, facing +z, its mouth and eye 1 m up; its Start has run.</summary>
    internal static HoarderBugAI Bug(Vector3 at = default)
    {
        var go = new GameObject("HoarderBug");
        go.transform.position = at;
        go.AddComponent<NetworkObject>().Spawn();
        var bug = go.AddComponent<HoarderBugAI>();
        bug.enemyType = ScriptableObject.CreateInstance<EnemyType>();
        bug.enemyType.enemyName = "Hoarding bug";
        bug.grabTarget = bug.eye = new GameObject("Mouth").transform;
        bug.grabTarget.SetParent(go.transform, false);
        bug.grabTarget.localPosition = new Vector3(0, 1, 0.3f);
        StandIn.Step();
        return bug;
    }

    internal static T Item<T>(string name, Action<T> set = null) where T : GrabbableObject
    {
        var go = new GameObject(name);
        go.AddComponent<NetworkObject>().Spawn();
        var item = go.AddComponent<T>();
        item.itemProperties = ScriptableObject.CreateInstance<Item>();
        item.itemProperties.itemName = name;
        set?.Invoke(item);
        return item;
    }

    /// <summary>A bug at the spot holding the item from the start (so it uses it when first ready, at 2 s).</summary>
    internal static HoarderBugAI Holding(GrabbableObject item, Vector3 at = default)
    {
        var bug = Bug(at);
        bug.GrabItem(item.NetworkObject);
        return bug;
    }
}
