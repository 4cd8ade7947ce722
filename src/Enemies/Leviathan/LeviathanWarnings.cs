/*
 * Plays positional warning sounds for the worm's attacks and a rumble while it approaches,
 * building several of them by filtering, re-pitching and mixing the worm's own clips. On the host,
 * Host runs a cue locally and relays it; on clients, FromHost runs the relayed cue, and both go
 * through Run. Run picks clips with Find, bakes processed clips (cached per level in made), and
 * stores a Cue of Layers, each with its own AudioSource. Update then ticks every rumble and cue
 * once a frame: it moves sources to the worm's head or a fixed spot, applies ramps and fades, and
 * destroys the sources once they finish. The static entry points work through the single instance
 * set by Init, and a level change or OnDestroy drops the baked clips and the once-only log keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Audio;

namespace BestiaryRedux.Enemies.Leviathan;

/// Audible warnings for the worm's attacks (leap B, charge A, from below A) and its approach rumble,
/// made from the worm's own clips: found by name, with a fallback to the clip in the expected slot of
/// the same array. The host plays each cue and relays it to the clients.
internal sealed class LeviathanWarnings : MonoBehaviour
{
    /// <summary>
    /// The component the static entry points use. OnDestroy clears it only while it still points at
    /// this component, so destroying an older one doesn't unset a newer one.
    /// </summary>
    private static LeviathanWarnings instance;

    /// <summary>
    /// One sound within a cue. Baked clips name their source through Own; otherwise Role picks a
    /// vanilla source. Start and End are Time.time values, and FadeFrom of -1 means no fade has
    /// begun. RampFrom and RampTo of 0 mean the volume ramp spans Start to End.
    /// </summary>
    private sealed class Layer
    {
        public AudioClip Clip;
        public string Own;
        public WormSource Role;
        public float Start, End;
        public float Volume = 1f, Pitch = 1f;
        public bool Loop, Started, Cancelled;
        public float VolumeFrom = 1f, VolumeTo = 1f;
        public float FadeFrom = -1f;
        public float RampFrom, RampTo;
        public float StartedAt;
        public AudioSource Source;
    }

    /// <summary>
    /// One played warning. Id is the worm's network id, and Spot is its position when it doesn't
    /// follow the head or when the head can't be located.
    /// </summary>
    private sealed class Cue
    {
        public ulong Id;
        public WarningCue Kind;
        public Vector3 Spot;
        public bool FollowHead;
        public readonly List<Layer> Layers = new();
    }

    /// <summary>
    /// One looping sequence of rumble clips. NextAt is the earliest time the next clip may start,
    /// and Last is the previous pick, with -1 meaning no pick is excluded yet.
    /// </summary>
    private sealed class Chain
    {
        public AudioSource Source;
        public float NextAt;
        public int Last = -1;
    }

    /// <summary>
    /// The approach rumble for one worm. Far stays null when the far chain was off when the rumble
    /// started, and Worm is the last fallback for finding clips.
    /// </summary>
    private sealed class Rumble
    {
        public ulong Id;
        public Chain Near;
        public Chain Far;
        public ILeviathanWormParts Worm;
        public float FadeFrom = -1f;
    }

    /// <summary>
    /// The cache is keyed by a source clip's instance id (or a combination of two ids) plus a name.
    /// failed holds keys whose samples couldn't be read, and logged holds messages already written.
    /// Forget clears all three on a level change.
    /// </summary>
    private readonly Dictionary<(int, string), AudioClip> made = new();
    private readonly HashSet<(int, string)> failed = new();
    private readonly HashSet<string> logged = new();
    private readonly List<Cue> cues = new();
    private readonly List<Rumble> rumbles = new();
    private System.Action<Exception> report;
    private string level;

    /// <summary>
    /// The most random silence added after each rumble clip before the next one may start.
    /// </summary>
    private const float RumbleGap = 0.5f;

    /// <summary>
    /// Feed LastWarning. Log keeps only the latest 32 entries, and the oldest is dropped first.
    /// </summary>
    private static string lastWhat = "";
    private static float lastAt = -1f;
    internal static readonly List<string> Log = new();

    /// How long a cue takes to fade out, at least 0.05 s.
    private static float FadeOut => Mathf.Max(0.05f, LeviathanTuning.SoundFadeOut.Current);

    /// <summary>
    /// Gives "none yet" until the first cue, else the entry and its age in whole seconds, for
    /// example "…, 12 s ago".
    /// </summary>
    internal static string LastWarning => lastAt < 0
        ? "none yet"
        : $"{lastWhat}, {Time.time - lastAt:0} s ago";
    /// <summary>
    /// Counts the cues that produced sound plus the rumble start and stop notes.
    /// </summary>
    internal static int Played { get; private set; }

    /// <summary>
    /// Must run before the static entry points do anything. The callback receives exceptions thrown
    /// while Update ticks the cues.
    /// </summary>
    internal void Init(System.Action<Exception> onError)
    {
        report = onError;
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
        Forget();
    }

    /// On the host: play the cue here and relay it to the clients.
    internal static void Host(LeviathanBrain worm, WarningCue cue, float seconds, Vector3 at)
    {
        // Without a component or off the message host, nothing plays and nothing is relayed.
        if (instance == null) return;
        if (!LeviathanRuntime.Hooks.IsMessageHost) return;

        // The id is read before the lambda so that the local cue and the relay use the same key.
        ulong id = worm.Host.NetworkId;
        var warnings = instance;
        LeviathanAudio.Safe(string.Format("the attack warning ({0})", cue),
            () => warnings.Run(id, cue, seconds, at, worm.Parts, worm.Label));
        // The same duration and position go to the clients, so each client counts the window from
        // its own clock.
        LeviathanRuntime.Hooks.SendWarning(id, (int)cue, seconds, at);
    }

    /// On a client: a cue relayed by the host. Cues outside the known range are ignored.
    internal static void FromHost(ulong id, int cue, float seconds, Vector3 at)
    {
        // A cue number outside 0 to 9 can't be cast to a known WarningCue, so it is dropped
        // together with calls made before Init.
        if (instance == null || cue < 0 || cue > 9) return;

        var warnings = instance;
        LeviathanAudio.Safe(string.Format("the attack warning ({0}, from the host)", (WarningCue)cue),
            () => warnings.Run(id, (WarningCue)cue, seconds, at,
                // The host gave the cue's position; the clips come from the worm in this world.
                LeviathanRuntime.Hooks.WormParts(id),
                string.Format("the worm {0} (from the host)", id)));
    }

    /// <summary>
    /// Per-attack on/off switches. Kinds that aren't listed fall to true; Stop and the approach
    /// kinds are handled in Run before this check.
    /// </summary>
    private static bool On(WarningCue cue) => cue switch
    {
        WarningCue.LeapWarn or WarningCue.LeapTiming or WarningCue.LeapOut => LeviathanTuning.LeapBOn.Enabled,
        WarningCue.ChargeRise or WarningCue.ChargeOut => LeviathanTuning.ChargeAOn.Enabled,
        WarningCue.BelowWarn or WarningCue.BelowOut => LeviathanTuning.BelowAOn.Enabled,
        _ => true
    };

    /// <summary>
    /// Turns the tuning percentage into a factor, so 80 becomes 0.8. Below cues and any unlisted
    /// kind use the from-below volume.
    /// </summary>
    private static float Volume(WarningCue cue) => (cue switch
    {
        WarningCue.LeapWarn or WarningCue.LeapTiming or WarningCue.LeapOut => LeviathanTuning.LeapBVolume.Current,
        WarningCue.ChargeRise or WarningCue.ChargeOut => LeviathanTuning.ChargeAVolume.Current,
        _ => LeviathanTuning.BelowAVolume.Current
    }) / 100f;

    private void Run(ulong id, WarningCue kind, float seconds, Vector3 at, ILeviathanWormParts worm, string who)
    {
        // Runs first so that clips baked on an earlier level are destroyed rather than reused.
        NewLevel();

        if (kind == WarningCue.Stop)
        {
            // Stops every stored cue of this worm: layers end now and fade, and layers that
            // haven't started are cancelled.
            foreach (var c in cues.Where(c => c.Id == id)) End(c, Time.time);
            return;
        }

        if (kind is WarningCue.ApproachStart or WarningCue.ApproachStop)
        {
            Approach(id, kind == WarningCue.ApproachStart, worm, who);
            return;
        }

        // A disabled attack returns before any clip lookup or baking.
        if (!On(kind)) return;

        // Without the worm itself, any live worm (or the loaded worm asset) gives the clips.
        worm ??= LeviathanBrain.All.Select(w => w.Parts).FirstOrDefault(x => x.Exists)
                 ?? LeviathanRuntime.Assets.AnyWorm();
        if (worm == null) return;

        float now = Time.time;
        // The window lasts at least 0.05 s, so seconds of 0 still ends at now + 0.05.
        float end = now + Mathf.Max(0.05f, seconds);

        // The warning this cue can extend or cut short: the same worm's latest warning.
        var previous = cues.LastOrDefault(c => c.Id == id &&
            c.Kind is WarningCue.LeapWarn or WarningCue.ChargeRise or WarningCue.BelowWarn);

        // Only the from-below cues stay at the given spot; every other cue moves with the head
        // each frame.
        var cue = new Cue { Id = id, Kind = kind, Spot = at, FollowHead = kind != WarningCue.BelowWarn && kind != WarningCue.BelowOut };
        string what;
        // Leap B: a far-sounding copy of BurrowingRumble1 as a looping bed until the break-out.
        if (kind == WarningCue.LeapWarn)
        {
            var source = Find(worm, "BurrowingRumble1", w => w.AmbientRumble, 0, "ambientRumbleSFX");
            // The random phase is used only when Baked actually builds the clip. After that the
            // cached bed, and its phase, is reused until the level changes. The defaults of 1
            // channel and 44100 apply only when source is null, and then nothing is baked.
            var ch = source?.channels ?? 1; var rate = source?.frequency ?? 44100; var phase = UnityEngine.Random.Range(0f, (float)System.Math.PI * 2);
            var bed = source != null ? Baked(source, "LeapWarningBed", d => Far(d, ch, rate, phase)) : null;
            // At 0.35 volume the bed loops until End, then fades over FadeOut.
            if (bed != null)
                cue.Layers.Add(new Layer { Clip = bed, Own = "LeapWarningBed", Start = now, End = end, Loop = true, Volume = 0.35f });
            what = string.Format("Leap B: {0} bed, breaking out in {1:0.00} s", Name(bed, source), seconds);
        }
        else if (kind == WarningCue.LeapTiming)
        {
            // A timing update adds no cue and logs nothing. It moves the End of the same worm's
            // latest leap, charge or below warning, and does nothing if there is none.
            if (previous == null) return;
            // Once a layer has passed End its fade has already begun, and a later End doesn't undo
            // it.
            foreach (var l in previous.Layers) l.End = end;
            return;
        }
        else if (kind == WarningCue.ChargeRise)
        {
            // BurrowingRumble1 into BurrowingRumble3 across the window, rising in pitch and level.
            var first = Find(worm, "BurrowingRumble1", w => w.AmbientRumble, 0, "ambientRumbleSFX");
            // Slot 2 is the fallback for the third rumble; the first uses slot 0.
            var second = Find(worm, "BurrowingRumble3", w => w.AmbientRumble, 2, "ambientRumbleSFX");
            // The clip is baked to the window length, end - now, which ChargeWarning rounds to
            // 0.05 s steps.
            var joined = first != null && second != null ? ChargeWarning(first, second, end - now) : null;
            // The layer isn't looped: the baked clip is window plus fade long, so its tail plays
            // while the layer fades after End + 0.05.
            if (joined != null)
                cue.Layers.Add(new Layer { Clip = joined, Own = "ChargeWarning", Start = now, End = end + 0.05f });
            what = string.Format("Charge A: {0} ({1} then {2}, pitch 0.75 -> 1.55 over {3:0.00} s)",
                Name(joined, first != null && second != null ? first : null),
                first != null ? first.name : "(missing)",
                second != null ? second.name : "(missing)", seconds);
        }
        else if (kind == WarningCue.BelowWarn)
        {
            // BurrowingRumble2 with BurrowingGrowl1 under the spot, swelling until the eruption.
            var rumble = Find(worm, "BurrowingRumble2", w => w.AmbientRumble, 1, "ambientRumbleSFX");
            // The growl comes from the ground rumble array, while the rumble above comes from the
            // ambient array.
            var growl = Find(worm, "BurrowingGrowl1", w => w.GroundRumble, 1, "groundRumbleSFX");
            var warning = rumble != null && growl != null ? FromBelowWarning(rumble, growl) : null;
            // The volume ramps from 0.3 to 1 across the window; halfway through it is 0.65 times
            // the layer and attack volumes.
            if (warning != null)
                cue.Layers.Add(new Layer { Clip = warning, Own = "FromBelowWarning", Start = now, End = end, Loop = true,
                    RampFrom = now, RampTo = end, VolumeFrom = 0.3f, VolumeTo = 1f });
            what = string.Format("From below A: {0} ({1} and {2}) under the spot, erupting in {3:0.00} s",
                Name(warning, rumble != null && growl != null ? rumble : null),
                rumble != null ? rumble.name : "(missing)",
                growl != null ? growl.name : "(missing)", seconds);
        }
        else
        {
            // A break-out cuts the matching warning short, so its loop fades now instead of at its
            // planned end.
            if (previous != null) End(previous, now);

            // The break-out: the worm's emerge sound, and for charge A its roar too, at pitch 0.85.
            var emerge = Find(worm, "EmergeFromGround1",
                w => w.EmergeFromGround != null ? new[] { w.EmergeFromGround } : null, 0, "emergeFromGroundSFX");
            // Non-looping, so this layer also ends once its source stops playing; the extra 0.1 s
            // keeps End from firing first.
            if (emerge != null)
                cue.Layers.Add(new Layer { Clip = emerge, Role = WormSource.Creature, Start = now, End = now + emerge.length + 0.1f });
            AudioClip roar = null;
            if (kind == WarningCue.ChargeOut)
            {
                roar = Find(worm, "SandWormRoar", w => w.Roars, 0, "roarSFX");
                if (roar != null)
                    cue.Layers.Add(new Layer { Clip = roar, Role = WormSource.Voice, Start = now, End = now + roar.length / 0.85f + 0.1f, Pitch = 0.85f });
            }
            // ChargeOut and LeapOut are named here, and every other break-out is labelled as from
            // below.
            string attack = kind switch
            {
                WarningCue.ChargeOut => "Charge A",
                WarningCue.LeapOut => "Leap B",
                _ => "From below A"
            };
            what = attack + " break-out: "
                + (emerge != null ? emerge.name : "(missing) emerge sound")
                + (roar != null ? " and " + roar.name + " at pitch 0.85" : "");
        }

        // When every needed clip is missing or unreadable, no cue is stored, so Played and Log
        // don't change. A later LeapTiming then finds an older warning or none.
        if (cue.Layers.Count == 0)
        {
            LeviathanRuntime.Debug("Leviathan warning: " + who + ": " + what + ": nothing to play");
            return;
        }

        // The cue's sources take their settings from the worm's voice for a head-following cue, and
        // from its sound effects source for the eruption's.
        var model = cue.FollowHead ? worm.CreatureVoice : worm.CreatureSFX;
        // Each layer gets its own source now, but playback starts in Update once Start is reached.
        foreach (var l in cue.Layers) l.Source = Make(l, model, cue.FollowHead);
        cues.Add(cue);

        Played++;
        lastWhat = who + ": " + what;
        lastAt = Time.time;
        Log.Add(lastWhat);
        if (Log.Count > 32) Log.RemoveAt(0);
        LeviathanRuntime.Debug("Leviathan warning: " + who + ": " + what);
    }

    /// <summary>
    /// Reports the baked clip's name. Otherwise it gives "(missing)" when no source clip was found,
    /// or "(not readable)" when one was found but couldn't be baked.
    /// </summary>
    private static string Name(AudioClip baked, AudioClip from)
        => baked != null ? baked.name : from == null
            ? "(missing)"
            : "(not readable)";

    private static float RumbleFade => FadeOut;

    /// <summary>
    /// Keeps at most one live (not fading) rumble per worm. A rumble that is still fading out
    /// doesn't stop a new one from starting.
    /// </summary>
    private void Approach(ulong id, bool start, ILeviathanWormParts worm, string who)
    {
        var live = rumbles.FirstOrDefault(r => r.Id == id && r.FadeFrom < 0);

        if (!start)
        {
            if (live != null)
            {
                // The rumble isn't removed here; Tick fades it over RumbleFade and then returns
                // false so Update destroys its sources.
                live.FadeFrom = Time.time;
                Note(who + ": approach rumble stops");
            }
            return;
        }

        // A second start for a worm that already has a live rumble is ignored, as is any start
        // while the rumble is switched off.
        if (live != null || !LeviathanTuning.ApproachRumbleOn.Enabled) return;

        worm ??= LeviathanBrain.All.Select(w => w.Parts).FirstOrDefault(x => x.Exists)
                 ?? LeviathanRuntime.Assets.AnyWorm();
        if (worm == null) return;

        // NextAt is now, so the first clip is picked on the next Tick.
        var rumble = new Rumble
        {
            Id = id, Worm = worm,
            Near = new Chain { Source = Ground(LeviathanAudio.Vanilla(WormSource.Creature, transform), worm), NextAt = Time.time }
        };
        // The far chain exists only if it is on at start; turning it on later doesn't add one to
        // this rumble.
        if (LeviathanTuning.ApproachFarOn.Enabled)
            rumble.Far = new Chain { Source = Ground(LeviathanAudio.Own("ApproachFar", transform), worm), NextAt = Time.time };
        rumbles.Add(rumble);
        Note(who + ": approach rumble starts (BurrowingRumble1-3 in a random order"
            + (rumble.Far != null ? ", and their far versions BestiaryRedux_ApproachFar1-3" : "") + ")");
    }

    /// The source shaped like the worm's ground audio (mixer route, rolloff and distance settings)
    /// when it has one, else a linear falloff from 15 to 145 m.
    private static AudioSource Ground(AudioSource s, ILeviathanWormParts worm)
    {
        var g = worm.GroundAudio;
        // The custom curve is copied separately, because setting rolloffMode alone doesn't carry
        // the curve over.
        if (g != null)
        {
            s.outputAudioMixerGroup = g.outputAudioMixerGroup;
            s.rolloffMode = g.rolloffMode;
            if (g.rolloffMode == AudioRolloffMode.Custom)
                s.SetCustomCurve(AudioSourceCurveType.CustomRolloff, g.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
            s.minDistance = g.minDistance; s.maxDistance = g.maxDistance; s.spread = g.spread;
            s.dopplerLevel = g.dopplerLevel; s.spatialBlend = g.spatialBlend;
        }
        else
        {
            // Without ground audio on the worm, the sound is full up to 15 m and silent at 145 m,
            // with no doppler shift.
            s.rolloffMode = AudioRolloffMode.Linear;
            s.minDistance = 15; s.maxDistance = 145; s.dopplerLevel = 0;
        }
        return s;
    }

    /// <summary>
    /// Does the same bookkeeping as the end of Run, for rumble start and stop messages.
    /// </summary>
    private void Note(string what)
    {
        Played++;
        lastWhat = what; lastAt = Time.time;
        Log.Add(what);
        if (Log.Count > 32) Log.RemoveAt(0);
        LeviathanRuntime.Debug("Leviathan warning: " + what);
    }

    /// How far (0..1) between the near and far rumble the player stands, from their distance to the
    /// given position.
    internal static float FarShare(Vector3 at)
    {
        var player = LeviathanRuntime.World.LocalPlayer;
        // Without a local player the whole rumble stays near.
        if (player == null) return 0f;
        float near = LeviathanTuning.NearFullAt.Current;
        // Keeping far at least near + 1 gives InverseLerp a non-zero span. With near 20 and far
        // 80, a player 50 m away gets 0.5, smoothed to 0.5 at the midpoint.
        float far = Mathf.Max(near + 1, LeviathanTuning.FarFullAt.Current);
        return Mathf.SmoothStep(0, 1, Mathf.InverseLerp(near, far, Vector3.Distance(player.Position, at)));
    }

    /// <summary>
    /// Updates one approach rumble; returning false tells Update to destroy its sources and drop
    /// it.
    /// </summary>
    private bool Tick(Rumble r, float now)
    {
        // If the near source has been destroyed, the rumble ends.
        if (r.Near.Source == null) return false;
        var brain = LeviathanBrain.WithId(r.Id);
        // The head position comes from the local brain if there is one, else from the hooks. When
        // both give null, the sources stay where they are.
        var where = brain != null ? (Vector3?)brain.At(brain.Head).Position : LeviathanRuntime.Hooks.WormPosition(r.Id);

        // A fade begins when the rumble is switched off, or on the host once the worm's brain no
        // longer exists.
        if (r.FadeFrom < 0 && (!LeviathanTuning.ApproachRumbleOn.Enabled
            || LeviathanRuntime.Hooks.IsMessageHost && brain == null))
            r.FadeFrom = now;
        // Before a fade this is 1, then it falls linearly to 0 over RumbleFade seconds.
        float fade = r.FadeFrom < 0 ? 1f : 1 - Mathf.Clamp01((now - r.FadeFrom) / RumbleFade);

        var worm = brain?.Parts ?? LeviathanRuntime.Hooks.WormParts(r.Id) ?? r.Worm;

        // Far is on only if the first far clip can be baked; the call bakes it on first use. If it
        // can't be baked, the near chain gets the full level.
        bool farOn = r.Far != null && LeviathanTuning.ApproachFarOn.Enabled && worm != null && FarClip(worm, 0) != null;
        float farShare = farOn && where != null ? FarShare(where.Value) : 0f;
        // With volume 80 and farShare 0.25, near plays at 0.6 and far at 0.2 times the far volume
        // factor.
        float level = fade * LeviathanTuning.ApproachRumbleVolume.Current / 100f;

        // While fading, no new clip is chosen; the clip already playing just fades with the level.
        Advance(r.Near, now, where, level * (1 - farShare), r.FadeFrom < 0,
            i => worm == null ? null : Find(worm, RumbleNames[i], w => w.AmbientRumble, i, "ambientRumbleSFX"));
        if (r.Far != null)
            Advance(r.Far, now, where,
                farOn ? level * farShare * LeviathanTuning.ApproachFarVolume.Current / 100f : 0f,
                r.FadeFrom < 0 && farOn, i => worm == null ? null : FarClip(worm, i));

        // After the fade reaches 0, both sources are stopped before Update destroys them.
        if (fade > 0) return true;
        r.Near.Source.Stop();
        if (r.Far?.Source != null) r.Far.Source.Stop();
        return false;
    }

    /// One of the two chains (near or far): follow the worm, keep one clip going, pick the next
    /// from the three at random when one ends.
    private static void Advance(Chain c, float now, Vector3? head, float volume, bool next, Func<int, AudioClip> clipOf)
    {
        if (c.Source == null) return;
        if (head != null) c.Source.transform.position = head.Value;
        // Volume is set every frame, even while waiting, so level and fade changes apply to the
        // clip that is playing.
        c.Source.volume = volume;

        if (!next || c.Source.isPlaying || now < c.NextAt) return;
        // This picks among the other two clips. With Last = 1, Range(0, 2) gives 0 or 1, and 1 is
        // bumped to 2, so the result is 0 or 2.
        int pick = UnityEngine.Random.Range(0, RumbleNames.Length - (c.Last >= 0 ? 1 : 0));
        if (c.Last >= 0 && pick >= c.Last) pick++;
        c.Last = pick;
        var clip = clipOf(pick);
        // If the clip is missing, it retries in 1 s; Last already holds the failed pick, so the
        // retry chooses another index.
        if (clip == null) { c.NextAt = now + 1; return; }
        c.Source.clip = clip;
        c.Source.Play();
        LeviathanAudio.Played(clip, c.Source, "the approach rumble");
        // The next pick waits for the clip's length plus up to RumbleGap, and then for the source
        // to stop playing.
        c.NextAt = now + clip.length + UnityEngine.Random.Range(0f, RumbleGap);
    }

    /// <summary>
    /// The far version of rumble i is cached as ApproachFar1 to 3, so its random phase stays fixed
    /// until the level changes.
    /// </summary>
    private AudioClip FarClip(ILeviathanWormParts worm, int i)
    {
        var source = Find(worm, RumbleNames[i], w => w.AmbientRumble, i, "ambientRumbleSFX");
        if (source == null) return null;
        var ch = source.channels; var rate = source.frequency; var phase = UnityEngine.Random.Range(0f, (float)System.Math.PI * 2);
        return Baked(source, $"ApproachFar{i + 1}", d => Far(d, ch, rate, phase));
    }

    private static readonly string[] RumbleNames = { "BurrowingRumble1", "BurrowingRumble2", "BurrowingRumble3" };

    /// "Far away": band-passed to 150-400 Hz (each filter applied twice), faded in and out with a slow
    /// swell, then levelled to the source's RMS without clipping.
    private static float[] Far(float[] data, int channels, int rate, float phase)
    {
        // Running each filter twice makes the band edges steeper; both cutoffs are capped at 0.45
        // of the sample rate.
        var d = HighPass(HighPass(data, channels, rate, 150f), channels, rate, 150f);
        d = LowPass(LowPass(d, channels, rate, 400f), channels, rate, 400f);

        int frames = d.Length / channels;
        float duration = (float)frames / rate;
        for (int i = 0; i < frames; i++)
        {
            float t = (float)i / rate;
            // The sound fades in over 0.6 s and out over 1.5 s, and both are squared: at t = 0.3 s
            // the fade-in factor is 0.25.
            float into = Mathf.Clamp01(t / 0.6f), leaving = Mathf.Clamp01((duration - t) / 1.5f);
            // The swell factor runs between 0.4 and 1.0 at 0.35 Hz, one cycle about every 2.9 s,
            // with the phase chosen per bake.
            float gain = into * into * leaving * leaving * (0.7f + 0.3f * Mathf.Sin(0.7f * (float)System.Math.PI * t + phase));
            for (int ch = 0; ch < channels; ch++) d[i * channels + ch] *= gain;
        }

        // This restores the source's loudness. A source RMS of 0.2 against a filtered 0.05 gives
        // scale 4, but a peak of 0.3 would then reach 1.2, so the scale is capped at 0.99 / 0.3 ≈
        // 3.3.
        float sourceRms = Rms(data), filteredRms = Rms(d);
        float peak = d.Length > 0 ? d.Max(Mathf.Abs) : 0;
        float scale = filteredRms > 1e-6f ? sourceRms / filteredRms : 1f;
        if (peak * scale > 0.99f) scale = 0.99f / Mathf.Max(peak, 1e-6f);
        for (int i = 0; i < d.Length; i++) d[i] *= scale;
        return d;
    }

    private static float Rms(float[] data)
    {
        // A double holds the sum of squares over long clips; empty data gives 0.
        double sum = 0;
        foreach (var s in data) sum += s * s;
        return data.Length > 0 ? (float)Math.Sqrt(sum / data.Length) : 0;
    }

    private void Update()
    {
        // It walks backwards so that RemoveAt doesn't skip the next rumble.
        for (int i = rumbles.Count - 1; i >= 0; i--)
        {
            var r = rumbles[i];
            bool alive = false;
            // alive stays false unless Tick returns, so a rumble whose Tick doesn't complete is
            // cleaned up like a finished one.
            LeviathanAudio.Safe("the approach rumble", () => alive = Tick(r, Time.time));
            if (alive) continue;
            if (r.Near.Source != null) Gone(r.Near.Source.gameObject);
            if (r.Far?.Source != null) Gone(r.Far.Source.gameObject);
            rumbles.RemoveAt(i);
        }

        // An exception here goes to the Init callback and skips the remaining cues for this frame.
        try
        {
            float now = Time.time;
            for (int i = cues.Count - 1; i >= 0; i--)
            {
                var c = cues[i];
                var spot = c.Spot;
                // A head-following cue uses the local brain's head, else the hooks' position, else
                // its stored Spot.
                if (c.FollowHead)
                {
                    var brain = LeviathanBrain.WithId(c.Id);
                    if (brain != null) spot = brain.At(brain.Head).Position;
                    else if (LeviathanRuntime.Hooks.WormPosition(c.Id) is Vector3 followed) spot = followed;
                }

                bool alive = false;
                // Every layer is ticked, even after one is already alive, so each source keeps its
                // position and volume current.
                foreach (var layer in c.Layers)
                    if (layer.Source != null && Tick(layer, now, spot, Volume(c.Kind))) alive = true;

                if (alive) continue;
                // When no layer is alive, all of the cue's sources are destroyed together.
                foreach (var layer in c.Layers) if (layer.Source != null) Gone(layer.Source.gameObject);
                cues.RemoveAt(i);
            }
        }
        catch (Exception e) { report(e); }
    }

    /// <summary>
    /// Updates one layer. It returns true while the layer is waiting, playing or fading, and false
    /// once it has stopped.
    /// </summary>
    private static bool Tick(Layer l, float now, Vector3 at, float volume)
    {
        var source = l.Source;
        source.transform.position = at;
        // A layer cancelled before its start never plays.
        if (l.Cancelled) { source.Stop(); return false; }
        // Before Start, the layer is kept alive but silent.
        if (now < l.Start) return true;

        if (!l.Started)
        {
            l.Started = true;
            l.StartedAt = now;
            source.clip = l.Clip;
            source.loop = l.Loop;
            source.pitch = l.Pitch;
            source.Play();
            LeviathanAudio.Played(l.Clip, source, "an attack warning");
        }

        // A value of 0 means not set, so the ramp falls back to the layer's own Start and End.
        float rampFrom = l.RampFrom > 0 ? l.RampFrom : l.Start;
        float rampTo = l.RampTo > 0 ? l.RampTo : l.End;
        // For example, 1 s into a 2 s ramp gives 0.5. An empty or reversed span gives 1, so
        // VolumeTo applies at once.
        float position = rampTo > rampFrom ? Mathf.Clamp01((now - rampFrom) / (rampTo - rampFrom)) : 1f;

        float fade = 1f;
        // Reaching End starts the fade once; FadeFrom then keeps its first value.
        if (now >= l.End && l.FadeFrom < 0) l.FadeFrom = now;
        if (l.FadeFrom >= 0) fade = 1 - Mathf.Clamp01((now - l.FadeFrom) / FadeOut);

        // Four factors are multiplied: layer volume, ramp, fade and the attack's setting. For
        // example 1 × 0.65 × 1 × 0.8 = 0.52.
        source.volume = l.Volume * Mathf.Lerp(l.VolumeFrom, l.VolumeTo, position) * fade * volume;
        // A one-shot layer ends when its source stops; the 0.1 s grace covers the frame right
        // after Play.
        if (fade <= 0 || (!l.Loop && !source.isPlaying && now > l.StartedAt + 0.1f))
        {
            source.Stop();
            return false;
        }
        return true;
    }

    /// A break-out: every layer of the cue stops by now.
    private static void End(Cue c, float now)
    {
        // Only lowers End, so a layer already due to end earlier keeps its time.
        foreach (var l in c.Layers)
        {
            if (l.End > now) l.End = now;
            // Layers that haven't reached Start are cancelled, so they never play.
            if (!l.Started) l.Cancelled = true;
        }
    }

    // -- finding and baking the clips --

    /// The worm's clip with that name: in the given array, else anywhere on the worm, else the
    /// array's clip in the given slot. Each outcome other than a direct hit is logged once.
    private AudioClip Find(ILeviathanWormParts worm, string name, Func<ILeviathanWormParts, AudioClip[]> field, int slot, string fieldName)
    {
        // The given array is searched by exact name first.
        var list = field(worm);
        var best = list?.FirstOrDefault(c => c != null && c.name == name);
        if (best != null) return best;

        // Not in that array by name: look through all of the worm's sounds.
        var pool = new List<AudioClip>();
        pool.AddRange(worm.GroundRumble ?? Array.Empty<AudioClip>());
        pool.AddRange(worm.AmbientRumble ?? Array.Empty<AudioClip>());
        pool.AddRange(worm.Roars ?? Array.Empty<AudioClip>());
        pool.Add(worm.EmergeFromGround);
        pool.Add(worm.HitGround);
        // Inactive children count too; sources without a clip add nulls, and the name search skips
        // them.
        if (worm.Root != null) pool.AddRange(worm.Root.GetComponentsInChildren<AudioSource>(true).Select(s => s.clip));

        best = pool.FirstOrDefault(c => c != null && c.name == name);
        string note = best != null ? "found elsewhere on the worm" : "";

        // The slot fallback applies only when the name is found nowhere, and only if the slot is
        // in range and not null.
        if (best == null && list != null && slot < list.Length && list[slot] != null)
        {
            best = list[slot];
            note = string.Format("not on the worm by name; its {0}[{1}] (\"{2}\") is used", fieldName, slot, best.name);
        }
        if (best == null)
        {
            note = string.Format("not found on the worm (neither by name nor in its {0}[{1}]); that part of the warning is skipped",
                fieldName, slot);
        }

        // Each name and outcome is logged once per level, since Forget clears logged.
        if (note.Length > 0 && logged.Add($"{name}: {note}"))
            LeviathanRuntime.Debug("Leviathan warning: " + name + " " + note);
        return best;
    }

    /// A clip processed from one of the worm's own, made once per level, source clip and name; a clip
    /// whose samples can't be read is not tried again.
    private AudioClip Baked(AudioClip from, string name, Func<float[], float[]> process)
    {
        // A cached clip that Unity has destroyed compares equal to null, so it is rebuilt.
        if (made.TryGetValue((from.GetInstanceID(), name), out var baked) && baked != null) return baked;
        // Only unreadable samples mark a key as failed; the same clip baked under another name is
        // tried separately.
        if (failed.Contains((from.GetInstanceID(), name))) return null;

        var data = Samples(from);
        if (data == null) failed.Add((from.GetInstanceID(), name));
        return data != null
            ? Keep((from.GetInstanceID(), name), name, process(data), from.channels, from.frequency, "from " + from.name)
            : null;
    }

    /// 3.2 seconds of the rumble (low-passed at 700 Hz, at 0.6) with the growl under it, pitched down
    /// to 0.7 and low-passed twice at 500 Hz.
    private AudioClip FromBelowWarning(AudioClip rumble, AudioClip growl)
    {
        // The two instance ids are combined with a factor of 31. The name carries no duration, so
        // one bake per rumble-and-growl pair lasts the whole level.
        var key = (rumble.GetInstanceID() * 31 + growl.GetInstanceID(), "FromBelowWarning");
        if (made.TryGetValue(key, out var cached) && cached != null) return cached;

        var a = Samples(rumble);
        var b = Samples(growl);
        if (a == null || b == null) return null;

        const float seconds = 3.2f;
        // The output uses the rumble's rate and channels: 3.2 s at 44100 Hz is 141120 frames.
        int n = Mathf.CeilToInt(seconds * rumble.frequency);
        var rumbleLow = LowPass(a, rumble.channels, rumble.frequency, 700f);
        // The growl is slowed to 0.7 first, which makes it longer and lower, then low-passed twice
        // at its own rate.
        var growlLow = LowPass(LowPass(Resample(b, growl.channels, 0.7f),
            growl.channels, growl.frequency, 500f),
            growl.channels, growl.frequency, 500f);
        int rumbleFrames = rumbleLow.Length / rumble.channels;
        int growlFrames = growlLow.Length / growl.channels;
        var data = new float[n * rumble.channels];

        for (int i = 0; i < n; i++)
        {
            // The growl's frame for output frame i, converted between the two sample rates. For
            // example, a 22050 Hz growl under a 44100 Hz rumble gives growlPos = i / 2.
            double growlPos = i * (double)growl.frequency / rumble.frequency;
            for (int ch = 0; ch < rumble.channels; ch++)
            {
                // The rumble loops through the modulo when it is shorter than 3.2 s.
                float under = rumbleLow[i % rumbleFrames * rumble.channels + Mathf.Min(ch, rumble.channels - 1)];
                // The growl plays once and is silent after its last frame; a mono growl feeds
                // every output channel.
                float above = growlPos < growlFrames - 1 ? Sample(growlLow, growl.channels, growlFrames, growlPos, Mathf.Min(ch, growl.channels - 1)) : 0f;
                // The rumble goes in at 0.6 and the growl at full level, with no limiting
                // afterwards.
                data[i * rumble.channels + ch] = 0.6f * under + above;
            }
        }

        return Keep(key, "FromBelowWarning", data, rumble.channels, rumble.frequency,
            "from " + rumble.name + " and " + growl.name);
    }

    /// The charge warning: the first clip, then the second, across the given seconds plus the fade,
    /// the pitch rising from 0.75 to 1.55 and the level from 0.3 to 1.
    private AudioClip ChargeWarning(AudioClip a, AudioClip b, float seconds)
    {
        // Rounding to 0.05 s steps lets nearby windows share one baked clip: 1.234 s becomes 1.25
        // s. The floor is 0.1 s.
        seconds = Mathf.Max(0.1f, Mathf.Round(seconds * 20) / 20);
        float fade = FadeOut;
        // The key includes the rounded window and the fade time, so a change to either bakes a new
        // clip.
        var key = (a.GetInstanceID() * 31 + b.GetInstanceID(), $"ChargeWarning {seconds:0.00} {fade:0.0}");
        if (made.TryGetValue(key, out var cached) && cached != null) return cached;

        var sa = Samples(a);
        var sb = Samples(b);
        if (sa == null || sb == null) return null;

        int channels = a.channels, rate = a.frequency;
        // The output uses the first clip's rate and channels and lasts the window plus the fade.
        int n = Mathf.CeilToInt((seconds + fade) * rate);
        // The window is split by the clips' lengths. A 2 s window with a 3 s and a 1 s clip
        // switches to the second at 1.5 s.
        float split = seconds * a.length / (a.length + b.length);
        var data = new float[n * channels];
        // Each clip has its own read position, so the second clip starts from its beginning at the
        // split.
        double ta = 0, tb = 0;

        for (int i = 0; i < n; i++)
        {
            float t = i / (float)rate;
            float position = Mathf.Clamp01(t / seconds);
            // Pitch and level reach 1.55 and 1 at the end of the window and hold there through the
            // fade tail.
            float pitch = Mathf.Lerp(0.75f, 1.55f, position), level = Mathf.Lerp(0.3f, 1f, position);
            bool first = t < split;
            var from = first ? sa : sb;
            int fromChannels = first ? a.channels : b.channels;
            int frames = from.Length / fromChannels;
            double p = first ? ta : tb;

            for (int ch = 0; ch < channels; ch++)
                data[i * channels + ch] = level * Sample(from, fromChannels, frames, p, Mathf.Min(ch, fromChannels - 1));

            // Each step advances by pitch × source rate / output rate in source frames. At pitch
            // 1, a 22050 Hz second clip under a 44100 Hz first clip moves 0.5 frame per output
            // frame. Sample wraps, so a clip shorter than its share loops.
            double step = (double)(pitch * (first ? a.frequency : b.frequency)) / rate;
            if (first) ta += step; else tb += step;
        }

        return Keep(key, "ChargeWarning", data, channels, rate,
            string.Format("from {0} and {1}, {2:0.00} s", a.name, b.name, seconds));
    }

    /// The clip played at another pitch (above 1 shortens it), read linearly between frames.
    private static float[] Resample(float[] data, int channels, float pitch)
    {
        int frames = data.Length / channels;
        // Stopping at frames - 1 keeps reads before the wrap. For example, 1001 frames at pitch
        // 0.7 give floor(1000 / 0.7) = 1428 frames, and the result is never shorter than 1 frame.
        int n = Mathf.Max(1, Mathf.FloorToInt((frames - 1) / pitch));
        var o = new float[n * channels];
        for (int i = 0; i < n; i++)
        {
            double p = i * pitch;
            for (int ch = 0; ch < channels; ch++)
                o[i * channels + ch] = Sample(data, channels, frames, p, ch);
        }
        return o;
    }

    /// One channel at a fractional frame, wrapping at the end and interpolating linearly.
    private static float Sample(float[] data, int channels, int frames, double pos, int ch)
    {
        // The position wraps at the clip's end, and the last frame interpolates toward frame 0.
        // For example, pos 2.25 gives 0.75 of frame 2 plus 0.25 of frame 3.
        pos %= frames;
        int i = (int)pos;
        float f = (float)(pos - i);
        int j = (i + 1) % frames;
        return Mathf.Lerp(data[i * channels + ch], data[j * channels + ch], f);
    }

    private static float[] HighPass(float[] data, int channels, int rate, float cutoff)
    {
        // This is a second-order high-pass with Q of about 0.707. Capping the cutoff at 0.45 of
        // the rate keeps it below half the sample rate.
        float w = 2 * Mathf.PI * Mathf.Min(cutoff, rate * 0.45f) / rate;
        float alpha = Mathf.Sin(w) / (2 * 0.7071f), cos = Mathf.Cos(w);
        float a0 = 1 + alpha;
        float b0 = (1 + cos) / 2 / a0, b1 = -(1 + cos) / a0, b2 = b0;
        float a1 = -2 * cos / a0, a2 = (1 - alpha) / a0;

        var d = new float[data.Length];
        // Each interleaved channel is filtered separately, with its own history starting at zero.
        for (int c = 0; c < channels; c++)
        {
            float x1 = 0, x2 = 0, y1 = 0, y2 = 0;
            for (int i = c; i < data.Length; i += channels)
            {
                float x0 = data[i];
                float y0 = b0 * x0 + b1 * x1 + b2 * x2 - a1 * y1 - a2 * y2;
                x2 = x1; x1 = x0; y2 = y1; y1 = y0;
                d[i] = y0;
            }
        }
        return d;
    }

    private static float[] LowPass(float[] data, int channels, int rate, float cutoff)
    {
        // This uses the same second-order form, cutoff cap and per-channel pass as HighPass, but
        // with low-pass coefficients.
        float w = 2 * Mathf.PI * Mathf.Min(cutoff, rate * 0.45f) / rate;
        float alpha = Mathf.Sin(w) / (2 * 0.7071f), cos = Mathf.Cos(w);
        float a0 = 1 + alpha;
        float b0 = (1 - cos) / 2 / a0, b1 = (1 - cos) / a0, b2 = b0;
        float a1 = -2 * cos / a0, a2 = (1 - alpha) / a0;

        var d = new float[data.Length];
        for (int c = 0; c < channels; c++)
        {
            float x1 = 0, x2 = 0, y1 = 0, y2 = 0;
            for (int i = c; i < data.Length; i += channels)
            {
                float x0 = data[i];
                float y0 = b0 * x0 + b1 * x1 + b2 * x2 - a1 * y1 - a2 * y2;
                x2 = x1; x1 = x0; y2 = y1; y1 = y0;
                d[i] = y0;
            }
        }
        return d;
    }

    /// The clip's samples, or null (logged once) when they can't be read: only clips decompressed on
    /// load give their data.
    private float[] Samples(AudioClip clip)
    {
        try
        {
            // Other load types don't give their samples through GetData here, so they are reported
            // and skipped.
            if (clip.loadType != AudioClipLoadType.DecompressOnLoad)
                throw new InvalidOperationException(string.Format("its load type is {0}", clip.loadType));
            // The data is loaded on demand when it isn't loaded yet.
            if (clip.loadState != AudioDataLoadState.Loaded && !clip.LoadAudioData())
                throw new InvalidOperationException("its data didn't load");
            var data = new float[clip.samples * clip.channels];
            if (!clip.GetData(data, 0)) throw new InvalidOperationException("GetData failed");
            return data;
        }
        catch (Exception e)
        {
            // The warning is written once per clip name per level; the caller gets null and leaves
            // that part out.
            if (logged.Add($"samples {clip.name}"))
                LeviathanRuntime.Warning("Leviathan warning: can't read " + clip.name + "'s samples (" + e.Message + "); the warning sound made from it is skipped");
            return null;
        }
    }

    private AudioClip Keep((int, string) key, string name, float[] data, int channels, int rate, string how)
    {
        // A non-streamed clip is created with at least one frame, so empty data still gives a
        // valid clip.
        var clip = AudioClip.Create($"BestiaryRedux_{name}", Mathf.Max(1, data.Length / channels), channels, rate, false);
        clip.SetData(data, 0);
        // Any earlier clip under the same key is overwritten in the cache but not destroyed here.
        made[key] = clip;
        LeviathanRuntime.Debug(string.Format("Leviathan warning: {0} made ({1}, {2:0.00} s)", clip.name, how, clip.length));
        return clip;
    }

    private void NewLevel()
    {
        // level starts null, so the first call also runs Forget, on caches that are still empty.
        string key = LeviathanRuntime.World.LevelKey;
        if (key == level) return;
        level = key;
        Forget();
    }

    private static void Gone(UnityEngine.Object o)
    {
        // Destroy is deferred and works only while playing; in the editor the object is destroyed
        // at once.
        if (Application.isPlaying) Destroy(o);
        else DestroyImmediate(o);
    }

    /// Drops the baked clips and the once-only log entries.
    private void Forget()
    {
        // Baked clips are destroyed as well as forgotten; Unity null-checks skip those already
        // gone.
        foreach (var clip in made.Values) if (clip != null) Gone(clip);
        made.Clear();
        failed.Clear();
        logged.Clear();
    }

    /// The layer's source, shaped like the worm's own (mixer route, rolloff and distances) when it has
    /// one, else a linear falloff, reaching farther for a head-following cue.
    private AudioSource Make(Layer l, AudioSource model, bool far)
    {
        // Baked layers get a source named after their Own label, and the worm's own clips get a
        // vanilla source for their role.
        var source = l.Own != null
            ? LeviathanAudio.Own(l.Own, transform)
            : LeviathanAudio.Vanilla(l.Role, transform);
        if (model != null)
        {
            source.outputAudioMixerGroup = model.outputAudioMixerGroup;
            source.rolloffMode = model.rolloffMode;
            if (model.rolloffMode == AudioRolloffMode.Custom)
                source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, model.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
            source.minDistance = model.minDistance;
            source.maxDistance = model.maxDistance;
            source.spread = model.spread;
            source.dopplerLevel = model.dopplerLevel;
            source.spatialBlend = model.spatialBlend;
        }
        else
        {
            source.rolloffMode = AudioRolloffMode.Linear;
            // Without a model source, head-following cues carry from 20 to 195 m and the others
            // from 3 to 45 m.
            source.minDistance = far ? 20 : 3;
            source.maxDistance = far ? 195 : 45;
            source.dopplerLevel = 0;
        }
        return source;
    }
}
