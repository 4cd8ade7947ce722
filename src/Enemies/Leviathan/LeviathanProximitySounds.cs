using System;
using System.Linq;
using UnityEngine;

namespace BestiaryRedux.Enemies.Leviathan;

/// <summary>
/// What only the local player hears of a worm near them, from the body segment nearest them: the vanilla worm's
/// Burrowing Rumble Loud 1 as a loop fading in from "Rumble max distance" to full at "Rumble full-volume distance"
/// ("Rumble loop on"), and its Burrowing Growl 1 when the body's skin comes within "Growl distance", then now and
/// then while it stays that near ("Growl on"). Both play with "Leviathan sounds" off.
/// </summary>
internal sealed class LeviathanProximitySounds : MonoBehaviour
{
    private const float SegmentStep = 4f;
    private const string RumbleName = "BurrowingRumbleLoud1";
    private const string GrowlName = "BurrowingGrowl1";

    private Action<Exception> report = _ => { };
    private AudioSource rumble;
    private AudioSource growl;
    private bool near;
    private float nextGrowl;

    internal void Init(Action<Exception> onError) => report = onError;

    private void Update()
    {
        try
        {
            Tick();
        }
        catch (Exception e)
        {
            if (rumble != null && rumble.isPlaying) rumble.Stop();
            report(e);
        }
    }

    private void Tick()
    {
        var gap = float.MaxValue;
        var at = Vector3.zero;
        LeviathanBrain worm = null;
        var local = LeviathanRuntime.World.LocalPlayer;
        if (local != null && local.Controlled && !local.Dead && !local.InsideFactory)
            gap = Nearest(local.Position + Vector3.up * 0.9f, out at, out worm);
        Rumble(gap, at, worm);
        Growl(gap, at, worm);
    }

    /// <summary>The gap from the point to the skin of the nearest body segment of any worm (its segments every
    /// 4 m from the head back), and where that segment is.</summary>
    internal static float Nearest(Vector3 from, out Vector3 at, out LeviathanBrain worm)
    {
        var best = float.MaxValue;
        at = from;
        worm = null;
        foreach (var brain in LeviathanBrain.All)
        {
            if (brain.HandedBack || brain.Body == null) continue;
            for (var along = 0f; along <= brain.Body.Length; along += SegmentStep)
            {
                var centre = brain.At(brain.Head - along).Position;
                var gap = Mathf.Max(0f, Vector3.Distance(from, centre) - brain.Radius);
                if (gap >= best) continue;
                best = gap;
                at = centre;
                worm = brain;
            }
        }
        return best;
    }

    private void Rumble(float gap, Vector3 at, LeviathanBrain worm)
    {
        var max = LeviathanTuning.RumbleMax.Current;
        // Full kept at least half a metre inside the max, so the fade has room whichever way they are set.
        var full = Mathf.Min(LeviathanTuning.RumbleFull.Current, max - 0.5f);
        var level = !LeviathanTuning.RumbleOn.Enabled || worm == null || gap >= max ? 0f
            : gap <= full ? 1f
            : 1f - Mathf.SmoothStep(0f, 1f, (gap - full) / (max - full));
        if (level <= 0f)
        {
            if (rumble != null && rumble.isPlaying) rumble.Stop();
            return;
        }
        var clip = Clip(worm.Parts, RumbleName, 0);
        if (clip == null) return;
        if (rumble == null)
        {
            rumble = LeviathanAudio.Own("ProximityRumble", transform);
            rumble.loop = true;
        }
        rumble.transform.position = at;
        rumble.volume = level * LeviathanTuning.RumbleVolume.Current / 100f;
        if (rumble.isPlaying && rumble.clip == clip) return;
        rumble.clip = clip;
        rumble.Play();
        LeviathanAudio.Played(clip, rumble, "the proximity rumble");
    }

    private void Growl(float gap, Vector3 at, LeviathanBrain worm)
    {
        var now = LeviathanBrain.Now;
        var close = LeviathanTuning.GrowlOn.Enabled && worm != null && gap < LeviathanTuning.GrowlDistance.Current;
        var came = close && !near;
        near = close;
        if (!close || !came && now < nextGrowl) return;
        var min = LeviathanTuning.GrowlMin.Current;
        nextGrowl = now + UnityEngine.Random.Range(min, Mathf.Max(min, LeviathanTuning.GrowlMax.Current));
        var clip = Clip(worm.Parts, GrowlName, 1);
        if (clip == null) return;
        if (growl == null) growl = LeviathanAudio.Own("ProximityGrowl", transform);
        growl.transform.position = at;
        var low = LeviathanTuning.GrowlPitchMin.Current;
        growl.pitch = UnityEngine.Random.Range(low, Mathf.Max(low, LeviathanTuning.GrowlPitchMax.Current));
        growl.PlayOneShot(clip, LeviathanTuning.GrowlVolume.Current / 100f);
        LeviathanAudio.Played(clip, growl, "the proximity growl");
    }

    /// <summary>The worm's ground-rumble clip by name, else the one in the given slot.</summary>
    private static AudioClip Clip(ILeviathanWormParts parts, string name, int slot)
    {
        var list = parts?.GroundRumble;
        if (list == null) return null;
        return list.FirstOrDefault(c => c != null && c.name == name) ?? (slot < list.Length ? list[slot] : null);
    }

    private void OnDisable()
    {
        if (rumble != null && rumble.isPlaying) rumble.Stop();
        near = false;
    }
}
