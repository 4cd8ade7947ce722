/*
 * Builds the Hoarding Bug nest's sounds by reading the bug's clips as raw samples, and plays them
 * on emitters that follow the nest. Tick runs with the current nest or null. It recounts hidden
 * bugs every quarter second, bakes the clips the first time a loop is wanted, and fades between
 * the one-bug loop and the many-bug loop. Warn plays the screech on the same emitter root. Break
 * builds its own short-lived emitter from clips found by name. All state is static and keyed to
 * the level, so a new level or map seed discards the emitters and clips, and the next call
 * rebuilds them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BestiaryRedux.Core;
using UnityEngine;

namespace BestiaryRedux.Enemies.HoarderBug.Nest;

/// <summary>
/// The nest's sounds, played on their own emitters and built from the Hoarding Bug's own
/// clips: a loop while bugs hide inside it, a screech when it is hit, and the crash when
/// it breaks.
/// </summary>
internal static class NestSounds
{
    /// <summary>
    /// Put in front of every GameObject and clip name made here.
    /// </summary>
    private const string Prefix = "BestiaryRedux_";
    /// <summary>
    /// Seconds for a full fade between 0 and 1, since each frame steps by deltaTime / Fade.
    /// </summary>
    private const float Fade = 1f;
    /// <summary>
    /// Starts empty, which matches the key NewLevel builds while no StartOfRound exists, so nothing
    /// is cleared before a round starts.
    /// </summary>
    private static string level = "";

    private static GameObject root;
    private static AudioSource one, many, warning;
    private static AudioClip oneClip, manyClip, warningClip;
    private static float oneVolume, manyVolume;
    /// <summary>
    /// Set only once Bake has found a bug. If no bug exists, Bake is tried again on later calls.
    /// Forget resets it.
    /// </summary>
    private static bool tried;

    /// <summary>
    /// Cached hidden-bug count. It is refreshed only when Time.time passes nextCount.
    /// </summary>
    private static int inside;
    private static float nextCount;

    /// <summary>
    /// How far away the nest's break is heard, in metres.
    /// </summary>
    internal const float BreakHeardTo = 25f;
    /// <summary>
    /// Never reset, not even by Forget, so only the first failure is ever logged.
    /// </summary>
    private static bool reported;

    internal static void Tick(BugNest nest)
    {
        try
        {
            NewLevel();
            // With no nest, the emitters are destroyed and the fades zeroed, so the next nest
            // fades in from silence. The baked clips are kept.
            if (nest == null)
            {
                if (root != null)
                {
                    Object.Destroy(root);
                    root = null;
                    warning = many = one = null;
                }
                oneVolume = manyVolume = 0;
                return;
            }

            if (Time.time >= nextCount)
            {
                nextCount = Time.time + 0.25f;
                inside = NestHiddenBug.HiddenCount();
            }

            bool on = HoarderBugConfig.NestSounds.Value;
            // For example, one hidden bug gives want1 = 1 and want2 = 0, three give want2 = 1, and
            // none (or the config off) gives both 0, so both loops fade out.
            float want1 = on && inside == 1 ? 1 : 0;
            float want2 = on && inside > 1 ? 1 : 0;
            // Baking waits until a loop is actually wanted.
            if ((want1 > 0 || want2 > 0) && !tried) Bake();

            oneVolume = Mathf.MoveTowards(oneVolume, want1, Time.deltaTime / Fade);
            manyVolume = Mathf.MoveTowards(manyVolume, want2, Time.deltaTime / Fade);
            // When both loops are silent and no screech is playing, Place is skipped, so no
            // emitter root is created only to stay quiet. A playing screech keeps the root
            // following the nest.
            if (oneVolume <= 0 && manyVolume <= 0 && (warning == null || !warning.isPlaying))
            {
                if (one != null) one.Stop();
                if (many != null) many.Stop();
                return;
            }

            Place(nest);
            // The config is a percentage, so 50 gives 0.5, scaled again by each loop's fade level.
            float volume = HoarderBugConfig.NestSoundsVolume.Value / 100f;
            Loop(one, oneClip, oneVolume * volume);
            Loop(many, manyClip, manyVolume * volume);
        }
        catch (System.Exception e) { Failed("playing", e); }
    }

    /// <summary>
    /// The one-shot screech, played the instant the nest is hit.
    /// </summary>
    internal static void Warn(BugNest nest)
    {
        try
        {
            NewLevel();
            if (!HoarderBugConfig.NestSounds.Value) return;
            if (!tried) Bake();
            // Bake may have found no bug, which leaves warningClip null.
            if (warningClip == null) return;

            // Place creates the emitters if they are missing, so warning is set by the next line.
            Place(nest);
            warning.volume = HoarderBugConfig.NestSoundsVolume.Value / 100f;
            warning.clip = warningClip;
            warning.Play();
            Log.Debug("Nest: the bugs inside screech (hit warning)");
        }
        catch (System.Exception e) { Failed("the warning", e); }
    }

    /// <summary>
    /// The shell giving way: one shot at the nest, built from the game's own clips, with
    /// the bugs' screech joining when any bug is inside and the nest sounds are on.
    /// </summary>
    internal static void Break(BugNest nest, bool bugsInside)
    {
        try
        {
            // The screech layer needs both bugs inside and the nest sounds on.
            bugsInside &= HoarderBugConfig.NestSounds.Value;
            var parts = FindBreak();
            if (parts.Missing.Length > 0)
                Log.Debug("Nest sounds: the break's clips not found: " + parts.Missing
                    + "; those layers are left out");
            // Without a dirt hit, any crumble or the hive drop, nothing is built, even if other
            // layers were found.
            if (parts.HitDirt == null && parts.Crumbles.Count == 0 && parts.HiveDrop == null) return;

            // The rate comes from the dirt hit or the first crumble, else falls back to 44100.
            int rate = (parts.HitDirt ?? parts.Crumbles.FirstOrDefault())?.Rate ?? 44100;
            var recipe = NestSoundRecipes.Break(parts, rate, nest.Seed, bugsInside);
            var clip = Clip("NestBreak", recipe, rate);

            var obj = new GameObject(Prefix + "NestBreak");
            // Same height rule as Place: the centre of ShownResult's Above, else 0.8 m above the
            // pivot.
            float y = nest.ShownResult != null ? nest.ShownResult.Above.center.y : 0.8f;
            obj.transform.position = nest.Pivot + Vector3.up * y;
            var source = obj.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.spatialBlend = 1;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 4;
            source.maxDistance = BreakHeardTo;
            source.dopplerLevel = 0;
            // Borrows a bug's mixer group when one exists, else the default output is used.
            var bug = Object.FindObjectOfType<HoarderBugAI>();
            if (bug != null && bug.creatureSFX != null)
                source.outputAudioMixerGroup = bug.creatureSFX.outputAudioMixerGroup;
            source.clip = clip;
            source.Play();
            // The object goes half a second after the clip ends, and the clip a second after, so
            // the clip outlives the source playing it.
            Object.Destroy(obj, clip.length + 0.5f);
            Object.Destroy(clip, clip.length + 1);
            Log.Debug($"Nest sounds: the break ({clip.length:0.0} s{(bugsInside ? ", with the bugs' screech" : "")}), heard to {BreakHeardTo:0} m");
        }
        catch (System.Exception e) { Failed("the break", e); }
    }

    /// <summary>
    /// The layers the break is built from, looked up by name among the game's loaded clips.
    /// </summary>
    private static NestSoundRecipes.BreakClips FindBreak()
    {
        // The first clip of each name wins; later duplicates are ignored.
        var loaded = new Dictionary<string, AudioClip>();
        foreach (var clip in Resources.FindObjectsOfTypeAll<AudioClip>())
            if (clip != null && !loaded.ContainsKey(clip.name)) loaded[clip.name] = clip;
        // Returns null both for a name that isn't loaded and for a clip whose samples can't be
        // read.
        NestSoundRecipes.Source Of(string name) => loaded.TryGetValue(name, out var c) ? Read(c) : null;
        var parts = new NestSoundRecipes.BreakClips
        {
            HitDirt = Of("HitDirt"), HiveDrop = Of("BeeHiveDrop"),
            CrackEgg = Of("CrackEgg"), BreakWeb = Of("BreakWeb"),
            Cry = Of("HoarderBugCry")
        };
        // Only the crumbles RockCrumble1 to RockCrumble5 that are found and readable are added.
        for (int i = 1; i <= 5; i++)
        {
            var s = Of("RockCrumble" + i);
            if (s != null) parts.Crumbles.Add(s);
        }
        var screech = Of("AngryScreech");
        if (screech != null) parts.Screeches.Add(screech);
        return parts;
    }

    private static void Loop(AudioSource s, AudioClip clip, float volume)
    {
        // Does nothing until both the emitter and the baked clip exist.
        if (s == null || clip == null) return;
        s.volume = volume;
        // The volume is set before the check, so a source that fades to 0 is stopped in the same
        // frame.
        if (volume <= 0) { if (s.isPlaying) s.Stop(); return; }
        if (s.clip != clip) s.clip = clip;
        if (!s.isPlaying)
        {
            // Starts at a random point in the first 90% of the clip, so each restart doesn't begin
            // at the same spot.
            s.time = UnityEngine.Random.Range(0f, clip.length * 0.9f);
            s.Play();
        }
    }

    private static void Place(BugNest nest)
    {
        // Created lazily. The three sources are children of root, so destroying root removes them
        // all.
        if (root == null)
        {
            root = new GameObject(Prefix + "Nest");
            one = Source(Prefix + "NestInsideOne", true, 2f);
            many = Source(Prefix + "NestInsideMany", true, 2f);
            warning = Source(Prefix + "NestWarning", false, 3f);
            warning.maxDistance = 15;
        }
        float d = HoarderBugConfig.NestInsideSoundDistance.Value;
        // Floored at 2.5 m, which stays above the loops' 2 m minimum distance. It is read every
        // call, so config changes apply live.
        if (one != null) one.maxDistance = Mathf.Max(2.5f, d);
        if (many != null) many.maxDistance = Mathf.Max(2.5f, d);
        // Sounds half way up the shell.
        float y = nest.ShownResult != null ? nest.ShownResult.Above.center.y : 0.8f;
        root.transform.position = nest.Pivot + Vector3.up * y;
    }

    /// <summary>
    /// Needs root to exist already, because each source is parented to it and moves with the nest.
    /// </summary>
    private static AudioSource Source(string name, bool loop, float near)
    {
        var obj = new GameObject(name);
        obj.transform.SetParent(root.transform, false);
        var s = obj.AddComponent<AudioSource>();
        s.playOnAwake = false;
        s.loop = loop;
        s.spatialBlend = 1;
        s.rolloffMode = AudioRolloffMode.Linear;
        s.minDistance = near;
        // A default. Place overrides it for the loops, and the warning gets 15 m.
        s.maxDistance = 5;
        s.dopplerLevel = 0;
        var bug = Object.FindObjectOfType<HoarderBugAI>();
        if (bug != null && bug.creatureSFX != null)
            s.outputAudioMixerGroup = bug.creatureSFX.outputAudioMixerGroup;
        return s;
    }

    // ------------------------------------------------------------------ the sounds

    /// <summary>
    /// Builds the nest's clips, once per level, from a bug hiding in a nest when there is
    /// one, else from any Hoarding Bug.
    /// </summary>
    private static void Bake()
    {
        // A bug hiding in a nest is preferred over any other Hoarding Bug.
        var inside = Object.FindObjectsOfType<NestHiddenBug>()
            .Where(h => h.Hidden && h.Bug != null).Select(h => h.Bug);
        var bug = inside.FirstOrDefault() ?? Object.FindObjectOfType<HoarderBugAI>();
        if (bug == null) return;
        tried = true;

        var clips = Find(bug);
        // A variant whose own clips can't be read gets the game's clips found by name instead.
        if (HoarderBugVariants.IsVariant(bug))
        {
            var unreadable = Unreadable(bug);
            if (unreadable != null)
                Log.Warning("Nest sounds: " + (bug.enemyType?.enemyName ?? bug.name)
                    + "'s own " + unreadable + " can't be read; the vanilla clips are used instead");
        }
        if (clips.Missing.Length > 0)
            Log.Debug("Nest sounds: not found on the Hoarding Bug: " + clips.Missing
                       + "; those parts are left out");

        int rate = clips.Fly?.Rate ?? 44100;
        // The loops are seeded from the level key's hash, with many using seed + 1, so the two
        // loops differ but stay the same for that level.
        int seed = level.GetHashCode();
        oneClip = Clip("NestInsideOne", NestSoundRecipes.One(clips, rate, seed), rate);
        manyClip = Clip("NestInsideMany", NestSoundRecipes.Many(clips, rate, seed + 1), rate);
        warningClip = Clip("NestWarning", NestSoundRecipes.Warning(clips, rate), rate);
        Log.Debug($"Nest sounds: made {oneClip.name} ({oneClip.length:0.0} s), {manyClip.name} ({manyClip.length:0.0} s), {warningClip.name} ({warningClip.length:0.0} s) from {bug.name}'s clips");
    }

    private static AudioClip Clip(string name, float[] data, int rate)
    {
        // The length is floored at one sample. The clip is mono and not streamed, at the source's
        // rate.
        var clip = AudioClip.Create(Prefix + name, Mathf.Max(1, data.Length), 1, rate, false);
        clip.SetData(data, 0);
        return clip;
    }

    private static NestSoundRecipes.Clips Find(HoarderBugAI bug)
    {
        // Gathers the bug's known sound fields first, then every AudioClip or AudioClip[] field on
        // its scripts, including children and inactive ones.
        var onBug = new List<AudioClip>();
        if (bug.bugFlySFX != null) onBug.Add(bug.bugFlySFX);
        if (bug.chitterSFX != null) onBug.AddRange(bug.chitterSFX.Where(x => x != null));
        if (bug.angryScreechSFX != null) onBug.AddRange(bug.angryScreechSFX.Where(x => x != null));
        if (bug.angryVoiceSFX != null) onBug.Add(bug.angryVoiceSFX);
        // Every clip field on the bug and on its scripts is gathered, not just the known ones.
        foreach (var script in bug.GetComponentsInChildren<MonoBehaviour>(true))
            foreach (var field in script.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (field.FieldType == typeof(AudioClip))
                {
                    if (field.GetValue(script) is AudioClip single && single != null) onBug.Add(single);
                }
                else if (field.FieldType == typeof(AudioClip[]) && field.GetValue(script) is AudioClip[] many)
                    onBug.AddRange(many.Where(x => x != null));
            }

        // Looks through every clip loaded in the game, and only if the bug's own didn't have it.
        AudioClip Search(string name) => onBug.FirstOrDefault(x => x.name == name)
                                     ?? Resources.FindObjectsOfTypeAll<AudioClip>().FirstOrDefault(x => x.name == name);

        // Fly prefers the bug's own fly clip and falls back to a clip named "Fly".
        var clips = new NestSoundRecipes.Clips
        {
            Fly = Read(bug.bugFlySFX) ?? Read(Search("Fly")),
            Cry = Read(Search("HoarderBugCry"))
        };
        // Chitters come from the bug. The named Chitter1 to Chitter3 are searched only when none
        // of the bug's own can be read.
        foreach (var c in bug.chitterSFX ?? new AudioClip[0])
        {
            var chitter = Read(c);
            if (chitter != null) clips.Chitters.Add(chitter);
        }
        if (clips.Chitters.Count == 0)
            foreach (var name in new[] { "Chitter1", "Chitter2", "Chitter3" })
            {
                var chitter = Read(Search(name));
                if (chitter != null) clips.Chitters.Add(chitter);
            }
        // Walk sounds are only ever looked up by name.
        foreach (var name in new[] { "BugWalk1", "BugWalk2" })
        {
            var walk = Read(Search(name));
            if (walk != null) clips.Walks.Add(walk);
        }
        // Only the first non-null screech is used.
        var screech = bug.angryScreechSFX?.FirstOrDefault(x => x != null);
        var s = Read(screech) ?? Read(Search("AngryScreech"));
        if (s != null) clips.Screeches.Add(s);
        return clips;
    }

    /// <summary>
    /// The bug's sound fields whose clips can't be read, by field name, or null when
    /// they all can.
    /// </summary>
    private static string Unreadable(HoarderBugAI bug)
    {
        var who = new List<string>();
        // Checks the fly, chitter and screech fields only. A field left null is not reported.
        if (bug.bugFlySFX != null && Read(bug.bugFlySFX) == null) who.Add("bugFlySFX");
        if (bug.chitterSFX != null && bug.chitterSFX.Any(c => c != null && Read(c) == null))
            who.Add("chitterSFX");
        var screech = bug.angryScreechSFX?.FirstOrDefault(x => x != null);
        if (screech != null && Read(screech) == null) who.Add("angryScreechSFX");
        return who.Count > 0 ? string.Join(", ", who) : null;
    }

    private static NestSoundRecipes.Source Read(AudioClip clip)
    {
        if (clip == null) return null;
        try
        {
            // GetData only reads a clip that is decompressed on load and whose data is loaded.
            if (clip.loadType != AudioClipLoadType.DecompressOnLoad)
                throw new System.InvalidOperationException($"its load type is {clip.loadType}");
            if (clip.loadState != AudioDataLoadState.Loaded && !clip.LoadAudioData())
                throw new System.InvalidOperationException("its data didn't load");
            // The buffer holds interleaved samples. For example, one second of stereo at 44100 Hz
            // needs 88200 floats.
            var data = new float[clip.samples * clip.channels];
            if (!clip.GetData(data, 0)) throw new System.InvalidOperationException("GetData failed");
            return new NestSoundRecipes.Source { Name = clip.name, Data = data,
                                                 Channels = clip.channels, Rate = clip.frequency };
        }
        catch (System.Exception e)
        {
            // Every failure ends here and returns null, so callers treat an unreadable clip as
            // missing.
            Log.Debug($"Nest sounds: can't read {clip.name}'s samples ({e.Message}); left out");
            return null;
        }
    }

    // ------------------------------------------------------------------ state

    private static void NewLevel()
    {
        // The key is "levelID:mapSeed", so a new seed on the same moon also counts as a new level.
        string key = StartOfRound.Instance != null
            ? $"{StartOfRound.Instance.currentLevelID}:{StartOfRound.Instance.randomMapSeed}" : "";
        if (key == level) return;
        level = key;
        Forget();
    }

    /// <summary>
    /// Destroys root with its child sources and the three baked clips, and clears the fades and the
    /// bake flag. The cached count, the level key and the failure flag are kept.
    /// </summary>
    internal static void Forget()
    {
        if (root != null) Object.Destroy(root);
        root = null;
        warning = null;
        many = null;
        one = null;
        foreach (var c in new[] { oneClip, manyClip, warningClip })
            if (c != null) Object.Destroy(c);
        warningClip = manyClip = oneClip = null;
        oneVolume = manyVolume = 0;
        tried = false;
    }

    private static void Failed(string what, System.Exception e)
    {
        // Once one failure is logged, later failures of any kind are silent.
        if (reported) return;
        reported = true;
        Log.Warning($"Nest sounds: {what} failed ({e.Message}); the nest stays silent");
    }
}
