using System;
using System.Linq;
using UnityEngine;

namespace BestiaryRedux.Enemies.Leviathan;

/// <summary>Plays the vanilla worm's roar when a worm leaves the ground, on the host and on every other machine.</summary>
internal sealed class LeviathanRoar : MonoBehaviour
{
    private static LeviathanRoar instance;

    /// <summary>The vanilla worm's two roars.</summary>
    private static readonly string[] ClipNames = ["SandWormRoar", "SandWormRoar2"];

    private readonly AudioClip[]                    clips  = new AudioClip[2];
    private readonly System.Collections.Generic.Dictionary<ulong, AudioSource> sources =[];
    private System.Action<Exception> report;
    private UnityEngine.AudioSource model;
    private bool searched;

    /// <summary>What the log says about the last roar: what it was and how many seconds ago.</summary>
    internal static string LastRoar => lastAt < 0 ? "none yet" : $"{lastWhat}, {Time.time - lastAt:0} s ago";

    private static string lastWhat = "";
    private static float  lastAt   = -1;

    internal void Init(Action<Exception> onError)
    {
        report = onError;
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Called by the host: plays the roar at the worm's head and sends it to the other machines.</summary>
    internal static void Host(LeviathanBrain worm, int pick)
    {
        // Only the host plays and sends the roar; other machines play it through FromHost.
        if (instance == null || !LeviathanRuntime.Hooks.IsMessageHost) return;
        // The pick only selects between the two clips, so any other value is clamped to 0 or 1.
        pick = Mathf.Clamp(pick, 0, 1);
        var clip = instance.Resolve(pick, worm.Parts);
        if (clip == null) return;
        var id   = worm.Host.NetworkId;
        var head = worm.At(worm.Head).Position;
        var self = instance;
        // The play is passed to LeviathanAudio.Safe, so a failure while playing doesn't stop the
        // roar from being sent to the other machines.
        LeviathanAudio.Safe("the roar", () => self.Play(id, clip, head, worm.Label));
        LeviathanRuntime.Hooks.SendRoar(id, pick, head);
    }

    /// <summary>Called by a machine that isn't the host: plays the roar this worm just let out.</summary>
    internal static void FromHost(ulong id, int pick, Vector3 at)
    {
        // A machine that isn't the host checks the roar setting itself, so turning it off silences
        // only that machine.
        if (instance == null || !LeviathanTuning.RoarOn.Enabled) return;
        var clip = instance.Resolve(pick, LeviathanRuntime.Hooks.WormParts(id));
        var self = instance;
        if (clip != null) LeviathanAudio.Safe("the roar (from the host)", () => self.Play(id, clip, at, $"the worm {id} (from the host)"));
    }

    /// <summary>The roar this side plays: a variant worm's own if it has one; otherwise the vanilla clip out of the vanilla worm's <c>roarSFX</c>, then out of the game's loaded clips (the other of the two if that one is missing).</summary>
    private AudioClip Resolve(int pick, ILeviathanWormParts worm)
    {
        pick = Mathf.Clamp(pick, 0, 1);
        if (worm is {Exists: true, Variant: true, Roars: not null})
        {
            // A variant worm falls back to its other roar before the vanilla clips, so one missing
            // entry in its Roars array still gives it a roar of its own.
            var own = Own(worm.Roars, pick) ?? Own(worm.Roars, 1 - pick);
            if (own != null) return own;
        }
        // The search for the vanilla clips runs only once, after a worm has been found; while none
        // exists it is tried again on every roar.
        if (!searched) Find(worm is {Variant: false} ? worm : null);
        return clips[pick] ?? clips[1 - pick];
    }

    private static AudioClip Own(AudioClip[] roars, int i) => i < roars.Length && roars[i] != null ? roars[i] : null;

    private void Find(ILeviathanWormParts worm)
    {
        // A worm passed in is always non-variant; without one, it takes the first live vanilla
        // worm, then any worm the assets can give.
        worm   ??= LeviathanBrain.All.Select(x => x.Parts).FirstOrDefault(x => x.Exists && !x.Variant) ?? LeviathanRuntime.Assets.AnyWorm();
        if (worm == null) return;
        searched = true;
        model    = worm.CreatureVoice; // the source it copies (the worm's own voice)
        for (var i = 0; i < ClipNames.Length; i++)
        {
            var name = ClipNames[i];
            clips[i] = worm.Roars?.FirstOrDefault(c => c != null && c.name == name);
            if (clips[i] != null) LeviathanRuntime.Debug($"Leviathan roar: \"{name}\" found on the vanilla worm's roarSFX");
            else
            {
                // FindObjectsOfTypeAll also returns clips that aren't in any scene, so a clip that
                // is loaded but missing from roarSFX is still found.
                clips[i] = Resources.FindObjectsOfTypeAll<AudioClip>().FirstOrDefault(c => c != null && c.name == name);
                if (clips[i] != null) LeviathanRuntime.Debug($"Leviathan roar: \"{name}\" found among the game's loaded clips (not in the worm's roarSFX)");else LeviathanRuntime.Warning($"Leviathan roar: the vanilla clip {name} wasn't found; {(i == 0 ? ClipNames[1] : ClipNames[0])} is used instead (if it's there)");
            }
        }

        if (clips.All(c => c == null)) LeviathanRuntime.Warning("Leviathan roar: neither vanilla roar was found; no airborne roar");
    }

    private void Play(ulong id, AudioClip clip, Vector3 at, string who)
    {
        // One source per worm id; a destroyed source compares equal to null and is made again.
        if (!sources.TryGetValue(id, out var source) || source == null)
        {
            source             = Make();
            sources[id] = source;
        }

        // A roar already playing for this worm isn't cut off or restarted; the new one is dropped.
        if (source.isPlaying) return;

        source.transform.position = at;
        source.clip               = clip;
        // RoarVolume is in percent: 80 gives a volume of 0.8.
        source.volume             = LeviathanTuning.RoarVolume.Current / 100f;
        source.Play();
        LeviathanAudio.Played(source.clip, source, $"the roar ({who})");
        lastWhat = $"{who}: {clip.name}";
        lastAt   = Time.time;
        LeviathanRuntime.Debug($"Leviathan roar: {who} roars as it leaves the ground ({clip.name})");
    }

    /// <summary>A source made for the roar alone, set up like the worm's voice (its mixer group, roll-off, distances and spatialization) when that was found.</summary>
    private AudioSource Make()
    {
        var source = LeviathanAudio.Vanilla(WormSource.Voice, transform);
        source.playOnAwake  = false;
        source.loop         = false;
        source.spatialBlend = 1;
        if (model != null)
        {
            source.outputAudioMixerGroup = model.outputAudioMixerGroup;
            source.rolloffMode           = model.rolloffMode;
            // A custom roll-off is copied as a curve, since setting rolloffMode alone leaves the
            // source with its default curve.
            if (model.rolloffMode == AudioRolloffMode.Custom) source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, model.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
            source.minDistance        = model.minDistance;
            source.maxDistance        = model.maxDistance;
            source.spread             = model.spread;
            source.dopplerLevel       = model.dopplerLevel;
            source.spatialBlend       = model.spatialBlend;
        }
        else
        {
            // These fallback values are used only when the worm's voice wasn't found.
            source.rolloffMode  = AudioRolloffMode.Linear;
            source.minDistance  = 20;
            source.maxDistance  = 195;
            source.dopplerLevel = 0;
        }

        return source;
    }

    private void Update()
    {
        try
        {
            foreach (var (id, source) in sources)
            {
                if (source == null || !source.isPlaying) continue;
                var mine   = LeviathanBrain.WithId(id);
                // The host's own worm is followed directly; any other comes from the hooks, and
                // when that position is null the source stays where it last was.
                var center = mine != null ? (Vector3?) mine.At(mine.Head).Position : LeviathanRuntime.Hooks.WormPosition(id); // where its head is now
                if (center.HasValue) source.transform.position = center.Value;
            }
        }
        catch (Exception e)
        {
            // The exception is reported instead of rethrown, so the roar keeps following the head
            // on later frames.
            report(e);
        }
    }
}
