using System.Collections.Generic;
using System.Linq;
using BestiaryRedux.Core;
using UnityEngine;
using UnityEngine.AI;

namespace BestiaryRedux.Enemies.HoarderBug.Nest
{
    /// <summary>
    /// Finds the room, and the stage that fits it.
    /// Everything here goes by the model's real size.
    /// </summary>
    internal static class NestPlacement
    {
        /// <summary>Sunk into the floor a little.</summary>
        private const float Sink = 0.04f;

        /// <summary>Deep enough below a floor that it is not that floor.</summary>
        private const float GapDepth = 0.5f;

        /// <summary>A collider narrower than this is a prop, not a ceiling.</summary>
        private const float MinCeilingWidth = 0.8f;

        /// <summary>A floor within this much of where the model would stand has not separated the two places.</summary>
        private const float BelowFloorAbove = 0.05f;

        /// <summary>Colliders, room and default layers, for the ceiling.</summary>
        private static int RoomMask => StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -5;

        /// <summary>
        /// -5 clears only layer 2, the ignore-raycast layer, so without a round every other layer
        /// counts as walkable.
        /// </summary>
        private static int WalkMask => StartOfRound.Instance != null ? StartOfRound.Instance.walkableSurfacesMask : -5;

        /// <summary>
        /// The stage that fits, where it stands, and a note on why.
        /// </summary>
        internal readonly struct Fit
        {
            public readonly NestStage Stage;
            public readonly Vector3 Position;
            public readonly string Note;

            public Fit(NestStage stage, Vector3 position, string note)
            { Stage = stage; Position = position; Note = note; }
        }

        /// <summary>
        /// The recorded position is waist-height; read the floor under it.
        /// </summary>
        internal static Vector3 Anchor(Vector3 near)
            => FindFloor(near, NestVisual.Reach(NestStage.Stage5) * 0.6f);

        internal static Fit Plan(NestStage wanted, Vector3 floor)
        {
            if (wanted == NestStage.Broken)
                return new Fit(wanted, floor, "broken");

            float reach = NestVisual.Reach(wanted);

            float ceiling = FindCeiling(floor, reach);
            // The floor above is only looked for when the ceiling is lower than the wanted stage's
            // height; otherwise it is infinity and the wanted stage always fits.
            float floorAbove = FindFloorAbove(floor, reach, ceiling, NestVisual.Height(wanted));

            // A ceiling alone does not turn a stage back; a walkable floor above does.
            string walkable = $"stage {(int)wanted} would reach the floor above ({floorAbove:0.00} m up), ";
            for (int stage = (int)wanted; stage >= 1; stage--)
            {
                NestStage trying = (NestStage)stage;
                float height = NestVisual.Height(trying);
                // The stage must stay BelowFloorAbove under the floor above; a ceiling lower than
                // the model alone never skips a stage.
                if (height > floorAbove - BelowFloorAbove) continue;

                string piercing = height > ceiling ? " (through the ceiling)" : "";
                if (stage == (int)wanted) return new Fit(trying, floor, $"stage {stage}{piercing}");

                Log.Debug($"Nest: stage {(int)wanted} would reach the walkable floor {floorAbove:0.00} m above; it stays at stage {stage}");
                return new Fit(trying, floor, walkable + $"showing stage {stage}{piercing}");
            }
            // Not even the smallest stage fits under the floor above: no model.
            Log.Debug($"Nest: stage {(int)wanted} would reach the walkable floor {floorAbove:0.00} m above; even stage 1 would, so no model");
            // Stage0 keeps the position, so the caller still has a floor point when no model is
            // shown.
            return new Fit(NestStage.Stage0, floor, walkable + "stage 0 (no model)");
        }

        /// <summary>Drop to the walkable floor: nine casters going down around the site, checked against where the navmesh stands there.</summary>
        internal static Vector3 FindFloor(Vector3 near, float radius)
        {
            var rayLevels = new List<float>();
            foreach (Vector3 offset in Ring(radius * 0.7f, 8, includeCentre: true))
                // The first walkable surface under each caster that is not part of a nest counts.
                foreach (RaycastHit hit in Physics.RaycastAll(near + offset + Vector3.up * 1.2f, Vector3.down, 3.5f, WalkMask, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
                {
                    if (IsNest(hit.collider)) continue;
                    rayLevels.Add(hit.point.y);
                    break;
                }

            // The navmesh gives the level where there is one; otherwise the middle of the rays' levels does.
            bool hasNavmesh = NavMesh.SamplePosition(near, out NavMeshHit probeHit, 2.5f, NavMesh.AllAreas);
            // The median ray level is used without the navmesh, so one caster dropping through a
            // hole does not lower the result.
            float level = hasNavmesh ? probeHit.position.y
                        : rayLevels.Count > 0 ? rayLevels.OrderBy(h => h).ElementAt(rayLevels.Count / 2)
                        : near.y;

            // The floor is the middle of the reads near that level; reads more than GapDepth below it are gaps.
            var levels = rayLevels.Where(h => h >= level - GapDepth && h <= level + 0.3f).OrderBy(h => h).ToList();
            // Index Count / 2 is the upper median; with 4 reads it is the third lowest.
            float floor = levels.Count > 0 ? levels[levels.Count / 2] : level;
            // Counted for the diagnostic only.
            int through = rayLevels.Count(h => h < level - GapDepth);
            // probeHit.hit matches hasNavmesh, so the label names the source that set the level.
            Log.Debug($"Nest: floor at y {floor:0.00} (level {level:0.00} from the {(probeHit.hit ? "navmesh" : "rays")}; {levels.Count} of 9 rays on it, {through} through gaps ignored)");
            // Only y changes; x and z stay at the recorded spot, sunk by Sink so the base sits
            // into the floor.
            return new Vector3(near.x, floor - Sink, near.z);
        }

        /// <summary>
        /// How high the room goes, straight up from the model's foot: the second-lowest ceiling the casters find, skipping nests and narrow props.
        /// </summary>
        internal static float FindCeiling(Vector3 floor, float radius)
        {
            var dists = new List<float>();
            var hits = new HashSet<string>();
            var skipped = new HashSet<string>();
            Vector3[] offsets = Offsets(radius);
            foreach (Vector3 offset in offsets)
            {
                // Casting from 0.3 m up keeps the floor under the foot from being hit as the
                // ceiling.
                Vector3 start = floor + offset + Vector3.up * 0.3f;
                // Through small props, on to the ceiling past them.
                foreach (RaycastHit hit in Physics.RaycastAll(start, Vector3.up, 25, RoomMask, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
                {
                    if (IsNest(hit.collider)) continue;

                    Vector3 size = hit.collider.bounds.size;
                    // Only the narrower horizontal side of the bounds is checked, so a long thin
                    // beam is skipped as a prop however long it is.
                    if (Mathf.Min(size.x, size.z) < MinCeilingWidth)
                    {
                        skipped.Add(hit.collider.name);
                        continue;
                    }

                    dists.Add(hit.point.y - floor.y);
                    hits.Add(hit.collider.name);
                    break;
                }
            }

            dists.Sort();
            // With two or more reads the second-lowest is taken, so one low stray hit, such as a
            // beam over a single caster, does not set the ceiling; with one read that read is
            // used, with none the room is open.
            float distance = dists.Count == 0 ? float.PositiveInfinity : dists[Mathf.Min(1, dists.Count - 1)];
            Log.Debug($"Nest: ceiling {(float.IsPositiveInfinity(distance) ? "not found" : $"{distance:0.00} m above the floor")} ({dists.Count} of {offsets.Length} rays; hit {string.Join(", ", hits.Take(4))}{(skipped.Count > 0 ? "; skipped small: " + string.Join(", ", skipped.Take(5)) : "")})");
            return distance;
        }

        /// <summary>
        /// The lowest walkable floor above the ceiling and below the model's top, from upward-facing surfaces and the navmesh.
        /// </summary>
        internal static float FindFloorAbove(Vector3 floor, float radius, float ceiling, float height)
        {
            // No ceiling, or a ceiling above the model: no floor above it.
            if (float.IsPositiveInfinity(ceiling) || ceiling >= height) return float.PositiveInfinity;

            float best = float.PositiveInfinity;
            string from = "";
            // Casts start GapDepth above the model's top and run down to 0.1 m under the ceiling,
            // so the ceiling surface itself is inside the cast.
            float cast = height + GapDepth;
            foreach (Vector3 offset in Offsets(radius))
            {
                // Every surface in the cast, not only the first.
                Vector3 start = floor + offset + Vector3.up * cast;
                foreach (RaycastHit hit in Physics.RaycastAll(start, Vector3.down, cast - ceiling + 0.1f, WalkMask, QueryTriggerInteraction.Ignore))
                {
                    float distance = hit.point.y - floor.y;
                    // Normals with y under 0.6 are walls or steep slopes; hits more than
                    // BelowFloorAbove under the ceiling belong to this room.
                    if (IsNest(hit.collider) || hit.normal.y < 0.6f || distance < ceiling - BelowFloorAbove || distance >= best) continue;
                    best = distance;
                    from = $"floor \"{hit.collider.name}\"";
                }

                // The navmesh in the band above the ceiling.
                for (float above = ceiling + 0.3f; above <= cast; above += 1f)
                {
                    if (NavMesh.SamplePosition(floor + offset + Vector3.up * above, out NavMeshHit nav, 0.6f, NavMesh.AllAreas))
                    {
                        float distance = nav.position.y - floor.y;
                        if (distance < ceiling - BelowFloorAbove || distance >= best) continue;
                        best = distance;
                        from = "navmesh";
                    }
                }
            }

            Log.Debug(float.IsPositiveInfinity(best) ? $"Nest: nothing walkable above the ceiling up to {height:0.00} m, it may go through" : $"Nest: walkable space above: {from} {best:0.00} m above the floor");
            return best;
        }

        /// <summary>
        /// Nests are found by their root object's name, so any nest root must keep this prefix for
        /// the casts to skip it.
        /// </summary>
        private static bool IsNest(Collider c) => c.transform.root.name.StartsWith("BestiaryRedux Nest_");

        private static Vector3[] Offsets(float radius)
            => Ring(radius * 0.5f, 8, true).Concat(Ring(radius * 0.95f, 8, false)).ToArray();

        private static IEnumerable<Vector3> Ring(float radius, int count, bool includeCentre)
        {
            if (includeCentre) yield return Vector3.zero;
            for (int i = 0; i < count; i++)
            {
                // Evenly spaced from angle 0 on the +x axis, counter-clockwise seen from above.
                float angle = i * Mathf.PI * 2f / count;
                yield return new Vector3(Mathf.Cos(angle) * radius, 0, Mathf.Sin(angle) * radius);
            }
        }
    }
}
