using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace BestiaryRedux.Enemies.Leviathan;

/// <summary>
/// Every tunable number of the leviathan in one list, with a value box for
/// the F7 overlay. Values marked "(config)" are read from and written to the
/// worm settings of the BepInEx config file, the rest are kept in memory.
/// </summary>
internal static class LeviathanTuning
{
    /// <summary>
    /// The text of each constant is what the overlay shows and what ResetSection matches against.
    /// </summary>
    internal const string General = "General";
    internal const string Movement = "Movement";
    internal const string Prep = "Preparation & warning";
    internal const string Leap = "Leap";
    internal const string FromBelow = "From below";
    internal const string Charge = "Charge";
    internal const string Recovery = "Recovery";
    /// <summary>
    /// The constant's name and its text differ: settings declared with Kills appear under
    /// "Contact". ResetSection and grouping go by the text.
    /// </summary>
    internal const string Kills = "Contact";
    internal const string Quicksand = "Quicksand";
    internal const string Particles = "Particles";
    internal const string Vibration = "Vibration";
    internal const string Earth = "Earth sound";
    internal const string Proximity = "Proximity sounds";
    internal const string Warnings = "Attack warnings";
    internal const string Debug = "Debug";

    /// <summary>
    /// These are the sections in the order the overlay lists them. Every setting's Section must be
    /// one of these strings for ResetSection and the section grouping to find it. A new section
    /// constant needs adding here as well.
    /// </summary>
    internal static readonly string[] Sections =
    {
        General, Movement, Prep, Leap, FromBelow, Charge, Recovery, Kills,
        Quicksand, Particles, Vibration, Earth, Proximity, Warnings, Debug
    };

    /// <summary>
    /// This list must stay above every setting field. Static initializers run in text order, and
    /// each Add, Choice, Toggle or Config call appends to it. If this line moved below the first
    /// setting, that call would meet a null list and the type initializer would fail. The list
    /// order is also the order in which All hands out the settings, so settings of one section show
    /// up in the order they are declared, even when the declarations jump between sections.
    /// </summary>
    private static readonly List<Value> all = new List<Value>();

    /// <summary>
    /// The tuning file's name. Its location comes from the runtime settings through FilePath.
    /// </summary>
    internal const string FileName = "BestiaryRedux.leviathan-tuning.txt";
    /// <summary>
    /// These two are not read anywhere in this class.
    /// </summary>
    private const float ExpectedNetDelay = 0.2f;
    private const float LeadMargin = 0.05f;

    /// <summary>
    /// Resolved on each read, so this path follows whatever the runtime settings report at that
    /// moment.
    /// </summary>
    internal static string FilePath => LeviathanRuntime.Settings.TuningFilePath;
    /// <summary>
    /// A read-only view of the same list, in declaration order. Callers cannot add to or remove
    /// from the catalogue through it.
    /// </summary>
    internal static IReadOnlyList<Value> All => all;
    /// <summary>Raised on every change of a value.</summary>
    internal static int Version { get; private set; }

    /// <summary>The text under a choice's labels, "" for the numbers.</summary>
    internal static string Label(Value setting, float value) => setting.Labels == null ? "" : setting.Labels[Mathf.Clamp(Mathf.RoundToInt(value - setting.Min), 0, setting.Labels.Length - 1)];

    /// <summary>
    /// Each in-memory setting starts at its default. The Reset call also bumps Version, so Version
    /// is already above zero once the class has loaded.
    /// </summary>
    private static Value Add(string section, string name, float def, float min, float max, float step, string unit, string description)
    {
        // Min, Max and Step are stored as given, with no check that Min ≤ Max or that the default
        // lies inside. Each pair of min/max settings (prep, leap distance, lifetimes, sizes and so
        // on) clamps only to its own range here. Nothing in this class keeps the min of a pair at
        // or below its max.
        var v = new Value { Section = section, Name = name, Default = def, Min = min, Max = max, Step = step, Unit = unit, Description = description };
        // Running Reset before the value is added to the list means it never appears in All
        // without a value.
        v.Reset();
        // The order of the Add calls becomes the order of All.
        all.Add(v);
        return v;
    }

    /// <summary>A setting that picks one of a few named choices (shown as the name, the number in the file).</summary>
    private static Value Choice(string section, string name, int def, string[] labels, string description)
    {
        // A choice is stored as a plain number from 0 to the last label index, with step 1. Clamp
        // keeps it on a valid index. The labels are appended to the description with their numbers
        // so the stored number can be read. Debris quality, for example, reads "(0 Low / 1 Medium
        // / 2 High)".
        var v = new Value { Section = section, Name = name, Default = def, Min = 0, Max = labels.Length - 1, Step = 1, Labels = labels,
            Description = description + " (" + string.Join(" / ", labels.Select((l, i) => i + " " + l)) + ")" };
        // Reset here puts the default index into memory, and it also raises Version.
        v.Reset();
        all.Add(v);
        return v;
    }

    /// <summary>
    /// An in-memory on/off setting stored as 0 or 1.
    /// </summary>
    private static Value Toggle(string section, string name, bool def, string description)
    {
        // No Step is set, so it stays 0. IsBool alone decides the snapping in Clamp and the
        // true/false text in Format.
        var v = new Value { Section = section, Name = name, Default = def ? 1f : 0f, Min = 0f, Max = 1f, IsBool = true, Description = description };
        v.Reset();
        all.Add(v);
        return v;
    }

    /// <summary>Shown in the overlay, read from and written to the worm settings in the BepInEx config file (so the Configuration Manager page and this overlay never disagree).</summary>
    private static Value Config(string section, string key, float def, float min, float max, float step, string unit, string description)
    {
        // Unlike Add, Choice and Toggle, the Config overloads never call Reset. Building the
        // catalogue therefore leaves the user's config file untouched, and Current shows whatever
        // the file holds. Default is only written to the file by ResetAll, ResetSection or Reset
        // on this value. The key is captured by the lambdas and doubles as the Name. Renaming the
        // setting here also changes which config entry it reads and writes.
        var v = new Value
        {
            Section = section, Name = key, Default = def, Min = min, Max = max, Step = step, Unit = unit,
            Description = description + " (config)",
            ConfigGet = () => LeviathanRuntime.Settings.GetConfig(key),
            ConfigSet = x => LeviathanRuntime.Settings.SetConfig(key, x)
        };
        // Added to the catalogue without a Reset, so the file's value wins at load.
        all.Add(v);
        // The returned value is stored in the static field that declared it.
        return v;
    }

    /// <summary>
    /// This is the whole-number variant: Step is fixed at 1, so Clamp rounds to whole units. For
    /// example, 10.4 % becomes 10 and 10.6 % becomes 11. The int default is stored as a float.
    /// </summary>
    private static Value Config(string section, string key, int def, float min, float max, string unit, string description)
    {
        var v = new Value
        {
            Section = section, Name = key, Default = def, Min = min, Max = max, Step = 1f, Unit = unit,
            Description = description + " (config)",
            ConfigGet = () => LeviathanRuntime.Settings.GetConfig(key),
            ConfigSet = x => LeviathanRuntime.Settings.SetConfig(key, x)
        };
        // Added without a Reset, like the other Config overloads.
        all.Add(v);
        return v;
    }

    /// <summary>
    /// This is the switch variant. IsBool makes Clamp snap to 0 or 1 and makes Format print true or
    /// false. Step is left at 0. Like the other Config overloads it does not Reset, so the file's
    /// value wins at load.
    /// </summary>
    private static Value Config(string section, string key, bool def, string description)
    {
        var v = new Value
        {
            Section = section, Name = key, Default = def ? 1f : 0f, Min = 0f, Max = 1f, IsBool = true,
            Description = description + " (config)",
            ConfigGet = () => LeviathanRuntime.Settings.GetConfig(key),
            ConfigSet = x => LeviathanRuntime.Settings.SetConfig(key, x)
        };
        // Added without a Reset, like the other Config overloads.
        all.Add(v);
        return v;
    }

    /// <summary>The full size followed by two fallback percentages as factors.</summary>
    internal static float[] Scales(Value first, Value second) => new[] { 1f, first.Current / 100f, second.Current / 100f };

    /// <summary>The unit with a leading space, "" when there is none.</summary>
    internal static string Unit(Value setting) => setting.Unit.Length > 0 ? " " + setting.Unit : "";

    /// <summary>
    /// Every setting, in memory or in the config, goes back to its default. Config-backed ones are
    /// written to the file only where the file differs from the default.
    /// </summary>
    internal static void ResetAll()
    {
        // Version goes up once per setting here, not once for the whole reset.
        foreach (var v in all)
            v.Reset();
    }

    /// <summary>
    /// Matching is by exact string, so a section name with a typo resets nothing and raises no
    /// error. Config-backed settings in the section are written back to their defaults in the file.
    /// </summary>
    internal static void ResetSection(string section)
    {
        // Only the settings whose Section string matches are reset. Each Reset raises Version, so
        // even a section whose values already equal their defaults counts as changed.
        foreach (var v in all.Where(x => x.Section == section))
            v.Reset();
    }

    // ------------------------------------------------------------- general

    /// <summary>Every sound of the worm (ours and the vanilla worm's own) and the game's camera shakes of its warnings, attacks and surfacing (off: silent, no shake); the proximity vibration has its own section.</summary>
    internal static readonly Value Sounds = Toggle(General, "Leviathan sounds", false,
        "Every sound of the worm (ours and the vanilla worm's own) and the game's camera shakes of its warnings, attacks and surfacing; off: silent, no shake (the proximity vibration has its own section)");

    /// <summary>Speed while approaching and in the Leap / From below, × the roaming speed.</summary>
    internal static readonly Value AttackSpeed = Config(General, "Attack speed multiplier", 1.8f, 1f, 4f, 0.05f, "×",
        "Speed while approaching and in the Leap / From below, × the roaming speed");

    /// <summary>Speed in the Charge, × the roaming speed.</summary>
    internal static readonly Value ChargeSpeed = Config(General, "Charge speed multiplier", 2.5f, 1f, 5f, 0.05f, "×",
        "Speed in the Charge, × the roaming speed");

    /// <summary>Chance per check that a roaming worm picks a random target.</summary>
    internal static readonly Value RandomChance = Config(General, "Random target chance", 10, 0f, 100f, "%",
        "Chance per check that a roaming worm picks a random target");

    /// <summary>How often a roaming worm rolls the random target chance.</summary>
    internal static readonly Value RandomCheckEvery = Add(General, "Random target check every", 10f, 2f, 60f, 1f, "s",
        "How often a roaming worm rolls the random target chance");

    /// <summary>No new attack mode for this long after one ends.</summary>
    internal static readonly Value AttackCooldown = Config(General, "Attack cooldown", 30f, 0f, 300f, 1f, "s",
        "No new attack mode for this long after one ends");

    /// <summary>A random target must be within this of the head.</summary>
    internal static readonly Value HuntReach = Add(General, "Max hunt distance", 400f, 100f, 1000f, 10f, "m",
        "A random target must be within this of the head");

    /// <summary>Slowest speed near the attack's ideal distance, and while preparing (never above the roaming speed).</summary>
    internal static readonly Value HoldSpeed = Add(General, "Hold speed", 10f, 2f, 40f, 1f, "m/s",
        "Slowest speed near the attack's ideal distance, and while preparing (never above the roaming speed)");

    /// <summary>It slows from full speed to the hold speed over this distance before the ideal distance.</summary>
    internal static readonly Value SlowDownOver = Add(General, "Slow down over", 80f, 10f, 200f, 5f, "m",
        "It slows from full speed to the hold speed over this distance before the ideal distance");

    /// <summary>In range and preparing it aims at the ideal-distance circle round the target, this far ahead of where it is (it rounds the target).</summary>
    internal static readonly Value HoldLead = Add(General, "Hold circle lead angle", 45f, 0f, 90f, 1f, "°",
        "In range and preparing it aims at the ideal-distance circle round the target, this far ahead of where it is (it rounds the target)");

    /// <summary>Closer than the range, it heads for a spot this far beyond the ideal distance to get back out (never past halfway from the ideal distance to the range's far end).</summary>
    internal static readonly Value BackOut = Add(General, "Back-out distance", 40f, 0f, 150f, 5f, "m",
        "Closer than the range, it heads for a spot this far beyond the ideal distance to get back out (never past halfway from the ideal distance to the range's far end)");

    /// <summary>Once in the attack's range (approaching or preparing) it still counts as in range this far outside it, so rounding the target doesn't drop it.</summary>
    internal static readonly Value HoldSlack = Add(General, "Hold range slack", 10f, 0f, 40f, 1f, "m",
        "Once in the attack's range (approaching or preparing) it still counts as in range this far outside it, so rounding the target doesn't drop it");

    /// <summary>The approach is planned again when the target moved this far from its aim.</summary>
    internal static readonly Value ReAim = Add(General, "Re-aim distance", 20f, 5f, 60f, 1f, "m",
        "The approach is planned again when the target moved this far from its aim");

    /// <summary>An attack mode with no attack after this long ends.</summary>
    internal static readonly Value ApproachTimeout = Add(General, "Approach timeout", 45f, 10f, 180f, 1f, "s",
        "An attack mode with no attack after this long ends");

    /// <summary>The head never turns tighter than this, sideways or up and down, while roaming.</summary>
    internal static readonly Value MinTurn = Add(Movement, "Min turn radius", 30f, 10f, 120f, 1f, "m",
        "The head never turns tighter than this, sideways or up and down, while roaming");

    /// <summary>The same during approaches and attacks.</summary>
    internal static readonly Value MinTurnAttack = Add(Movement, "Min turn radius while attacking", 20f, 5f, 80f, 1f, "m",
        "The same during approaches and attacks");

    /// <summary>A new stretch of path (an attack, a re-plan, back to roaming) bends in from the head's own line over this length.</summary>
    internal static readonly Value JoinBlend = Add(Movement, "Join blend length", 40f, 0f, 150f, 5f, "m",
        "A new stretch of path (an attack, a re-plan, back to roaming) bends in from the head's own line over this length");

    /// <summary>While roaming its path keeps this far from every player and the dummy (from the body's surface): it steers round them, or dives under when it's too late.</summary>
    internal static readonly Value RoamClearance = Add(Movement, "Roaming player clearance", 8f, 0f, 30f, 1f, "m",
        "While roaming its path keeps this far from every player and the dummy (from the body's surface): it steers round them, or dives under when it's too late");

    /// <summary>No change to its path starts closer to the head than this much travel (+5 m), so every player has the change before their view of the worm gets there.</summary>
    internal static readonly Value PathLead = Add(Movement, "Path change lead", 0.5f, 0.2f, 2f, 0.05f, "s",
        "No change to its path starts closer to the head than this much travel (+5 m), so every player has the change before their view of the worm gets there");

    /// <summary>In range this long (added up) without the chosen attack fitting: another attack that fits is used (never for an attack forced with Shift+F6 or a Test button).</summary>
    internal static readonly Value FallbackAfter = Add(General, "Fallback after", 10f, 2f, 60f, 1f, "s",
        "In range this long (added up) without the chosen attack fitting: another attack that fits is used (never for an attack forced with Shift+F6 or a Test button)");

    /// <summary>A target this near a safe zone (ship, doors) is dropped.</summary>
    internal static readonly Value SafeMargin = Add(General, "Target safe margin", 10f, 0f, 40f, 1f, "m",
        "A target this near a safe zone (ship, doors) is dropped");

    /// <summary>How often the Leap is chosen (0 = never).</summary>
    internal static readonly Value LeapWeight = Config(General, "Leap weight", 1f, 0f, 10f, 0.1f, "",
        "How often the Leap is chosen (0 = never)");

    /// <summary>How often From below is chosen (0 = never).</summary>
    internal static readonly Value FromBelowWeight = Config(General, "From below weight", 1f, 0f, 10f, 0.1f, "",
        "How often From below is chosen (0 = never)");

    /// <summary>How often the Charge is chosen (0 = never).</summary>
    internal static readonly Value ChargeWeight = Config(General, "Charge weight", 1f, 0f, 10f, 0.1f, "",
        "How often the Charge is chosen (0 = never)");

    /// <summary>An arc (Leap, From below) still fits with this many of its 9 check points under the ground (a hump).</summary>
    internal static readonly Value ArcHump = Add(General, "Arc points under the ground", 3f, 0f, 9f, 1f, "of 9",
        "An arc (Leap, From below) still fits with this many of its 9 check points under the ground (a hump)");

    // ----------------------------------------------------- prep & warnings

    /// <summary>Shortest random wait underground once the attack fits.</summary>
    internal static readonly Value PrepMin = Config(Prep, "Attack prep min", 2f, 0f, 30f, 0.1f, "s",
        "Shortest random wait underground once the attack fits");

    /// <summary>Longest random wait underground once the attack fits.</summary>
    internal static readonly Value PrepMax = Config(Prep, "Attack prep max", 6f, 0f, 30f, 0.1f, "s",
        "Longest random wait underground once the attack fits");

    /// <summary>While preparing, the attack is checked again this often.</summary>
    internal static readonly Value PrepCheck = Add(Prep, "Prep re-check every", 0.5f, 0.1f, 2f, 0.1f, "s",
        "While preparing, the attack is checked again this often");

    /// <summary>The preparation's soft rumble at its start.</summary>
    internal static readonly Value PrepVolumeStart = Add(Prep, "Prep rumble volume start", 0.15f, 0f, 1f, 0.01f, "",
        "The preparation's soft rumble at its start");

    /// <summary>The preparation's rumble at its end (it grows).</summary>
    internal static readonly Value PrepVolumeEnd = Add(Prep, "Prep rumble volume end", 0.6f, 0f, 1f, 0.01f, "",
        "The preparation's rumble at its end (it grows)");

    /// <summary>The Leap's warning at its exit point; the spot is taken at its end.</summary>
    internal static readonly Value LeapWarnTime = Add(Prep, "Leap warning time", 1.5f, 0.3f, 5f, 0.1f, "s",
        "The Leap's warning at its exit point; the spot is taken at its end");

    /// <summary>How fast the head goes on deep under the exit point during the Leap's warning.</summary>
    internal static readonly Value LeapWarnSpeed = Add(Prep, "Leap warning head speed", 6f, 1f, 30f, 1f, "m/s",
        "How fast the head goes on deep under the exit point during the Leap's warning");

    /// <summary>How long its rise into the Charge takes (the run-up ÷ this = its speed while it comes up).</summary>
    internal static readonly Value ChargeWarnTime = Add(Prep, "Charge warning time", 2f, 0.3f, 5f, 0.1f, "s",
        "How long its rise into the Charge takes (the run-up ÷ this = its speed while it comes up)");

    /// <summary>The launch, eruption, break-out, roar and dive sounds.</summary>
    internal static readonly Value AttackVolume = Add(Prep, "Attack sounds volume", 1f, 0f, 2f, 0.05f, "",
        "The launch, eruption, break-out, roar and dive sounds");

    /// <summary>Camera shake strength for the Leap's warning and launch.</summary>
    internal static readonly Value LeapShake = Add(Prep, "Leap shake", 1f, 0f, 3f, 0.05f, "×",
        "Camera shake strength for the Leap's warning and launch");

    /// <summary>Camera shake strength for From below's eruption.</summary>
    internal static readonly Value FromBelowShake = Add(Prep, "From below shake", 1.5f, 0f, 3f, 0.05f, "×",
        "Camera shake strength for From below's eruption");

    /// <summary>Camera shake strength when the Charge starts.</summary>
    internal static readonly Value ChargeShake = Add(Prep, "Charge shake", 0.8f, 0f, 3f, 0.05f, "×",
        "Camera shake strength when the Charge starts");

    /// <summary>Camera shake strength when the body goes back into the ground.</summary>
    internal static readonly Value DiveShake = Add(Prep, "Dive shake", 1f, 0f, 3f, 0.05f, "×",
        "Camera shake strength when the body goes back into the ground");

    /// <summary>How far a shake of strength 1 is felt (the stronger kinds nearer, in vanilla's steps); strength × this for the others.</summary>
    internal static readonly Value ShakeRadius = Add(Prep, "Shake radius", 120f, 20f, 400f, 5f, "m",
        "How far a shake of strength 1 is felt (the stronger kinds nearer, in vanilla's steps); strength × this for the others");

    // -------------------------------------------------------------- leap

    /// <summary>Shortest distance it launches from (from where it breaks out to the target; the approach adds its run-up).</summary>
    internal static readonly Value LeapMin = Config(Leap, "Leap distance min", 80f, 30f, 300f, 1f, "m",
        "Shortest distance it launches from (from where it breaks out to the target; the approach adds its run-up)");

    /// <summary>Longest distance it launches from (from where it breaks out to the target; the approach adds its run-up).</summary>
    internal static readonly Value LeapMax = Config(Leap, "Leap distance max", 150f, 40f, 300f, 1f, "m",
        "Longest distance it launches from (from where it breaks out to the target; the approach adds its run-up)");

    /// <summary>The distance it slows down for, holds and circles at (kept inside the range; from where it breaks out, the run-up added).</summary>
    internal static readonly Value LeapIdeal = Add(Leap, "Leap ideal distance", 115f, 30f, 300f, 1f, "m",
        "The distance it slows down for, holds and circles at (kept inside the range; from where it breaks out, the run-up added)");

    /// <summary>It still fits with the target this much outside the range (from the exit point).</summary>
    internal static readonly Value LeapSlack = Add(Leap, "Leap range slack", 15f, 0f, 50f, 1f, "m",
        "It still fits with the target this much outside the range (from the exit point)");

    /// <summary>How far ahead of the head, toward the target, it breaks out (farther when the head is deep, so it can curve up onto its exit angle under the ground; right at the head when its centre is out of the ground or less than a quarter of its radius under it).</summary>
    internal static readonly Value LeapExit = Add(Leap, "Leap exit ahead", 8f, 0f, 40f, 1f, "m",
        "How far ahead of the head, toward the target, it breaks out (farther when the head is deep, so it can curve up onto its exit angle under the ground; right at the head when its centre is out of the ground or less than a quarter of its radius under it)");

    /// <summary>The arc's height as a part of the distance, between the min and max.</summary>
    internal static readonly Value LeapHeightPerMetre = Add(Leap, "Leap arc height per metre", 0.4f, 0.1f, 1f, 0.01f, "×",
        "The arc's height as a part of the distance, between the min and max");

    /// <summary>Lowest full arc.</summary>
    internal static readonly Value LeapHeightMin = Add(Leap, "Leap arc height min", 40f, 5f, 150f, 1f, "m",
        "Lowest full arc");

    /// <summary>Highest full arc.</summary>
    internal static readonly Value LeapHeightMax = Add(Leap, "Leap arc height max", 60f, 5f, 150f, 1f, "m",
        "Highest full arc");

    /// <summary>How steeply it leaves the ground (90 = straight up); it bends over from the start (raised if the arc is too steep for it).</summary>
    internal static readonly Value LeapExitAngle = Add(Leap, "Leap exit angle", 70f, 30f, 90f, 1f, "°",
        "How steeply it leaves the ground (90 = straight up); it bends over from the start (raised if the arc is too steep for it)");

    /// <summary>How steeply it comes down and dives in (90 = straight down; raised if the arc is too steep for it).</summary>
    internal static readonly Value LeapEntryAngle = Add(Leap, "Leap entry angle", 65f, 15f, 90f, 1f, "°",
        "How steeply it comes down and dives in (90 = straight down; raised if the arc is too steep for it)");

    /// <summary>The arc's shape: 1 = round (each half a piece of an ellipse), lower = a pointed arch (never straight).</summary>
    internal static readonly Value LeapCrest = Add(Leap, "Leap crest roundness", 1f, 0f, 1f, 0.05f, "",
        "The arc's shape: 1 = round (each half a piece of an ellipse), lower = a pointed arch (never straight)");

    /// <summary>0 = the descent mirrors the rise; 1 = the descent twice as wide (a long, gentle way down onto the target).</summary>
    internal static readonly Value LeapSymmetry = Add(Leap, "Leap arc symmetry", 0.2f, 0f, 1f, 0.05f, "",
        "0 = the descent mirrors the rise; 1 = the descent twice as wide (a long, gentle way down onto the target)");

    /// <summary>Its centre reaches the ground this far beyond the target's spot (0: right on it).</summary>
    internal static readonly Value LeapPast = Add(Leap, "Leap landing past target", 0f, 0f, 60f, 1f, "m",
        "Its centre reaches the ground this far beyond the target's spot (0: right on it)");

    /// <summary>It counts as dived once its centre is this far under the ground beyond the body's radius (it curves on to level out deeper).</summary>
    internal static readonly Value LeapDiveDepth = Add(Leap, "Leap dive depth", 12f, 2f, 50f, 1f, "m",
        "It counts as dived once its centre is this far under the ground beyond the body's radius (it curves on to level out deeper)");

    /// <summary>The arc's height tried next when the full one doesn't fit.</summary>
    internal static readonly Value LeapFallback1 = Add(Leap, "Leap fallback 1", 75f, 10f, 100f, 1f, "%",
        "The arc's height tried next when the full one doesn't fit");

    /// <summary>The last arc height tried.</summary>
    internal static readonly Value LeapFallback2 = Add(Leap, "Leap fallback 2", 50f, 10f, 100f, 1f, "%",
        "The last arc height tried");

    /// <summary>How high over where it breaks out its arc may rise to reach someone high up (a roof, a catwalk, a rock top: its crest goes through them); Titan's highest structures stand about 95 m over the ground beside them.</summary>
    internal static readonly Value LeapMaxHeight = Add(Leap, "Leap max height", 100f, 20f, 200f, 5f, "m",
        "How high over where it breaks out its arc may rise to reach someone high up (a roof, a catwalk, a rock top: its crest goes through them); Titan's highest structures stand about 95 m over the ground beside them");

    // ---------------------------------------------------------- from below

    /// <summary>Closest target distance it's used at.</summary>
    internal static readonly Value FromBelowMin = Add(FromBelow, "From below range min", 25f, 10f, 150f, 1f, "m",
        "Closest target distance it's used at");

    /// <summary>Farthest target distance it's used at.</summary>
    internal static readonly Value FromBelowMax = Add(FromBelow, "From below range max", 70f, 15f, 200f, 1f, "m",
        "Farthest target distance it's used at");

    /// <summary>The distance it slows down for, holds and circles at (kept inside the range).</summary>
    internal static readonly Value FromBelowIdeal = Add(FromBelow, "From below ideal distance", 45f, 10f, 200f, 1f, "m",
        "The distance it slows down for, holds and circles at (kept inside the range)");

    /// <summary>From the dirt burst on the target's spot (the spot is taken) until it's under it (it comes round under it in this time).</summary>
    internal static readonly Value FromBelowDelay = Add(FromBelow, "From below delay", 1.5f, 0.3f, 5f, 0.1f, "s",
        "From the dirt burst on the target's spot (the spot is taken) until it's under it (it comes round under it in this time)");

    /// <summary>Under the spot: from the vanilla emerge warning (rumble, ground burst) to the eruption, at least this long (random).</summary>
    internal static readonly Value FromBelowEmergeMin = Add(FromBelow, "From below emerge delay min", 0.8f, 0.1f, 5f, 0.1f, "s",
        "Under the spot: from the vanilla emerge warning (rumble, ground burst) to the eruption, at least this long (random)");

    /// <summary>Under the spot: from the vanilla emerge warning to the eruption, at most this long (random).</summary>
    internal static readonly Value FromBelowEmergeMax = Add(FromBelow, "From below emerge delay max", 1.6f, 0.1f, 5f, 0.1f, "s",
        "Under the spot: from the vanilla emerge warning to the eruption, at most this long (random)");

    /// <summary>How steeply it erupts (90 = straight up); it bends over from the start.</summary>
    internal static readonly Value FromBelowExitAngle = Add(FromBelow, "From below exit angle", 80f, 30f, 90f, 1f, "°",
        "How steeply it erupts (90 = straight up); it bends over from the start");

    /// <summary>The crest's height over the spot.</summary>
    internal static readonly Value FromBelowHeight = Config(FromBelow, "From below height", 70f, 20f, 120f, 1f, "m",
        "The crest's height over the spot");

    /// <summary>Shortest distance from the exit to where it goes back in.</summary>
    internal static readonly Value FromBelowLengthMin = Config(FromBelow, "From below length min", 120f, 60f, 250f, 1f, "m",
        "Shortest distance from the exit to where it goes back in");

    /// <summary>Longest distance from the exit to where it goes back in.</summary>
    internal static readonly Value FromBelowLengthMax = Config(FromBelow, "From below length max", 140f, 60f, 250f, 1f, "m",
        "Longest distance from the exit to where it goes back in");

    /// <summary>The arc's shape: 1 = round like a half circle (each half a piece of an ellipse), lower = a pointed arch (never straight).</summary>
    internal static readonly Value FromBelowCrest = Add(FromBelow, "From below crest roundness", 1f, 0f, 1f, 0.05f, "",
        "The arc's shape: 1 = round like a half circle (each half a piece of an ellipse), lower = a pointed arch (never straight)");

    /// <summary>0 = the descent mirrors the rise; 1 = the descent twice as wide (a long, gentle way down).</summary>
    internal static readonly Value FromBelowSymmetry = Add(FromBelow, "From below arc symmetry", 0.3f, 0f, 1f, 0.05f, "",
        "0 = the descent mirrors the rise; 1 = the descent twice as wide (a long, gentle way down)");

    /// <summary>How steeply it comes down and dives in (90 = straight down).</summary>
    internal static readonly Value FromBelowEntryAngle = Add(FromBelow, "From below entry angle", 70f, 15f, 90f, 1f, "°",
        "How steeply it comes down and dives in (90 = straight down)");

    /// <summary>How deep (beyond the body's radius) it comes round under the spot.</summary>
    internal static readonly Value FromBelowDepth = Add(FromBelow, "From below depth", 30f, 10f, 80f, 1f, "m",
        "How deep (beyond the body's radius) it comes round under the spot");

    /// <summary>It counts as dived once its centre is this far under the ground beyond the body's radius (it curves on to level out deeper).</summary>
    internal static readonly Value FromBelowDiveDepth = Add(FromBelow, "From below dive depth", 12f, 2f, 50f, 1f, "m",
        "It counts as dived once its centre is this far under the ground beyond the body's radius (it curves on to level out deeper)");

    /// <summary>The arc's size (height and length) tried next when the full one doesn't fit.</summary>
    internal static readonly Value FromBelowFallback1 = Add(FromBelow, "From below fallback 1", 75f, 10f, 100f, 1f, "%",
        "The arc's size (height and length) tried next when the full one doesn't fit");

    /// <summary>The last arc size tried.</summary>
    internal static readonly Value FromBelowFallback2 = Add(FromBelow, "From below fallback 2", 50f, 10f, 100f, 1f, "%",
        "The last arc size tried");

    // ------------------------------------------------------------ charge

    /// <summary>Closest target distance it's used at, from where its rise is up (the approach adds its run-up).</summary>
    internal static readonly Value ChargeMin = Add(Charge, "Charge range min", 60f, 20f, 200f, 1f, "m",
        "Closest target distance it's used at, from where its rise is up (the approach adds its run-up)");

    /// <summary>Farthest target distance it's used at, from where its rise is up (the approach adds its run-up).</summary>
    internal static readonly Value ChargeMax = Add(Charge, "Charge range max", 120f, 30f, 300f, 1f, "m",
        "Farthest target distance it's used at, from where its rise is up (the approach adds its run-up)");

    /// <summary>The distance it slows down for, holds and circles at (kept inside the range; from where its rise is up, the run-up added).</summary>
    internal static readonly Value ChargeIdeal = Add(Charge, "Charge ideal distance", 90f, 20f, 300f, 1f, "m",
        "The distance it slows down for, holds and circles at (kept inside the range; from where its rise is up, the run-up added)");

    /// <summary>Its centre over the smoothed ground, × the body's radius (1 = its underside on the ground, 0 = half buried).</summary>
    internal static readonly Value ChargeRide = Add(Charge, "Charge ride height", 0.95f, -1f, 1.5f, 0.05f, "× radius",
        "Its centre over the smoothed ground, × the body's radius (1 = its underside on the ground, 0 = half buried)");

    /// <summary>How far it rushes on in a straight line after the target's spot.</summary>
    internal static readonly Value ChargeRunPast = Add(Charge, "Charge run past target", 100f, 20f, 300f, 5f, "m",
        "How far it rushes on in a straight line after the target's spot");

    /// <summary>How steeply it comes up out of the ground into the Charge, at its steepest (it eases in and out of it in smooth bends, as the dive; lower = a longer run-up, so it holds farther back).</summary>
    internal static readonly Value ChargeRiseAngle = Add(Charge, "Charge rise angle", 32f, 10f, 70f, 1f, "°",
        "How steeply it comes up out of the ground into the Charge, at its steepest (it eases in and out of it in smooth bends, as the dive; lower = a longer run-up, so it holds farther back)");

    /// <summary>How steeply it slides back into the ground after the run, at its steepest (it eases in and out of it in smooth bends; lower = a longer slide).</summary>
    internal static readonly Value ChargeDiveAngle = Add(Charge, "Charge dive angle", 32f, 10f, 70f, 1f, "°",
        "How steeply it slides back into the ground after the run, at its steepest (it eases in and out of it in smooth bends; lower = a longer slide)");

    /// <summary>Its line doesn't fit if the ground between two checks 8 m apart is steeper than this (a cliff).</summary>
    internal static readonly Value ChargeSlope = Add(Charge, "Charge max slope", Mathf.Atan2(10f, 8f) * Mathf.Rad2Deg, 20f, 80f, 0.1f, "°",
        "Its line doesn't fit if the ground between two checks 8 m apart is steeper than this (a cliff)");

    // ---------------------------------------------------------- recovery

    /// <summary>After the attack it stays deep and can't attack for this long.</summary>
    internal static readonly Value RecoveryTime = Config(Recovery, "Recovery time", 5f, 1f, 30f, 0.5f, "s",
        "After the attack it stays deep and can't attack for this long");

    /// <summary>Its speed while recovering, × the roaming speed.</summary>
    internal static readonly Value RecoverySpeed = Add(Recovery, "Recovery speed", 1f, 0.3f, 3f, 0.05f, "×",
        "Its speed while recovering, × the roaming speed");

    /// <summary>How deep (beyond the body's radius) it runs after the dive (From below never shallower than its own depth).</summary>
    internal static readonly Value RecoveryDepth = Add(Recovery, "Recovery depth", 25f, 5f, 80f, 1f, "m",
        "How deep (beyond the body's radius) it runs after the dive (From below never shallower than its own depth)");

    // --------------------------------------------------------- kills etc.

    /// <summary>Anyone this far beyond the body's radius from the centre of a part out of the ground touches it: the head kills, the rest hits and pushes (enemies 0.5 m more).</summary>
    internal static readonly Value KillReach = Add(Kills, "Kill reach", 0.3f, -3f, 5f, 0.1f, "m",
        "Anyone this far beyond the body's radius from the centre of a part out of the ground touches it: the head kills, the rest hits and pushes (enemies 0.5 m more)");

    /// <summary>Someone standing counts from their feet up to this height (enemies 2 m).</summary>
    internal static readonly Value StandingHeight = Add(Kills, "Standing height", 1.8f, 0.5f, 3f, 0.1f, "m",
        "Someone standing counts from their feet up to this height (enemies 2 m)");

    /// <summary>How much of the front of the body counts as the head: touching it kills, in every state (roaming too); the rest of the body only hurts and pushes.</summary>
    internal static readonly Value HeadReach = Add(Kills, "Head reach", 10f, 2f, 40f, 1f, "m",
        "How much of the front of the body counts as the head: touching it kills, in every state (roaming too); the rest of the body only hurts and pushes");

    /// <summary>Damage to a player touching the body behind the head (0: only the push; under 50 it can't kill a healthy player, as the game's own rule).</summary>
    internal static readonly Value BodyHitDamage = Config(Kills, "Body hit damage", 10, 0f, 100f, "",
        "Damage to a player touching the body behind the head (0: only the push; under 50 it can't kill a healthy player, as the game's own rule)");

    /// <summary>How hard the body pushes someone away from itself (a player as the game's own pushes do, fading).</summary>
    internal static readonly Value BodyPushStrength = Config(Kills, "Body push strength", 12f, 0f, 40f, 0.5f, "m/s",
        "How hard the body pushes someone away from itself (a player as the game's own pushes do, fading)");

    /// <summary>The push also goes along the way that part of the body is moving, × the worm's speed.</summary>
    internal static readonly Value PushInertia = Add(Kills, "Push inertia", 0.5f, 0f, 2f, 0.05f, "×",
        "The push also goes along the way that part of the body is moving, × the worm's speed");

    /// <summary>The push's upward part is capped at this (never downward), so a body hit isn't a launcher.</summary>
    internal static readonly Value PushUpMax = Add(Kills, "Push up max", 4f, 0f, 20f, 0.5f, "m/s",
        "The push's upward part is capped at this (never downward), so a body hit isn't a launcher");

    /// <summary>An enemy touching the body behind the head is hit for this (a shovel hit is 1); only the head kills enemies.</summary>
    internal static readonly Value BodyHitEnemies = Add(Kills, "Body hit on enemies", 1f, 0f, 10f, 1f, "",
        "An enemy touching the body behind the head is hit for this (a shovel hit is 1); only the head kills enemies");

    /// <summary>After the body hit someone, nothing more from the body for them for this long.</summary>
    internal static readonly Value BodyHitCooldown = Add(Kills, "Body hit cooldown", 1f, 0.1f, 10f, 0.1f, "s",
        "After the body hit someone, nothing more from the body for them for this long");

    /// <summary>The body pushes enemies too (along their navmesh over 0.3 s; never ones that are dead, in a special animation or without a navmesh agent).</summary>
    internal static readonly Value PushEnemies = Toggle(Kills, "Push enemies", true,
        "The body pushes enemies too (along their navmesh over 0.3 s; never ones that are dead, in a special animation or without a navmesh agent)");

    // ---------------------------------------------------------- quicksand

    /// <summary>Wherever the body grazes or crosses the natural ground it leaves a strip of quicksand (vanilla's: it slows, sinks, kills when fully sunk) that dries up.</summary>
    internal static readonly Value QuicksandOn = Config(Quicksand, "Quicksand trail", true,
        "Wherever the body grazes or crosses the natural ground it leaves a strip of quicksand (vanilla's: it slows, sinks, kills when fully sunk) that dries up");

    /// <summary>Each piece of the strip lasts a random time between this and the max.</summary>
    internal static readonly Value QuicksandLifeMin = Config(Quicksand, "Quicksand life min", 40f, 5f, 300f, 1f, "s",
        "Each piece of the strip lasts a random time between this and the max");

    /// <summary>The longest a piece of the strip lasts.</summary>
    internal static readonly Value QuicksandLifeMax = Config(Quicksand, "Quicksand life max", 90f, 5f, 300f, 1f, "s",
        "The longest a piece of the strip lasts");

    /// <summary>How much slower a player moves in it (vanilla's quicksand: 1.6).</summary>
    internal static readonly Value QuicksandSlow = Add(Quicksand, "Quicksand slow-down", 1.6f, 1f, 5f, 0.05f, "×",
        "How much slower a player moves in it (vanilla's quicksand: 1.6)");

    /// <summary>How fast a player sinks in it: fully sunk (dead) after 1 ÷ this seconds (vanilla's quicksand: 0.21, about 4.8 s).</summary>
    internal static readonly Value QuicksandSink = Add(Quicksand, "Quicksand sinking speed", 0.21f, 0.02f, 1f, 0.01f, "/s",
        "How fast a player sinks in it: fully sunk (dead) after 1 ÷ this seconds (vanilla's quicksand: 0.21, about 4.8 s)");

    /// <summary>How wide the strip is, × the body's width where it meets the ground (at least 3 m).</summary>
    internal static readonly Value QuicksandWidth = Add(Quicksand, "Quicksand width factor", 1f, 0.3f, 2f, 0.05f, "×",
        "How wide the strip is, × the body's width where it meets the ground (at least 3 m)");

    /// <summary>When a piece starts drying up: from there to its end it shrinks to 30 % and fades away.</summary>
    internal static readonly Value QuicksandDries = Add(Quicksand, "Quicksand dries from", 0.4f, 0f, 0.95f, 0.05f, "of its life",
        "When a piece starts drying up: from there to its end it shrinks to 30 % and fades away");

    /// <summary>At most this many pieces at once (every worm), the oldest removed first (each one is a decal and a trigger).</summary>
    internal static readonly Value QuicksandMax = Add(Quicksand, "Quicksand pieces max", 200f, 10f, 500f, 10f, "",
        "At most this many pieces at once (every worm), the oldest removed first (each one is a decal and a trigger)");

    /// <summary>How long each piece of the strip is (each is one trigger box and one decal, end to end).</summary>
    internal static readonly Value QuicksandPiece = Add(Quicksand, "Quicksand piece length", 8f, 4f, 20f, 1f, "m",
        "How long each piece of the strip is (each is one trigger box and one decal, end to end)");

    // ---------------------------------------------------------- particles

    /// <summary>Our dirt bursts: where the head breaks the surface and dives in, under the target in From below's warning, along the Charge.</summary>
    internal static readonly Value AttackParticles = Toggle(Particles, "Attack particles", true,
        "Our dirt bursts: where the head breaks the surface and dives in, under the target in From below's warning, along the Charge");

    /// <summary>Every size, radius, speed and gravity below, × this (1: sized for our head, which is the vanilla worm's own size).</summary>
    internal static readonly Value ParticleScale = Add(Particles, "Particle scale", 1f, 0.25f, 4f, 0.05f, "×",
        "Every size, radius, speed and gravity below, × this (1: sized for our head, which is the vanilla worm's own size)");

    /// <summary>Every particle count and rate (the bursts, the continuous clods, clouds and dirt trail, the furrow) × this (1: no change).</summary>
    internal static readonly Value ParticleAmount = Add(Particles, "Particle amount", 1f, 0f, 4f, 0.05f, "×",
        "Every particle count and rate (the bursts, the continuous clods, clouds and dirt trail, the furrow) × this (1: no change)");

    /// <summary>Every particle's size (clods, clouds, ring, dust, dirt trail) × this, on top of Particle scale (1: no change).</summary>
    internal static readonly Value ParticleSize = Add(Particles, "Particle size", 1f, 0.1f, 4f, 0.05f, "×",
        "Every particle's size (clods, clouds, ring, dust, dirt trail) × this, on top of Particle scale (1: no change)");

    /// <summary>How long every particle lives × this (1: no change).</summary>
    internal static readonly Value ParticleLifetime = Add(Particles, "Particle lifetime", 1f, 0.1f, 4f, 0.05f, "×",
        "How long every particle lives × this (1: no change)");

    /// <summary>The see-through layers' opacity (the dust layer and the dirt trail) × this, at most fully opaque (1: no change).</summary>
    internal static readonly Value ParticleOpacity = Add(Particles, "Particle opacity", 1f, 0f, 3f, 0.05f, "×",
        "The see-through layers' opacity (the dust layer and the dirt trail) × this, at most fully opaque (1: no change)");

    /// <summary>The continuous debris' cost: how far it shows, how far clods are real meshes, how many live at once and per frame, how much work a frame may do (High: the full look; Medium: about a third of its cost; Low: cheaper still).</summary>
    internal static readonly Value DebrisQuality = Choice(Particles, "Debris quality", 1, new[] { "Low", "Medium", "High" },
        "The continuous debris' cost: how far it shows, how far clods are real meshes, how many live at once and per frame, how much work a frame may do (High: the full look; Medium: about a third of its cost; Low: cheaper still)");

    /// <summary>Debris is at full strength this near the camera, then thins out (× the quality: Low 0.6, Medium 1, High 2.5).</summary>
    internal static readonly Value DebrisNear = Add(Particles, "Debris full distance", 80f, 10f, 300f, 5f, "m",
        "Debris is at full strength this near the camera, then thins out (× the quality: Low 0.6, Medium 1, High 2.5)");

    /// <summary>No continuous debris beyond this distance from the camera (× the quality: Low 0.6, Medium 1, High 2.5).</summary>
    internal static readonly Value DebrisFar = Add(Particles, "Debris max distance", 200f, 30f, 600f, 10f, "m",
        "No continuous debris beyond this distance from the camera (× the quality: Low 0.6, Medium 1, High 2.5)");

    /// <summary>Debris thrown all the time wherever the body breaks through a surface, in every state: each hole in the ground, each wall, floor, roof or rock it passes through, and all along the furrow where it runs half buried (at most 1000 live clods and 200 clouds).</summary>
    internal static readonly Value Continuous = Toggle(Particles, "Continuous clods", true,
        "Debris thrown all the time wherever the body breaks through a surface, in every state: each hole in the ground, each wall, floor, roof or rock it passes through, and all along the furrow where it runs half buried (at most 1000 live clods and 200 clouds)");

    /// <summary>Clods per second from each hole in the ground and each place it breaks through a structure (the furrow has its own amount).</summary>
    internal static readonly Value ContinuousRate = Add(Particles, "Continuous clods rate", 28f, 0f, 200f, 1f, "/s",
        "Clods per second from each hole in the ground and each place it breaks through a structure (the furrow has its own amount)");

    /// <summary>Soft, low-opacity dust puffs all the time wherever the body crosses or grazes the surface (holes, the furrow, structures), in the surface's colour, lighter than the clods; they rise a little, drift and shrink away (needs the game's transparent dust material, see the log).</summary>
    internal static readonly Value TrailOn = Toggle(Particles, "Dirt trail on", true,
        "Soft, low-opacity dust puffs all the time wherever the body crosses or grazes the surface (holes, the furrow, structures), in the surface's colour, lighter than the clods; they rise a little, drift and shrink away (needs the game's transparent dust material, see the log)");

    /// <summary>How many dust puffs (1: 5 a second at each hole, 1.2 a second each side every 5 m of furrow, 3 at each structure crossing; × the quality and the distance).</summary>
    internal static readonly Value TrailAmount = Add(Particles, "Dirt trail amount", 3f, 0f, 6f, 0.05f, "×",
        "How many dust puffs (1: 5 a second at each hole, 1.2 a second each side every 5 m of furrow, 3 at each structure crossing; × the quality and the distance)");

    /// <summary>A dust puff's size when it appears (between 0.6 and 1.4 × this; it grows a little, then shrinks away).</summary>
    internal static readonly Value TrailSize = Add(Particles, "Dirt trail size", 5f, 0.5f, 15f, 0.25f, "m",
        "A dust puff's size when it appears (between 0.6 and 1.4 × this; it grows a little, then shrinks away)");

    /// <summary>How opaque each puff is (low: several overlapping make a dust curtain).</summary>
    internal static readonly Value TrailOpacity = Add(Particles, "Dirt trail opacity", 0.35f, 0.02f, 1f, 0.01f, "",
        "How opaque each puff is (low: several overlapping make a dust curtain)");

    /// <summary>At each hole and structure crossing, this part of the puffs comes from the body's two edges where it meets the surface (split between them), the rest from the middle.</summary>
    internal static readonly Value TrailSideShare = Add(Particles, "Dirt trail side share", 75f, 0f, 100f, 5f, "%",
        "At each hole and structure crossing, this part of the puffs comes from the body's two edges where it meets the surface (split between them), the rest from the middle");

    /// <summary>How fast the edge puffs (and a furrow's) are shoved outward, away from the body (they also rise a little).</summary>
    internal static readonly Value TrailSidePush = Add(Particles, "Dirt trail side push", 3f, 0f, 12f, 0.25f, "m/s",
        "How fast the edge puffs (and a furrow's) are shoved outward, away from the body (they also rise a little)");

    /// <summary>How far the dust's colour (the ground's own, a little desaturated) is lifted towards white.</summary>
    internal static readonly Value TrailLightness = Add(Particles, "Dirt trail lightness", 10f, 0f, 60f, 1f, "%",
        "How far the dust's colour (the ground's own, a little desaturated) is lifted towards white");

    /// <summary>The dust's colour × this tint (slightly brown by default): red.</summary>
    internal static readonly Value TrailTintRed = Add(Particles, "Dirt trail tint red", 1f, 0f, 1.5f, 0.01f, "×",
        "The dust's colour × this tint (slightly brown by default): red");

    /// <summary>The dust's colour × this tint: green.</summary>
    internal static readonly Value TrailTintGreen = Add(Particles, "Dirt trail tint green", 0.93f, 0f, 1.5f, 0.01f, "×",
        "The dust's colour × this tint: green");

    /// <summary>The dust's colour × this tint: blue.</summary>
    internal static readonly Value TrailTintBlue = Add(Particles, "Dirt trail tint blue", 0.82f, 0f, 1.5f, 0.01f, "×",
        "The dust's colour × this tint: blue");

    /// <summary>How long a puff lives (between 0.7 and 1.3 × this).</summary>
    internal static readonly Value TrailLife = Add(Particles, "Dirt trail lifetime", 3f, 0.5f, 8f, 0.1f, "s",
        "How long a puff lives (between 0.7 and 1.3 × this)");

    /// <summary>The head's break-out and dive bursts also throw the big clouds while the worm roams (attacks always do).</summary>
    internal static readonly Value CloudsRoaming = Toggle(Particles, "Big clouds while roaming", false,
        "The head's break-out and dive bursts also throw the big clouds while the worm roams (attacks always do)");

    /// <summary>The head's break-out and dive bursts also throw the shockwave ring while the worm roams (attacks always do).</summary>
    internal static readonly Value RingRoaming = Toggle(Particles, "Ring while roaming", false,
        "The head's break-out and dive bursts also throw the shockwave ring while the worm roams (attacks always do)");

    /// <summary>The spray up and out to both sides all along a half-buried stretch, every 5 m (1: 8 clods and 1.2 clouds per second each side, 2.5× at its front like a bow wave; 0 = none).</summary>
    internal static readonly Value FurrowAmount = Add(Particles, "Furrow spray amount", 1f, 0f, 4f, 0.05f, "×",
        "The spray up and out to both sides all along a half-buried stretch, every 5 m (1: 8 clods and 1.2 clouds per second each side, 2.5× at its front like a bow wave; 0 = none)");

    /// <summary>Clods take the texture and colour of what they come out of (a terrain's main layer there, a wall's or a rock's material) and the clouds its colour; off: the colours below everywhere.</summary>
    internal static readonly Value MatchSurface = Toggle(Particles, "Dirt matches the surface", true,
        "Clods take the texture and colour of what they come out of (a terrain's main layer there, a wall's or a rock's material) and the clouds its colour; off: the colours below everywhere");

    /// <summary>Debris also where the body passes through building walls, floors, roofs, rocks and other structures, thrown out along the surface.</summary>
    internal static readonly Value Structures = Toggle(Particles, "Debris from structures", true,
        "Debris also where the body passes through building walls, floors, roofs, rocks and other structures, thrown out along the surface");

    /// <summary>Clods thrown at once (the burst at 0 s; half sand, half dark earth).</summary>
    internal static readonly Value DirtFirst = Add(Particles, "Dirt first burst", 30f, 0f, 200f, 1f, "",
        "Clods thrown at once (the burst at 0 s; half sand, half dark earth)");

    /// <summary>The two later bursts (0.3 s and 0.6 s): fewest particles each.</summary>
    internal static readonly Value DirtLaterMin = Add(Particles, "Dirt later bursts min", 15f, 0f, 200f, 1f, "",
        "The two later bursts (0.3 s and 0.6 s): fewest particles each");

    /// <summary>The two later bursts: most particles each.</summary>
    internal static readonly Value DirtLaterMax = Add(Particles, "Dirt later bursts max", 30f, 0f, 200f, 1f, "",
        "The two later bursts: most particles each");

    /// <summary>How wide the spray of clods, clouds and dust opens (0 = straight up).</summary>
    internal static readonly Value DirtAngle = Add(Particles, "Dirt cone angle", 66f, 0f, 90f, 1f, "°",
        "How wide the spray of clods, clouds and dust opens (0 = straight up)");

    /// <summary>How big the area the clods and dust come out of is (the head is ~19 m across).</summary>
    internal static readonly Value DirtRadius = Add(Particles, "Dirt cone radius", 5f, 0.1f, 20f, 0.1f, "m",
        "How big the area the clods and dust come out of is (the head is ~19 m across)");

    /// <summary>Slowest throw.</summary>
    internal static readonly Value DirtSpeedMin = Add(Particles, "Dirt start speed min", 15f, 0f, 100f, 0.5f, "m/s",
        "Slowest throw");

    /// <summary>Fastest throw (more speed: lower the gravity too).</summary>
    internal static readonly Value DirtSpeedMax = Add(Particles, "Dirt start speed max", 35f, 0f, 100f, 0.5f, "m/s",
        "Fastest throw (more speed: lower the gravity too)");

    /// <summary>Smallest clod.</summary>
    internal static readonly Value DirtSizeMin = Add(Particles, "Dirt start size min", 0.4f, 0.05f, 10f, 0.05f, "m",
        "Smallest clod");

    /// <summary>Biggest clod.</summary>
    internal static readonly Value DirtSizeMax = Add(Particles, "Dirt start size max", 1.6f, 0.05f, 10f, 0.05f, "m",
        "Biggest clod");

    /// <summary>Shortest time a clump lives (it shrinks away at the end).</summary>
    internal static readonly Value DirtLifeMin = Add(Particles, "Dirt lifetime min", 1.2f, 0.2f, 10f, 0.1f, "s",
        "Shortest time a clump lives (it shrinks away at the end)");

    /// <summary>Longest time a clump lives.</summary>
    internal static readonly Value DirtLifeMax = Add(Particles, "Dirt lifetime max", 2f, 0.2f, 10f, 0.1f, "s",
        "Longest time a clump lives");

    /// <summary>Force over Lifetime Y, in world space (more negative: it falls back sooner).</summary>
    internal static readonly Value DirtGravity = Add(Particles, "Dirt gravity", -25f, -80f, 5f, 0.5f, "m/s²",
        "Force over Lifetime Y, in world space (more negative: it falls back sooner)");

    /// <summary>The sand clods' colour (and the dust's): red.</summary>
    internal static readonly Value DirtRed = Add(Particles, "Dirt colour red", 0.31f, 0f, 1f, 0.01f, "",
        "The sand clods' colour (and the dust's): red");

    /// <summary>The sand clods' colour (and the dust's): green.</summary>
    internal static readonly Value DirtGreen = Add(Particles, "Dirt colour green", 0.24f, 0f, 1f, 0.01f, "",
        "The sand clods' colour (and the dust's): green");

    /// <summary>The sand clods' colour (and the dust's): blue.</summary>
    internal static readonly Value DirtBlue = Add(Particles, "Dirt colour blue", 0.18f, 0f, 1f, 0.01f, "",
        "The sand clods' colour (and the dust's): blue");

    /// <summary>How opaque the dust layer is (0 = invisible; the clods are always solid).</summary>
    internal static readonly Value DirtAlpha = Add(Particles, "Dirt colour alpha", 0.6f, 0f, 1f, 0.01f, "",
        "How opaque the dust layer is (0 = invisible; the clods are always solid)");

    /// <summary>The dark earth clods' colour (half the clods): red.</summary>
    internal static readonly Value DirtDarkRed = Add(Particles, "Dark earth colour red", 0.13f, 0f, 1f, 0.01f, "",
        "The dark earth clods' colour (half the clods): red");

    /// <summary>The dark earth clods' colour: green.</summary>
    internal static readonly Value DirtDarkGreen = Add(Particles, "Dark earth colour green", 0.11f, 0f, 1f, 0.01f, "",
        "The dark earth clods' colour: green");

    /// <summary>The dark earth clods' colour: blue.</summary>
    internal static readonly Value DirtDarkBlue = Add(Particles, "Dark earth colour blue", 0.1f, 0f, 1f, 0.01f, "",
        "The dark earth clods' colour: blue");

    /// <summary>Fastest a clod tumbles on each axis (random between minus and plus this).</summary>
    internal static readonly Value DirtSpin = Add(Particles, "Clod spin", 180f, 0f, 720f, 5f, "°/s",
        "Fastest a clod tumbles on each axis (random between minus and plus this)");

    /// <summary>Each clod draws a short trail (a more dramatic spray).</summary>
    internal static readonly Value DirtTrails = Toggle(Particles, "Dirt trails", false,
        "Each clod draws a short trail (a more dramatic spray)");

    /// <summary>Clods bounce off the ground and buildings (world collision: costs performance).</summary>
    internal static readonly Value ClodBounce = Toggle(Particles, "Clod bounce", false,
        "Clods bounce off the ground and buildings (world collision: costs performance)");

    /// <summary>Big dirt clouds that pop up and shrink away, like the vanilla worm's (alpha clipped, no transparency needed).</summary>
    internal static readonly Value Clouds = Toggle(Particles, "Clouds", true,
        "Big dirt clouds that pop up and shrink away, like the vanilla worm's (alpha clipped, no transparency needed)");

    /// <summary>Clouds at once (the burst at 0 s).</summary>
    internal static readonly Value CloudFirst = Add(Particles, "Cloud first burst", 30f, 0f, 200f, 1f, "",
        "Clouds at once (the burst at 0 s)");

    /// <summary>Clouds per second after that, for the emit time.</summary>
    internal static readonly Value CloudRate = Add(Particles, "Cloud rate", 150f, 0f, 500f, 5f, "/s",
        "Clouds per second after that, for the emit time");

    /// <summary>How long the clouds keep coming.</summary>
    internal static readonly Value CloudTime = Add(Particles, "Cloud emit time", 1.5f, 0.1f, 2.9f, 0.1f, "s",
        "How long the clouds keep coming");

    /// <summary>How big the area the clouds come out of is.</summary>
    internal static readonly Value CloudRadius = Add(Particles, "Cloud cone radius", 8f, 0.5f, 40f, 0.5f, "m",
        "How big the area the clouds come out of is");

    /// <summary>Slowest cloud.</summary>
    internal static readonly Value CloudSpeedMin = Add(Particles, "Cloud speed min", 10f, 0f, 120f, 1f, "m/s",
        "Slowest cloud");

    /// <summary>Fastest cloud.</summary>
    internal static readonly Value CloudSpeedMax = Add(Particles, "Cloud speed max", 45f, 0f, 120f, 1f, "m/s",
        "Fastest cloud");

    /// <summary>Smallest cloud (at its fullest, just after it appears).</summary>
    internal static readonly Value CloudSizeMin = Add(Particles, "Cloud size min", 3f, 0.5f, 40f, 0.5f, "m",
        "Smallest cloud (at its fullest, just after it appears)");

    /// <summary>Biggest cloud.</summary>
    internal static readonly Value CloudSizeMax = Add(Particles, "Cloud size max", 14f, 0.5f, 40f, 0.5f, "m",
        "Biggest cloud");

    /// <summary>Shortest time a cloud lives (it shrinks the whole time).</summary>
    internal static readonly Value CloudLifeMin = Add(Particles, "Cloud lifetime min", 0.3f, 0.1f, 3f, 0.05f, "s",
        "Shortest time a cloud lives (it shrinks the whole time)");

    /// <summary>Longest time a cloud lives.</summary>
    internal static readonly Value CloudLifeMax = Add(Particles, "Cloud lifetime max", 0.7f, 0.1f, 3f, 0.05f, "s",
        "Longest time a cloud lives");

    /// <summary>Force over Lifetime Y on the clouds, in world space.</summary>
    internal static readonly Value CloudGravity = Add(Particles, "Cloud gravity", -30f, -80f, 5f, 0.5f, "m/s²",
        "Force over Lifetime Y on the clouds, in world space");

    /// <summary>The clouds' colour × this: the ground's own colour under them where it can be read, else the colour below; never fully black, and capped on the screen near the camera.</summary>
    internal static readonly Value CloudBrightness = Add(Particles, "Cloud brightness", 1f, 0.2f, 3f, 0.05f, "×",
        "The clouds' colour × this: the ground's own colour under them where it can be read, else the colour below; never fully black, and capped on the screen near the camera");

    /// <summary>The clouds' colour where the ground's can't be read (lit by the scene): red.</summary>
    internal static readonly Value CloudRed = Add(Particles, "Cloud colour red", 0.36f, 0f, 1f, 0.01f, "",
        "The clouds' colour where the ground's can't be read (lit by the scene): red");

    /// <summary>The clouds' colour: green.</summary>
    internal static readonly Value CloudGreen = Add(Particles, "Cloud colour green", 0.31f, 0f, 1f, 0.01f, "",
        "The clouds' colour: green");

    /// <summary>The clouds' colour: blue.</summary>
    internal static readonly Value CloudBlue = Add(Particles, "Cloud colour blue", 0.25f, 0f, 1f, 0.01f, "",
        "The clouds' colour: blue");

    /// <summary>A shockwave ring thrown outwards where the head breaks out and dives in (only if the game's transparent smoke material is found).</summary>
    internal static readonly Value Ring = Toggle(Particles, "Ring", true,
        "A shockwave ring thrown outwards where the head breaks out and dives in (only if the game's transparent smoke material is found)");

    /// <summary>Puffs in the ring.</summary>
    internal static readonly Value RingCount = Add(Particles, "Ring count", 150f, 0f, 400f, 5f, "",
        "Puffs in the ring");

    /// <summary>How wide the ring is when it starts.</summary>
    internal static readonly Value RingRadius = Add(Particles, "Ring start radius", 7.5f, 0.5f, 40f, 0.5f, "m",
        "How wide the ring is when it starts");

    /// <summary>How fast the ring spreads outwards.</summary>
    internal static readonly Value RingSpeed = Add(Particles, "Ring speed", 55f, 0f, 150f, 1f, "m/s",
        "How fast the ring spreads outwards");

    /// <summary>Smallest puff in the ring.</summary>
    internal static readonly Value RingSizeMin = Add(Particles, "Ring size min", 15f, 1f, 60f, 0.5f, "m",
        "Smallest puff in the ring");

    /// <summary>Biggest puff in the ring.</summary>
    internal static readonly Value RingSizeMax = Add(Particles, "Ring size max", 25f, 1f, 60f, 0.5f, "m",
        "Biggest puff in the ring");

    /// <summary>How long the ring lasts.</summary>
    internal static readonly Value RingLife = Add(Particles, "Ring lifetime", 0.8f, 0.1f, 3f, 0.05f, "s",
        "How long the ring lasts");

    /// <summary>The ring's opacity × this (a lit, light dust; where the game has no lit dust: the game smoke's colour × this, dimmed with the sun); 0 = invisible.</summary>
    internal static readonly Value RingBrightness = Add(Particles, "Ring brightness", 1f, 0f, 3f, 0.05f, "×",
        "The ring's opacity × this (a lit, light dust; where the game has no lit dust: the game smoke's colour × this, dimmed with the sun); 0 = invisible");

    /// <summary>Optional extra: soft round transparent dust puffs; only where their material really draws with transparency (else off by itself, see the log).</summary>
    internal static readonly Value DirtDust = Toggle(Particles, "Dust layer", false,
        "Optional extra: soft round transparent dust puffs; only where their material really draws with transparency (else off by itself, see the log)");

    /// <summary>Dust puffs per burst, × the clods' counts.</summary>
    internal static readonly Value DirtDustAmount = Add(Particles, "Dust amount", 0.4f, 0f, 2f, 0.05f, "×",
        "Dust puffs per burst, × the clods' counts");

    /// <summary>Smallest dust puff.</summary>
    internal static readonly Value DirtDustSizeMin = Add(Particles, "Dust size min", 3f, 0.2f, 20f, 0.1f, "m",
        "Smallest dust puff");

    /// <summary>Biggest dust puff.</summary>
    internal static readonly Value DirtDustSizeMax = Add(Particles, "Dust size max", 6f, 0.2f, 20f, 0.1f, "m",
        "Biggest dust puff");

    /// <summary>Force over Lifetime Y on the dust, in world space.</summary>
    internal static readonly Value DirtDustGravity = Add(Particles, "Dust gravity", -0.5f, -80f, 5f, 0.5f, "m/s²",
        "Force over Lifetime Y on the dust, in world space");

    /// <summary>The burst under the target in From below's warning, × the full one (0 = none).</summary>
    internal static readonly Value DirtWarningSize = Add(Particles, "Warning burst size", 0.6f, 0f, 2f, 0.05f, "×",
        "The burst under the target in From below's warning, × the full one (0 = none)");

    /// <summary>The small puffs along the Charge where the body skims the ground, × the first burst (0 = none).</summary>
    internal static readonly Value DirtSkimSize = Add(Particles, "Skim burst size", 0.3f, 0f, 2f, 0.05f, "×",
        "The small puffs along the Charge where the body skims the ground, × the first burst (0 = none)");

    /// <summary>How often (metres of the head's travel) a puff comes along the Charge.</summary>
    internal static readonly Value DirtSkimEvery = Add(Particles, "Skim burst every", 8f, 2f, 40f, 1f, "m",
        "How often (metres of the head's travel) a puff comes along the Charge");

    // --------------------------------------------------------- vibration

    /// <summary>The view trembles gently (the visor a little, the HUD not at all) while any part of the body passes underground or through the surface near you (you on the ground outside, not in the ship, the facility or the air).</summary>
    internal static readonly Value VibrationOn = Config(Vibration, "Screen shake", true,
        "The view trembles gently (the visor a little, the HUD not at all) while any part of the body passes underground or through the surface near you (you on the ground outside, not in the ship, the facility or the air)");

    /// <summary>No vibration when the body's skin is farther than this from you.</summary>
    internal static readonly Value VibrationMax = Add(Vibration, "Vibration max distance", 30f, 2f, 150f, 1f, "m",
        "No vibration when the body's skin is farther than this from you");

    /// <summary>Full strength when the body's skin is this near you or nearer (it fades out smoothly to the max distance).</summary>
    internal static readonly Value VibrationFull = Add(Vibration, "Vibration full-strength distance", 6f, 0f, 100f, 1f, "m",
        "Full strength when the body's skin is this near you or nearer (it fades out smoothly to the max distance)");

    /// <summary>How strong the vibration is at full strength (1: a fast up/down jitter of ~1 cm with almost no turn; capped at 2 cm and 0.15° whatever the value).</summary>
    internal static readonly Value VibrationStrength = Add(Vibration, "Vibration strength", 1f, 0f, 5f, 0.05f, "×",
        "How strong the vibration is at full strength (1: a fast up/down jitter of ~1 cm with almost no turn; capped at 2 cm and 0.15° whatever the value)");

    /// <summary>How much of the tremble the helmet visor shows (0: it stays still on the screen, 1: it shakes as much as the view; the HUD always stays still).</summary>
    internal static readonly Value VibrationVisor = Add(Vibration, "Visor shake share", 0.3f, 0f, 1f, 0.05f, "×",
        "How much of the tremble the helmet visor shows (0: it stays still on the screen, 1: it shakes as much as the view; the HUD always stays still)");

    // --------------------------------------------------------- sounds

    /// <summary>The sound of earth moving (one recorded loop), from the part of the body nearest you that's under or in the ground: muffled and quieter while it's underground, opening up as it comes to the surface.</summary>
    internal static readonly Value EarthOn = Toggle(Earth, "Earth sound on", true,
        "The sound of earth moving (one recorded loop), from the part of the body nearest you that's under or in the ground: muffled and quieter while it's underground, opening up as it comes to the surface");

    /// <summary>Its volume at full strength.</summary>
    internal static readonly Value EarthVolume = Add(Earth, "Earth sound volume", 100f, 0f, 200f, 5f, "%", "Its volume at full strength");

    /// <summary>Silent when the body's skin is farther than this from you (it fades in nearer).</summary>
    internal static readonly Value EarthMax = Add(Earth, "Earth sound max distance", 60f, 5f, 200f, 1f, "m",
        "Silent when the body's skin is farther than this from you (it fades in nearer)");

    /// <summary>Full volume when the body's skin is this near you or nearer.</summary>
    internal static readonly Value EarthFull = Add(Earth, "Earth sound full-volume distance", 10f, 0f, 100f, 1f, "m",
        "Full volume when the body's skin is this near you or nearer");

    /// <summary>With the body fully underground the sound is muffled above this (lower: duller); it opens up fully as the body reaches the surface.</summary>
    internal static readonly Value EarthCutoff = Add(Earth, "Earth sound underground cutoff", 260f, 60f, 2000f, 10f, "Hz",
        "With the body fully underground the sound is muffled above this (lower: duller); it opens up fully as the body reaches the surface");

    /// <summary>Its volume with the body fully underground (full at the surface).</summary>
    internal static readonly Value EarthUnderVolume = Add(Earth, "Earth sound underground volume", 75f, 0f, 100f, 5f, "%", "Its volume with the body fully underground (full at the surface)");

    /// <summary>How fast it opens up as the body comes up and closes down as it goes under (1: a second from muffled to open).</summary>
    internal static readonly Value EarthOpenSpeed = Add(Earth, "Earth sound open/close speed", 1f, 0.1f, 5f, 0.05f, "/s",
        "How fast it opens up as the body comes up and closes down as it goes under (1: a second from muffled to open)");

    /// <summary>How far its pitch follows how busy the grazing is near you (the worm's speed, how much body grazes): ± half this around 1 (0: none).</summary>
    internal static readonly Value EarthPitchFollow = Add(Earth, "Earth sound pitch follow", 0.1f, 0f, 0.5f, 0.01f, "",
        "How far its pitch follows how busy the grazing is near you (the worm's speed, how much body grazes): ± half this around 1 (0: none)");

    /// <summary>The vanilla worm's Burrowing Rumble Loud 1 as a continuous rumble from the body segment nearest you, heard only by you (off: our earth sound replaces it); it plays even with "Leviathan sounds" off.</summary>
    internal static readonly Value RumbleOn = Toggle(Proximity, "Rumble loop on", false,
        "The vanilla worm's Burrowing Rumble Loud 1 as a continuous rumble from the body segment nearest you, heard only by you (off: our earth sound replaces it); it plays even with \"Leviathan sounds\" off");

    /// <summary>The rumble is silent when the body's skin is farther than this from you (it fades in nearer).</summary>
    internal static readonly Value RumbleMax = Add(Proximity, "Rumble max distance", 40f, 5f, 150f, 1f, "m",
        "The rumble is silent when the body's skin is farther than this from you (it fades in nearer)");

    /// <summary>The rumble is at full volume when the body's skin is this near you or nearer.</summary>
    internal static readonly Value RumbleFull = Add(Proximity, "Rumble full-volume distance", 10f, 0f, 100f, 1f, "m",
        "The rumble is at full volume when the body's skin is this near you or nearer");

    /// <summary>The continuous rumble's volume at full strength.</summary>
    internal static readonly Value RumbleVolume = Add(Proximity, "Rumble volume", 50f, 0f, 200f, 5f, "%",
        "The continuous rumble's volume at full strength");

    /// <summary>The vanilla worm's Burrowing Growl 1 now and then from the body segment nearest you when it's near, heard only by you; it plays even with "Leviathan sounds" off.</summary>
    internal static readonly Value GrowlOn = Toggle(Proximity, "Growl on", true,
        "The vanilla worm's Burrowing Growl 1 now and then from the body segment nearest you when it's near, heard only by you; it plays even with \"Leviathan sounds\" off");

    /// <summary>A growl when the body's skin comes this near you, then now and then while it stays that near.</summary>
    internal static readonly Value GrowlDistance = Add(Proximity, "Growl distance", 20f, 2f, 100f, 1f, "m",
        "A growl when the body's skin comes this near you, then now and then while it stays that near");

    /// <summary>Shortest wait between growls while it stays near.</summary>
    internal static readonly Value GrowlMin = Add(Proximity, "Growl interval min", 20f, 1f, 120f, 0.5f, "s",
        "Shortest wait between growls while it stays near");

    /// <summary>Longest wait between growls while it stays near.</summary>
    internal static readonly Value GrowlMax = Add(Proximity, "Growl interval max", 40f, 1f, 120f, 0.5f, "s",
        "Longest wait between growls while it stays near");

    /// <summary>The growl's volume.</summary>
    internal static readonly Value GrowlVolume = Add(Proximity, "Growl volume", 70f, 0f, 200f, 5f, "%",
        "The growl's volume");

    /// <summary>Each growl at a random pitch between this and the max.</summary>
    internal static readonly Value GrowlPitchMin = Add(Proximity, "Growl pitch min", 0.9f, 0.5f, 2f, 0.01f, "",
        "Each growl at a random pitch between this and the max");

    /// <summary>Each growl at a random pitch between the min and this.</summary>
    internal static readonly Value GrowlPitchMax = Add(Proximity, "Growl pitch max", 1.1f, 0.5f, 2f, 0.01f, "",
        "Each growl at a random pitch between the min and this");

    /// <summary>While roaming, a vanilla roar (SandWormRoar or SandWormRoar2) each time the head's path goes up into the air (the whole body above the ground); every player hears it at once.</summary>
    internal static readonly Value RoarOn = Toggle(Proximity, "Airborne roar on", true,
        "While roaming, a vanilla roar (SandWormRoar or SandWormRoar2) each time the head's path goes up into the air (the whole body above the ground); every player hears it at once");

    /// <summary>From below, under the spot before it erupts: the vanilla worm's own emerge warning (its ground rumble and ground burst), as vanilla plays it before it emerges.</summary>
    internal static readonly Value EmergeWarningOn = Toggle(Proximity, "Emerge warning on", true,
        "From below, under the spot before it erupts: the vanilla worm's own emerge warning (its ground rumble and ground burst), as vanilla plays it before it emerges");

    /// <summary>In a Leap and in From below, the vanilla TunnelIntoGround1 exactly where the head breaks out of the ground and where it goes back in (never in the air, not for the Charge).</summary>
    internal static readonly Value GroundBreakOn = Toggle(Proximity, "Ground break sound on", true,
        "In a Leap and in From below, the vanilla TunnelIntoGround1 exactly where the head breaks out of the ground and where it goes back in (never in the air, not for the Charge)");

    /// <summary>The ground break sound's volume.</summary>
    internal static readonly Value GroundBreakVolume = Add(Proximity, "Ground break sound volume", 100f, 0f, 200f, 5f, "%",
        "The ground break sound's volume");

    /// <summary>In a Leap and in From below, the same vanilla roar as the head breaks out of the ground (its volume, cooldown and source shared with the airborne roar).</summary>
    internal static readonly Value AttackRoarOn = Toggle(Proximity, "Attack roar on", true,
        "In a Leap and in From below, the same vanilla roar as the head breaks out of the ground (its volume, cooldown and source shared with the airborne roar)");

    /// <summary>The Leap's warning: a quiet low rumble until the head breaks out (then the emerge sound and the roar); plays with "Leviathan sounds" off.</summary>
    internal static readonly Value LeapBOn = Toggle(Warnings, "Leap B on", true,
        "The Leap's warning: a quiet low rumble until the head breaks out (then the emerge sound and the roar); plays with \"Leviathan sounds\" off");

    /// <summary>How loud the Leap's warning is.</summary>
    internal static readonly Value LeapBVolume = Add(Warnings, "Leap B volume", 100f, 0f, 200f, 5f, "%", "How loud the Leap's warning is");

    /// <summary>The Charge's warning: two ground rumbles back to back, rising in pitch and volume through its rise; at the break-out the emerge sound and a deep roar; plays with "Leviathan sounds" off.</summary>
    internal static readonly Value ChargeAOn = Toggle(Warnings, "Charge A on", true,
        "The Charge's warning: two ground rumbles back to back, rising in pitch and volume through its rise; at the break-out the emerge sound and a deep roar; plays with \"Leviathan sounds\" off");

    /// <summary>How loud the Charge's warning is.</summary>
    internal static readonly Value ChargeAVolume = Add(Warnings, "Charge A volume", 100f, 0f, 200f, 5f, "%", "How loud the Charge's warning is");

    /// <summary>From below's warning under the target's spot (instead of the vanilla emerge rumble): a muffled rumble and a deep growl rising until the eruption, then the emerge sound; plays with "Leviathan sounds" off.</summary>
    internal static readonly Value BelowAOn = Toggle(Warnings, "From below A on", true,
        "From below's warning under the target's spot (instead of the vanilla emerge rumble): a muffled rumble and a deep growl rising until the eruption, then the emerge sound; plays with \"Leviathan sounds\" off");

    /// <summary>How loud From below's warning is.</summary>
    internal static readonly Value BelowAVolume = Add(Warnings, "From below A volume", 100f, 0f, 200f, 5f, "%", "How loud From below's warning is");

    /// <summary>While the worm closes in on its target before an attack warns (any attack, F6 too): the vanilla underground rumbles one after another in a random order, from its head; it fades out just before the warning.</summary>
    internal static readonly Value ApproachRumbleOn = Toggle(Warnings, "Approach rumble", true,
        "While the worm closes in on its target before an attack warns (any attack, F6 too): the vanilla underground rumbles one after another in a random order, from its head; it fades out just before the warning");

    /// <summary>How loud the approach rumble is.</summary>
    internal static readonly Value ApproachRumbleVolume = Add(Warnings, "Approach rumble volume", 100f, 0f, 200f, 5f, "%",
        "How loud the approach rumble is");

    /// <summary>The approach rumble's far layer: the same rumbles made thin and distant (only their 150-400 Hz, swelling slowly), heard instead of the near ones when you're far from the worm's head and crossfaded with them as it closes in.</summary>
    internal static readonly Value ApproachFarOn = Toggle(Warnings, "Approach far layer", true,
        "The approach rumble's far layer: the same rumbles made thin and distant (only their 150-400 Hz, swelling slowly), heard instead of the near ones when you're far from the worm's head and crossfaded with them as it closes in");

    /// <summary>How loud the approach rumble's far layer is.</summary>
    internal static readonly Value ApproachFarVolume = Add(Warnings, "Approach far layer volume", 100f, 0f, 200f, 5f, "%",
        "How loud the approach rumble's far layer is");

    /// <summary>From this distance to the worm's head or farther you hear only the far layer.</summary>
    internal static readonly Value FarFullAt = Add(Warnings, "Far layer full at", 90f, 10f, 300f, 5f, "m",
        "From this distance to the worm's head or farther you hear only the far layer");

    /// <summary>From this distance to the worm's head or nearer you hear only the near layer (in between: a smooth crossfade).</summary>
    internal static readonly Value NearFullAt = Add(Warnings, "Near layer full at", 40f, 0f, 250f, 5f, "m",
        "From this distance to the worm's head or nearer you hear only the near layer (in between: a smooth crossfade)");

    /// <summary>How long every attack warning and the approach rumble take to fade out when they end (at the break-out, as the warning starts, when a hunt is called off), over whatever comes next.</summary>
    internal static readonly Value SoundFadeOut = Add(Warnings, "Sound fade out", 2f, 0.3f, 6f, 0.1f, "s",
        "How long every attack warning and the approach rumble take to fade out when they end (at the break-out, as the warning starts, when a hunt is called off), over whatever comes next");

    /// <summary>The roar's volume.</summary>
    internal static readonly Value RoarVolume = Add(Proximity, "Airborne roar volume", 100f, 0f, 200f, 5f, "%",
        "The roar's volume");

    /// <summary>No new roar within this long of the last one (quick in-out flickers don't spam it).</summary>
    internal static readonly Value RoarCooldown = Add(Proximity, "Airborne roar cooldown", 8f, 0f, 60f, 0.5f, "s",
        "No new roar within this long of the last one (quick in-out flickers don't spam it)");

    /// <summary>It roars when the airborne stretch starts this far ahead of the head (0: exactly when the head goes up).</summary>
    internal static readonly Value RoarLead = Add(Proximity, "Airborne roar lead distance", 0f, 0f, 100f, 1f, "m",
        "It roars when the airborne stretch starts this far ahead of the head (0: exactly when the head goes up)");

    // ---------------------------------------------------------- debug

    /// <summary>The F7 overlay draws the path ahead in 3D (the head's real positions, an attack's arc as soon as it's planned) and the trail the body follows, coloured underground / at the surface / in the air.</summary>
    internal static readonly Value ShowPath = Toggle(Debug, "Show path", true,
        "The F7 overlay draws the path ahead in 3D (the head's real positions, an attack's arc as soon as it's planned) and the trail the body follows, coloured underground / at the surface / in the air");

    /// <summary>The F7 overlay draws the body's skeleton: a line through every segment, head to tail, and a dot at each, coloured by where it is (bigger at the head, ringed at the tail).</summary>
    internal static readonly Value ShowSkeleton = Toggle(Debug, "Show skeleton", true,
        "The F7 overlay draws the body's skeleton: a line through every segment, head to tail, and a dot at each, coloured by where it is (bigger at the head, ringed at the tail)");

    /// <summary>The F7 overlay marks every surface crossing the debris uses along the body: the ground's holes (yellow) and every wall, floor, roof or rock it passes through (cyan).</summary>
    internal static readonly Value ShowCrossings = Toggle(Debug, "Show crossings", true,
        "The F7 overlay marks every surface crossing the debris uses along the body: the ground's holes (yellow) and every wall, floor, roof or rock it passes through (cyan)");

    /// <summary>The F7 overlay outlines every piece of the quicksand trail on the ground: sandy when fresh, grey as it dries up.</summary>
    internal static readonly Value ShowQuicksand = Toggle(Debug, "Show quicksand", true,
        "The F7 overlay outlines every piece of the quicksand trail on the ground: sandy when fresh, grey as it dries up");

    /// <summary>The F7 overlay rings the body where it's out of the ground, as wide as a part's reach: red on the head (touching it kills), orange behind it (it hits and pushes).</summary>
    internal static readonly Value ShowContact = Toggle(Debug, "Show contact zones", true,
        "The F7 overlay rings the body where it's out of the ground, as wide as a part's reach: red on the head (touching it kills), orange behind it (it hits and pushes)");

    /// <summary>Thin vertical lines every 10 m from the path ahead down (or up) to the ground, to read its depth and height.</summary>
    internal static readonly Value HeightTicks = Toggle(Debug, "Show height ticks", false,
        "Thin vertical lines every 10 m from the path ahead down (or up) to the ground, to read its depth and height");

    /// <summary>One setting: its place, default and a little note; its value lives in memory or in the BepInEx config (when ConfigGet is set).</summary>
    internal sealed class Value
    {
        /// <summary>
        /// The section text; it must match one of Sections for grouping and ResetSection.
        /// </summary>
        public string Section = "";
        /// <summary>
        /// The text shown in the overlay. For config-backed settings it is also the config key,
        /// used in both lambdas.
        /// </summary>
        public string Name = "";
        /// <summary>
        /// The value restored by Reset. Reset stores it unclamped.
        /// </summary>
        public float Default;
        /// <summary>
        /// Clamp keeps values inside Min..Max and on multiples of Step. A Step of 0 means clamping
        /// only. For a choice, Min is the label index offset used by Label.
        /// </summary>
        public float Min, Max, Step;
        public string Unit = "";
        public string Description = "";
        /// <summary>
        /// This flag makes Clamp snap to 0 or 1 and Format print true or false. Min, Max and Step
        /// are ignored for switches.
        /// </summary>
        public bool IsBool;
        /// <summary>
        /// When set, the value lives in the config and Current reads through this on each call.
        /// ConfigSet must then be set too, because Put calls ConfigGet before writing.
        /// </summary>
        public Func<float> ConfigGet;
        /// <summary>
        /// Called only when the new value differs from the config's current one by more than float
        /// noise.
        /// </summary>
        public Action<float> ConfigSet;
        /// <summary>
        /// Set only for choices. Label maps a value onto an index into these, counted from Min.
        /// </summary>
        public string[] Labels;
        /// <summary>
        /// Holds the value of in-memory settings only. Config-backed settings never read or write
        /// it, so it stays at 0 for them.
        /// </summary>
        private float own;

        /// <summary>Whether the value is read from and written to the worm settings in the BepInEx config file (so the Configuration Manager page and this overlay never disagree), rather than kept in memory.</summary>
        public bool FromConfig => ConfigGet != null;

        /// <summary>
        /// A config-backed value is read from the settings on every call and is never cached, so
        /// edits made in the Configuration Manager show up at once. For these values the in-memory
        /// field is never read.
        /// </summary>
        public float Current => ConfigGet != null ? ConfigGet() : own;
        /// <summary>
        /// A switch counts as on from 0.5 upward, the same threshold Clamp and Format use. Reading
        /// Enabled on a number setting just compares it with 0.5.
        /// </summary>
        public bool Enabled => Current >= 0.5f;

        public float Clamp(float value)
        {
            // Switches snap at the same 0.5 threshold that Enabled reads. Any value Set on a
            // switch is stored as exactly 0 or 1.
            if (IsBool) return value >= 0.5f ? 1f : 0f;
            value = Mathf.Clamp(value, Min, Max);
            // Rounding goes to multiples of Step counted from 0, not from Min. The result is
            // clamped again because the rounded value can fall outside the range. For example,
            // with Min 0.1 and Step 0.5, a value of 0.2 rounds to 0 and is pulled back up to 0.1.
            // With Step 0 (a switch built without IsBool, or a future setting with no step) the
            // value is only clamped.
            return Step > 0f ? Mathf.Clamp(Mathf.Round(value / Step) * Step, Min, Max) : value;
        }

        /// <summary>
        /// Set is the path for user input. The value is clamped and stepped first, so the overlay
        /// and the config file only ever receive in-range, on-step numbers through it.
        /// </summary>
        public void Set(float value) => Put(Clamp(value));
        /// <summary>
        /// Reset stores Default without going through Clamp. A default that is off the step grid is
        /// kept as written until the next Set. Charge max slope is an example: atan2(10, 8) in
        /// degrees is about 51.34°, a 10 m rise over 8 m. Its step is 0.1°, and the first Set would
        /// round it to the grid. A default outside Min..Max would also be kept by Reset.
        /// </summary>
        public void Reset() => Put(Default);

        /// <summary>
        /// Set and Reset both end here. Version goes up on every call, even when the value does not
        /// change, so a reader comparing Version sees any Set or Reset as a change. A config-backed
        /// value writes to the file only when it differs from the file's current value by more than
        /// float noise. A reset to an equal default therefore causes no config write. It still
        /// raises Version.
        /// </summary>
        private void Put(float value)
        {
            // The counter goes up before the write, and it goes up even when the write is skipped.
            Version++;
            // A config-backed value is forwarded to the settings, and the in-memory field is left
            // alone.
            if (ConfigSet != null)
            {
                // The comparison uses the value already in the config. Resetting a value that
                // already holds its default, or setting the same value again, leaves the file
                // untouched.
                if (!Mathf.Approximately(ConfigGet(), value)) ConfigSet(value);
                return;
            }
            // An in-memory setting just takes the value. Callers going through Set have already
            // clamped it; Reset has not.
            own = value;
        }

        /// <summary>
        /// Decimals follow the step. A step of 1 or more prints a whole number, so 400 m prints as
        /// "400". A step from 0.1 up to but not including 1 prints one or two decimals, so 0.5
        /// prints as "0.5" and 1.25 as "1.25". Finer steps print two or three decimals, so 1.8 with
        /// step 0.05 prints as "1.80" and 0.05 as "0.05". The invariant culture keeps the decimal
        /// point a dot whatever the player's locale, so the overlay text always uses the same
        /// separator.
        /// </summary>
        public string Format(float value)
            => IsBool ? (value >= 0.5f ? "true" : "false")
                : value.ToString(Step >= 1f ? "0" : Step >= 0.1f ? "0.0#" : "0.00#", CultureInfo.InvariantCulture);
    }
}
