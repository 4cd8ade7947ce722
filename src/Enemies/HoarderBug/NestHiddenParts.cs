namespace BestiaryRedux.Enemies.HoarderBug;

using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Everything a game object shows, lights, plays and moves: renderers, lights,
/// sounds and rigidbodies. Switches them off and puts them back later.
/// </summary>
public sealed class NestHiddenParts
{
    /// <summary>
    /// How far, in metres, the hidden object may drift before Keep reports it.
    /// </summary>
    public const float MovedAway = 1.5f;

    private readonly GameObject root;
    private readonly Func<Component, bool> leave;
    private readonly Vector3 at;
    private readonly HashSet<Renderer> renderers = new();
    private readonly HashSet<Light> lights = new();
    private readonly HashSet<AudioSource> sounds = new();
    /// <summary>
    /// Each body is mapped to its kinematic flag from before it was first held.
    /// </summary>
    private readonly Dictionary<Rigidbody, bool> bodies = new();

    private NestHiddenParts(GameObject root, Vector3 at, Func<Component, bool> leave)
    {
        this.root = root;
        this.at = at;
        this.leave = leave;
    }

    /// <summary>
    /// Switches off whatever of this goes on, here and now. <paramref name="leave"/>
    /// names what must be left alone.
    /// </summary>
    public static NestHiddenParts Hide(GameObject root, Vector3 at, Func<Component, bool> leave = null)
    {
        var parts = new NestHiddenParts(root, at, leave);
        // Hiding happens on creation; later calls to Keep catch parts that appeared after it.
        parts.Keep();
        return parts;
    }

    public int Count => renderers.Count + lights.Count + sounds.Count + bodies.Count;

    /// <summary>
    /// Switches off whatever has appeared since the last time, and says so if the game
    /// object has moved away from where it was put.
    /// </summary>
    public string Keep()
    {
        // A destroyed root compares equal to null in Unity, so Keep stops quietly once it is gone.
        if (root == null)
        {
            return "";
        }

        // Inactive children are included, so parts switched off now are still caught.
        foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            // Only parts that are on are taken, so Restore never switches on something that was
            // already off.
            if (renderer != null && renderer.enabled && !Leave(renderer))
            {
                renderer.enabled = false;
                renderers.Add(renderer);
            }
        }

        foreach (var light in root.GetComponentsInChildren<Light>(true))
        {
            if (light != null && light.enabled && !Leave(light))
            {
                light.enabled = false;
                lights.Add(light);
            }
        }

        foreach (var sound in root.GetComponentsInChildren<AudioSource>(true))
        {
            // Muted rather than stopped, so nothing has to start it again.
            if (sound != null && !sound.mute && !Leave(sound))
            {
                sound.mute = true;
                sounds.Add(sound);
            }
        }

        // Held still, never turned off; the old kinematic flag is kept to put back.
        foreach (var body in root.GetComponentsInChildren<Rigidbody>(true))
        {
            if (body == null)
            {
                continue;
            }

            if (Leave(body))
            {
                continue;
            }

            // The flag is recorded only the first time, so later calls to Keep never overwrite it
            // with the forced true.
            if (!bodies.ContainsKey(body))
            {
                bodies[body] = body.isKinematic;
            }

            if (!body.isKinematic)
            {
                body.isKinematic = true;
            }
        }

        var moved = (root.transform.position - at).magnitude;
        return moved > MovedAway
            ? $"it moves by itself ({moved:0.0} m from where it was put)"
            : "";
    }

    public void Restore()
    {
        // Null checks cover parts destroyed while hidden; afterwards the sets are cleared, so a
        // second Restore does nothing.
        foreach (var body in bodies.Keys)
        {
            if (body != null)
            {
                body.isKinematic = bodies[body];
            }
        }

        foreach (var sound in sounds)
        {
            if (sound != null)
            {
                sound.mute = false;
            }
        }

        foreach (var light in lights)
        {
            if (light != null)
            {
                light.enabled = true;
            }
        }

        foreach (var renderer in renderers)
        {
            if (renderer != null)
            {
                renderer.enabled = true;
            }
        }

        bodies.Clear();
        sounds.Clear();
        lights.Clear();
        renderers.Clear();
    }

    private bool Leave(Component component) => leave != null && leave(component);
}
