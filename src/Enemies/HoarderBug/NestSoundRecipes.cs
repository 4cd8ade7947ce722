using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BestiaryRedux.Enemies.HoarderBug;

/// <summary>
/// The nest's sound engine, kept free of anything that needs the running
/// game, so it is compiled and listened to without loading the plugin.
///
/// Every loop is built so that its end runs into its start. The engine fades and
/// restarts a clip, so a loop that does not join on itself is the first thing a
/// player hears.
/// </summary>
public static class NestSoundRecipes
{
    /// <summary>One decoded clip, kept as the file had it.</summary>
    public sealed class Source
    {
        public string Name = "";
        public float[] Data = Array.Empty<float>();
        public int Channels = 1;
        public int Rate = 44_100;

        /// <summary>
        /// Channels are averaged frame by frame, so a stereo clip of 1000 samples gives 500. A mono
        /// clip hands back its own array, not a copy, so callers must not write into it.
        /// </summary>
        public float[] Mono()
        {
            if (Channels <= 1) return Data;
            var frames = Data.Length / Channels;
            var mono = new float[frames];
            for (var i = 0; i < frames; i++)
            {
                var sum = 0f;
                for (var c = 0; c < Channels; c++) sum += Data[i * Channels + c];
                mono[i] = sum / Channels;
            }
            return mono;
        }
    }

    /// <summary>The clips a loop and a warning are built from. Missing names any that were not found.</summary>
    public sealed class Clips
    {
        public Source Fly;
        public Source Cry;
        public List<Source> Chitters = new();
        public List<Source> Walks = new();
        public List<Source> Screeches = new();

        public string Missing => string.Join(", ", new[]
        {
            Fly == null ? "Fly" : null,
            Chitters.Count == 0 ? "Chitter" : null,
            Walks.Count == 0 ? "BugWalk" : null,
            Screeches.Count == 0 ? "AngryScreech" : null,
            Cry == null ? "HoarderBugCry" : null,
        }.Where(x => x != null));
    }

    /// <summary>The clips a break is built from. Missing names any that were not found.</summary>
    public sealed class BreakClips
    {
        public Source HitDirt;
        public Source HiveDrop;
        public Source CrackEgg;
        public Source BreakWeb;
        public Source Cry;
        public List<Source> Crumbles = new();
        public List<Source> Screeches = new();

        public string Missing => string.Join(", ", new[]
        {
            HitDirt == null ? "HitDirt" : null,
            Crumbles.Count == 0 ? "RockCrumble1-5" : null,
            HiveDrop == null ? "BeeHiveDrop" : null,
            CrackEgg == null ? "CrackEgg" : null,
            BreakWeb == null ? "BreakWeb" : null,
            Screeches.Count == 0 ? "AngryScreech" : null,
            Cry == null ? "HoarderBugCry" : null,
        }.Where(x => x != null));
    }

    public const float Muffle = 550f;
    public const float LoopSeconds = 30f;
    public const float WarningRise = 1.5f;
    public const float CrumbleGain = 0.55f;
    public const float ThudCutoff = 180f;
    public const float ScreechAt = 0.35f;

    /// <summary>
    /// A nest on its own, or several at once, as one loop thirty seconds long.
    /// </summary>
    public static float[] One(Clips c, int rate, int seed) => Loop(c, rate, seed, many: false);
    public static float[] Many(Clips c, int rate, int seed) => Loop(c, rate, seed, many: true);

    private static float[] Loop(Clips c, int rate, int seed, bool many)
    {
        var rng = new System.Random(seed);
        // At 44100 Hz the loop is 1,323,000 frames, and the mix runs half a second (22050 frames)
        // longer so sounds that start near the end have somewhere to ring out.
        var frames = Mathf.RoundToInt(LoopSeconds * rate);
        var overlap = rate / 2;
        var mix = new float[frames + overlap];
        var events = new float[frames];

        // The wingbeat under everything: one voice for a nest on its own, three
        // a little apart in pitch and place for many, each swelling slowly.
        if (c.Fly != null)
        {
            var src = c.Fly.Mono();
            var voices = many ? new[] { 0.9f, 1f, 1.1f } : new[] { 1f };
            for (var v = 0; v < voices.Length; v++)
            {
                // Each voice starts reading the clip a further 0.37 of its length in, so the three
                // voices for many nests do not beat in step.
                var start = src.Length * (v * 0.37);
                var period = LoopSeconds / (3 + v);
                var level = many ? 0.30f : ScreechAt;
                for (var i = 0; i < mix.Length; i++)
                {
                    var t = (float)i / rate;
                    var swell = 0.85f + 0.15f * Mathf.Sin(Mathf.PI * 2 * t / period + v);
                    mix[i] += level * swell * Read(src, c.Fly.Rate, rate, start, i, voices[v], loop: true);
                }
            }
        }

        // Chitters at random intervals, closer together for many nests. They
        // may overlap, and wrap round the end of the loop.
        if (c.Chitters.Count > 0)
        {
            // Events are placed by time only. Add wraps them round the loop, so a chitter starting
            // just before thirty seconds finishes at the start.
            var t = (float)rng.NextDouble() * 2f;
            while (t < LoopSeconds)
            {
                var s = c.Chitters[rng.Next(c.Chitters.Count)];
                Add(events, frames, s, rate, t, pitch: 0.92f + 0.16f * (float)rng.NextDouble(), gain: many ? 0.5f : CrumbleGain);
                t += many ? 1f + 3f * (float)rng.NextDouble() : 3f + 5f * (float)rng.NextDouble();
            }
        }

        // A shuffle walks a few steps, pausing between them.
        if (c.Walks.Count > 0)
        {
            var t = 2f + 6f * (float)rng.NextDouble();
            while (t < LoopSeconds)
            {
                var steps = 2 + rng.Next(3);
                // Steps of one shuffle fall 0.32 s apart, two to four of them.
                for (var s = 0; s < steps; s++)
                    Add(events, frames, c.Walks[rng.Next(c.Walks.Count)], rate, t + s * 0.32f,
                        pitch: 0.9f + 0.2f * (float)rng.NextDouble(), gain: 0.22f);
                t += many ? 4f + 6f * (float)rng.NextDouble() : 7f + 9f * (float)rng.NextDouble();
            }
        }

        var loop = new float[frames];
        Array.Copy(mix, loop, frames);
        // The half second that ran past the end is faded into the first half second, its weight
        // falling from 1 to 0 as the loop's own start rises from 0 to 1, so the end joins the
        // start.
        for (var i = 0; i < overlap; i++)
        {
            var w = i / (float)overlap;
            loop[i] = loop[i] * w + mix[frames + i] * (1 - w);
        }
        // Chitters and steps already wrap round on their own, so they go in after the fade at full level.
        for (var i = 0; i < frames; i++) loop[i] += events[i];
        // The filter and echo are the looping kinds, so they keep the join made above.
        loop = LowPassLoop(LowPassLoop(loop, rate, Muffle), rate, Muffle);
        loop = Echo(loop, rate);
        return Normalize(loop, 0.8f);
    }

    /// <summary>
    /// The wingbeat rising and opening up for a second and a half, landing on
    /// the screech and the cry, with the silence after them trimmed off.
    /// </summary>
    public static float[] Warning(Clips c, int rate)
    {
        // The clip leaves three seconds after the rise for the screech and the cry; silence past
        // the last sound is trimmed below.
        var total = Mathf.CeilToInt((WarningRise + 3f) * rate);
        var mix = new float[total];

        if (c.Fly != null)
        {
            var src = c.Fly.Mono();
            for (var i = 0; i < total; i++)
            {
                var t = (float)i / rate;
                var gain = t < WarningRise
                    ? Mathf.Lerp(ScreechAt, 1f, t / WarningRise)
                    : Mathf.Max(0f, 1f - (t - WarningRise) / 0.8f);
                // Once the fade after the rise reaches zero, 0.8 s after it, the rest of the
                // wingbeat stays silent.
                if (gain <= 0f) break;
                mix[i] = gain * Read(src, c.Fly.Rate, rate, 0, i, 1f, true);
            }
            // The cutoff climbs exponentially from Muffle to 0.45 of the rate over the rise, so
            // the wingbeat opens up evenly to the ear.
            mix = Sweep(mix, rate, t => t < WarningRise
                ? Muffle * Mathf.Pow((rate * 0.45f) / Muffle, t / WarningRise)
                : rate * 0.45f);
        }

        var voice = (float[])mix.Clone();
        if (c.Screeches.Count > 0)
        {
            var screech = c.Screeches[0];
            // A wrap of -1 means no wrapping: anything past the end of the buffer is dropped.
            Add(voice, -1, screech, rate, WarningRise, 1f, 1f);
            Add(voice, -1, screech, rate, WarningRise + 0.3f, 0.9f, 0.8f);
        }
        if (c.Cry != null) Add(voice, -1, c.Cry, rate, WarningRise + 0.15f, 1f, 0.75f);

        var end = voice.Length - 1;
        while (end > rate && Mathf.Abs(voice[end]) < 0.0001f) end--;
        Array.Resize(ref voice, end + 1);
        return Normalize(voice, 0.95f);
    }

    /// <summary>
    /// A nest breaking: a thud with a muffled low copy under it, crumbles, the
    /// hive dropping, an egg cracking twice and the web tearing, all given a
    /// short echo. With bugs inside, the screech and the cry follow.
    /// </summary>
    public static float[] Break(BreakClips c, int rate, int seed, bool bugsInside)
    {
        var rng = new System.Random(seed);
        var mix = new float[Mathf.CeilToInt(4f * rate)];

        if (c.HitDirt != null)
        {
            Add(mix, -1, c.HitDirt, rate, 0f, 0.7f, 0.9f);
            var thud = new float[mix.Length];
            Add(thud, -1, c.HitDirt, rate, 0f, 0.5f, 1.8f);
            // Run twice over a copy pitched down to half speed at double gain, this leaves only
            // the low end of the hit, added under the plain one.
            thud = LowPass(LowPass(thud, rate, ThudCutoff), rate, ThudCutoff);
            for (var i = 0; i < mix.Length; i++) mix[i] += thud[i];
        }

        // Up to three crumbles are drawn in a random order; with fewer than three, they are reused
        // in turn.
        var crumbles = c.Crumbles.OrderBy(_ => rng.Next()).Take(CrumbleTimes.Length).ToList();
        for (var i = 0; i < CrumbleTimes.Length && crumbles.Count > 0; i++)
            Add(mix, -1, crumbles[i % crumbles.Count], rate, CrumbleTimes[i],
                pitch: 0.85f + 0.2f * (float)rng.NextDouble(), gain: CrumbleGain);

        if (c.HiveDrop != null) Add(mix, -1, c.HiveDrop, rate, 0.01f, 0.8f, 0.66f);
        if (c.CrackEgg != null)
        {
            Add(mix, -1, c.CrackEgg, rate, 0.05f, 0.75f, CrumbleGain);
            Add(mix, -1, c.CrackEgg, rate, 0.37f, 0.9f, 0.3025f);
        }
        if (c.BreakWeb != null) Add(mix, -1, c.BreakWeb, rate, 0.17f, 0.85f, 0.3575f);

        // The echo goes on before the screech and cry, so only the breaking sounds get it.
        mix = Echo(mix, rate, BreakEcho, loop: false);

        if (bugsInside && c.Screeches.Count > 0)
        {
            Add(mix, -1, c.Screeches[0], rate, ScreechAt, 1f, 0.9f);
            if (c.Cry != null) Add(mix, -1, c.Cry, rate, 0.5f, 1f, 0.7f);
            Add(mix, -1, c.Screeches[0], rate, 0.65f, 0.9f, 0.75f);
        }

        var end = mix.Length - 1;
        while (end > rate / 2 && Mathf.Abs(mix[end]) < 0.0001f) end--;
        Array.Resize(ref mix, end + 1);
        return Normalize(mix, 0.95f);
    }

    private static float Read(float[] data, int fromRate, int toRate, double offset, int f, float pitch, bool loop)
    {
        if (data.Length == 0) return 0;
        // A pitch of 2 reads the clip twice as fast; the ratio of rates converts a frame of the
        // output into a position in the source.
        var pos = offset + (double)(f * pitch * fromRate) / toRate;
        // Without looping, the last sample is treated as the end so the interpolation never reads
        // past it.
        if (loop) pos %= data.Length;
        else if (pos >= data.Length - 1) return 0;
        var i = (int)pos;
        var frac = (float)(pos - i);
        return Mathf.Lerp(data[i], data[(i + 1) % data.Length], frac);
    }

    private static void Add(float[] mix, int wrap, Source s, int rate, float t, float pitch, float gain)
    {
        var d = s.Mono();
        var start = Mathf.RoundToInt(t * rate);
        // The number of output frames the clip lasts at this pitch and rate, so Read is never
        // asked past its end.
        var frames = (int)((d.Length - 1) * (double)rate / (s.Rate * (double)pitch));
        for (var i = 0; i < frames; i++)
        {
            var at = start + i;
            // With a wrap, writes past the end of the loop land back at its start.
            if (wrap > 0) at %= wrap;
            if (at < 0 || at >= mix.Length) continue;
            mix[at] += gain * Read(d, s.Rate, rate, 0, i, pitch, loop: false);
        }
    }

    /// <summary>
    /// The same low-pass run over the loop twice, keeping only the second pass,
    /// so its start is filtered as if it followed its end and the join does not
    /// click.
    /// </summary>
    public static float[] LowPassLoop(float[] data, int rate, float cutoff)
    {
        var (a0, a1, a2, b1, b2) = LowPassCoefficients(rate, cutoff);
        var output = new float[data.Length];
        var x1 = 0f; var x2 = 0f; var y1 = 0f; var y2 = 0f;
        // The filter state carries over from the first pass into the second, so the start of the
        // output is filtered as if the end had just played.
        for (var pass = 0; pass < 2; pass++)
        {
            for (var i = 0; i < data.Length; i++)
            {
                var x = data[i];
                var y = a0 * x + a1 * x1 + a2 * x2 - b1 * y1 - b2 * y2;
                x2 = x1; x1 = x; y2 = y1; y1 = y;
                if (pass == 1) output[i] = y;
            }
        }
        return output;
    }

    private static float[] Sweep(float[] data, int rate, Func<float, float> cutoff)
    {
        var output = new float[data.Length];
        var x1 = 0f; var x2 = 0f; var y1 = 0f; var y2 = 0f;
        var z1 = 0f; var z2 = 0f; var w1 = 0f; var w2 = 0f;
        var c = (a0: 0f, a1: 0f, a2: 0f, b1: 0f, b2: 0f);
        for (var i = 0; i < data.Length; i++)
        {
            // Coefficients are worked out again every 32 samples, so the cutoff follows the curve
            // without computing them for every sample.
            if (i % 32 == 0) c = LowPassCoefficients(rate, cutoff(i / (float)rate));
            var x = data[i];
            var y = c.a0 * x + c.a1 * x1 + c.a2 * x2 - c.b1 * y1 - c.b2 * y2;
            x2 = x1; x1 = x; y2 = y1; y1 = y;
            // A second stage over the first stage's output makes the slope steeper.
            var z = c.a0 * y + c.a1 * z1 + c.a2 * z2 - c.b1 * w1 - c.b2 * w2;
            z2 = z1; z1 = y; w2 = w1; w1 = z;
            output[i] = z;
        }
        return output;
    }

    private static (float, float, float, float, float) LowPassCoefficients(int rate, float cutoff)
    {
        // The cutoff is held below 0.45 of the rate, under the Nyquist limit, where the
        // coefficients would stop being stable.
        var w = 2 * Mathf.PI * Mathf.Min(cutoff, rate * 0.45f) / rate;
        var alpha = Mathf.Sin(w) / 1.4142f; // Butterworth Q
        var cos = Mathf.Cos(w);
        var norm = 1 + alpha;
        return ((1 - cos) / 2 / norm, (1 - cos) / norm, (1 - cos) / 2 / norm, -2 * cos / norm, (1 - alpha) / norm);
    }

    private static float[] LowPass(float[] data, int rate, float cutoff)
    {
        var (a0, a1, a2, b1, b2) = LowPassCoefficients(rate, cutoff);
        var output = new float[data.Length];
        var x1 = 0f; var x2 = 0f; var y1 = 0f; var y2 = 0f;
        for (var i = 0; i < data.Length; i++)
        {
            var x = data[i];
            var y = a0 * x + a1 * x1 + a2 * x2 - b1 * y1 - b2 * y2;
            x2 = x1; x1 = x; y2 = y1; y1 = y;
            output[i] = y;
        }
        return output;
    }

    /// <summary>When the crumbles land in a break, in seconds.</summary>
    private static readonly float[] CrumbleTimes = { 0.03f, 0.30f, 0.60f };

    /// <summary>Short reflections added to a break, none of them fed back.</summary>
    private static readonly (float delay, float gain)[] BreakEcho =
    {
        (0.019f, 0.25f), (0.031f, 0.25f), (0.047f, 0.25f), // early reflections
        (0.071f, 0.25f),          // the tail
    };

    private static float[] Echo(float[] data, int rate)
        => Echo(data, rate, new[] { (0.013f, ScreechAt), (0.027f, 0.18f), (0.041f, 0.08f) }, loop: true);

    private static float[] Echo(float[] data, int rate, (float delay, float gain)[] taps, bool loop)
    {
        var output = (float[])data.Clone();
        foreach (var (d, gain) in taps)
        {
            var offset = Mathf.RoundToInt(d * rate);
            for (var i = 0; i < data.Length; i++)
            {
                var from = i - offset;
                // On a loop, the reflection of the start is taken from the end; without one,
                // samples before the start add nothing.
                if (loop) from = ((from % data.Length) + data.Length) % data.Length;
                else if (from < 0) continue;
                output[i] += gain * data[from];
            }
        }
        return output;
    }

    /// <summary>
    /// Scales so the loudest sample sits at the given peak. Silence is left as
    /// it is.
    /// </summary>
    private static float[] Normalize(float[] data, float peak)
    {
        var level = 0f;
        foreach (var x in data) level = Mathf.Max(level, Mathf.Abs(x));
        // Silence is returned as it is, which avoids dividing by a level near zero.
        if (level < 0.000001f) return data;
        var scale = peak / level;
        for (var i = 0; i < data.Length; i++) data[i] *= scale;
        return data;
    }

    /// <summary>
    /// How far the last sample is from the first, against the loudest anything
    /// gets. Near zero means it wraps round without a click.
    /// </summary>
    public static float SeamJump(float[] loop)
    {
        if (loop.Length < 2) return 0;
        var peak = loop.Max(Mathf.Abs);
        var jump = Mathf.Abs(loop[0] - loop[loop.Length - 1]);
        return peak > 0 ? jump / peak : 0;
    }
}
