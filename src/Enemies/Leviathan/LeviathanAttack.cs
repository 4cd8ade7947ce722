/*
 * Plans the worm's three attacks (Leap, From below and Charge) as point lists that become a
 * LeviathanPath plus an AttackPlan with the path lengths where warning, break-out and dive happen.
 * Each planner is an iterator that yields false at pause points, so a search can be spread over
 * frames; Plan instead drives one PlanJob through to the end. A planner either writes its reason
 * into the job's Why and stops, or calls Succeed with a plan, or with the shared Fits plan when
 * only a fit test was asked for. Candidates go through shared tests (Spot for map and safe zones,
 * ArcFits, ThroughStructure, surface checks), and paths are assembled in a Points accumulator that
 * tracks running length.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BestiaryRedux.Enemies.Leviathan;

internal static class LeviathanAttack
{
    /// <summary>
    /// Used as the shortest arc allowed, the preview's reach past the dive, the approach's ease-in
    /// length, the first Leap landing offset and the From below wait distance.
    /// </summary>
    private const float BelowRise = 20f;
    /// <summary>
    /// How far before its break-out the From below path holds and waits.
    /// </summary>
    private const float HoldBack = 12f;
    /// <summary>
    /// A general margin: minimum range width, minimum crest and drop, and the limit in several
    /// distance and angle tests.
    /// </summary>
    private const float HoldOff = 10f;
    /// <summary>
    /// Gap between the Leap break-out distances tried, and the first control arm of the From below
    /// launch curve.
    /// </summary>
    private const float LaunchStep = 15f;
    /// <summary>
    /// The target must stand this far above both the exit ground and the ground past it before the
    /// Leap skips landing on the target.
    /// </summary>
    private const float HighAbove = 8f;
    /// <summary>
    /// The crest bisection in LeapArcs stops once its bounds are closer than this.
    /// </summary>
    private const float CrestTolerance = 0.5f;
    /// <summary>
    /// Reason fragment used when a joined path dips before the crest; internal so other code can
    /// use the same text.
    /// </summary>
    internal const string Dips = "joined to its heading, the head would go back under the ground before the crest";
    /// <summary>
    /// Reason fragment prefixed when the target's surface is not an allowed attack surface.
    /// </summary>
    internal const string TargetOn = "the target stands on";
    /// <summary>
    /// Fraction used for the Charge's skim height (times the radius), the Leap run-up floor and the
    /// superellipse exponent's range.
    /// </summary>
    private const float ChargeReach = 0.6f;

    /// <summary>
    /// One empty plan shared by every fit-only success, so a fit test builds no path.
    /// </summary>
    internal static readonly AttackPlan Fits = new AttackPlan();

    /// <summary>The kind's distance gate: its configured range plus the run-up (<see cref="RunUp"/>).</summary>
    internal static (float, float) Range(AttackKind kind, float radius = 0f)
    {
        // Any kind other than Leap or FromBelow takes the Charge settings.
        var (min, max) = kind == AttackKind.Leap ? (LeviathanTuning.LeapMin.Current, LeviathanTuning.LeapMax.Current)
            : kind == AttackKind.FromBelow ? (LeviathanTuning.FromBelowMin.Current, LeviathanTuning.FromBelowMax.Current)
            : (LeviathanTuning.ChargeMin.Current, LeviathanTuning.ChargeMax.Current);
        var run = RunUp(kind, radius);
        // The upper bound is lifted to at least 10 m past the lower, so the gate is never narrower
        // than that; min 30 and max 35 with no run-up give (30, 40).
        return (min + run, Mathf.Max(min + HoldOff, max) + run);
    }

    /// <summary>The distance the planner aims for: the kind's configured distance clamped to <see cref="Range"/>, plus
    /// its run-up.</summary>
    internal static float Ideal(AttackKind kind, float radius = 0f)
    {
        // Range is called without a radius here, so the clamp works on the bare configured gate
        // and the run-up is added once afterwards.
        var (min, max) = Range(kind);
        var want = kind == AttackKind.Leap ? LeviathanTuning.LeapIdeal.Current
            : kind == AttackKind.FromBelow ? LeviathanTuning.FromBelowIdeal.Current
            : LeviathanTuning.ChargeIdeal.Current;
        // With LeapIdeal 50 in a gate of (30, 40) and a run-up of 12, this gives 40 + 12 = 52.
        return Mathf.Clamp(want, min, max) + RunUp(kind, radius);
    }

    /// <summary>Whether an attack of the kind can be tried at this distance (<see cref="Range"/>).</summary>
    internal static bool InRange(AttackKind kind, float d, float radius = 0f)
    {
        // Both ends inclusive; each bound recomputes the gate with the same radius.
        return d >= Range(kind, radius).Item1 && d <= Range(kind, radius).Item2;
    }

    /// <summary>The ground the run-up needs before the attack proper; none for the From below or without a radius.</summary>
    internal static float RunUp(AttackKind kind, float radius)
    {
        // No radius means no body to bring up, and From below rises in place, so neither needs
        // ground ahead.
        if (radius <= 0f || kind == AttackKind.FromBelow) return 0f;
        // The Leap starts half a radius plus 25 m deeper than its exit and needs the horizontal
        // room LeapAhead gives for that depth.
        if (kind == AttackKind.Leap) return LeapAhead(0.5f * radius + HoldOff + 15f);
        // Slide's return value is discarded; only its out length, the whole horizontal run of a
        // rise of ride plus radius plus 25 m at the rise angle, is the run-up.
        Slide(0f, LeviathanTuning.ChargeRide.Current * radius + radius + HoldOff + 15f,
            LeviathanTuning.ChargeRiseAngle.Current, out var rise);
        return rise;
    }

    /// <summary>How far ahead the Leap must break out when it starts at the given depth: at least the exit setting,
    /// more the deeper it starts and the flatter its exit angle.</summary>
    internal static float LeapAhead(float depth)
    {
        // The configured exit distance is the floor for every depth.
        var exitAhead = LeviathanTuning.LeapExit.Current;
        // A start within a metre of the exit depth needs nothing beyond that floor.
        if (depth <= 1f) return exitAhead;
        // The exit angle is held between 30 and 90 degrees so the tangent below cannot go to zero
        // or negative.
        var angle = Mathf.Clamp(LeviathanTuning.LeapExitAngle.Current, 30f, 90f) * Mathf.Deg2Rad;
        // The bend's radius: at least 25 m, or a quarter more than the attack turn setting.
        var crest = Mathf.Max(25f, 1.25f * LeviathanTuning.MinTurnAttack.Current);
        // A circular bend of radius crest turning up to the exit angle covers crest·sin
        // horizontally and crest·(1−cos) vertically; what depth is left is climbed straight at
        // that angle. Crest 25, 45°, depth 30: 17.7 + (30 − 7.3) / 1 ≈ 40.4 m.
        var toReach = crest * Mathf.Sin(angle) + Mathf.Max(0f, depth - crest * (1f - Mathf.Cos(angle))) / Mathf.Max(0.05f, Mathf.Tan(angle));
        return Mathf.Max(exitAhead, toReach);
    }

    /// <summary>Whether the head is at the ground (less than a quarter radius under it), with the ground height.</summary>
    internal static bool AtSurface(Vector3 head, float radius, out float ground)
        => LeviathanPath.GroundAt(head, out ground) && head.y > ground - 0.25f * radius;

    /// <summary>
    /// Every kind except FromBelow is shown under its enum name.
    /// </summary>
    internal static string Name(AttackKind kind) => kind == AttackKind.FromBelow ? "From below" : kind.ToString();

    /// <summary>
    /// Distance on the horizontal plane, ignoring height.
    /// </summary>
    private static float Flat(Vector3 a, Vector3 b)
        => new Vector2(a.x - b.x, a.z - b.z).magnitude;

    /// <summary>
    /// Horizontal unit direction between two points, with world forward when they share a spot
    /// within about a centimetre.
    /// </summary>
    private static Vector3 FlatDir(Vector3 from, Vector3 to)
    {
        var d = to - from;
        d.y = 0f;
        return d.sqrMagnitude < 1e-4f ? Vector3.forward : d.normalized;
    }

    /// <summary>Plans an attack of the kind in one go; <paramref name="why"/> says why nothing fits when the result is
    /// null.</summary>
    internal static AttackPlan Plan(AttackKind kind, Vector3 start, Vector3 target, LeviathanBrain worm, System.Random rng,
        out string why, bool fitOnly = false, float? joinAt = null)
    {
        // The job carries all inputs; RunAll drives its steps, after which Why and Result hold the
        // outcome.
        var job = new PlanJob(kind, start, target, worm, rng, fitOnly, joinAt);
        job.RunAll();
        why = job.Why;
        return job.Result;
    }

    /// <summary>One attempt's searches as steps, each a share of a frame.</summary>
    internal static IEnumerable<bool> Steps(PlanJob job) =>
        job.Kind == AttackKind.Leap ? Leap(job) :
        job.Kind == AttackKind.FromBelow ? FromBelow(job) : Charge(job);

    /// <summary>
    /// Returns null when the point is on the map and clear of safe zones, otherwise a reason
    /// starting with what.
    /// </summary>
    private static string Spot(Vector3 p, LeviathanBrain worm, string what)
    {
        // The zone test is made at ground level under the point, with the worm's radius as its
        // size.
        if (!LeviathanPath.GroundAt(p, out var g)) return what + " is off the map";
        return worm.Zones.Inside(new Vector3(p.x, g, p.z), worm.Radius, out var z) ? what + " is in a safe zone (" + z + ")" : null;
    }

    /// <summary>The arc test: nine points along it must be on the map, those near the ground outside safe zones, and no
    /// more of them under the ground than <see cref="LeviathanTuning.ArcHump"/> allows.</summary>
    private static string ArcFits(List<Vector3> arc, LeviathanBrain worm)
    {
        // Counts the sampled points that lie below the ground.
        var under = 0;
        for (var n = 1; n <= 9; n++)
        {
            // Samples at the tenths of the list, skipping both ends: for 120 points indices 11,
            // 23, ... 107.
            var p = arc[arc.Count * n / 10 - 1];
            if (!LeviathanPath.GroundAt(p, out var g)) return "its arc goes off the map";
            if (p.y < g) under++;
            // Points two radii or more over the ground are left out of the safe-zone test.
            if (p.y - g >= 2f * worm.Radius) continue;
            var why = Spot(p, worm, "its arc");
            if (why != null) return why;
        }

        // The ArcHump setting is rounded, so 2.4 allows two buried samples and 2.6 allows three.
        return under <= Mathf.RoundToInt(LeviathanTuning.ArcHump.Current)
            ? null
            : $"the ground is in the way of its arc ({under} of 9 points under it)";
    }

    /// <summary>Appends the dive from the arc's end down to below the ground. Returns the path length where the head is
    /// gone under the ground, and the dive's end point.</summary>
    private static float DiveIn(Points pts, Vector3 dir, Vector3 tangent, float a2, float after, float under, out Vector3 end)
    {
        // pts must already end at the arc's landing; the dive starts from that last point.
        var crest = pts.Last;
        // Sine of the entry angle, floored so a shallow entry does not blow up the lengths below.
        var steepness = Mathf.Max(0.26f, Mathf.Sin(a2));
        var cap = crest + dir * 40f;
        // How far the arc's end is over the dive depth 40 m ahead, at least HoldOff; off the map
        // the end's own height stands in for the ground.
        var upArm = Mathf.Max(HoldOff, crest.y - ((LeviathanPath.GroundAt(cap, out var capG) ? capG : crest.y) - after));
        // Horizontal reach of the dive, at least 40 m: an entry of 30° with upArm 20 gives
        // 1.3·20·0.866/0.5 + 25 = 70 m.
        var land = Mathf.Max(40f, 1.3f * upArm * Mathf.Cos(a2) / steepness + 25f);

        var depthCap = crest + dir * land;
        // The dive ends `after` below the ground at that reach, or upArm under the arc's end where
        // there is no ground.
        depthCap.y = (LeviathanPath.GroundAt(depthCap, out var depthCapG) ? depthCapG : crest.y - upArm) - after;

        // The first control point continues along the entry tangent, so the dive joins the arc
        // without a kink; the second lies back along the heading, flattening the end.
        var b = crest + tangent * (0.55f * (crest.y - depthCap.y) / steepness);
        var f = depthCap - dir * (0.4f * land);
        // Stays negative until some dive point is more than `under` below its ground.
        var goneAt = -1f;
        for (var n = 1; n <= 40; n++)
        {
            // 40 samples of the cubic, each adding its distance to the running length.
            pts.Add(Bezier(crest, b, f, depthCap, n / 40f));
            if (goneAt < 0f && LeviathanPath.GroundAt(pts.Last, out var pg) && pts.Last.y < pg - under) goneAt = pts.Length;
        }

        end = depthCap;
        // When the head never sinks that deep, the whole length so far is reported.
        return goneAt >= 0f ? goneAt : pts.Length;
    }

    /// <summary>
    /// The first of the highest points when several tie.
    /// </summary>
    private static Vector3 Top(List<Vector3> arc)
    {
        var top = arc[0];
        foreach (var p in arc) if (p.y > top.y) top = p;
        return top;
    }

    /// <summary>
    /// Only the two angles are compared; Half raises them when the arc is too steep for the
    /// settings.
    /// </summary>
    private static void LogRaised(PlanJob job, AttackKind kind, float height, float length, float a1, float a2)
    {
        var (exit, entry, _, _) = Shape(kind);
        // Half a degree of slack keeps rounding from raising a note.
        if (a1 * Mathf.Rad2Deg > exit + 0.5f || a2 * Mathf.Rad2Deg > entry + 0.5f)
            job.Note($"{job.Worm.Label}: {Name(kind)}: its arc ({height:0} m high, {length:0} m long) is too steep for the set angles; it leaves at {a1 * Mathf.Rad2Deg:0}° (set {exit:0}°) and comes in at {a2 * Mathf.Rad2Deg:0}° (set {entry:0}°)");
    }

    /// <summary>
    /// Appends corners only; the caller follows each at depth with DeepSteps.
    /// </summary>
    private static void Recovery(List<Vector3> corners, Vector3 dive, Vector3 dir, LeviathanBrain worm)
    {
        // away from the dive, then back to the territory and on along that heading
        var away = dive + dir * 60f;
        corners.Add(away);
        var last = away;
        var forward = dir;
        // Within 60 m of the territory it just runs straight on along its heading.
        if (Flat(away, worm.Territory) > 60f)
        {
            forward = FlatDir(away, worm.Territory);
            // The territory corner keeps the height of the point away from the dive.
            last = new Vector3(worm.Territory.x, away.y, worm.Territory.z);
            corners.Add(last);
        }

        // The final straight is the body's length plus 200 m, so the whole body can follow past
        // the last corner.
        corners.Add(last + forward * (worm.Body.Length + 200f));
    }

    /// <summary>The displayed plan's preview: points along the path up to a little past where the dive begins.</summary>
    private static void Finish(AttackPlan plan)
    {
        // Samples every 4 m, stopping 20 m past the dive or at the path's end, whichever comes
        // first.
        for (var l = 0f; l <= plan.DiveAt + BelowRise && l <= plan.Path.Length; l += 4f) plan.Preview.Add(plan.Path.At(l).Position);
    }

    /// <summary>The Leap: break-out distances from the target's own down in steps, each searched for an arc
    /// (<see cref="LeapArcs"/>) and then planned (<see cref="LeapPlan"/>); the first that fits wins.</summary>
    private static IEnumerable<bool> Leap(PlanJob job)
    {
        // Each break-out distance is tried in turn; the iterator yields before each one and inside
        // the arc and plan searches.
        var start = job.Start; var target = job.Target; var worm = job.Worm;
        var r = worm.Radius;
        var (minD, maxD) = Range(AttackKind.Leap);
        var slack = LeviathanTuning.LeapSlack.Current;
        var dir = FlatDir(start, target);
        // When the head is already at the ground the arc starts from the head and there is no
        // run-up under it.
        var fromHead = AtSurface(start, r, out var groundH);
        var exitAt = start + dir * LeviathanTuning.LeapExit.Current;
        // How far the start lies below the break-out level half a radius under the ground at the
        // configured exit; off the map the start's own height stands in for the ground.
        var depthExit = (LeviathanPath.GroundAt(exitAt, out var exitG) ? exitG : start.y) - 0.5f * r - start.y;
        // From the head it breaks out where it is; otherwise it needs the ground LeapAhead gives
        // for that depth.
        var ahead = fromHead ? 0f : LeapAhead(depthExit);
        var d0 = Flat(start, target);
        // d1 is the arc's horizontal length from break-out to target.
        var d1 = d0 - ahead;
        // The bare gate without run-up, widened by LeapSlack on both sides.
        if (d1 < minD - slack || d1 > maxD + slack)
        {
            job.Why = $"the target is {d1:0} m from where it would break out ({ahead:0} m ahead; {minD - slack:0}-{maxD + slack:0} m)";
            yield break;
        }

        if (Spot(target, worm, "the target's spot") is { } tWhy) { job.Why = tWhy; yield break; }

        var misses = new List<string>();
        // Longest first: d1, then shorter by 15 m down to the lower bound, so with d1 70 and a
        // bound of 40 it tries 70, 55, 40. From the head only d1 is tried.
        var lengths = new List<float> { d1 };
        if (!fromHead)
            for (var ln = d1 - LaunchStep; ln >= minD - slack; ln -= LaunchStep)
                lengths.Add(ln);
        foreach (var d in lengths)
        {
            yield return false;
            // A shorter arc means the break-out lies further along the heading from the start.
            var runUp = d0 - d;
            var exit = start + dir * runUp;
            if (!LeviathanPath.GroundAt(exit, out var g)) { misses.Add("its exit is off the map"); continue; }

            exit.y = g;
            // From the head the break-out surface test is made at the head itself.
            var miss = Spot(exit, worm, "the exit point") ?? LeviathanSurfaces.AttackOut(fromHead ? start : exit, "its break-out", 300f);
            if (miss != null) { misses.Add($"{d:0} m: {miss}"); continue; }

            // A run-up break-out starts half a radius under the exit ground.
            var p0 = fromHead ? start : new Vector3(exit.x, g - 0.5f * r, exit.z);
            Found<LeapArc> found = new();
            foreach (var step in LeapArcs(p0, exit, dir, d, target, worm, misses, found)) yield return step;
            // Found is filled by LeapArcs only when one of its modes fits.
            if (found.Value is { } arc)
            {
                foreach (var step in LeapPlan(job, exit, p0, dir, runUp, d, depthExit, fromHead, groundH, arc)) yield return step;
                // The first break-out whose plan succeeds ends the search; a failed plan's reason
                // joins the misses and the next distance is tried.
                if (job.Result != null) yield break;
                misses.Add($"{d:0} m: {job.Why}");
            }
        }

        // At most six distinct reasons go into the summary.
        job.Why = string.Join("; ", misses.Distinct().Take(6));
        job.Note($"{worm.Label}: Leap: no arc fits ({job.Why})");
    }

    /// <summary>The arcs for one break-out: landing on the target when the ground past it is not lower (falling back to
    /// smaller sizes), then with its crest through the target, then passing the target on its way down to a landing
    /// beyond it, the crest height found by halving. The first that fits goes into <paramref name="into"/>.</summary>
    private static IEnumerable<bool> LeapArcs(Vector3 p0, Vector3 exit, Vector3 dir, float d1,
        Vector3 target, LeviathanBrain worm, List<string> misses, Found<LeapArc> into)
    {
        // Prefixes a reason with this break-out's distance.
        string Miss(string mode) => $"{d1:0} m, {mode}";

        var r = worm.Radius;
        // The height the arc must reach at the target, half a radius over its feet.
        var feet = target.y + 0.5f * r;
        var maxH = LeviathanTuning.LeapMaxHeight.Current;
        // The landing used when landing on the target: LeapPast beyond it.
        var far = target + dir * LeviathanTuning.LeapPast.Current;
        // If the ground past the target cannot be read, this is false and the landing test below
        // reports it off the map.
        var over = LeviathanPath.GroundAt(far, out var farG) && target.y > Mathf.Max(exit.y, farG) + HighAbove;
        if (!over)
        {
            // Height grows with the arc's length, held between the min and max settings; a max
            // below the min is lifted to it. 60 m at 0.3 per metre within 10–25 gives 18 m.
            var height = Mathf.Clamp(d1 * LeviathanTuning.LeapHeightPerMetre.Current,
                LeviathanTuning.LeapHeightMin.Current, Mathf.Max(LeviathanTuning.LeapHeightMin.Current, LeviathanTuning.LeapHeightMax.Current));
            var failed = "";
            foreach (var fraction in LeviathanTuning.Scales(LeviathanTuning.LeapFallback1, LeviathanTuning.LeapFallback2))
            {
                yield return false;
                // Crest at the mean of start and landing heights plus the scaled height, but at
                // least 10 m over the higher end. p0 −5, landing 1, height 18: max(−2 + 18, 11) =
                // 16.
                var landing = Through(p0, dir, far,
                    Mathf.Max((p0.y + farG) / 2f + height * fraction, Mathf.Max(p0.y, farG) + HoldOff), worm, null, out var why);
                if (landing != null)
                {
                    landing.Height = height * fraction;
                    // A fraction of 0.999 or more counts as the full size.
                    landing.Mode = fraction >= 0.999f
                        ? "landing on the target, the full size"
                        : $"landing on the target, fallback {fraction * 100f:0} % (the full {height:0} m: {failed})";
                    into.Value = landing;
                    yield break;
                }

                // The failed sizes are kept so a later fallback can say why the bigger ones did
                // not fit.
                failed = failed + (failed.Length > 0 ? "; " : "") + $"{height * fraction:0} m: {why}";
                misses.Add(Miss($"landing on the target {height * fraction:0} m high: {why}"));
            }
        }

        // How far the crest would sit over the break-out if it passed through the target's middle.
        var crest = feet - p0.y;
        if (crest > maxH)
        {
            misses.Add(Miss($"no Leap arc reaches the player under Leap max height (its crest {crest:0} m over the break-out, max {maxH:0} m)"));
        }
        else if (crest >= HoldOff)
        {
            // The symmetry setting weights the falling half's width, as EruptionArc does.
            var weight = 1f + Mathf.Clamp01(LeviathanTuning.LeapSymmetry.Current);
            var landG = exit.y;
            var land = target;
            // With the crest at the target, EruptionArc's climb is d1 wide, so its fall is
            // d1·drop·weight/crest wide; four passes let the landing ground and the landing
            // distance settle together. d1 60, drop 20, weight 1.5, crest 30: 60 m beyond.
            for (var i = 0; i < 4; i++)
            {
                var beyond = d1 * Mathf.Max(HoldOff, feet - landG) * weight / crest;
                land = target + dir * beyond;
                // Stops at the first landing off the map, keeping the previous estimate.
                if (!LeviathanPath.GroundAt(land, out landG)) break;
            }

            yield return false;
            // The target is passed, so the arc must also come within a radius of the target's
            // body.
            var through = Through(p0, dir, new Vector3(land.x, landG, land.z), feet, worm, target, out var why);
            if (through != null)
            {
                through.Height = feet - p0.y;
                through.Mode = $"its crest through the target ({target.y - Mathf.Max(exit.y, farG):0} m over the ground)";
                into.Value = through;
                yield break;
            }

            misses.Add(Miss("its crest through the target: " + why));
        }

        // Landings 20, 40, 60 and 80 m beyond the usual landing spot.
        foreach (var beyond in new[] { BelowRise, 40f, 60f, 80f })
        {
            yield return false;
            var land = target + dir * (LeviathanTuning.LeapPast.Current + beyond);
            if (!LeviathanPath.GroundAt(land, out var landG)) continue;

            land.y = landG;
            // The lowest crest allowed: 10 m over the higher end and at least the target's middle.
            var lo = Mathf.Max(Mathf.Max(p0.y, landG) + HoldOff, feet);
            var hi = p0.y + maxH;
            if (lo > hi)
            {
                misses.Add(Miss($"landing {beyond:0} m beyond: no Leap arc reaches the player under Leap max height"));
                continue;
            }

            // Bisects for the lowest crest whose arc is still at the target's middle height at the
            // target's distance; an arc that cannot be built counts as too low.
            for (var n = 0; n < 14 && hi - lo > CrestTolerance; n++)
            {
                var mid = (lo + hi) / 2f;
                var arc = EruptionArc(p0, dir, mid - p0.y, mid - landG, Flat(p0, land), 120, AttackKind.Leap,
                    out _, out _, out _);
                if (arc == null) { lo = mid; continue; }
                if (HeightAt(arc, p0, dir, d1) < feet) lo = mid; else hi = mid;
                // Pauses after every fourth bisection step.
                if (n % 4 == 3) yield return false;
            }

            // hi is the side known to clear the target's middle, within CrestTolerance of the
            // bound.
            var passing = Through(p0, dir, land, hi, worm, target, out var why);
            if (passing != null)
            {
                passing.Height = hi - p0.y;
                passing.Mode = $"passing the target on its way down, landing {beyond:0} m beyond";
                into.Value = passing;
                yield break;
            }

            misses.Add(Miss($"passing the target, landing {beyond:0} m beyond: {why}"));
        }
    }

    /// <summary>One Leap arc from <paramref name="p0"/> over a crest at <paramref name="top"/> down to the landing, with
    /// every test it must pass; null with the reason when one fails.</summary>
    private static LeapArc Through(Vector3 p0, Vector3 dir, Vector3 land, float top, LeviathanBrain worm, Vector3? target, out string why)
    {
        // Checks run cheapest first, and each sets why before returning null.
        var r = worm.Radius;
        if (!LeviathanPath.GroundAt(land, out var g))
        {
            why = "its landing is off the map";
            return null;
        }

        // The landing is snapped to its ground before the zone and surface tests.
        land.y = g;
        if ((why = Spot(land, worm, "its landing")) != null || (why = LeviathanSurfaces.AttackOut(land, "its landing", 300f)) != null)
            return null;
        // The crest height over the break-out is checked against LeapMaxHeight again here, since
        // the landing-on-target mode computes its own crest.
        if (top - p0.y > LeviathanTuning.LeapMaxHeight.Current)
        {
            why = $"no Leap arc reaches the player under Leap max height ({top - p0.y:0} m, max {LeviathanTuning.LeapMaxHeight.Current:0} m)";
            return null;
        }

        var length = Flat(p0, land);
        // Rise is crest over the start, drop is crest over the landing ground; 120 points.
        var points = EruptionArc(p0, dir, top - p0.y, top - g, length, 120, AttackKind.Leap, out var tangent, out var a1, out var a2);
        if (points == null)
        {
            why = "its landing is too far below the exit for the arc's angles";
            return null;
        }

        if ((why = ArcFits(points, worm)) != null) return null;
        if (target.HasValue)
        {
            // Closest measures to the target's body, so a gap of zero or less means the arc's
            // centre line comes within a radius of it.
            var gap = Closest(points, target.Value) - r;
            if (gap > 0f)
            {
                why = $"it passes {gap:0.0} m from the target";
                return null;
            }
        }

        if ((why = ThroughStructure(points, p0, land, target, r)) != null) return null;
        // The ground just past the landing, where the dive goes in, is checked for safe zones at
        // 0, 8, ... 40 m.
        for (var s = 0f; s <= 40f; s += 8f)
            if ((why = Spot(land + dir * s, worm, "its dive")) != null) return null;

        why = null;
        return new LeapArc { Points = points, Land = land, Tangent = tangent, A1 = a1, A2 = a2, Length = length };
    }

    /// <summary>The arc's height at the horizontal offset <paramref name="x"/> along the heading.</summary>
    private static float HeightAt(List<Vector3> arc, Vector3 p0, Vector3 dir, float x)
    {
        // Walks the arc as offsets along the heading and interpolates between the two points
        // either side of x; before the first point it interpolates from p0's height.
        var d = 0f;
        var from = p0;
        foreach (var p in arc)
        {
            var step = Vector3.Dot(new Vector3(p.x - p0.x, 0f, p.z - p0.z), dir);
            if (step >= x) return Mathf.Lerp(from.y, p.y, Mathf.InverseLerp(d, step, x));
            d = step;
            from = p;
        }

        // An x beyond the arc's end gives the last point's height.
        return from.y;
    }

    /// <summary>The arc's closest distance to the target's standing body, feet to head.</summary>
    private static float Closest(List<Vector3> arc, Vector3 feet)
    {
        // For each arc point, the distance to the nearest point of a vertical segment from the
        // feet up StandingHeight.
        var best = float.MaxValue;
        var stand = LeviathanTuning.StandingHeight.Current;
        foreach (var p in arc)
        {
            // Clamping the point's height to that segment gives the nearest spot on it.
            var clamped = new Vector3(feet.x, Mathf.Clamp(p.y, feet.y, feet.y + stand), feet.z);
            best = Mathf.Min(best, Vector3.Distance(p, clamped));
        }

        return best;
    }

    /// <summary>The obstruction check for an arc: a sphere of a fraction of the radius at every second point, looking for
    /// man-made colliders. The stretches near both ends and near the target's body are skipped.</summary>
    internal static string ThroughStructure(List<Vector3> arc, Vector3 exit, Vector3 land, Vector3? target, float r)
    {
        // With no structure layers set there is nothing to hit.
        var mask = LeviathanBrain.StructureMask;
        if (mask == 0) return null;
        var probeRadius = 0.4f * r;
        // Every second point, with a sphere 0.4 radius wide.
        for (var i = 0; i < arc.Count; i += 2)
        {
            var p = arc[i];
            // Ends are skipped within 1.5 radii horizontally, where the body is meant to be in or
            // at the ground.
            if (Flat(p, exit) < 1.5f * r || Flat(p, land) < 1.5f * r) continue;
            // Also skipped near a point 0.9 m over the target, so things touching the target do
            // not count.
            if (target.HasValue && Vector3.Distance(p, target.Value + Vector3.up * 0.9f) < r + 2f) continue;
            LeviathanCost.Rays++;
            // Fills the shared 16-slot buffer, so at most 16 colliders are examined for each
            // probe.
            var n = Physics.OverlapSphereNonAlloc(p, probeRadius, overlap, mask, QueryTriggerInteraction.Ignore);
            for (var j = 0; j < n; j++)
            {
                var c = overlap[j];
                // Only the first man-made collider found is reported, with its height over the
                // ground.
                if (c == null || !ManMade(c)) continue;
                return $"its arc would go through \"{c.name}\" ({LeviathanSurfaces.Of(c, p)}) {p.y - (LeviathanPath.GroundAt(p, out var pg) ? pg : p.y):0} m up";
            }
        }

        return null;
    }

    /// <summary>
    /// Shared by every call of ThroughStructure.
    /// </summary>
    private static readonly Collider[] overlap = new Collider[16];
    /// <summary>
    /// Terrain, natural ground, trees and colliders that LeviathanPath.Small accepts are not
    /// man-made.
    /// </summary>
    internal static bool ManMade(Collider c) => c is not TerrainCollider && !LeviathanPath.IsNaturalGround(c) &&
                                                !c.CompareTag("Tree") && !LeviathanPath.Small(c);

    /// <summary>The Leap's path: the run-up under the ground to the break-out (unless it throws from the head), the arc,
    /// the dive and the recovery. When joined to the current heading from the head, the head must not go back under the
    /// ground before the crest.</summary>
    private static IEnumerable<bool> LeapPlan(PlanJob job, Vector3 exit, Vector3 p0, Vector3 dir, float ahead, float d1,
        float depth, bool fromHead, float groundH, LeapArc arc)
    {
        // ahead is the run-up along the heading to the exit; depth is the start's depth below the
        // break-out level.
        var start = job.Start; var target = job.Target; var worm = job.Worm; var fitOnly = job.FitOnly;
        var r = worm.Radius;
        // The dive's end and the recovery run this far under the ground: radius plus the recovery
        // depth or dive depth plus 5, whichever is greater.
        var after = r + Mathf.Max(LeviathanTuning.RecoveryDepth.Current, LeviathanTuning.LeapDiveDepth.Current + 5f);
        // The head counts as gone once it is this far under.
        var under = r + LeviathanTuning.LeapDiveDepth.Current;
        // The join check below only applies from the head, so a fit test from a run-up is done
        // here.
        if (fitOnly && !fromHead)
        {
            job.Succeed(Fits);
            yield break;
        }

        var pts = new Points();
        pts.Add(start);
        if (!fromHead)
        {
            // Unit direction of the break-out at the arc's exit angle.
            var launch = dir * Mathf.Cos(arc.A1) + Vector3.up * Mathf.Sin(arc.A1);
            var rise = exit.y - 0.5f * r - p0.y;
            // The room needed to climb from the start to p0: LeapAhead for the depth, and at least
            // 0.6 of it.
            var runUp = Mathf.Max(LeapAhead(Mathf.Max(depth, rise)), ChargeReach * LeapAhead(depth));
            // Only when the run-up is more than 6 m longer than that room is a deep straight added
            // first, holding the start's depth below its ground.
            if (ahead > runUp + 6f && LeviathanPath.GroundAt(start, out var startG))
                pts.Deep(start + dir * (ahead - runUp), Mathf.Max(0f, startG - start.y), 0f);
            var flat = Flat(pts.Last, exit);
            var climb = Mathf.Max(0f, p0.y - pts.Last.y);
            // Control arm length: climbing more than a metre, half the climb over the exit sine
            // (at least 4 m); otherwise 0.3 of the flat gap.
            var arm = climb > 1f ? Mathf.Max(4f, 0.5f * climb / Mathf.Max(0.2f, Mathf.Sin(arc.A1))) : 0.3f * flat;
            // The second control point lies back along the launch direction, so the curve reaches
            // p0 heading out at the exit angle.
            pts.Curve(pts.Last + dir * (0.5f * flat), p0 - launch * arm, p0, 20);
        }

        // Path length at the break-out.
        var sE = pts.Length;
        var top = Top(arc.Points);
        var sTop = sE;
        foreach (var p in arc.Points)
        {
            pts.Add(p);
            // Path length at the crest.
            if (p == top) sTop = pts.Length;
        }

        // Only a throw from the head joined to the current heading needs this check.
        if (fromHead && job.JoinAt.HasValue)
        {
            yield return false;
            var toCrest = new Found<LeviathanPath>();
            // Builds the path only as far as the crest to test the joined route.
            foreach (var step in LeviathanPath.FromPointsSteps(pts.List, r, pts.Length, toCrest)) yield return step;
            var joined = worm.Joined(toCrest.Value, job.JoinAt.Value, true);
            var risen = false;
            // Map turns a length on the built path into the matching length on the joined path.
            var crestAt = joined.Map(sTop);
            // Walks the joined path metre by metre to the crest; once it has risen, any fall of
            // more than 0.05 m fails.
            for (var s = 0f; s <= crestAt; s++)
            {
                var rise = joined.Rise(s, out _);
                if (rise > 0f) risen = true;
                else if (risen && rise < -0.05f)
                {
                    job.Why = $"{Dips} ({-rise:0.0} m, {s:0} m in)";
                    yield break;
                }
            }
        }

        if (fitOnly)
        {
            job.Succeed(Fits);
            yield break;
        }

        yield return false;
        // sD is the path length where the head is gone under the ground.
        var sD = DiveIn(pts, dir, arc.Tangent, arc.A2, after, under, out var dive);
        var corners = new List<Vector3>();
        Recovery(corners, dive, dir, worm);
        // Each recovery corner is followed at the `after` depth with no ease.
        foreach (var c in corners)
            foreach (var step in pts.DeepSteps(c, after, 0f)) yield return step;

        yield return false;
        var built = new Found<LeviathanPath>();
        foreach (var step in LeviathanPath.FromPointsSteps(pts.List, r, sD + worm.Body.Length + HoldOff, built)) yield return step;
        // Notes when the arc's angles came out steeper than set.
        LogRaised(job, AttackKind.Leap, arc.Height, arc.Length, arc.A1, arc.A2);
        var fromTheHead = fromHead ? $"; from the head (its centre {start.y - groundH:0.0} m from the ground)" : "";
        // A Leap never warns before it starts, so WarnUntil is 0.
        var plan = new AttackPlan
        {
            Kind = AttackKind.Leap,
            Path = built.Value,
            Exit = exit,
            Target = target,
            Dive = arc.Land,
            WarnUntil = 0f,
            BreakOut = sE,
            DiveAt = sD,
            Height = arc.Height,
            Peak = top,
            ArcLength = arc.Length,
            Launch = d1,
            RunUp = ahead,
            Shape = $"{arc.Mode}{fromTheHead}; leaves at {arc.A1 * Mathf.Rad2Deg:0}° (set {LeviathanTuning.LeapExitAngle.Current:0}°), comes in at {arc.A2 * Mathf.Rad2Deg:0}° (set {LeviathanTuning.LeapEntryAngle.Current:0}°), crest roundness {LeviathanTuning.LeapCrest.Current:0.##}, symmetry {LeviathanTuning.LeapSymmetry.Current:0.##}"
        };
        // Fills the preview from the built path, so it must come after Path and DiveAt are set.
        Finish(plan);
        job.Succeed(plan);
    }

    /// <summary>
    /// Cubic Bézier in Bernstein form: t 0 gives a, t 1 gives d.
    /// </summary>
    private static Vector3 Bezier(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float t)
    {
        var u = 1f - t;
        return u * u * u * a + 3f * u * u * t * b + 3f * u * t * t * c + t * t * t * d;
    }

    /// <summary>The kind's arc settings: exit angle, entry angle, crest roundness and symmetry.</summary>
    internal static (float, float, float, float) Shape(AttackKind kind)
    {
        // Charge also gets the From below settings.
        if (kind != AttackKind.Leap)
            return (LeviathanTuning.FromBelowExitAngle.Current, LeviathanTuning.FromBelowEntryAngle.Current,
                LeviathanTuning.FromBelowCrest.Current, LeviathanTuning.FromBelowSymmetry.Current);
        return (LeviathanTuning.LeapExitAngle.Current, LeviathanTuning.LeapEntryAngle.Current,
            LeviathanTuning.LeapCrest.Current, LeviathanTuning.LeapSymmetry.Current);
    }

    /// <summary>An arc from <paramref name="p0"/> rising by <paramref name="rise"/> and falling by
    /// <paramref name="drop"/> over <paramref name="length"/>, made of two superellipse halves and resampled evenly.
    /// The angles come out steeper than set where the arc needs it; null when it is too small.</summary>
    private static List<Vector3> EruptionArc(Vector3 p0, Vector3 dir, float rise, float drop, float length, int steps,
        AttackKind kind, out Vector3 tangent, out float a1, out float a2)
    {
        // Starts from the set angles in radians; Half may raise either.
        var (exitAngle, entryAngle, crest, symmetry) = Shape(kind);
        a1 = exitAngle * Mathf.Deg2Rad;
        a2 = entryAngle * Mathf.Deg2Rad;
        // The tangent returned when no arc is built.
        tangent = Vector3.down;
        // An arc under 10 m of rise or drop, or under 20 m long, is not built.
        if (drop < HoldOff || rise < HoldOff || length < BelowRise) return null;

        // The superellipse exponent runs from 1.4 to 2 with the crest roundness.
        var n = 1.4f + ChargeReach * Mathf.Clamp01(crest);
        var weight = 1f + Mathf.Clamp01(symmetry);
        // Splits the length so the climb is rise·scale wide and the fall drop·weight·scale wide.
        // Rise 20, drop 30, weight 1.5, length 130: scale 2, climb 40 m, fall 90 m.
        var scale = length / (rise + drop * weight);
        var climb = new List<Vector2>();
        var fall = new List<Vector2>();
        Half(rise * scale, rise, n, ref a1, climb);
        Half(drop * weight * scale, drop, n, ref a2, fall);
        // The descent direction at the entry angle, which DiveIn continues along.
        tangent = (dir * Mathf.Cos(a2) - Vector3.up * Mathf.Sin(a2)).normalized;

        var outline = new List<Vector2>(climb.Count + fall.Count);
        outline.AddRange(climb);
        // The fall half is built from its base up, so it is reversed and mirrored about the
        // landing; its last point duplicates the crest and is skipped.
        for (var k = fall.Count - 2; k >= 0; k--)
            outline.Add(new Vector2(length - fall[k].x, rise - drop + fall[k].y));

        // Running length along the outline, for resampling at even spacing.
        var along = new float[outline.Count];
        for (var k = 1; k < outline.Count; k++)
            along[k] = along[k - 1] + Vector2.Distance(outline[k - 1], outline[k]);
        var total = along[outline.Count - 1];

        var points = new List<Vector3>(steps);
        var seg = 1;
        // Samples one step past p0 up to the landing, so the list has `steps` points and excludes
        // p0.
        for (var t = 1; t <= steps; t++)
        {
            var want = total * t / steps;
            while (seg < outline.Count - 1 && along[seg] < want) seg++;
            // Fraction within the current segment; a zero-length segment gives its end.
            var f = along[seg] > along[seg - 1] ? Mathf.Clamp01((want - along[seg - 1]) / (along[seg] - along[seg - 1])) : 1f;
            var q = Vector2.Lerp(outline[seg - 1], outline[seg], f);
            points.Add(p0 + dir * q.x + Vector3.up * q.y);
        }

        return points;
    }

    /// <summary>One half of the arc, <paramref name="w"/> wide and <paramref name="h"/> high, leaving its base at
    /// <paramref name="angle"/> (raised when the half is too steep for it).</summary>
    private static void Half(float w, float h, float n, ref float angle, List<Vector2> into)
    {
        // Height-to-width ratio the half must have.
        var ratio = h / w;
        // A half this steep cannot leave its base at the set angle, so the angle is raised to one
        // that fits, capped at the constant shown.
        if (angle < 1.5697963f && ratio > 0.95f * Mathf.Tan(angle) / n)
            angle = Mathf.Min(1.5697963f, Mathf.Atan(ratio * n / 0.95f));
        var tan = Mathf.Tan(angle);
        // For x = cos^(2/n), y = sin^(2/n) the curve's slope at phi is cot(phi)^power times the
        // y/x scale ratio.
        var power = 2f - 2f / n;

        float Aspect(float phi, out float aspect)
        {
            // aspect is the y/x scale that makes the slope at phi equal tan(angle); the return
            // value is the height-to-width ratio the half then gets from phi to the crest.
            aspect = tan / Mathf.Pow(Mathf.Cos(phi) / Mathf.Sin(phi), power);
            return aspect * (1f - Mathf.Pow(Mathf.Sin(phi), 2f / n)) / Mathf.Pow(Mathf.Cos(phi), 2f / n);
        }

        var lo = 0.0001f;
        var hi = 1.5706964f;
        var start = lo;
        // A near-vertical angle starts at phi 0 without searching.
        if (angle < 1.5687964f)
        {
            // 40 bisection steps find the start where that ratio equals the one wanted.
            for (var k = 0; k < 40; k++)
            {
                start = (lo + hi) / 2f;
                if (Aspect(start, out _) < ratio) lo = start; else hi = start;
            }
        }
        else start = 0f;

        var cos0 = Mathf.Pow(Mathf.Cos(start), 2f / n);
        var sin0 = Mathf.Pow(Mathf.Sin(start), 2f / n);
        // Scales that make the half exactly w wide and h high from its start to the crest; the
        // floors keep a division by zero away.
        var sx = w / Mathf.Max(cos0, 0.0001f);
        var sy = h / Mathf.Max(1f - sin0, 0.0001f);
        for (var m = 0; m <= 200; m++)
        {
            // 201 points from the start to the crest.
            var phi = Mathf.Lerp(start, 1.5707964f, m / 200f);
            var cos = Mathf.Pow(Mathf.Cos(phi), 2f / n);
            var sin = Mathf.Pow(Mathf.Sin(phi), 2f / n);
            into.Add(new Vector2(sx * (cos0 - cos), sy * (sin - sin0)));
        }

        into[into.Count - 1] = new Vector2(w, h);
    }

    /// <summary>From below: the worm waits deep under a spot short of the target, then erupts up under the target and
    /// arcs out to a landing around it, tried in twelve directions from a random start and at smaller sizes when none
    /// fits.</summary>
    private static IEnumerable<bool> FromBelow(PlanJob job)
    {
        // One approach under the ground to a waiting spot is built once and copied for each
        // direction tried.
        var start = job.Start; var target = job.Target; var worm = job.Worm; var rng = job.Rng; var fitOnly = job.FitOnly;
        var r = worm.Radius;
        // Depth it waits at; depth at which the head counts as gone in the dive; depth for the
        // dive's end and the recovery.
        var depth = r + LeviathanTuning.FromBelowDepth.Current;
        var under = r + LeviathanTuning.FromBelowDiveDepth.Current;
        var after = r + Mathf.Max(LeviathanTuning.FromBelowDepth.Current, LeviathanTuning.RecoveryDepth.Current);
        var d0 = Flat(start, target);
        if (d0 < HoldOff) { job.Why = $"too close to come round under it ({d0:0} m, at least 10 m)"; yield break; }

        // Waits up to 20 m short of the target, less when it starts close: at 12 m it waits 7 m
        // short.
        var back = Mathf.Min(BelowRise, d0 - 5f);
        if (Spot(target, worm, "the target's spot") is { } tWhy0) { job.Why = tWhy0; yield break; }
        // fbTop is the height of the surface the target stands on.
        if (TargetSurface(AttackKind.FromBelow, target, out var fbTop) is { } tMiss) { job.Why = tMiss; yield break; }

        var height = LeviathanRuntime.Settings.FromBelowHeight;
        var lengthMin = LeviathanRuntime.Settings.FromBelowLengthMin;
        var lengthMax = Mathf.Max(lengthMin, LeviathanRuntime.Settings.FromBelowLengthMax);
        // One random length for this attempt, shared by every size and direction.
        var length = Mathf.Lerp(lengthMin, lengthMax, (float)rng.NextDouble());
        var dir = FlatDir(start, target);
        // The arc starts 0.3 radius under the target's surface.
        var top = new Vector3(target.x, fbTop - 0.3f * r, target.z);
        var wait = target - dir * back;
        wait.y = (LeviathanPath.GroundAt(wait, out var waitG) ? waitG : fbTop) - depth;
        // A random first direction among twelve, 30° apart.
        var azimuth = rng.Next(12);
        var sizes = new List<string>();
        // Join results per direction, kept across sizes since the approach and the launch curve do
        // not depend on the size.
        var waits = new Dictionary<int, float>();
        var approach = new Points();
        approach.Add(start);
        // The approach eases down from the start's height over 20 m.
        foreach (var step in approach.DeepSteps(wait, depth, BelowRise)) yield return step;
        yield return false;

        foreach (var factor in LeviathanTuning.Scales(LeviathanTuning.FromBelowFallback1, LeviathanTuning.FromBelowFallback2))
        {
            var rise = height * factor;
            var span = length * factor;
            var misses = new Dictionary<string, int>();

            // Counts each distinct reason, so the summary shows how often it came up.
            void Miss(string why) => misses[why] = misses.TryGetValue(why, out var count) ? count + 1 : 1;

            for (var dirIndex = 0; dirIndex < 12; dirIndex++)
            {
                yield return false;
                var angle = (azimuth + dirIndex) * 2f * Mathf.PI / 12f;
                var outDir = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                var landing = target + outDir * span;
                var miss = Spot(landing, worm, "its landing") ?? LeviathanSurfaces.AttackOut(landing, "its landing", 300f);
                // A landing off the map or on a disallowed surface is tallied and the next
                // direction tried.
                if (miss != null || !LeviathanPath.GroundAt(landing, out var lGround))
                {
                    Miss(miss ?? "its landing is off the map");
                    continue;
                }

                // Rise is from the arc's start to the crest, so it includes the 0.3 radius under
                // the surface; drop is from the crest to the landing ground.
                var arc = EruptionArc(top, outDir, fbTop + rise - top.y, fbTop + rise - lGround, span, 120, AttackKind.FromBelow,
                    out var sTangent, out var sA1, out var sA2);
                if (arc == null)
                {
                    Miss("its landing is too far below the spot for the arc's angles");
                    continue;
                }

                yield return false;
                var pts = approach.Copy();
                var launch = outDir * Mathf.Cos(sA1) + Vector3.up * Mathf.Sin(sA1);
                // Curves up from the wait spot, leaving along the approach heading and arriving at
                // the spot under the target at the arc's exit angle, in 30 steps.
                pts.Curve(pts.Last + dir * LaunchStep, top - launch * BelowRise, top, 30);
                var sE = pts.Length;
                if (job.JoinAt.HasValue)
                {
                    if (!waits.TryGetValue(dirIndex, out var waitAt))
                    {
                        var toExit = new Found<LeviathanPath>();
                        foreach (var step in LeviathanPath.FromPointsSteps(pts.List, r, sE, toExit)) yield return step;
                        var joined = worm.Joined(toExit.Value, job.JoinAt.Value, true);
                        // How far from the target the joined path is 12 m before its break-out,
                        // where the plan holds.
                        waits[dirIndex] = waitAt = Flat(joined.At(joined.Map(sE - HoldBack)).Position, target);
                    }

                    // It must be within 10 m of the spot by the time it holds.
                    if (waitAt > HoldOff)
                    {
                        Miss($"from its heading it can't come round under the spot in time (it would wait {waitAt:0} m from it, at most {HoldOff:0})");
                        continue;
                    }
                }

                yield return false;
                miss = ArcFits(arc, worm) ?? ThroughStructure(arc, top, landing, target, r);
                if (miss != null)
                {
                    Miss(miss);
                    continue;
                }

                // A fit test ends at the first direction that passes.
                if (fitOnly) { job.Succeed(Fits); yield break; }

                foreach (var seg in arc) pts.Add(seg);
                // The dive continues from the arc's landing in the arc's own direction.
                var sD = DiveIn(pts, outDir, sTangent, sA2, after, under, out var end);
                var recovery = new List<Vector3>();
                Recovery(recovery, end, outDir, worm);
                foreach (var cp in recovery)
                    foreach (var step in pts.DeepSteps(cp, after, 0f)) yield return step;

                yield return false;
                var fittedPath = new Found<LeviathanPath>();
                foreach (var step in LeviathanPath.FromPointsSteps(pts.List, r, sD + worm.Body.Length + HoldOff, fittedPath)) yield return step;
                var peak = Top(arc);
                var size = factor >= 0.999f
                    ? "the full size"
                    : $"fallback {factor * 100f:0} % (the bigger sizes: {string.Join("; ", sizes)})";
                var displayed = new AttackPlan();
                displayed.Kind = AttackKind.FromBelow;
                displayed.Path = fittedPath.Value;
                displayed.Exit = target;
                displayed.Target = target;
                displayed.Dive = new Vector3(landing.x, lGround, landing.z);
                // Warning ends 6 m before the break-out and the break-out is set 4 m early; the
                // hold comes 12 m before it.
                displayed.WarnUntil = sE - 6f;
                displayed.BreakOut = sE - 4f;
                displayed.DiveAt = sD;
                displayed.Hold = sE - HoldBack;
                // The distance to the hold over the delay setting, held within 10–120; 300 m over
                // 5 s gives 60.
                displayed.WarnSpeed = Mathf.Clamp((sE - HoldBack) / LeviathanTuning.FromBelowDelay.Current, HoldOff, 120f);
                // Height of the crest over the target's surface.
                displayed.Height = peak.y - fbTop;
                displayed.Peak = peak;
                displayed.ArcLength = span;
                displayed.Launch = d0;
                displayed.Shape = $"{size}; leaves at {sA1 * Mathf.Rad2Deg:0}° (set {LeviathanTuning.FromBelowExitAngle.Current:0}°), comes in at {sA2 * Mathf.Rad2Deg:0}° (set {LeviathanTuning.FromBelowEntryAngle.Current:0}°), crest roundness {LeviathanTuning.FromBelowCrest.Current:0.##}, symmetry {LeviathanTuning.FromBelowSymmetry.Current:0.##}";
                LogRaised(job, AttackKind.FromBelow, rise, span, sA1, sA2);
                Finish(displayed);
                job.Succeed(displayed);
                yield break;
            }

            // Records this size's tallied reasons before trying the next, smaller size.
            sizes.Add($"{factor * 100f:0}% ({rise:0} m high, {span:0} m long): " +
                      string.Join(", ", misses.Select(kv => $"{kv.Key} ×{kv.Value}")));
        }

        job.Why = $"no exit direction fits (12 tried at each size): {string.Join("; ", sizes)}";
    }

    /// <summary>What the target stands on: the height of that surface, and for all but the Leap whether the worm may
    /// attack there.</summary>
    internal static string TargetSurface(AttackKind kind, Vector3 target, out float top)
    {
        // top keeps the target's height when no surface is found.
        top = target.y;
        if (!LeviathanSurfaces.Under(target, out var name, out var hit)) return "the target's spot is off the map";
        top = hit.point.y;
        // The Leap ignores the surface's attack permission; only its height is used.
        return kind == AttackKind.Leap || LeviathanSurfaces.Attack.Allows(name) ? null :
            TargetOn + " " + name + ": not in Worm attack surfaces";
    }

    /// <summary>The charge's dive profile (<see cref="Slide"/> at the dive angle).</summary>
    internal static float ChargeSlide(float x, float drop, out float length)
        => Slide(x, drop, LeviathanTuning.ChargeDiveAngle.Current, out length);

    /// <summary>The charge's rise profile (<see cref="Slide"/> at the rise angle).</summary>
    internal static float ChargeRise(float x, float height, out float length)
        => Slide(x, height, LeviathanTuning.ChargeRiseAngle.Current, out length);

    /// <summary>How far a slope at the angle has fallen after <paramref name="x"/>, eased in and out, down to
    /// <paramref name="drop"/>; <paramref name="length"/> is its whole run.</summary>
    internal static float Slide(float x, float drop, float angle, out float length)
    {
        // The angle is held within 5–80 degrees.
        var slope = Mathf.Tan(Mathf.Clamp(angle, 5f, 80f) * Mathf.Deg2Rad);
        // The eased stretch at each end: at least 40 m, or 1.5 times the attack turn, times the
        // slope.
        var ease = Mathf.Max(40f, 1.5f * LeviathanTuning.MinTurnAttack.Current) * slope;
        // No longer than the straight run itself, so a small drop still ends level.
        ease = Mathf.Min(ease, drop / slope);
        // The parabolic ends add one ease length in all: 45° with ease 40 and drop 100 runs 140 m.
        length = drop / slope + ease;
        // A drop too small to ease falls straight at the slope.
        if (ease < 1e-3f) return Mathf.Clamp(x * slope, 0f, drop);
        if (x <= 0f) return 0f;
        // In that example x 20 gives 20·20/80 = 5, x 70 gives 20 + 30 = 50, x 120 gives 100 − 5 =
        // 95.
        if (x < ease) return slope * x * x / (2 * ease);
        if (x < length - ease) return slope * ease / 2 + slope * (x - ease);
        if (x < length) return drop - slope * (length - x) * (length - x) / (2 * ease);
        return drop;
    }

    /// <summary>The Charge: a run-up to a line skimming the ground (or level out of a wall it comes out of) through the
    /// target to a spot past it, then a slide back under the ground and the recovery.</summary>
    private static IEnumerable<bool> Charge(PlanJob job)
    {
        // Samples the heading every 8 m before building anything, and fails at the first check
        // that does not pass.
        var start = job.Start; var target = job.Target; var worm = job.Worm; var fitOnly = job.FitOnly;
        var r = worm.Radius;
        var past = LeviathanTuning.ChargeRunPast.Current;
        var dir = FlatDir(start, target);
        var d = Flat(start, target);
        // The line runs ChargeRunPast beyond the target before sliding back under.
        var spot = target + dir * past;
        var deep = r + LeviathanTuning.RecoveryDepth.Current;
        // How far over the ground the charge rides.
        var ride = LeviathanTuning.ChargeRide.Current * r;
        string why;
        if ((why = TargetSurface(AttackKind.Charge, target, out _)) != null) { job.Why = why; yield break; }
        if (!LeviathanPath.GroundAt(target, out var floor)) { job.Why = "the target's spot is off the map"; yield break; }

        // The target may stand at most 0.6 radius over its ground.
        var skim = ChargeReach * r;
        if (target.y - floor > skim)
        {
            job.Why = $"the target is {target.y - floor:0} m over the ground it rides on (a Charge skims low: at most {skim:0} m)";
            yield break;
        }

        // The line's height at the target, which a wall charge keeps.
        var level = floor + ride;
        var last = float.NaN;
        // A change of ground height over 8 m greater than this counts as a cliff.
        var cliff = 8f * Mathf.Tan(LeviathanTuning.ChargeSlope.Current * Mathf.Deg2Rad);
        var face = -1f;
        var grounds = new List<float>();
        var wallName = "";
        // The yield fires on samples at 32, 64, ... m, every fourth sample.
        for (var s = 8f; s <= d + past; s += 8f)
        {
            if (s % 32f < 8f) yield return false;
            var p = new Vector3(start.x, 0f, start.z) + dir * s;
            var what = s < d ? "its run-up or line" : "its line";
            if ((why = Spot(new Vector3(p.x, start.y, p.z), worm, what)) != null) { job.Why = why; yield break; }

            // The ground lookup's result is not checked here.
            LeviathanPath.GroundAt(new Vector3(p.x, start.y, p.z), out var g);
            grounds.Add(g);
            if (!float.IsNaN(last) && Mathf.Abs(g - last) > cliff)
            {
                // A cliff is allowed only as a wall to come out of: the ground falls, at least 10
                // m short of the target, it is the first one, and the wall's top is more than a
                // radius over the line's level.
                var wallAhead = g < last && s < d - HoldOff && face < 0f && last > level + r;
                if (!wallAhead) { job.Why = "a cliff is in " + what; yield break; }

                var wallTop = p - dir * 8f;
                wallTop.y = last;
                if (!LeviathanSurfaces.Top(wallTop, 300f, out wallName, out _)) wallName = "?";
                if ((why = LeviathanSurfaces.AttackOut(wallTop, "the wall it would come out of", 300f)) != null) { job.Why = why; yield break; }
                // The face is put midway between the two samples.
                face = s - 4f;
            }

            last = g;
        }

        yield return false;
        var wall = face > 0f;
        if (wall)
        {
            // Past the face the ground must stay within half a radius of the target's ground.
            for (var s = face + 8f; s <= d + past; s += 8f)
            {
                var p = new Vector3(start.x, 0f, start.z) + dir * s;
                if (LeviathanPath.GroundAt(new Vector3(p.x, floor, p.z), out var g) && Mathf.Abs(g - floor) > 0.5f * r)
                {
                    job.Why = $"out of the wall the ground isn't level with the target ({g - floor:0} m, {s - face:0} m past the face)";
                    yield break;
                }
            }
        }

        var startGround = LeviathanPath.GroundAt(start, out var sg) ? sg : start.y;
        // Level out of a wall; otherwise ride over the ground at the start.
        var goal = wall ? level : startGround + ride;
        // Twice: look at the ground where the rise would end and lift the goal to ride over it,
        // never below the start's height.
        for (var n = 0; n < 2 && !wall; n++)
        {
            ChargeRise(0f, Mathf.Max(0f, goal - start.y), out var runLength);
            if (LeviathanPath.GroundAt(new Vector3(start.x, startGround, start.z) + dir * runLength, out var g))
                goal = Mathf.Max(start.y, g + ride);
        }

        var delta = goal - start.y;
        var up = Mathf.Max(0f, delta);
        float rise;
        // The rise's whole run; a goal below the start uses the dive profile instead.
        if (delta >= 0f) ChargeRise(0f, up, out rise);
        else ChargeSlide(0f, -delta, out rise);

        // After its rise it must still have the Charge's minimum less 10 m to the target.
        if (d - rise < LeviathanTuning.ChargeMin.Current - HoldOff)
        {
            job.Why = $"too close for its run-up (it needs {rise:0} m to come up at {LeviathanTuning.ChargeRiseAngle.Current:0}° from {up:0} m down, then {LeviathanTuning.ChargeMin.Current:0} m; the target is {d:0} m away)";
            yield break;
        }

        // Coming out of a wall, the rise must end at least 4 m before the face.
        if (wall && rise > face - 4f)
        {
            job.Why = $"too near the wall to level out inside it ({face:0} m to the face, its rise {rise:0} m)";
            yield break;
        }

        // Checks the ground from 16 m before to 8 m after where the rise ends.
        if (!wall && Steepest(grounds, rise - 16f, rise + 8f) > LeviathanTuning.ChargeRiseAngle.Current + HoldOff)
        {
            job.Why = $"the ground is too steep where it comes out ({Steepest(grounds, rise - 16f, rise + 8f):0}°)";
            yield break;
        }

        // slide is the whole run of a dive from the line to `deep` under the ground.
        ChargeSlide(0f, ride + deep, out var slide);
        var clear = 0f;
        while (clear < slide && ChargeSlide(clear, ride + deep, out _) < ride + r) clear += 4f;
        for (var s = 8f; s <= clear; s += 8f)
        {
            // Safe zones are checked every 8 m along that stretch beyond the spot.
            if ((why = Spot(new Vector3(spot.x, start.y, spot.z) + dir * s, worm, "its dive")) != null) { job.Why = why; yield break; }
        }

        if ((why = LeviathanSurfaces.AttackOut(spot + dir * Mathf.Min(clear, 40f), "its dive", 300f)) != null) { job.Why = why; yield break; }

        var diveGrounds = new List<float>();
        for (var s = 0f; s <= clear + 8f; s += 8f)
            diveGrounds.Add(LeviathanPath.GroundAt(new Vector3(spot.x, start.y, spot.z) + dir * s, out var g) ? g : floor);
        if (Steepest(diveGrounds, 0f, clear + 8f) > LeviathanTuning.ChargeDiveAngle.Current + HoldOff)
        {
            job.Why = $"the ground is too steep where it slides back in ({Steepest(diveGrounds, 0f, clear + 8f):0}°)";
            yield break;
        }

        float breakOut;
        // Out of a wall it breaks out at the face.
        if (wall) breakOut = face;
        else
        {
            breakOut = 0f;
            while (breakOut < rise && ChargeRise(breakOut, up, out _) < up - ride) breakOut++;
        }

        var exit = start + dir * breakOut;
        if (!LeviathanPath.GroundAt(exit, out var exitG)) exitG = floor;
        // A wall break-out sits at the line's level; otherwise on the ground.
        exit.y = wall ? level : exitG;
        if (!wall && (why = LeviathanSurfaces.AttackOut(exit, "its break-out", 300f)) != null) { job.Why = why; yield break; }

        var sD = d + past;
        var line = new List<Vector3>();
        // The line every 4 m from just past the break-out to the end of the exposed dive, at the
        // heights Height gives over the raw ground.
        for (var s = breakOut + 2f; s <= sD + clear; s += 4f)
        {
            if (line.Count % 8 == 7) yield return false;
            var p = new Vector3(start.x, 0f, start.z) + dir * s;
            var ground = LeviathanPath.GroundAt(new Vector3(p.x, start.y, p.z), out var pg) ? pg : floor;
            line.Add(new Vector3(p.x, Height(s, ground), p.z));
        }

        yield return false;
        if (line.Count > 1 && (why = ThroughStructure(line, exit, spot + dir * clear, target, r)) != null)
        {
            // ThroughStructure words its reason for an arc.
            job.Why = why.Replace("its arc", "its line");
            yield break;
        }

        if (fitOnly) { job.Succeed(Fits); yield break; }

        yield return false;
        // The path goes through the target and the spot, then recovers from 60 m short of the
        // slide's end.
        var corners = new List<Vector3> { target, spot };
        Recovery(corners, spot + dir * Mathf.Max(0f, slide - 60f), dir, worm);
        var built = new Found<LeviathanPath>();
        // Heights come from Height over the smoothed ground that CustomSteps passes in.
        foreach (var step in LeviathanPath.CustomSteps(start, corners, (at, g, smooth) => Height(at, smooth), r,
                     sD + slide + worm.Body.Length + HoldOff, rise > 1f ? 0f : 2f, built))
            yield return step;

        var plan = new AttackPlan
        {
            Kind = AttackKind.Charge,
            Path = built.Value,
            Exit = exit,
            Target = target,
            Dive = spot,
            WarnUntil = wall ? breakOut : rise,
            BreakOut = breakOut,
            DiveAt = sD + slide,
            DiveFrom = sD,
            WarnSpeed = Mathf.Max(HoldOff, (wall ? breakOut : rise) / LeviathanTuning.ChargeWarnTime.Current),
            Shape = wall ? $"out of a wall ({wallName}) {breakOut:0} m ahead, level at the target's height" : ""
        };
        // Sets the preview; needs Path and DiveAt.
        Finish(plan);
        job.Succeed(plan);

        // the line's height at a distance along it: the rise from the start, the ride over the ground (or level out of
        // a wall, easing down to the ride past the target), then the slide back under
        float Height(float at, float smooth)
        {
            // Out of a wall it holds level to the target, then eases to ride height over 60 m.
            var lineY = !wall ? smooth + ride
                : at <= d ? level
                : Mathf.Lerp(level, smooth + ride, Mathf.SmoothStep(0f, 1f, (at - d) / 60f));
            if (at < rise)
            {
                // f runs 0 to 1 over the rise, from the rise profile or, going down, the dive
                // profile.
                var f = delta >= 0f
                    ? (up > 0.01f ? ChargeRise(at, up, out _) / up : 1f)
                    : ChargeSlide(at, -delta, out _) / -delta;
                return start.y + delta * f + (lineY - (start.y + delta)) * f * f;
            }

            if (at <= sD) return lineY;
            // After the spot the slide is subtracted from the line.
            return lineY - ChargeSlide(at - sD, ride + deep, out _);
        }
    }

    /// <summary>The steepest slope, in degrees, between ground samples 8 m apart within the stretch.</summary>
    private static float Steepest(List<float> grounds, float from, float to)
    {
        // Sample i is taken to lie 8·(i + 1) m along, as in the Charge's run-up sampling.
        var steepest = 0f;
        for (var i = 1; i < grounds.Count; i++)
        {
            var at = 8f * (i + 1);
            // A pair counts when its 8 m span overlaps the stretch.
            if (at < from || at - 8f > to) continue;
            steepest = Mathf.Max(steepest, Mathf.Atan2(Mathf.Abs(grounds[i] - grounds[i - 1]), 8f) * Mathf.Rad2Deg);
        }

        return steepest;
    }

    /// <summary>
    /// One candidate Leap arc with its landing, entry tangent, actual angles, and size and mode for
    /// the plan's text.
    /// </summary>
    private sealed class LeapArc
    {
        public List<Vector3> Points;
        public Vector3 Land;
        public Vector3 Tangent;
        public float A1;
        public float A2;
        public float Height;
        public float Length;
        public string Mode = "";
    }

    /// <summary>
    /// A growing point list that keeps its running length, so a path length can be read at any
    /// point as it is built.
    /// </summary>
    private sealed class Points
    {
        public readonly List<Vector3> List = new List<Vector3>();
        /// <summary>
        /// Sum of the distances between consecutive points.
        /// </summary>
        public float Length;

        /// <summary>
        /// Throws when the list is empty.
        /// </summary>
        public Vector3 Last => List[List.Count - 1];

        public void Add(Vector3 p)
        {
            // The first point adds no length.
            if (List.Count > 0) Length += Vector3.Distance(List[List.Count - 1], p);
            List.Add(p);
        }

        public Points Copy()
        {
            // A separate list with the same points and length, so additions to one do not change
            // the other.
            var copy = new Points { Length = Length };
            copy.List.AddRange(List);
            return copy;
        }

        public void Curve(Vector3 b, Vector3 c, Vector3 d, int steps = 60)
        {
            // A cubic from the current last point, adding steps points and skipping the start.
            var a = Last;
            for (var i = 1; i <= steps; i++) Add(Bezier(a, b, c, d, (float)i / steps));
        }

        public void Deep(Vector3 to, float depth, float ease = 0f)
        {
            // Runs the iterator through without pausing.
            foreach (var _ in DeepSteps(to, depth, ease)) { }
        }

        /// <summary>Points every 2 m toward <paramref name="to"/> at <paramref name="depth"/> under the ground, smoothed,
        /// easing in from the current height over <paramref name="ease"/> metres.</summary>
        public IEnumerable<bool> DeepSteps(Vector3 to, float depth, float ease = 0f, int every = 16)
        {
            // Only horizontal distance sets the spacing; nothing is added for a target under 2 m
            // away.
            var from = Last;
            var length = Flat(from, to);
            var ys = new List<float>();
            var xz = new List<Vector3>();
            // Starting so the first lookup probes from the ground height over the start.
            var lastY = from.y + depth;
            for (var s = 2f; s <= length; s += 2f)
            {
                var p = Vector3.Lerp(new Vector3(from.x, 0f, from.z), new Vector3(to.x, 0f, to.z), s / length);
                // Each ground lookup probes at the previous ground height; where it fails that
                // height is kept.
                if (LeviathanPath.GroundAt(new Vector3(p.x, lastY, p.z), out var g)) lastY = g;
                // Pauses every `every` samples.
                if (ys.Count % every == every - 1) yield return false;
                var y = lastY - depth;
                // Within the ease the height blends smoothly from the current height down to the
                // depth.
                if (s < ease) y = Mathf.Lerp(from.y, y, Mathf.SmoothStep(0f, 1f, s / ease));
                ys.Add(y);
                xz.Add(p);
            }

            for (var i = 0; i < ys.Count; i++)
            {
                var sum = 0f;
                var count = 0;
                // A moving average of up to seven samples, three each side, shortened at the ends.
                for (var j = Mathf.Max(0, i - 3); j <= Mathf.Min(ys.Count - 1, i + 3); j++)
                {
                    sum += ys[j];
                    count++;
                }

                // Eased samples are kept as they are, so the smoothing does not pull the blend
                // back down.
                Add(new Vector3(xz[i].x, i * 2f < ease ? ys[i] : sum / count, xz[i].z));
            }
        }
    }
}
