using System;
using System.Collections.Generic;
using System.Linq;
using BestiaryRedux.Core;
using UnityEngine;
using UnityEngine.AI;

namespace BestiaryRedux.Enemies.HoarderBug.Nest
{
    /// <summary>
    /// Where the nest stands on a run: the bugs' own nest spot, or the nearest reachable navmesh spot around it that keeps the model clear of doors, security doors, entrances and ladders.
    /// </summary>
    internal static class NestSite
    {
        /// <summary>Slack on top of the model's reach, so it is clear by more than rounding.</summary>
        private const float Margin = 1f;

        private const float SearchRadius = 14f;
        private const float RingStep = 1.5f;
        private const float FootGap = 0.6f;

        /// <summary>
        /// Where a nest goes, with a note on how it was chosen.
        /// null when nowhere is clear enough, in which case there is no nest there.
        /// </summary>
        internal static Vector3? Find(Vector3 vanillaSpot, out string note)
        {
            var blocked = KeepAway();
            // The clearance is for the largest stage, so a site that is clear stays clear as the
            // nest grows.
            float clear = NestVisual.Reach(NestStage.Stage5) + Margin;

            // The reason the bugs' own spot is blocked is kept for the note of whatever spot is
            // chosen.
            string stuck = Blocked(vanillaSpot, blocked, clear);
            if (stuck == null)
            {
                note = "at the bugs' own nest spot";
                return vanillaSpot;
            }

            // Rings widen 1.5 m at a time, and the first ring with any free spot wins, so a nearer
            // ring is always preferred.
            for (float radius = RingStep; radius <= SearchRadius; radius += RingStep)
            {
                // About four spokes per metre of radius, never fewer than 8: at 1.5 m that is 8,
                // at 14 m it is 56, so spacing stays near 1.6 m.
                int spokes = Mathf.Max(8, Mathf.RoundToInt(radius * 4));
                var ring = new List<Vector3>();
                for (int i = 0; i < spokes; i++)
                {
                    float angle = i * Mathf.PI * 2f / spokes;
                    Vector3 want = vanillaSpot + new Vector3(Mathf.Cos(angle) * radius, 0, Mathf.Sin(angle) * radius);

                    if (!NavMesh.SamplePosition(want, out NavMeshHit hit, Margin, NavMesh.AllAreas)) continue;
                    // RingStep also limits the height change, so a spot more than 1.5 m higher or
                    // lower counts as another level.
                    if (Mathf.Abs(hit.position.y - vanillaSpot.y) > RingStep) continue;          // a different level, not this room
                    if (Blocked(hit.position, blocked, clear) != null) continue;
                    // Checked last because a path query costs the most of these tests.
                    if (!Reachable(vanillaSpot, hit.position)) continue;                         // no path from the bugs' own spot

                    ring.Add(hit.position);
                }

                if (ring.Count == 0) continue;

                Vector3 best = ring.OrderBy(p => (p - vanillaSpot).sqrMagnitude).First();
                note = $"{(best - vanillaSpot).magnitude:0.0} m from the bugs' own nest spot ({stuck})";
                return best;
            }

            note = $"no spot within {SearchRadius:0} m of the bugs' own nest spot is allowed ({stuck})";
            return null;
        }

        /// <summary>
        /// The nearest navmesh point to the pivot, or the pivot itself when there is none.
        /// </summary>
        internal static Vector3 Foot(Vector3 pivot)
        {
            if (!NavMesh.SamplePosition(pivot, out NavMeshHit on, RingStep, NavMesh.AllAreas)) return pivot;
            return on.position;
        }

        /// <summary>The nearest spot to <paramref name="before"/> on a ring just outside the model's reach around its pivot, on the same level, not <paramref name="blocked"/> and reachable; <paramref name="before"/> when there is none.</summary>
        internal static Vector3 Foot(Vector3 pivot, float cornerReach, Vector3 before, Func<Vector3, bool> blocked = null)
        {
            float reach = cornerReach + 0.3f;
            var candidates = new List<Vector3>();
            for (int i = 0; i < 16; i++)
            {
                float angle = i * Mathf.PI * 2f / 16f;
                Vector3 outward = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle));

                // Samples 0.6 m past the reach plus slack, then rejects any snap that fell back
                // inside reach + 0.2.
                if (!NavMesh.SamplePosition(pivot + outward * (reach + FootGap), out NavMeshHit spot, 0.8f, NavMesh.AllAreas)) continue;
                Vector3 off = spot.position - pivot;
                // A larger height limit here than in Find, 1.2 m from the pivot rather than from
                // the old spot.
                if (Mathf.Abs(off.y) > 1.2f) continue;                            // a different level, not this level at this pivot
                off.y = 0;
                if (off.magnitude < reach + 0.2f) continue;                       // still within the model's reach
                if (blocked != null && blocked(spot.position)) continue;
                if (!Reachable(before, spot.position)) continue;
                candidates.Add(spot.position);
            }
            if (candidates.Count == 0)
            {
                Log.Debug("Nest: no free spot at its foot; the bugs keep theirs");
                return before;
            }
            return candidates.OrderBy(p => (p - before).sqrMagnitude).First();
        }

        /// <summary>
        /// Whether the navmesh has a complete path between the two points.
        /// </summary>
        internal static bool Reachable(Vector3 from, Vector3 to)
        {
            var path = new NavMeshPath();
            return NavMesh.CalculatePath(from, to, NavMesh.AllAreas, path) && path.status == NavMeshPathStatus.PathComplete;
        }

        private static string Blocked(Vector3 p, List<(Vector3 at, string what)> keepAway, float clear)
        {
            foreach ((Vector3 at, string what) in keepAway)
            {
                Vector3 d = at - p;
                // Keep-away points more than 4 m above or below are ignored; distance is then
                // measured flat.
                if (Mathf.Abs(d.y) > 4) continue;       // a different level, not this room
                d.y = 0;
                if (d.magnitude < clear) return "too close to " + what;
            }
            return null;
        }

        internal static List<(Vector3 at, string what)> KeepAway()
        {
            var keepAway = new List<(Vector3, string)>();

            foreach (var door in UnityEngine.Object.FindObjectsOfType<DoorLock>())
                keepAway.Add((door.transform.position, "a door"));

            foreach (var paired in UnityEngine.Object.FindObjectsOfType<TerminalAccessibleObject>())
                if (paired.isBigDoor)
                    keepAway.Add((paired.transform.position, "a security door"));

            foreach (var entrance in UnityEngine.Object.FindObjectsOfType<EntranceTeleport>())
                keepAway.Add((entrance.transform.position, entrance.entranceId == 0 ? "the main entrance" : "a fire exit"));

            foreach (var ladder in UnityEngine.Object.FindObjectsOfType<InteractTrigger>())
                if (ladder.isLadder)
                    keepAway.Add((ladder.transform.position, "a ladder"));

            return keepAway;
        }

    }
}
