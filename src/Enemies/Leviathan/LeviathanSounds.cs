using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BestiaryRedux.Enemies.Leviathan;

// Leviathan: one place that plays the worm's attack, surfacing and rumble clips, shakes the
// camera for the local player and mutes or restores the worm's own audio sources.
internal sealed class LeviathanSounds {
    // A few sources per role, so clips played close together do not cut each other off.
    private const int Spots = 5;
    private readonly ILeviathanWormParts worm;
    private readonly GameObject root;
    // The sources this class creates live under this object, which is destroyed with it.
    private readonly AudioSource prep;
    private readonly AudioSource ground;
    // The mute state last applied to the worm's own sources; null until the first Update().
    private bool? vanillaMuted;
    // Optional check that may hold back a group of sounds.
    internal Func<string, string, bool> Gate;
    // Whether the sound setting is on.
    private static bool On => LeviathanTuning.Sounds.Enabled;
    private bool Ok(string group, string what) => Gate == null || Gate(group, what);
    private readonly Dictionary<WormSource, AudioSource[]> spots = new Dictionary<WormSource, AudioSource[]>();
    private readonly Dictionary<WormSource, int> nextSpots = new Dictionary<WormSource, int>();
    // The worm's own sources, each with its original mute flag, so Destroy can put it back.
    private readonly List<(AudioSource source, bool mute)> vanilla = new List<(AudioSource, bool)>();
    // Where each borrowed burst's Particle System was, so Destroy can put it back.
    private readonly List<(ParticleSystem system, Transform parent, Vector3 localPos, Quaternion localRot, Vector3 localScale)> borrowed = new List<(ParticleSystem, Transform, Vector3, Quaternion, Vector3)>();
    // The borrowed burst's rotation relative to the worm body, captured in the constructor
    // and used as the burst's world rotation when it is fired.
    private Quaternion burstTilt = Quaternion.identity;
    internal LeviathanSounds(ILeviathanWormParts worm) {
        this.worm = worm;
        root = new GameObject("BestiaryRedux LeviathanSounds");
        SceneManager.MoveGameObjectToScene(root, worm.Root.scene);

        foreach (WormSource role in new[] { WormSource.Creature, WormSource.Voice, WormSource.Ground }) {
            spots[role] = new AudioSource[Spots];
            for (int i = 0; i < Spots; i++) spots[role][i] = NewSource(role);
            nextSpots[role] = 0;
        }
        // The looping prep rumble keeps its own source so it can be stopped without touching
        // the one-shot spots.
        prep = NewSource(WormSource.Creature);
        prep.loop = true;
        // Unlike the other sources, the ground-break source copies the worm's own ground source,
        // so the break carries as far as the vanilla hit; without a model it falls off from 15 to
        // 145 m.
        ground = Like(WormSource.Ground, worm.GroundAudio, 15f, 145f);

        // Borrow the emerge burst: detach it from the body so it can be fired anywhere, and
        // remember where it was.
        foreach (ParticleSystem ps in new[] { worm.EmergeParticle1 }) {
            if (ps == null || ps.transform.parent == null) continue;
            borrowed.Add((ps, ps.transform.parent, ps.transform.localPosition, ps.transform.localRotation, ps.transform.localScale));
            // Only a rotation is kept; EmergeWarning sets this as the burst's world rotation, so
            // it always faces as it did against the body at construction time, whichever way the
            // worm faces later.
            burstTilt = Quaternion.Inverse(worm.Root.transform.rotation) * ps.transform.rotation;
            // With worldPositionStays false the stored local pose is kept under the new parent, so
            // the burst does not stay at its old world spot.
            ps.transform.SetParent(root.transform, false);
        }

        foreach (var source in worm.Root.GetComponentsInChildren<AudioSource>(true))
            vanilla.Add((source, source.mute));
        // vanillaMuted is still null here, so this first call always applies the current setting.
        Update();
    }

    // Applies the sound setting to the worm's own sources and the prep loop, only when it
    // has changed.
    internal void Update() {
        // Compares a nullable to a bool, which is false while null, so only a real change gets
        // past.
        if (vanillaMuted == !On) return;
        vanillaMuted = !On;
        // A source that was muted before stays muted.
        foreach (var (source, mute) in vanilla)
            if (source != null) source.mute = !On || mute;
        prep.mute = !On;
    }

    private AudioSource NewSource(WormSource role) {
        var source = LeviathanAudio.Vanilla(role, root.transform);
        var sfx = worm.CreatureSFX;
        if (sfx != null) source.outputAudioMixerGroup = sfx.outputAudioMixerGroup;
        source.playOnAwake = false;
        source.spatialBlend = 1f;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 12f;
        source.maxDistance = 200f;
        source.dopplerLevel = 0f;
        return source;
    }

    // A source with the mixer group and rolloff of a model source, or the given distances
    // when there is no model.
    private AudioSource Like(WormSource role, AudioSource model, float min, float max) {
        var source = NewSource(role);
        if (model == null) { source.minDistance = min; source.maxDistance = max; return source; }
        source.outputAudioMixerGroup = model.outputAudioMixerGroup;
        source.rolloffMode = model.rolloffMode;
        if (model.rolloffMode == AudioRolloffMode.Custom)
            source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, model.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
        source.minDistance = model.minDistance;
        source.maxDistance = model.maxDistance;
        source.spread = model.spread;
        source.dopplerLevel = model.dopplerLevel;
        source.spatialBlend = model.spatialBlend;
        return source;
    }

    // Restores the worm's mute flags, puts the borrowed bursts back when asked to, and
    // destroys the objects this class made.
    internal void Destroy(bool restore) {
        // Mute flags are restored whether or not restore is set; only the bursts depend on it.
        foreach (var (source, mute) in vanilla)
            if (source != null) source.mute = mute;
        if (restore) foreach (var (system, parent, pos, rot, scale) in borrowed) {
            // A parent destroyed in the meantime leaves the burst under root, so it goes when root
            // is destroyed.
            if (system == null || parent == null) continue;
            // Clearing first stops particles left from the last warning from showing up at the old
            // mount point.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            system.transform.SetParent(parent, false);
            system.transform.localPosition = pos;
            system.transform.localRotation = rot;
            system.transform.localScale = scale;
        }
        if (root == null) return;
        // Object.Destroy is deferred and only valid in play mode; DestroyImmediate covers
        // edit-mode teardown.
        if (Application.isPlaying) UnityEngine.Object.Destroy(root); else UnityEngine.Object.DestroyImmediate(root);
    }

    // One shot from the source set of the clip's role.
    private void Play(AudioClip clip, Vector3 at, float pitch, float volume) {
        if (clip == null || !On) return;
        WormSource role = LeviathanAudio.RoleOf(clip, worm);
        // The next spot of several for this role.
        var source = spots[role][nextSpots[role]];
        // Round-robin over the five spots: the sixth clip of a role reuses the first source,
        // cutting off only the oldest sound.
        nextSpots[role] = (nextSpots[role] + 1) % Spots;
        source.transform.position = at;
        source.pitch = pitch;
        source.PlayOneShot(clip, volume);
        LeviathanAudio.Played(clip, source, "an attack or surfacing sound");
    }

    // A random pick out of a bank, or null for an empty one.
    private static AudioClip Pick(AudioClip[] clips) {
        if (clips == null || clips.Length == 0) return null;
        return clips[UnityEngine.Random.Range(0, clips.Length)];
    }

    internal void SurfacingWarning(Vector3 at) {
        Play(Pick(worm.GroundRumble), at, 1f, 0.6f);
        Shake(at, 0.5f);
    }

    // The wind-up of a leap: a ground shake at the spot.
    internal void LeapWarning(Vector3 at) {
        Shake(at, LeviathanTuning.LeapShake.Current);
    }

    // The moment a leap launches: a roar, unless the attack roar setting or the gate holds
    // it back, and a shake.
    internal void LeapLaunch(Vector3 at) {
        // The roar plays only when the attack roar setting is off; the gate is asked only then,
        // since && short-circuits.
        if (!LeviathanTuning.AttackRoarOn.Enabled && Ok("attack roar", "the Leap's launch roar")) Play(Pick(worm.Roars), at, 1.05f, LeviathanTuning.AttackVolume.Current);
        Shake(at, LeviathanTuning.LeapShake.Current);
    }

    // The strike's ground hit at the spot; the volume setting is a percentage.
    internal void GroundBreak(Vector3 at) {
        if (!LeviathanTuning.GroundBreakOn.Enabled || worm.HitGround == null) return;
        ground.transform.position = at;
        // The setting is a percentage, so 80 gives a one-shot volume of 0.8.
        ground.PlayOneShot(worm.HitGround, LeviathanTuning.GroundBreakVolume.Current / 100f);
        LeviathanAudio.Played(worm.HitGround, ground, "the ground break");
    }

    // From below's warning marker: a dirt burst scaled by the warning size setting.
    internal void FromBelowWarning(Vector3 at) {
        LeviathanDirt.Burst(at, LeviathanTuning.DirtWarningSize.Current, false, true, null);
    }

    // From below's emerge warning: the borrowed ground burst fired at the spot, and a debug
    // line describing it.
    internal void EmergeWarning(Vector3 at) {
        if (!LeviathanTuning.EmergeWarningOn.Enabled) return;
        var ps = worm.EmergeParticle1;
        var how = "no vanilla ground burst";
        if (ps != null) {
            ps.transform.SetPositionAndRotation(at, burstTilt);
            ps.Play(true);
            how = Describe(ps);
        }
        LeviathanRuntime.Debug("Leviathan From below: the emerge warning under the spot (" + how + ")");
    }

    // A description of a burst: its transform, main module and shape, with sizes scaled by
    // the system's scaling mode.
    internal static string Describe(ParticleSystem ps)
    {
        var t = ps.transform;
        var main = ps.main;
        var shape = ps.shape;
        var lossy = main.scalingMode == ParticleSystemScalingMode.Hierarchy ? t.lossyScale
            : main.scalingMode == ParticleSystemScalingMode.Local ? t.localScale : Vector3.one;
        var form = shape.enabled
            ? $"{shape.shapeType} {Vector3.Scale(shape.scale, lossy).x:0.#} × {Vector3.Scale(shape.scale, lossy).y:0.#} × {Vector3.Scale(shape.scale, lossy).z:0.#} m, radius {shape.radius * lossy.x:0.#} m"
            : "no shape";
        return $"the vanilla ground burst \"{ps.name}\" at ({t.position.x:0.0}, {t.position.y:0.0}, {t.position.z:0.0}), scale {t.lossyScale.x:0.##} (local {t.localScale.x:0.##}), " +
            $"scaling {main.scalingMode}, simulated in {main.simulationSpace}, emitting from {form}, start size {main.startSize.constantMin * lossy.x:0.#}-{main.startSize.constantMax * lossy.x:0.#} m, {main.duration:0.#} s";
    }

    // The eruption's roar, unless held back, and a shake.
    internal void FromBelowEruption(Vector3 at)
    {
        if (!LeviathanTuning.AttackRoarOn.Enabled && Ok("attack roar", "From below's eruption roar")) Play(Pick(worm.Roars), at, 1f, LeviathanTuning.AttackVolume.Current);
        Shake(at, LeviathanTuning.FromBelowShake.Current);
    }

    internal void ChargeStart(Vector3 head) {
        Shake(head, LeviathanTuning.ChargeShake.Current);
    }

    // The preparation rumble: one looping clip on its own source, starting at the start
    // volume.
    internal void PrepStart(Vector3 at) {
        // Falls back to the ambient rumble bank when the ground rumble bank is empty or null.
        var loop = Pick(worm.GroundRumble) ?? Pick(worm.AmbientRumble);
        if (loop == null || !On) return;
        prep.clip = loop;
        prep.pitch = 0.8f;
        prep.volume = LeviathanTuning.PrepVolumeStart.Current;
        prep.transform.position = at;
        prep.Play();
        LeviathanAudio.Played(loop, prep, "the preparation rumble");
    }

    internal void PrepFollow(Vector3 at, float growth) {
        if (!prep.isPlaying) return;
        prep.transform.position = at;
        // growth 0 gives the start volume and 1 the end volume; Mathf.Lerp clamps growth to 0..1,
        // so a value past 1 holds at the end volume.
        prep.volume = Mathf.Lerp(LeviathanTuning.PrepVolumeStart.Current, LeviathanTuning.PrepVolumeEnd.Current, growth);
        // Pitch rises from 0.8 to 0.95 in step with the volume, for example 0.875 at growth 0.5.
        prep.pitch = Mathf.Lerp(0.8f, 0.95f, growth);
    }

    internal void StopPrep() {
        // Only acts while playing, so calling it with no rumble running does nothing.
        if (prep.isPlaying) prep.Stop();
    }

    internal void Dive(Vector3 at, bool clip = true) {
        if (clip) Play(worm.HitGround, at, 1f, LeviathanTuning.AttackVolume.Current);
        Shake(at, LeviathanTuning.DiveShake.Current);
    }

    // The local player's distance, divided by the strength and scaled by the shake radius
    // setting, picks a shake against the thresholds 27/50/90/120.
    internal static void Shake(Vector3 at, float strength) {
        var local = LeviathanRuntime.World.LocalPlayer;
        // The local player is read before the setting check, but nothing is shaken when sounds are
        // off.
        if (!On) return;
        if (local == null || local.InsideFactory) return;
        // A zero or negative strength would divide to infinity or flip the sign, so no shake at
        // all.
        if (strength <= 0f) return;
        // With strength 1 and radius 120 the distance is taken as is; at strength 2 a player 80 m
        // away counts as 40 and gets VeryStrong. Past 120 there is no shake.
        var distance = Vector3.Distance(local.Position, at) / strength * 120f / LeviathanTuning.ShakeRadius.Current;
        if (distance < 27f) LeviathanRuntime.World.Shake(LeviathanShake.Big);
        else if (distance < 50f) LeviathanRuntime.World.Shake(LeviathanShake.VeryStrong);
        else if (distance < 90f) LeviathanRuntime.World.Shake(LeviathanShake.Long);
        else if (distance < 120f) LeviathanRuntime.World.Shake(LeviathanShake.Small);
    }
}
