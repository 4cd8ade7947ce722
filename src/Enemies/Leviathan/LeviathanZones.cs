using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;

namespace BestiaryRedux.Enemies.Leviathan
{
    // Where Leviathan may stand. No height levels: safety is a radius around a
    // door or around the ship. Only the ground is remembered, as a grid of
    // heights sampled once per level.
    internal sealed class LeviathanZones
    {
        internal const float Cell = 20.0f;
        private const float Border = 200.0f;
        private const float MaxSize = 2400.0f;

        private static LeviathanZones cached;
        private readonly string key;

        private readonly List<(Vector3 at, string kind)> doors = new List<(Vector3 at, string kind)>();
        public Collider Ship { get; }
        public float ShipRadius { get; }
        public float DoorRadius { get; }
        public IReadOnlyList<(Vector3 at, string kind)> Doors => doors;
        public string Summary => $"ship {ShipRadius:0} m, {doors.Count} doors {DoorRadius:0} m";

        // Ground heights on a grid covering every outside node and the ship; NaN where there is no ground
        private readonly Vector3 origin;
        public int Columns { get; }
        public int Rows { get; }
        private readonly float[] heights;

        internal static bool CompanyMoon => LeviathanRuntime.World.CompanyMoon;

        internal static void Forget() { cached = null; }
        internal static LeviathanZones Current()
        {
            // The levels this zone map is made of: if they changed since it
            // was filled in, it is built again rather than told what they were
            string key = $"{LeviathanRuntime.World.LevelKey}|{LeviathanRuntime.Settings.ShipSafeRadius}|{LeviathanRuntime.Settings.EntranceSafeRadius}";
            // Rebuilt when the level key or either radius changes, and also when the ship has
            // appeared since the last build: a map built before the ship existed would have no
            // ship circle and leave it out of the grid's reach.
            if (cached == null || cached.key != key || (cached.Ship == null && LeviathanRuntime.World.ShipBounds != null))
            {
                // A map rebuild (which casts a few hundred rays) is measured
                LeviathanCost.Mark start = LeviathanCost.Start();
                cached = new LeviathanZones(key);
                LeviathanRuntime.Debug($"Leviathan: safe zones of {LeviathanRuntime.World.PlanetName}: {cached.Summary}; ground grid {cached.Columns} × {cached.Rows} ({start})");
            }
            return cached;
        }

        private LeviathanZones(string key)
        {
            this.key = key;
            Ship = LeviathanRuntime.World.ShipBounds; ShipRadius = LeviathanRuntime.Settings.ShipSafeRadius;
            DoorRadius = LeviathanRuntime.Settings.EntranceSafeRadius;

            foreach ((Vector3 at, bool main) in LeviathanRuntime.World.OutsideDoors())
                doors.Add((at, main ? "the main entrance" : "a fire exit"));

            List<Vector3> ground = new List<Vector3>();
            List<Vector3> nodes = LeviathanRuntime.World.OutsideNodes();
            if (nodes != null) ground.AddRange(nodes);                             // Nodes extend the grid's reach
            if (Ship != null) ground.Add(Ship.bounds.center);
            // With no nodes and no ship there is nothing to measure, so one point at the world
            // origin keeps Min and Max from throwing on an empty list.
            if (ground.Count == 0) ground.Add(Vector3.zero);

            float minX = ground.Min(p => p.x) - Border, maxX = ground.Max(p => p.x) + Border;
            float minZ = ground.Min(p => p.z) - Border, maxZ = ground.Max(p => p.z) + Border;
            float top = ground.Max(p => p.y) + 300.0f;
            Vector3 center = new Vector3((minX + maxX) / 2, 0, (minZ + maxZ) / 2);
            // The grid is capped at 2400 m a side around the middle of the inputs, so outlying
            // nodes past that cap fall outside it. Example: inputs spanning 3000 m in x give 120
            // columns of 20 m, not 160.
            float width = Mathf.Min(maxX - minX, MaxSize), length = Mathf.Min(maxZ - minZ, MaxSize);
            origin = new Vector3(center.x - width / 2, 0, center.z - length / 2);
            Columns = Mathf.CeilToInt(width / Cell);
            Rows = Mathf.CeilToInt(length / Cell);
            heights = new float[Columns * Rows];

            int ground_mask = LeviathanRuntime.World.GroundMask;
            for (int x = 0; x < Columns; x++) for (int z = 0; z < Rows; z++)
            {
                Vector3 c = CellMiddle(x, z);
                LeviathanCost.Rays++;
                // Cells are stored column by column: index is x * Rows + z. Rays start 300 m above
                // the highest input point and reach 600 m below zero, so terrain far under the
                // nodes is still found.
                heights[x * Rows + z] = Physics.Raycast(new Vector3(c.x, top, c.z), Vector3.down, out RaycastHit hit,
                    top + 600.0f, ground_mask, QueryTriggerInteraction.Ignore) ? hit.point.y : float.NaN;
            }
        }

        internal float ShipDistance(Vector3 p)
        {
            // With no ship, distance is MaxValue, so callers comparing against a radius always
            // treat it as far away.
            if (Ship == null) return float.MaxValue;
            // The point is lifted to the ship's middle height so only horizontal distance counts;
            // a point far above or below the ship still measures as close.
            Vector3 c = Ship.ClosestPoint(new Vector3(p.x, Ship.bounds.center.y, p.z));
            return new Vector2(c.x - p.x, c.z - p.z).magnitude;
        }
        private Vector3 CellMiddle(int x, int z)
        {
            return new Vector3(origin.x + (x + 0.5f) * Cell, 0, origin.z + (z + 0.5f) * Cell);
        }
        private Bounds shipBox;
        private int shipBoxFrame = -1;
        private Bounds ShipBox
        {
            // Re-read once a frame: a ship that moved is not forgotten for the whole run
            get { if (shipBoxFrame != Time.frameCount) { shipBox = Ship.bounds; shipBoxFrame = Time.frameCount; } return shipBox; }
        }

        // About count spots spread over the grid, each on ground that was found.
        internal List<Vector3> GroundSpots(int count)
        {
            // Step is chosen so the stride squared times count roughly covers the grid. Example:
            // 60 × 40 cells and count 100 give sqrt(24) rounded up, a step of 5, about 12 × 8
            // samples before empty cells drop out.
            int step = Mathf.Max(1, Mathf.CeilToInt(Mathf.Sqrt(Columns * (float)Rows / count)));
            List<Vector3> result = new List<Vector3>();
            // Starting at half a step centres the samples rather than hugging the low edge; cells
            // with no ground are skipped, so fewer than count may come back.
            for (int x = step / 2; x < Columns; x += step)
                for (int z = step / 2; z < Rows; z += step)
                {
                    float f = heights[x * Rows + z];
                    if (!float.IsNaN(f)) result.Add(CellMiddle(x, z) + Vector3.up * f);
                }
            return result;
        }
        internal float Clearance(Vector3 p, float cap)
        {
            float best = cap;
            if (Ship != null) best = Mathf.Min(best, ShipDistance(p) - ShipRadius);
            foreach ((Vector3 at, _) in doors)
                best = Mathf.Min(best, new Vector2(at.x - p.x, at.z - p.z).magnitude - DoorRadius);
            // Never negative: being deep inside a circle reads the same as standing on its edge.
            // The result is at most cap.
            return Mathf.Max(0, best);
        }

        // Inside the ship's or a door's circle, widened by margin
        internal bool Inside(Vector3 p, float margin, out string zone)
        {
            // The cheap box test runs first and only points that pass it pay for ClosestPoint.
            // Both use less-than, so a point exactly on the widened edge is outside.
            if (Ship != null && FlatDistanceToBox(ShipBox, p) < ShipRadius + margin && ShipDistance(p) < ShipRadius + margin)
            {
                zone = "the ship"; return true;
            }
            foreach ((Vector3 at, string kind) in doors)
            {
                float dx = at.x - p.x, dz = at.z - p.z;
                if (dx * dx + dz * dz < (DoorRadius + margin) * (DoorRadius + margin)) { zone = kind; return true; }
            }
            zone = ""; return false;
        }

        // No door circle and no ship circle within the reach given
        internal bool FarFromAll(Vector3 p, float reach)
        {
            // The small extra 0.01 m makes a point lying exactly on the reach count as near, not
            // far.
            if (Ship != null && FlatDistanceToBox(ShipBox, p) < reach + ShipRadius + 0.01f)
            {
                return false;
            }
            // Compared squared to avoid a square root per door.
            float near = reach + DoorRadius + 0.01f;
            foreach ((Vector3 at, _) in doors)
            {
                float dx = at.x - p.x, dz = at.z - p.z;
                if (dx * dx + dz * dz < near * near) { return false; }
            }
            return true;
        }
        // Horizontal distance from a point to the edge of a box; zero inside it.
        private static float FlatDistanceToBox(Bounds b, Vector3 p)
        {
            float dx = Mathf.Max(b.min.x - p.x, 0, p.x - b.max.x);
            float dz = Mathf.Max(b.min.z - p.z, 0, p.z - b.max.z);
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        // Ground height under a point, looked for from 300 m above down to 600 m below.
        internal static bool Ground(Vector3 at, out float y)
        {
            LeviathanCost.Rays++;
            if (Physics.Raycast(new Vector3(at.x, at.y + 300.0f, at.z), Vector3.down, out RaycastHit hit, 900.0f, LeviathanRuntime.World.GroundMask, QueryTriggerInteraction.Ignore))
            {
                y = hit.point.y; return true;
            }
            // On a miss y keeps the input height, so callers must check the return value before
            // trusting y as ground.
            y = at.y; return false;
        }

        // The same for many spots, as one raycast batch
        internal static RaycastHit[] GroundBatch(Vector3[] spots)
        {
            Vector3[] from = new Vector3[spots.Length];
            for (int i = 0; i < spots.Length; i++) from[i] = new Vector3(spots[i].x, spots[i].y + 300.0f, spots[i].z);
            return DownBatch(from, 900.0f);
        }
        // 32 commands per job, all with the same query.
        // Misses come back as an empty hit with a zero point.
        internal static RaycastHit[] DownBatch(Vector3[] from, float distance)
        {
            RaycastHit[] result = new RaycastHit[from.Length];
            // An empty input returns at once without allocating native arrays.
            if (from.Length == 0) return result;
            QueryParameters query = new QueryParameters(LeviathanRuntime.World.GroundMask, false,
                QueryTriggerInteraction.Ignore, Physics.queriesHitBackfaces);
            NativeArray<RaycastCommand> commands = new NativeArray<RaycastCommand>(from.Length, Allocator.TempJob);
            NativeArray<RaycastHit> results = new NativeArray<RaycastHit>(from.Length, Allocator.TempJob);
            try
            {
                for (int i = 0; i < from.Length; i++) commands[i] = new RaycastCommand(from[i], Vector3.down, query, distance);
                // Complete blocks until the job ends; the native arrays must outlive it, which is
                // why they are only disposed in finally after the copy.
                RaycastCommand.ScheduleBatch(commands, results, 32, 1).Complete();
                results.CopyTo(result);
            }
            finally { commands.Dispose(); results.Dispose(); }
            // Counted only after a successful batch; if scheduling throws, these rays are not
            // recorded.
            LeviathanCost.Rays += from.Length;
            return result;
        }
    }
}
