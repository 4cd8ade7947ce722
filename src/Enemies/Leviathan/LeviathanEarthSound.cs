/*
 * Drives one looping 3D audio source from per-frame samples of every worm's body. Each Update runs
 * Tick inside a try block. Tick asks Nearest for the closest buried part, eases volume, surface
 * and activity toward new targets, and builds the source and filter through Make the first time
 * volume rises above zero. Make runs at most once per component, so a missing clip keeps the sound
 * off. Any exception stops playback and goes to the callback from Init, which must therefore be
 * set before the first frame.
 */
using System;
using System.Linq;
using UnityEngine;

namespace BestiaryRedux.Enemies.Leviathan
{
    /// <summary>
    /// A rumbling earth loop played while the local player is outside and a
    /// worm is underground nearby. Volume follows the distance to the nearest
    /// buried part of the body, the low-pass cutoff opens as that part nears
    /// the surface, and level and pitch follow how much of the body is busy
    /// close to the player.
    /// </summary>
    internal sealed class LeviathanEarthSound : MonoBehaviour
    {
        /// <summary>
        /// Metres between body samples in Nearest; a 60 m body is sampled at 0, 4, … 60, sixteen
        /// points.
        /// </summary>
        private const float SampleStep = 4f;
        /// <summary>
        /// Volume change per second, so silence to full takes half a second.
        /// </summary>
        private const float VolumeEase = 2f;
        private const float ActivityEase = 1.5f;
        private const float BusyWithin = 30f;
        /// <summary>
        /// Busy metres needed for a full busy share, six samples of SampleStep.
        /// </summary>
        private const float BusyMetres = 24f;
        /// <summary>
        /// Worm speed at which the speed factor of the busy share reaches its top of 1.
        /// </summary>
        private const float BusySpeed = 40f;
        private const float Open = 22000f;

        /// <summary>
        /// Reports "off", "silent" or a missing loop, or when debugging, live levels.
        /// </summary>
        internal static string Status { get; private set; } = "off";

        internal const string LoopName = "BestiaryRedux_EarthquakeLoop";

        /// <summary>
        /// Set by Init; Update calls it on every caught exception.
        /// </summary>
        private Action<Exception> report;
        private AudioSource source;
        private AudioLowPassFilter filter;
        /// <summary>
        /// Eased values in the 0 to 1 range, moved a little each frame toward Tick's targets.
        /// </summary>
        private float volume;
        private float surface;
        private float activity;
        /// <summary>
        /// Set once Make has run, found clip or not.
        /// </summary>
        private bool searched;

        internal void Init(Action<Exception> onError)
        {
            report = onError;
        }

        private void Update()
        {
            try
            {
                Tick();
            }
            catch (Exception error)
            {
                // Zeroing the volume makes the sound ease back in from silence once ticks succeed
                // again.
                volume = 0f;
                if (source != null && source.isPlaying) source.Stop();
                report(error);
            }
        }

        private void Tick()
        {
            float within = LeviathanTuning.EarthMax.Current;
            // Keeps full at least half a metre below within so the fade span stays positive;
            // within 40 and full 60 gives full 39.5.
            float full = Mathf.Min(LeviathanTuning.EarthFull.Current, within - 0.5f);

            float target = 0f;
            float surfaceTarget = 0f;
            float busy = 0f;
            bool found = false;
            Vector3 at = Vector3.zero;

            ILeviathanPlayer local = LeviathanRuntime.World.LocalPlayer;
            if (LeviathanTuning.EarthOn.Enabled
                && LeviathanBrain.All.Count > 0
                && local != null
                && local.Controlled
                && !local.Dead
                && !local.InsideFactory)
            {
                // Distances are measured from a point 0.9 m above the player's position.
                float nearest = Nearest(local.Position + Vector3.up * 0.9f, within, out at, out surfaceTarget, out busy);
                // Nearest returns float.MaxValue when no buried part lies within range, so nothing
                // counts as found.
                found = nearest < float.MaxValue;
                // With within 40 and full 10, a gap of 25 is halfway, and SmoothStep of 0.5 is
                // 0.5, giving target 0.5.
                target = nearest >= within
                    ? 0f
                    : nearest <= full
                        ? 1f
                        : 1f - Mathf.SmoothStep(0f, 1f, (nearest - full) / (within - full));
            }

            volume = Mathf.MoveTowards(volume, target, VolumeEase * Time.deltaTime);
            // Surface is only steered while a part is found, so it holds its last value as the
            // sound fades out.
            if (found)
            {
                surface = Mathf.MoveTowards(
                    surface,
                    surfaceTarget,
                    LeviathanTuning.EarthOpenSpeed.Current * Time.deltaTime);
            }
            activity = Mathf.MoveTowards(activity, busy, ActivityEase * Time.deltaTime);

            // The source is built lazily, only once some worm is close enough to be heard.
            if (!searched && volume > 0f) Make();

            if (source == null || filter == null)
            {
                Status = volume <= 0f
                    ? LeviathanTuning.EarthOn.Enabled ? "silent" : "off"
                    : "no loop in our bundle";
                return;
            }
            if (volume <= 0f)
            {
                if (source.isPlaying) source.Stop();
                Status = LeviathanTuning.EarthOn.Enabled ? "silent" : "off";
                return;
            }

            // The cutoff runs from the configured value up to 22 kHz through
            // a power of the surface value, so each step is a fixed pitch
            // interval rather than a fixed count of hertz.
            float low = Mathf.Clamp(LeviathanTuning.EarthCutoff.Current, 20f, Open);
            // With a cutoff of 500 Hz, Open / low is 44, so surface 0.5 gives 500 × √44, about
            // 3317 Hz.
            filter.cutoffFrequency = low * Mathf.Pow(Open / low, surface);
            float presence = Mathf.Lerp(LeviathanTuning.EarthUnderVolume.Current / 100f, 1f, surface);
            // Activity lifts the level from 85 % of its value when idle to 100 % when fully busy.
            source.volume = volume * presence * (0.85f + 0.15f * activity) * LeviathanTuning.EarthVolume.Current / 100f;
            // Pitch is centred at activity 0.5; a follow of 0.2 gives 0.9 when idle and 1.1 when
            // fully busy.
            source.pitch = 1f + LeviathanTuning.EarthPitchFollow.Current * (activity - 0.5f);
            if (found) source.transform.position = at;

            if (!source.isPlaying)
            {
                // Each start begins at a random point at least half a second before the clip's
                // end, or at 0 for shorter clips.
                source.time = UnityEngine.Random.Range(
                    0f,
                    Mathf.Max(0f, source.clip.length - 0.5f));
                source.Play();
                LeviathanAudio.Played(source.clip, source, "the earth sound");
            }

            if (LeviathanRuntime.Debugging)
            {
                Status = string.Format(
                    "{0:0} %, surface {1:0} % (cutoff {2:0} Hz), grazing busy {3:0} %",
                    volume * 100f,
                    surface * 100f,
                    filter.cutoffFrequency,
                    activity * 100f);
            }
        }

        // Samples each worm's body every SampleStep metres from the head
        // back. Parts standing clear of the ground are skipped; of the rest
        // the nearest within range gives the distance, position and surface
        // value, and the parts near the surface within BusyWithin add to the
        // busy share, scaled by the worm's speed.
        internal static float Nearest(
            Vector3 from,
            float within,
            out Vector3 at,
            out float surface,
            out float busy)
        {
            float best = float.MaxValue;
            at = from;
            surface = 0f;
            busy = 0f;

            foreach (LeviathanBrain worm in LeviathanBrain.All)
            {
                // A worm whose head is farther than its whole body plus radius plus the larger
                // range cannot have any part in range, so it is skipped.
                float reach = worm.Body.Length + worm.Radius
                    + Mathf.Max(within, BusyWithin);
                if (Vector3.Distance(
                        from,
                        worm.At(worm.Head).Position) > reach)
                {
                    continue;
                }

                float busyMetres = 0f;

                for (float along = 0f;
                    along <= worm.Body.Length;
                    along += SampleStep)
                {
                    // Positions along the body count backward from the head value.
                    float point = worm.Head - along;
                    Vector3 body;
                    float rise = worm.Rise(point, out body);
                    if (rise > worm.Radius)
                    {
                        continue;
                    }

                    Vector3 centre = worm.At(point).Position;
                    float gap = Mathf.Max(
                        0f,
                        Vector3.Distance(from, centre) - worm.Radius);
                    // Only parts whose rise lies within one radius of the ground count as busy.
                    if (rise > -worm.Radius && gap < BusyWithin)
                    {
                        busyMetres += SampleStep;
                    }
                    if (gap < best && gap < within)
                    {
                        best = gap;
                        at = centre;
                        // Rise of −2R maps to 0 and −R or higher to 1; with R = 3 and rise −4.5
                        // this gives (−4.5 + 6) / 3 = 0.5.
                        surface = Mathf.Clamp01((rise + 2f * worm.Radius) / worm.Radius);
                    }
                }

                // The busiest worm sets the share; 16 busy metres at speed 20 gives 16/24 × (0.4 +
                // 0.3) ≈ 0.47.
                busy = Mathf.Max(
                    busy,
                    Mathf.Clamp01(busyMetres / BusyMetres)
                        * (0.4f + 0.6f * Mathf.Clamp01(worm.Speed / BusySpeed)));
            }
            return best;
        }

        private void Make()
        {
            // Set first so a missing clip is looked for only once, not every frame.
            searched = true;
            AudioClip clip = LeviathanRuntime.Assets.BundleAsset<AudioClip>(LoopName);
            if (clip == null)
            {
                LeviathanRuntime.Warning(
                    "Leviathan earth sound: the loop " + LoopName
                    + " isn't in our bundle; no earth sound");
                return;
            }

            AudioSource made = LeviathanAudio.Own("EarthSound", transform);
            GameObject owner = made.gameObject;

            made.clip = clip;
            made.loop = true;
            made.playOnAwake = false;
            made.spatialBlend = 1f;
            made.dopplerLevel = 0f;
            made.rolloffMode = AudioRolloffMode.Custom;
            // A flat rolloff curve stops distance from lowering the level, since Tick already sets
            // volume from the gap.
            made.SetCustomCurve(AudioSourceCurveType.CustomRolloff, AnimationCurve.Constant(0f, 1f, 1f));
            made.minDistance = 1f;
            made.maxDistance = 500f;

            // Route through the mixer group of a living worm's creature
            // sounds, falling back to any worm the assets know of.
            AudioSource creatureSfx = LeviathanBrain.All
                .Select(w => w.Parts)
                .FirstOrDefault(x => x.Exists)?.CreatureSFX;
            if (creatureSfx is null) creatureSfx = LeviathanRuntime.Assets.AnyWorm()?.CreatureSFX;
            if (creatureSfx != null) made.outputAudioMixerGroup = creatureSfx.outputAudioMixerGroup;

            // The filter sits on the source's own GameObject, so it acts on that source's output.
            filter = owner.AddComponent<AudioLowPassFilter>();
            filter.cutoffFrequency = LeviathanTuning.EarthCutoff.Current;

            // Tick treats the sound as ready only when both source and filter are set.
            source = made;

            LeviathanRuntime.Debug(
                "Leviathan earth sound: the loop " + clip.name + " ("
                + clip.length.ToString("0.0") + " s, " + clip.channels + " channel(s), "
                + clip.frequency + " Hz) from our bundle, mixer group "
                + (made.outputAudioMixerGroup != null ? made.outputAudioMixerGroup.name : "none"));
        }
    }
}
