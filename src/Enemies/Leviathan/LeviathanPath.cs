using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BestiaryRedux.Enemies.Leviathan
{
    // The route the Worm swims: a chain of points over the seabed, each with a
    // facing and the ground under it. The renderer reads it every frame, so a
    // new list of points is the new route from the next frame on.
    internal sealed class LeviathanPath
    {
        const float Step = 2f;         // metres between points
        const int ChunkSamples = 16;          // points between two waits while building
        const float MinTurnRadius = 60f;

        readonly List<Vector3> points = new();
        readonly List<Quaternion> rotations = new();
        readonly List<float> along = new();     // metres from the start, per point
        readonly List<float> ground = new();    // seabed under each point
        readonly float radius;

        // Distances along the route before and after a Join, for Map.
        private float[] mapFrom;
        private float[] mapTo;

        private LeviathanPath(float radius) => this.radius = radius;

        public float Length => along[along.Count - 1];
        public float HeadStart { get; private set; }
        public float End { get; private set; }

        // The route as it is, so a dip can be cut into a copy while what it
        // started from stays.
        internal LeviathanPath Copy()
        {
            // The map arrays are shared with the copy, not copied.
            LeviathanPath copy = new(radius) { HeadStart = HeadStart, End = End, mapFrom = mapFrom, mapTo = mapTo };
            copy.points.AddRange(points);
            copy.rotations.AddRange(rotations);
            copy.along.AddRange(along);
            copy.ground.AddRange(ground);
            return copy;
        }

        internal int Count => points.Count;
        internal Vector3 Point(int i) => points[i];
        internal float GroundUnder(int i) => ground[i];

        // A route given point by point, with the ground under each.
        internal static LeviathanPath FromSamples(List<Vector3> pts, List<float> groundY,
                                                  float radius, float headStart, float end)
        {
            LeviathanPath path = new(radius);
            path.points.AddRange(pts);
            path.ground.AddRange(groundY);
            for (int i = 0; i < pts.Count; i++)
                path.along.Add(i == 0 ? 0f : path.along[i - 1] + Vector3.Distance(pts[i - 1], pts[i]));
            Vector3 up = Vector3.up;
            int n = pts.Count;
            for (int i = 0; i < n; i++)
            {
                Vector3 d = (pts[Mathf.Min(n - 1, i + 1)] - pts[Mathf.Max(0, i - 1)]).normalized;
                Vector3 u = up - Vector3.Dot(up, d) * d;
                if (u.sqrMagnitude > 0.0001f) up = u.normalized;
                path.rotations.Add(Quaternion.LookRotation(d, up));
            }
            path.HeadStart = headStart;
            path.End = end;
            return path;
        }

        // Heights of the centreline against the smoothed ground: deep keeps the
        // whole body under it, skim leaves the top of the body showing.
        private float DeepOffset => -(radius + 25f);
        private float SkimOffset => -0.35f * radius;
        const float TurnChange = 1f / 1750f; // turning rate changes by at most this each sample
        const float JoinEase = 6f; // over the first metres of a join the steering is halved

        internal static LeviathanPath Build(
            Vector3 centre, float territory, Vector3 start, Vector3 heading,
            float bodyLength, float radius, List<Leg> plan, float arcHeight,
            int seed, System.Collections.Generic.List<string> notes,
            LeviathanZones zones = null,
            float? leadIn = null, System.Collections.Generic.IList<UnityEngine.Vector3> avoid = null, float avoidRadius = 0f)
        {
            LeviathanPath path = new(radius);
            System.Random random = new(seed);
            // By default the route starts with a body length plus one turn radius before the plan
            // begins, so the whole body is laid out before the first leg.
            float lead = leadIn ?? bodyLength + MinTurnRadius;
            float planned = 0f;
            foreach (Leg leg in plan)
                planned += leg.Mode == Mode.Arc ? ArcLength(arcHeight) : leg.Length;
            float total = lead + planned + bodyLength + 80f;
            // For example, a lead of 100, a plan of 200 and a body of 60 give 100 + 200 + 60 + 80
            // = 440 m, which is 221 points 2 m apart.
            int count = Mathf.CeilToInt(total / Step) + 1;
            Vector3[] route = new Vector3[count];

            Vector3 at = new(start.x, 0f, start.z);
            float angle = Mathf.Atan2(heading.z, heading.x);     // around the up axis, flat since the start is flat
            float turning = 0f;
            float until = 0f;
            float wanted = 0f;               // the turn the current stretch holds

            // These are curvatures in 1/m: turns of radius 70, 110 and 170 m either way, or
            // straight.
            float[] turns = { -1f / 70f, -1f / 110f, -1f / 170f,
                              0f,        1f / 170f, 1f / 110f, 1f / 70f };
            int turned = 0;
            float turnAt = -1f;              // before this point it does not change course again
            for (int i = 0; i < count; i++)
            {
                float s = i * Step;
                route[i] = at;
                Vector3 straight = new(Mathf.Cos(angle), 0f, Mathf.Sin(angle));

                // One turn at a time, held for a stretch - never a new one per
                // metre, which would jiggle it left and right.
                if (s >= until && s >= turnAt)
                {
                    // A stretch lasts 60 to 140 m, and no stretch starts during the 40 m lockout
                    // after turning away from an obstacle.
                    until = s + MinTurnRadius + (float)random.NextDouble() * 80f;
                    wanted = turns[random.Next(turns.Length)];
                }
                // Towards the edge of its territory it is pulled round to the
                // centre, the harder the further out.
                Vector3 ahead = new(centre.x - at.x, 0f, centre.z - at.z);
                // The pull starts at 65% of the territory radius and is full at its edge.
                float outward = Mathf.InverseLerp(territory * 0.65f, territory, ahead.magnitude);
                if (outward > 0f && s >= turnAt)
                {
                    float turnSign = Mathf.Sign(Vector3.SignedAngle(straight, ahead, Vector3.up));
                    wanted = Mathf.Lerp(wanted, -turnSign / MinTurnRadius, outward);
                }

                // Something ahead - the map's edge, the ship, a safe zone or a
                // spot to avoid - turns it away, to whichever side is clear.
                if (i % 5 == 0 && (Blocked(at + straight * 50f, centre.y, radius, zones, out _) ||
                                   Near(at + straight * 50f, avoid, avoidRadius) ||
                                   Near(at + straight * 25f, avoid, avoidRadius)))
                {
                    // Rotate turns the heading 40° to the left, matching a positive `wanted`,
                    // which raises the angle. If the left is blocked too, it turns right without
                    // checking.
                    bool turnLeft = !Blocked(at + Rotate(straight, 40f) * 50f, centre.y, radius, zones, out _) &&
                                    !Near(at + Rotate(straight, 40f) * 50f, avoid, avoidRadius);
                    wanted = (turnLeft ? 1f : -1f) / MinTurnRadius;
                    turnAt = s + 40f;
                    turned++;
                }

                // Eased every sample, so the curvature changes at most a
                // little each step - into and out of the turn, never a jump.
                turning = Mathf.MoveTowards(turning, wanted, TurnChange);
                // A curvature of 1/60 is a 60 m radius, so the route never turns tighter than
                // MinTurnRadius.
                turning = Mathf.Clamp(turning, -1f / MinTurnRadius, 1f / MinTurnRadius);
                angle += turning * Step;
                at += straight * Step;
            }
            if (turned > 0) notes.Add($"turned away from obstacles {turned} times");

            float[] seabed = new float[count];
            bool[] deep = new bool[count];                     // over a safe zone; it goes under instead
            float bed = centre.y;
            for (int i = 0; i < count; i++)
            {
                // Where the ray finds nothing, the last seabed found carries on.
                if (Ground(route[i], centre.y, out float measured, out _)) bed = measured;
                seabed[i] = bed;
                deep[i] = zones != null && zones.Inside(new Vector3(route[i].x, bed, route[i].z), radius, out _);
            }
            // Over a surface it may not roam it runs deep.
            LeviathanSurfaces.Allowed roam = LeviathanSurfaces.Roam;
            if (!roam.All)
            {
                Dictionary<string, int> forbidden = new();
                for (int i = 0; i < count; i++)
                    if (LeviathanSurfaces.Top(new Vector3(route[i].x, seabed[i], route[i].z), 300f,
                                              out string surface, out _) && !roam.Allows(surface))
                    {
                        deep[i] = true;
                        // Each sample counts as Step metres in the note.
                        forbidden[surface] = forbidden.TryGetValue(surface, out int seen) ? seen + 1 : 1;
                    }
                if (forbidden.Count > 0)
                    notes.Add("over surfaces not in Worm roam surfaces (" +
                              string.Join(", ", forbidden.Select(x => $"{x.Key} {x.Value * Step:0} m")) + "): deep there");
            }
            // The height it holds is the average of the seabed over an 80 m
            // stretch, never the exact seabed under it.
            int widen = Mathf.RoundToInt(40f / Step);
            float[] smooth = new float[count];
            for (int i = 0; i < count; i++)
            {
                float sum = 0f;
                int n = 0;
                for (int j = Mathf.Max(0, i - widen); j <= Mathf.Min(count - 1, i + widen); j++)
                {
                    sum += seabed[j];
                    n++;
                }
                smooth[i] = sum / n;
            }
            float[] offset = new float[count];
            // Everything outside the plan, including the lead-in and the tail, runs deep.
            for (int i = 0; i < count; i++) offset[i] = path.DeepOffset;

            // The plan laid along the route after the lead-in, leg by leg.
            float cursor = lead;
            int arcs = 0;
            foreach (Leg leg in plan)
            {
                // Arc legs ignore their own Length and use ArcLength(arcHeight), as `planned`
                // above did.
                int from = Mathf.RoundToInt(cursor / Step);
                if (leg.Mode == Mode.Arc)
                {
                    float length = ArcLength(arcHeight);
                    int to = Mathf.Min(count - 1, Mathf.RoundToInt((cursor + length) / Step));
                    string cut = path.ArcBlocked(route, smooth, from, to, arcHeight, zones);
                    arcs++;
                    if (cut == null)
                    {
                        for (int i = from; i <= to; i++)
                            offset[i] = path.SkimOffset + (arcHeight - path.SkimOffset) *
                                        Mathf.Sin(Mathf.PI * (i - from) / Mathf.Max(1, to - from));
                        notes.Add($"arc {arcs} {arcHeight:0} m");
                    }
                    else
                    {
                        // A leap that would pass near the ship or over a safe zone is swum as a
                        // skim instead.
                        for (int i = from; i <= to; i++) offset[i] = path.SkimOffset;
                        notes.Add($"arc {arcs} skipped ({cut})");
                    }
                    cursor += length;
                    continue;
                }
                int end = Mathf.Min(count - 1, Mathf.RoundToInt((cursor + leg.Length) / Step));
                for (int i = from; i <= end; i++)
                    offset[i] = leg.Mode == Mode.Skim ? path.SkimOffset : path.DeepOffset;
                cursor += leg.Length;
            }

            // Where it may not go it runs deep, whatever was planned. Widened a
            // little so it rises cleanly rather than coming up next to it.
            int pinnedOver = 0;
            for (int i = 0; i < count; i++)
            {
                if (!deep[i]) continue;
                // Already deep here: nothing to change.
                if (offset[i] < path.SkimOffset - 1f) continue;
                // 15 points either side, 30 m each way, are forced deep.
                for (int j = Mathf.Max(0, i - 15); j <= Mathf.Min(count - 1, i + 15); j++)
                    offset[j] = Mathf.Min(offset[j], path.DeepOffset);
                pinnedOver++;
            }
            if (pinnedOver > 0) notes.Add("went under a safe zone");

            // Changes of depth are spread out so the body bends gently between them.
            offset = Blur(Blur(offset, 12), 12);

            Vector3 upward = Vector3.up;
            for (int i = 0; i < count; i++)
            {
                Vector3 at2 = new(route[i].x, smooth[i] + offset[i], route[i].z);
                path.points.Add(at2);
                path.ground.Add(seabed[i]);
                path.along.Add(i == 0 ? 0f : path.along[i - 1] + Vector3.Distance(path.points[i - 1], at2));
            }
            for (int i = 0; i < count; i++)
            {
                // The up vector is carried from point to point with its part along the heading
                // removed, so the body does not roll. It is skipped when the heading is nearly
                // vertical.
                Vector3 d = (path.points[Mathf.Min(count - 1, i + 1)] - path.points[Mathf.Max(0, i - 1)]).normalized;
                Vector3 u = upward - Vector3.Dot(upward, d) * d;
                if (u.sqrMagnitude > 1e-6f) upward = u.normalized;
                path.rotations.Add(Quaternion.LookRotation(d, upward));
            }
            // HeadStart is 20 m before the plan starts, and End is 40 m after it ends.
            path.HeadStart = path.along[Mathf.Min(count - 1, Mathf.RoundToInt(lead / Step))] - 20f;
            path.End = path.along[Mathf.Min(count - 1, Mathf.RoundToInt((lead + planned) / Step))] + 40f;
            return path;
        }

        // A route someone wrote through corners. Heights come out of one
        // function of the distance along it, the ground under it and the
        // smoothed ground around it.
        internal static LeviathanPath Custom(Vector3 start, IList<Vector3> corners,
                                             Func<float, float, float, float> height,
                                             float radius, float end, float blend)
        {
            Found<LeviathanPath> found = new();
            foreach (bool _ in CustomSteps(start, corners, height, radius, end, blend, found)) { }
            return found.Value;
        }

        internal static IEnumerable<bool> CustomSteps(Vector3 start, IList<Vector3> corners,
                                                      Func<float, float, float, float> height,
                                                      float radius, float end, float blend, Found<LeviathanPath> into)
        {
            LeviathanPath path = new(radius);
            // The corners joined by straight lines, flat, one point per step.
            List<Vector3> raw = new() { new(start.x, 0f, start.z) };
            Vector3 from = raw[0];
            foreach (Vector3 corner in corners)
            {
                Vector3 to = new(corner.x, 0f, corner.z);
                float distance = Vector3.Distance(from, to);
                for (float s = Step; s <= distance; s += Step) raw.Add(Vector3.Lerp(from, to, s / distance));
                from = to;
            }
            int n = raw.Count;

            // The corners rounded off before anything is asked of the ground.
            Vector3[] rounded = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                Vector3 centre = Vector3.zero;
                int count = 0;
                for (int j = Mathf.Max(0, i - 4); j <= Mathf.Min(n - 1, i + 4); j++)
                {
                    centre += raw[j];
                    count++;
                }
                // The first four points are blended in gradually, so the route still starts
                // exactly at `start`.
                rounded[i] = Vector3.Lerp(raw[i], centre / count, Mathf.Clamp01(i / 4f));
            }

            // The ground under each point, a chunk at a time so the caller can
            // spread the rays over several frames.
            float[] rawGround = new float[n];
            float last = start.y;
            for (int i = 0; i < n; i++)
            {
                if (Ground(rounded[i], last, out float measured, out _)) last = measured;
                rawGround[i] = last;
                // It yields after every 16 ground rays. The caller may resume on later frames, and
                // the path is set only after the last step.
                if (i % ChunkSamples == ChunkSamples - 1) yield return false;
            }
            int widen = Mathf.RoundToInt(20f / Step);
            for (int i = 0; i < n; i++)
            {
                float sum = 0f;
                int count = 0;
                for (int j = Mathf.Max(0, i - widen); j <= Mathf.Min(n - 1, i + widen); j++)
                {
                    sum += rawGround[j];
                    count++;
                }
                float s = i * Step;
                float y = height(s, rawGround[i], sum / count);
                // Over the first `blend` metres the height eases from start.y into the height
                // function.
                if (s < blend) y = Mathf.Lerp(start.y, y, Mathf.SmoothStep(0f, 1f, s / blend));

                // The first point is `start` itself, with its own height.
                Vector3 point = i == 0 ? start : new(rounded[i].x, y, rounded[i].z);
                path.points.Add(point);
                path.ground.Add(rawGround[i]);
                path.along.Add(i == 0 ? 0f : path.along[i - 1] + Vector3.Distance(path.points[i - 1], point));
            }
            Vector3 up = Vector3.up;
            for (int i = 0; i < n; i++)
            {
                Vector3 d = (path.points[Mathf.Min(n - 1, i + 1)] - path.points[Mathf.Max(0, i - 1)]).normalized;
                Vector3 u = up - Vector3.Dot(up, d) * d;
                if (u.sqrMagnitude > 1e-6f) up = u.normalized;
                path.rotations.Add(Quaternion.LookRotation(d, up));
            }
            path.HeadStart = 0f;
            path.End = Mathf.Min(end, path.Length - 30f);
            into.Value = path;
        }

        // A route given as points, walked in steps so no two points are far
        // apart, each kept at its own height with the ground measured under it.
        internal static LeviathanPath FromPoints(IList<Vector3> raw, float radius, float end)
        {
            Found<LeviathanPath> found = new();
            foreach (bool _ in FromPointsSteps(raw, radius, end, found)) { }
            return found.Value;
        }

        internal static IEnumerable<bool> FromPointsSteps(IList<Vector3> raw, float radius, float end, Found<LeviathanPath> into)
        {
            LeviathanPath path = new(radius);
            List<Vector3> points = new() { raw[0] };
            // The points are resampled every 2 m along the polyline, carrying the leftover
            // distance across corners.
            float until = Step, sofar = 0f;
            for (int i = 1; i < raw.Count; i++)
            {
                Vector3 from = raw[i - 1], to = raw[i];
                float span = Vector3.Distance(from, to);
                while (until <= sofar + span)
                {
                    points.Add(Vector3.Lerp(from, to, (until - sofar) / Mathf.Max(span, 0.0001f)));
                    until += Step;
                }
                sofar += span;
            }
            float last = raw[0].y;
            for (int i = 0; i < points.Count; i++)
            {
                // Here the yield comes before the ray, so the count matches CustomSteps apart from
                // the first chunk.
                if (i % ChunkSamples == ChunkSamples - 1) yield return false;
                if (Ground(points[i], points[i].y, out float measured, out _)) last = measured;
                path.points.Add(points[i]);
                path.ground.Add(last);
                path.along.Add(i == 0 ? 0f : path.along[i - 1] + Vector3.Distance(points[i - 1], points[i]));
            }

            Vector3 up = Vector3.up;
            int n = points.Count;
            for (int i = 0; i < n; i++)
            {
                Vector3 d = (points[Mathf.Min(n - 1, i + 1)] - points[Mathf.Max(0, i - 1)]).normalized;
                Vector3 u = up - Vector3.Dot(up, d) * d;
                if (u.sqrMagnitude > 1e-4f) up = u.normalized;
                path.rotations.Add(Quaternion.LookRotation(d, up));
            }
            path.HeadStart = 0f;
            path.End = Mathf.Min(end, path.Length - 30f);
            into.Value = path;
        }

        // The ground under a point, searched from the point's own height.
        internal static bool GroundAt(Vector3 at, out float y)
        {
            return Ground(at, at.y, out y, out _);
        }

        // How far along the route a leap of the given height runs.
        internal static float ArcLength(float height) => 4f * height + 40f;

        private static Vector3 Rotate(Vector3 dir, float degrees) => Quaternion.Euler(0f, -degrees, 0f) * dir;

        private static float[] Blur(float[] values, int half)
        {
            float[] outVals = new float[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                float sum = 0f;
                int count = 0;
                for (int j = Mathf.Max(0, i - half); j <= Mathf.Min(values.Length - 1, i + half); j++) { sum += values[j]; count++; }
                outVals[i] = sum / count;
            }
            return outVals;
        }

        // The seabed under a point. Up to five hits straight down: the first
        // natural ground wins; failing that, the first collider that is not a
        // small pad, or else the first thing hit. Nothing hit is off the map.
        private static bool Ground(Vector3 at, float near, out float y, out bool natural)
        {
            LayerMask mask = LeviathanRuntime.World.GroundMask;
            // The ray starts 300 m above `near` and reaches 400 m below it.
            Vector3 from = new(at.x, near + 300f, at.z);
            natural = false;
            bool any = false, foundWide = false;
            y = near;
            for (int i = 0; i < 5; i++)
            {
                LeviathanCost.Rays++;
                if (!Physics.Raycast(from, Vector3.down, out RaycastHit hit, from.y - near + 400f,
                    mask, QueryTriggerInteraction.Ignore)) break;
                if (IsNaturalGround(hit.collider))
                {
                    // `natural` is true only when natural ground is the very first hit.
                    natural = i == 0;
                    y = hit.point.y;
                    return true;
                }
                // A wide collider counts over a small one; otherwise the first hit stands.
                if (!foundWide && !Small(hit.collider)) { y = hit.point.y; foundWide = true; }
                else if (!any) y = hit.point.y;
                any = true;
                // Each next ray starts half a metre under the last hit, so it passes through that
                // collider to whatever lies below.
                from = hit.point + Vector3.down * 0.5f;
            }
            return any;
        }

        // Small boxes: low, and narrow on at least one side.
        internal static bool Small(Collider c)
        {
            Bounds bounds = c.bounds;
            // For example, a crate 2 m high and 2 m wide counts as small; a platform 2 m high and
            // 5 × 5 m does not.
            return bounds.size.y < 4f && Mathf.Min(bounds.size.x, bounds.size.z) < 3f;
        }

        // Natural ground is the terrain layer or a surface tag.
        private static readonly HashSet<string> NaturalTags = new() { "Grass", "Gravel", "Snow", "Rock", "Puddle" };

        internal static bool IsNaturalGround(Collider c)
        {
            if (c is TerrainCollider || c.gameObject.layer == TerrainLayer) return true;
            string tag = c.tag;
            if (NaturalTags.Contains(tag)) return true;
            return Array.IndexOf(LeviathanRuntime.World.NaturalSurfaceTags ?? Array.Empty<string>(), tag) >= 0;
        }

        private static int? terrainLayer;
        private static int TerrainLayer => terrainLayer ??= LayerMask.NameToLayer("Terrain");

        // Whether the first thing under a spot is natural ground, and what it is.
        internal static bool NaturalGroundAt(Vector3 at, out string surface)
        {
            LeviathanCost.Rays++;
            if (!Physics.Raycast(new(at.x, at.y + 300f, at.z), Vector3.down, out RaycastHit hit, 700f,
                LeviathanRuntime.World.GroundMask, QueryTriggerInteraction.Ignore))
            {
                surface = "off the map";
                return false;
            }
            surface = $"tag {hit.collider.tag}, layer {LayerMask.LayerToName(hit.collider.gameObject.layer)}";
            return IsNaturalGround(hit.collider);
        }

        // Where the route may not run: off the map, inside a safe zone, or
        // too near the ship.
        private static bool Blocked(Vector3 at, float near, float radius, LeviathanZones? zones, out string why)
        {
            if (!Ground(at, near, out float bed, out _))
            {
                why = "the map's edge";
                return true;
            }
            Vector3 seabed = new(at.x, bed, at.z);
            if (zones != null && zones.Inside(seabed, radius, out string zone))
            {
                why = zone;
                return true;
            }
            Collider? ship = LeviathanRuntime.World.ShipBounds;
            // Without zones, the ship keeps a clearance of the body radius plus 60 m.
            if (ship != null && Vector3.Distance(ship.ClosestPoint(seabed), seabed) < radius + (zones?.ShipRadius ?? MinTurnRadius))
            {
                why = "the ship";
                return true;
            }
            why = "";
            return false;
        }

        private static bool Near(Vector3 at, IList<Vector3>? spots, float radius)
        {
            if (spots == null) return false;
            foreach (Vector3 spot in spots)
            {
                // Only the horizontal distance counts, so height makes no difference.
                float dx = spot.x - at.x, dz = spot.z - at.z;
                if (dx * dx + dz * dz < radius * radius) return true;
            }
            return false;
        }

        // Where the last dip starts going down.
        internal float DipFrom { get; private set; }

        // Lowers the route around s so that it stays at least `under` below the
        // ground for `half` metres either side, easing down and back up with
        // ramps long enough to keep every turn wider than minRadius. Gives the
        // ramp length, or -1 when no dip is needed or none fits.
        internal float Dip(float s, float half, float under, float minRadius, float from, out float late, out float tightest)
        {
            late = 0f;
            tightest = float.MaxValue;
            float depth = 0f;
            // The depth needed is the most any point within `half` of s sits above the ground
            // minus `under`. Zero or less means the route is already low enough.
            for (int i = 0; i < points.Count; i++)
                if (Mathf.Abs(along[i] - s) <= half)
                    depth = Mathf.Max(depth, points[i].y - (ground[i] - under));
            if (depth <= 0f) return -1f;

            List<Vector3> held = new(points);
            // The ramp is a half cosine of depth D over length L, whose sharpest bend has radius
            // 2L²/(π²D); solving that for minRadius gives L = π·√(D·minRadius/2). For example, D
            // 10 and minRadius 60 give π·√300, about 54 m.
            float ramp = Mathf.PI * Mathf.Sqrt(depth * minRadius / 2f);
            int first = -1, last = -1;
            // Up to six tries, each with a ramp 1.35 times longer. The points are reset from the
            // held copy every time, so the tries never stack.
            for (int attempt = 0; attempt < 6; attempt++)
            {
                points.Clear();
                points.AddRange(held);
                // The dip never starts before `from` plus 2 m, so it cannot reach back into the
                // stretch already swum. Because of that clamp it may reach full depth only after s
                // - half, and `late` says by how much.
                float downFrom = Mathf.Max(Mathf.Max(from, 0f) + 2f, s - half - ramp);
                float downTo = downFrom + ramp;
                DipFrom = downFrom;
                // When the ramps are longer than the gap, the way up starts only once the way down
                // has ended, so the two ramps never overlap.
                float upFrom = Mathf.Max(s + half, downTo);
                float upTo = upFrom + ramp;
                late = Mathf.Max(0f, downTo - (s - half));
                first = -1;
                last = -1;
                for (int i = 0; i < points.Count; i++)
                {
                    float at = along[i];
                    if (at < downFrom || at >= upTo) continue;
                    // k goes 0→1 down the first ramp, holds 1, then goes 1→0 up the second. Both
                    // ends are flat, so the slope is continuous where the dip meets the route.
                    float k = at < downTo ? 0.5f * (1f - Mathf.Cos(Mathf.PI * (at - downFrom) / ramp))
                            : at < upFrom ? 1f
                            : 0.5f * (1f + Mathf.Cos(Mathf.PI * (at - upFrom) / ramp));
                    Vector3 point = points[i];
                    point.y -= k * depth;
                    points[i] = point;
                    if (first < 0) first = i;
                    last = i;
                }
                // No point lies inside the ramps, so the route is left as it was.
                if (first < 0) return -1f;
                // One point either side is included, so the bends where the dip joins the
                // untouched route are measured too.
                tightest = TightestIn(first - 1, last + 1);
                if (tightest >= minRadius) break;
                ramp *= 1.35f;
            }
            // No ramp length kept the turns wide enough, so the route is put back as it was and
            // `late` is cleared.
            if (tightest < minRadius)
            {
                points.Clear();
                points.AddRange(held);
                tightest = TightestIn(first - 1, last + 1);
                late = 0f;
                return -1f;
            }

            // Only facings from the dip onward are rebuilt. They start from the facing just before
            // it, so the roll carries on without a jump.
            int lo = Mathf.Max(1, first);
            int hi = Mathf.Min(points.Count - 1, last + 1);
            Vector3 up = rotations[lo - 1] * Vector3.up;
            for (int i = lo; i <= hi; i++)
            {
                Vector3 d = (points[Mathf.Min(points.Count - 1, i + 1)] - points[i - 1]).normalized;
                Vector3 u = up - Vector3.Dot(up, d) * d;
                if (u.sqrMagnitude > 1e-4f) up = u.normalized;
                rotations[i] = Quaternion.LookRotation(d, up);
            }
            // The distances are redone only after the heights are final. During the tries `along`
            // still holds the old distances, which is what the ramps were placed by.
            for (int i = lo; i < points.Count; i++)
                along[i] = along[i - 1] + Vector3.Distance(points[i - 1], points[i]);
            return ramp;
        }

        // The tightest turn, level or up and down, between two points.
        private float TightestIn(int lo, int hi)
        {
            float tightest = float.MaxValue;
            for (int i = Mathf.Max(1, lo); i <= Mathf.Min(points.Count - 2, hi); i++)
            {
                (float yaw, float pitch) = TurnRadii(points[i - 1], points[i], points[i + 1]);
                tightest = Mathf.Min(tightest, Mathf.Min(yaw, pitch));
            }
            return tightest;
        }

        // Why a leap over this stretch cannot be made, or null if it can.
        private string ArcBlocked(Vector3[] route, float[] smooth, int from, int to, float height, LeviathanZones zones)
        {
            Collider ship = LeviathanRuntime.World.ShipBounds;
            // The check runs every third point, 6 m apart, at the height the leap would have.
            for (int i = from; i <= to; i += 3)
            {
                float t = (float)(i - from) / Mathf.Max(1, to - from);
                Vector3 at = new(route[i].x, smooth[i] + SkimOffset + (height - SkimOffset) * Mathf.Sin(Mathf.PI * t), route[i].z);
                if (ship != null && Vector3.Distance(ship.ClosestPoint(at), at) < radius + 40f)
                    return "too near the ship";
                if (zones != null && zones.Inside(new Vector3(at.x, smooth[i], at.z), radius, out string zone))
                    return "in a safe zone (" + zone + ")";
            }
            return null;
        }

        // Rebuilds the route so it starts at `from` heading along `dir` and
        // steers onto the old route, turning no tighter than `side` metres
        // level and `up` metres up and down.
        internal void Join(Vector3 from, Vector3 dir, float side, float up, float blend)
        {
            int old = points.Count;
            if (old < 3) return;
            List<Vector3> held = new(points);
            float[] oldAlong = along.ToArray();
            if (dir.sqrMagnitude < 0.000001f) dir = held[1] - held[0];
            dir.Normalize();
            // The start of the old route bent toward the new heading, so the
            // first metres of it are aimed at from the right side.
            for (int i = 0; i < old && oldAlong[i] < blend; i++)
                held[i] = Vector3.Lerp(from + dir * oldAlong[i], held[i], Mathf.SmoothStep(0f, 1f, oldAlong[i] / blend));

            // The caps are angles per 2 m step: Step / radius radians. For example, a 60 m radius
            // allows about 0.033 rad per step.
            float maxUp = Step / Mathf.Max(1f, up);
            float maxSide = Step / Mathf.Max(1f, side);
            // It looks ahead about 60% of the tighter radius, and at least two points.
            int lookAhead = Mathf.Max(2, Mathf.CeilToInt(Mathf.Min(side, up) * 0.6f / Step));
            List<Vector3> route = new() { from };
            List<float> bed = new() { ground[0] };
            float[] newAlong = new float[old];
            newAlong[0] = 0f;
            int nearest = 0;
            // This caps the steps so a route that never reaches the end of the old one still
            // stops.
            int limit = old * 3 + 200;
            float travelled = 0f;
            Vector3 at = from;
            Vector3 move = dir;
            for (int guard = 0; guard < limit; guard++)
            {
                // `nearest` only ever moves forward along the old route. Each time it advances,
                // the distance travelled on the new route is recorded as the new position of that
                // old point.
                while (nearest < old - 1 && (held[nearest + 1] - at).sqrMagnitude <= (held[nearest] - at).sqrMagnitude)
                {
                    nearest++;
                    newAlong[nearest] = travelled;
                }
                if (nearest >= old - 1) break;

                // It aims a little ahead along the old route, so it lands on the line.
                Vector3 want = held[Mathf.Min(old - 1, nearest + lookAhead)] - at;
                if (want.sqrMagnitude < 0.0001f) want = move;
                // Steering is halved over the first JoinEase metres, so the body does not swing
                // the moment it leaves the given heading.
                float ease = travelled < JoinEase ? 0.5f : 1f;
                move = Steer(move, want.normalized, maxSide * ease, maxUp * ease);
                at += move * Step;
                travelled += Step;
                route.Add(at);
                // t places the new point's projection between the two nearest old points, so the
                // ground under it is interpolated rather than snapped.
                float t = nearest < old - 1
                    ? Mathf.Clamp01(Vector3.Dot(at - held[nearest], held[nearest + 1] - held[nearest]) /
                                    Mathf.Max(0.0001f, (held[nearest + 1] - held[nearest]).sqrMagnitude))
                    : 0f;
                bed.Add(Mathf.Lerp(ground[nearest], ground[Mathf.Min(old - 1, nearest + 1)], t));
            }
            // Fewer than three points cannot give facings, so the old route stays.
            if (route.Count < 3) return;

            // From where the new route lands, old points keep their old spacing, shifted by where
            // the join ended.
            for (int i = nearest + 1; i < old; i++) newAlong[i] = newAlong[i - 1] + (oldAlong[i] - oldAlong[i - 1]);

            points.Clear();
            points.AddRange(route);
            ground.Clear();
            ground.AddRange(bed);
            along.Clear();
            for (int i = 0; i < points.Count; i++) along.Add(i == 0 ? 0f : along[i - 1] + Vector3.Distance(points[i - 1], points[i]));
            rotations.Clear();
            Vector3 upward = Vector3.up;
            int n = points.Count;
            for (int i = 0; i < n; i++)
            {
                Vector3 d = (points[Mathf.Min(n - 1, i + 1)] - points[Mathf.Max(0, i - 1)]).normalized;
                Vector3 u = upward - Vector3.Dot(upward, d) * d;
                if (u.sqrMagnitude > 1e-4f) upward = u.normalized;
                rotations.Add(Quaternion.LookRotation(d, upward));
            }
            // These arrays pair each old distance with the new one, so Map can carry positions
            // recorded before the join across it.
            mapFrom = oldAlong;
            mapTo = newAlong;
            HeadStart = Map(HeadStart);
            // End stays at least 30 m short of the new length.
            End = Mathf.Min(Map(End), Length - 30f);
        }

        // A distance along the route before the last Join, as the distance
        // along it now.
        internal float Map(float s)
        {
            if (mapFrom == null || mapTo == null) return s;
            // mapFrom holds distances from the start, so it never decreases and a binary search
            // works on it. Values outside its range are extrapolated from the first or last pair.
            int i = Array.BinarySearch(mapFrom, s);
            if (i >= 0) return mapTo[i];
            // ~i is where s would be inserted. Clamping it to 1..Length-1 always leaves a pair to
            // interpolate between.
            i = Mathf.Clamp(~i, 1, mapFrom.Length - 1);
            int j = i - 1;
            return Mathf.Lerp(mapTo[j], mapTo[i], Mathf.InverseLerp(mapFrom[j], mapFrom[i], s));
        }

        // Bends a heading toward a wanted one, left-right and up-down
        // separately, each capped per step.
        private static Vector3 Steer(Vector3 heading, Vector3 want, float maxSide, float maxUp)
        {
            float pitch = Mathf.Asin(Mathf.Clamp(heading.y, -1f, 1f));
            float yaw = Mathf.Atan2(heading.z, heading.x);
            float wantPitch = Mathf.Asin(Mathf.Clamp(want.y, -1f, 1f));
            float wantYaw = Mathf.Atan2(want.z, want.x);
            float wasPitch = pitch;
            pitch += Mathf.Clamp(wantPitch - pitch, -maxUp, maxUp);
            // The yaw budget grows as the heading tilts, so the level turning
            // radius holds whatever the pitch.
            float cos = Mathf.Max(Mathf.Max(Mathf.Cos(wasPitch), Mathf.Cos(pitch)),
                                  Mathf.Max(Mathf.Cos((wasPitch + pitch) / 2f), 0.05f));
            // DeltaAngle rather than the raw difference, so a heading across
            // the -180/180 line turns the short way round.
            float turn = Mathf.DeltaAngle(yaw * Mathf.Rad2Deg, wantYaw * Mathf.Rad2Deg) * Mathf.Deg2Rad;
            yaw += Mathf.Clamp(turn, -maxSide / cos, maxSide / cos);
            float horizontal = Mathf.Cos(pitch);
            return new Vector3(Mathf.Cos(yaw) * horizontal, Mathf.Sin(pitch), Mathf.Sin(yaw) * horizontal);
        }

        // The two ways a centreline turns at b - level, and up or down - each
        // as the radius it turns round: arc length over the angle turned.
        internal static (float yaw, float pitch) TurnRadii(Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 inbound = b - a;
            Vector3 outbound = c - b;
            // Segments under 0.2 m count as no turn, so near-duplicate points do not give huge
            // curvatures.
            if (inbound.magnitude < 0.2f || outbound.magnitude < 0.2f)
                return (float.MaxValue, float.MaxValue);
            float arc = (inbound.magnitude + outbound.magnitude) / 2f;
            inbound.Normalize();
            outbound.Normalize();
            // These two hold the pitch of the incoming and outgoing segments,
            // in radians.
            float pitchIn = Mathf.Asin(Mathf.Clamp(inbound.y, -1f, 1f));
            float pitchOut = Mathf.Asin(Mathf.Clamp(outbound.y, -1f, 1f));
            float climbing = Mathf.Abs(pitchOut - pitchIn);
            float yawIn = Mathf.Atan2(inbound.z, inbound.x) * Mathf.Rad2Deg;
            float yawOut = Mathf.Atan2(outbound.z, outbound.x) * Mathf.Rad2Deg;
            float middle = (pitchIn + pitchOut) / 2f;
            // The level turn is scaled by the cosine of the mean pitch. A near-vertical segment
            // has no meaningful level heading, so it counts as no level turn.
            float level = Mathf.Cos(middle) < 0.05f ? 0f :
                Mathf.Abs(Mathf.DeltaAngle(yawIn, yawOut)) * Mathf.Deg2Rad * Mathf.Cos(middle);
            // For example, 2 m segments turning 0.033 rad give 2 / 0.033, about 60 m.
            return (level > 1e-5f ? arc / level : float.MaxValue,
                    climbing > 1e-5f ? arc / climbing : float.MaxValue);
        }

        // Where the body is along the path, its facing, and whether it is near
        // enough the seabed's surface to show.
        public LeviathanBody.PathPose At(float s)
        {
            Sample(s, out int i, out int j, out float t);
            Vector3 at = Vector3.Lerp(points[i], points[j], t);
            // The body counts as showing when its centreline is above the seabed minus radius plus
            // 5 m.
            bool above = at.y > Mathf.Lerp(ground[i], ground[j], t) - (radius + 5f);
            return new LeviathanBody.PathPose(at, Quaternion.Slerp(rotations[i], rotations[j], t), above);
        }

        // How far above the seabed it is swimming at s, with the seabed point
        // under it.
        public float Rise(float s, out Vector3 groundPoint)
        {
            Sample(s, out int i, out int j, out float t);
            Vector3 point = Vector3.Lerp(points[i], points[j], t);
            float y = Mathf.Lerp(ground[i], ground[j], t);
            groundPoint = new(point.x, y, point.z);
            return point.y - y;
        }

        // The two points either side of a distance along the route, and how far between them it lies.
        private void Sample(float s, out int lo, out int hi, out float t)
        {
            // The distance is clamped to the route, so out-of-range s gives the first or last
            // point. The route needs at least two points.
            s = Mathf.Clamp(s, 0f, Length);
            hi = along.BinarySearch(s);
            if (hi < 0) hi = ~hi;
            hi = Mathf.Clamp(hi, 1, points.Count - 1);
            lo = hi - 1;
            t = Mathf.InverseLerp(along[lo], along[hi], s);
        }

        internal readonly struct Leg
        {
            public readonly Mode Mode;
            public readonly float Length;

            public Leg(Mode mode, float length)
            {
                Mode = mode;
                Length = length;
            }
        }

        internal enum Mode
        {
            Deep,
            Skim,
            Arc
        }
    }
}
