/*
 * Works out which audio source a worm clip belongs on and builds those sources. Voice and ground
 * clips get holders under named child transforms of the worm; any other clip gets a free-standing
 * holder, placed in the worm's scene, that removes itself once the worm is gone. RoleOf picks the
 * role, and Vanilla or Own then make a 3D AudioSource on a fresh holder. Played keeps a rolling
 * log of the sounds, and Safe runs one sound so that a failure is skipped. Place and Safe share
 * the Logged set, so each distinct failure is warned about only once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace BestiaryRedux.Enemies.Leviathan;

internal static class LeviathanAudio
{
    // The vanilla sources, found by name under the creature, or made if missing.
    internal const string CreatureName = "SandWorm";
    internal const string VoiceName = "VoiceAudio";
    internal const string VoiceParent = "Bone.002";
    internal const string GroundName = "GroundAudio";
    internal const string GroundParent = "LandingPosition";

    internal const string
        Prefix = "BestiaryRedux_",
        OwnParent = "BestiaryRedux_Leviathan";

    internal static WormSource RoleOf(AudioClip clip, ILeviathanWormParts worm)
    {
        // The worm's own clip references are checked before name prefixes, and a null worm or null
        // Roars list falls through to the later checks. For example, a clip named "SandWormRoar2"
        // that is missing from Roars still resolves to Voice by its prefix.
        if (worm is { Roars: not null } && worm.Roars.Contains(clip)) return WormSource.Voice;
        if (worm != null && worm.HitGround == clip) return WormSource.Ground;
        // clip.name is read with no null check, so callers must pass a non-null clip.
        string named = clip.name;
        if (named.StartsWith("SandWormRoar")) return WormSource.Voice;
        if (named.StartsWith("TunnelIntoGround")) return WormSource.Ground;
        return WormSource.Creature;
    }

    internal static AudioSource Vanilla(WormSource role, Transform owner)
    {
        GameObject holder;
        // Creature holders are not parented to the worm, so LeviathanGoneWith is what removes them
        // when the worm is destroyed.
        if (role == WormSource.Creature)
        {
            holder = new GameObject(CreatureName);
            Place(holder, owner);
            holder.AddComponent<LeviathanGoneWith>().Owner = owner;
        }
        else
        {
            // Each call makes a new holder, so repeated calls for one role add sibling holders;
            // only the named parent is found or made once.
            holder = Under(owner, role == WormSource.Voice ? VoiceParent : GroundParent,
                role == WormSource.Voice ? VoiceName : GroundName);
        }

        return Ready(holder.AddComponent<AudioSource>());
    }

    // Puts the holder on the creature's own scene, or keeps it across loads when that scene is not a real one.
    private static void Place(GameObject holder, Transform owner)
    {
        try
        {
            Scene scene = owner.gameObject.scene;
            // An invalid scene, or the persistent DontDestroyOnLoad scene, counts as having no
            // real scene. In that case the holder is marked to persist, which is done only while
            // playing.
            bool standing = !scene.IsValid() || scene.name == "DontDestroyOnLoad";
            if (standing)
            {
                if (Application.isPlaying) Object.DontDestroyOnLoad(holder);
            }
            else if (scene.isLoaded && holder.scene != scene)
            {
                SceneManager.MoveGameObjectToScene(holder, scene);
            }
        }
        catch (Exception e)
        {
            // The key is the message alone, so the same message raised for any owner warns only
            // once.
            if (Logged.Add(e.Message))
            {
                LeviathanRuntime.Warning($"Leviathan sounds: a \"{CreatureName}\" source couldn't be put with \"{owner.name}\" ({e.GetType().Name}: {e.Message}); it stays in the active scene");
            }
        }
    }

    // Every sound the worm actually plays, the latest 200 kept.
    internal static readonly List<(float at, string clip, string on, string why)> Heard = [];

    internal static void Played(AudioClip? clip, AudioSource source, string why)
    {
        if (clip == null) return;
        Transform t = source.transform;
        // A source "VoiceAudio" under "Bone.002" is logged as "Bone.002:VoiceAudio", and a
        // root-level source as ":" followed by its name.
        string on = (t.parent != null ? t.parent.name : "") + ":" + t.name;
        Heard.Add((LeviathanBrain.Now, clip.name, on, why));
        // Dropping index 0 removes the oldest entry, so the 201st add brings the count back to
        // 200.
        if (Heard.Count > 200) Heard.RemoveAt(0);
        LeviathanRuntime.Debug($"Leviathan sound played: {clip.name} on {on} ({why}) at {LeviathanBrain.Now:0.00}");
    }

    // One sound failing must not stop the next.
    internal static void Safe(string what, Action action)
    {
        try { action(); }
        catch (Exception e)
        {
            // Logged is never cleared, so a repeat of the same failure stays silent for the rest
            // of the session.
            if (Logged.Add(what + ": " + e.GetType().Name + ": " + e.Message))
            {
                LeviathanRuntime.Warning($"Leviathan sounds: {what} failed ({e.GetType().Name}: {e.Message}); that sound is skipped, the worm goes on\n{e}");
            }
        }
    }

    // One source of our own under `owner`, on the one parent all of ours share.
    internal static AudioSource Own(string name, Transform owner)
    {
        return Ready(Under(owner, OwnParent, Prefix + name).AddComponent<AudioSource>());
    }

    private static GameObject Under(Transform owner, string parentName, string name)
    {
        // Find without a path only matches direct children of owner by name.
        Transform parent = owner.Find(parentName);
        if (parent == null)
        {
            parent = new GameObject(parentName).transform;
            parent.SetParent(owner, false);
        }

        GameObject holder = new GameObject(name);
        // With worldPositionStays false, the holder sits at the parent's local origin, so the
        // sound comes from that bone or landing point.
        holder.transform.SetParent(parent, false);
        return holder;
    }

    // Full 3d, with nothing to play on its own.
    private static AudioSource Ready(AudioSource s)
    {
        s.playOnAwake = false;
        // A spatialBlend of 1 makes the source fully 3D, so its volume and panning follow the
        // distance and direction from the listener.
        s.spatialBlend = 1f;
        return s;
    }

    private static readonly HashSet<string> Logged = [];
}

// Destroyed once its owner is gone.
internal sealed class LeviathanGoneWith : MonoBehaviour
{
    internal Transform? Owner;

    private void Update()
    {
        // Unity's == reports a destroyed Transform as null, so this fires once the worm is
        // destroyed; an Owner that was never set also destroys the holder on its first Update.
        if (Owner == null) Destroy(gameObject);
    }
}
