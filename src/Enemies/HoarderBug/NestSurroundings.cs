using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BestiaryRedux.Enemies.HoarderBug;

/// <summary>
/// The level round a nest, so its model can be fitted to it: walls, pipes, ceilings and the
/// objects at its feet. Everything is in the nest's own frame (world = pivot + rotation * local,
/// y = 0 at the floor it stands on).
///
/// Gather samples the level's colliders on the main thread, casting rays through a grid of 0.1 m
/// cells both ways along each axis; a cell a ray hits the level in is a surface cell. Prepare then
/// works out, on any thread, which cells are open space (reached from the nest's own spot without
/// crossing a surface) and which are inside solids, and a signed distance at every cell's centre.
/// </summary>
public sealed class NestSurroundings
{
    const float Cell = 0.1f;
    // 9 × 9 m across, wider than the largest stage with its sleeves and rubble.
    const float HalfWidth = 4.5f;
    // The floor the nest stands on (sunk 0.04 into it) lies below the grid, so it is not in the
    // way; the grid reaches above the tallest stage.
    const float Bottom = 0.1f;
    const float Top = 5.7f;
    const int NX = 90, NY = 56, NZ = 90;
    // Most hits one ray may record; a line through a cluttered room has far fewer.
    const int MostHits = 64;

    /// <summary>Points the nest keeps clear of (doors, entrances, ladders), in its frame.</summary>
    public readonly List<Vector3> KeepClear = new();

    readonly List<int> sampleCell = new();
    readonly List<Vector3> samplePoint = new();
    readonly List<Vector3> sampleNormal = new();
    readonly object gate = new();
    volatile bool prepared;
    // 0 inside a solid, 1 a surface cell, 2 open space.
    byte[] state;
    float[] distance;

    /// <summary>How many cells the level's surfaces pass through.</summary>
    public int SurfaceCells { get; private set; }

    /// <summary>Whether any of the level was found round the nest.</summary>
    public bool Any => SurfaceCells > 0;

    static int Index(int x, int y, int z) => (z * NY + y) * NX + x;

    static Vector3 Centre(int x, int y, int z) =>
        new((x + 0.5f) * Cell - HalfWidth, Bottom + (y + 0.5f) * Cell, (z + 0.5f) * Cell - HalfWidth);

    public static NestSurroundings Gather(Vector3 pivot, Quaternion rotation, int layerMask, Func<Collider, bool> keep)
    {
        var around = new NestSurroundings();
        // Only colliders in the grid's box that belong to the level's fixed shape count; hits on
        // anything else are passed through.
        var half = new Vector3(HalfWidth, (Top - Bottom) * 0.5f, HalfWidth);
        var level = new HashSet<Collider>(Physics.OverlapBox(pivot + rotation * new Vector3(0f, Bottom + half.y, 0f), half,
            rotation, layerMask, QueryTriggerInteraction.Ignore).Where(c => c != null && keep(c)));
        if (level.Count == 0) return around;

        var inverse = Quaternion.Inverse(rotation);
        var cells = new HashSet<int>();
        void Cast(Vector3 from, Vector3 to)
        {
            var start = pivot + rotation * from;
            var direction = rotation * (to - from).normalized;
            var length = (to - from).magnitude;
            var travelled = 0f;
            for (var hits = 0; hits < MostHits && travelled < length; hits++)
            {
                if (!Physics.Raycast(start + direction * travelled, direction, out var hit, length - travelled, layerMask, QueryTriggerInteraction.Ignore))
                    break;
                // The next cast starts just past this hit, so a ray goes on through everything on
                // its line.
                travelled += hit.distance + 0.002f;
                if (!level.Contains(hit.collider)) continue;
                var local = inverse * (hit.point - pivot);
                var x = Mathf.Clamp(Mathf.FloorToInt((local.x + HalfWidth) / Cell), 0, NX - 1);
                var y = Mathf.Clamp(Mathf.FloorToInt((local.y - Bottom) / Cell), 0, NY - 1);
                var z = Mathf.Clamp(Mathf.FloorToInt((local.z + HalfWidth) / Cell), 0, NZ - 1);
                var cell = Index(x, y, z);
                cells.Add(cell);
                around.sampleCell.Add(cell);
                around.samplePoint.Add(local);
                around.sampleNormal.Add(inverse * hit.normal);
            }
        }
        // Both ways along every line, since a ray sees a surface only from its front.
        for (var y = 0; y < NY; y++)
            for (var z = 0; z < NZ; z++)
            {
                var c = Centre(0, y, z);
                Cast(new Vector3(-HalfWidth, c.y, c.z), new Vector3(HalfWidth, c.y, c.z));
                Cast(new Vector3(HalfWidth, c.y, c.z), new Vector3(-HalfWidth, c.y, c.z));
            }
        for (var y = 0; y < NY; y++)
            for (var x = 0; x < NX; x++)
            {
                var c = Centre(x, y, 0);
                Cast(new Vector3(c.x, c.y, -HalfWidth), new Vector3(c.x, c.y, HalfWidth));
                Cast(new Vector3(c.x, c.y, HalfWidth), new Vector3(c.x, c.y, -HalfWidth));
            }
        for (var z = 0; z < NZ; z++)
            for (var x = 0; x < NX; x++)
            {
                var c = Centre(x, 0, z);
                Cast(new Vector3(c.x, Top, c.z), new Vector3(c.x, Bottom, c.z));
                Cast(new Vector3(c.x, Bottom, c.z), new Vector3(c.x, Top, c.z));
            }
        around.SurfaceCells = cells.Count;
        return around;
    }

    /// <summary>
    /// Works out open space, solids and the distance field. Several threads may call this at once;
    /// the first does the work and the others wait for it.
    /// </summary>
    public void Prepare()
    {
        if (prepared) return;
        lock (gate)
        {
            if (prepared) return;
            var count = NX * NY * NZ;
            var nearest = new int[count];
            var kind = new byte[count];
            for (var i = 0; i < count; i++) nearest[i] = -1;
            // Each surface cell starts from its own sample nearest its centre.
            for (var s = 0; s < sampleCell.Count; s++)
            {
                var cell = sampleCell[s];
                kind[cell] = 1;
                var (x, y, z) = (cell % NX, cell / NX % NY, cell / (NX * NY));
                if (nearest[cell] < 0 || (Centre(x, y, z) - samplePoint[s]).sqrMagnitude < (Centre(x, y, z) - samplePoint[nearest[cell]]).sqrMagnitude)
                    nearest[cell] = s;
            }
            Flood(kind);
            // Nearest samples spread from cell to cell, forwards then backwards, twice.
            for (var pass = 0; pass < 4; pass++)
                Spread(nearest, pass % 2 == 0);
            distance = new float[count];
            for (var z = 0; z < NZ; z++)
                for (var y = 0; y < NY; y++)
                    for (var x = 0; x < NX; x++)
                    {
                        var i = Index(x, y, z);
                        if (nearest[i] < 0) { distance[i] = 100f; continue; }
                        var off = Centre(x, y, z) - samplePoint[nearest[i]];
                        var across = Vector3.Dot(off, sampleNormal[nearest[i]]);
                        // Samples lie up to 0.071 apart from the surface's nearest point, so the
                        // distance is at least the one across the sample's plane.
                        var d = Mathf.Max(Mathf.Abs(across), off.magnitude - Cell * 0.71f);
                        var outside = kind[i] == 2 || (kind[i] == 1 && across >= 0f);
                        distance[i] = outside ? d : -d;
                    }
            state = kind;
            prepared = true;
        }
    }

    // Open space is what can be reached from the nest's own spot without crossing a surface; the
    // rest is inside solids (and behind walls). Without a free cell there, everything is open.
    void Flood(byte[] kind)
    {
        var queue = new Queue<int>();
        for (var y = 0; y < NY && queue.Count == 0; y++)
        {
            var seed = Index(NX / 2, y, NZ / 2);
            if (kind[seed] != 0) continue;
            kind[seed] = 2;
            queue.Enqueue(seed);
        }
        if (queue.Count == 0)
        {
            for (var i = 0; i < kind.Length; i++)
                if (kind[i] == 0) kind[i] = 2;
            return;
        }
        while (queue.Count > 0)
        {
            var i = queue.Dequeue();
            var (x, y, z) = (i % NX, i / NX % NY, i / (NX * NY));
            void Step(int nx, int ny, int nz)
            {
                if (nx < 0 || ny < 0 || nz < 0 || nx >= NX || ny >= NY || nz >= NZ) return;
                var n = Index(nx, ny, nz);
                if (kind[n] != 0) return;
                kind[n] = 2;
                queue.Enqueue(n);
            }
            Step(x - 1, y, z); Step(x + 1, y, z);
            Step(x, y - 1, z); Step(x, y + 1, z);
            Step(x, y, z - 1); Step(x, y, z + 1);
        }
    }

    // The 13 neighbours that come before a cell in the grid's order.
    static readonly (int x, int y, int z)[] Before = Enumerable.Range(0, 27)
        .Select(n => (x: n % 3 - 1, y: n / 3 % 3 - 1, z: n / 9 - 1)).Take(13).ToArray();

    // One sweep over the grid, forwards or backwards: each cell takes the nearest sample of a
    // neighbour already swept when it lies closer to its own centre.
    void Spread(int[] nearest, bool forwards)
    {
        var sign = forwards ? 1 : -1;
        var count = NX * NY * NZ;
        for (var step = 0; step < count; step++)
        {
            var i = forwards ? step : count - 1 - step;
            var (x, y, z) = (i % NX, i / NX % NY, i / (NX * NY));
            var centre = Centre(x, y, z);
            var best = nearest[i];
            var bestGap = best < 0 ? float.MaxValue : (centre - samplePoint[best]).sqrMagnitude;
            foreach (var (dx, dy, dz) in Before)
            {
                int nx = x + dx * sign, ny = y + dy * sign, nz = z + dz * sign;
                if (nx < 0 || ny < 0 || nz < 0 || nx >= NX || ny >= NY || nz >= NZ) continue;
                var s = nearest[Index(nx, ny, nz)];
                if (s < 0 || s == best) continue;
                var gap = (centre - samplePoint[s]).sqrMagnitude;
                if (gap < bestGap) { best = s; bestGap = gap; }
            }
            nearest[i] = best;
        }
    }

    /// <summary>
    /// The signed distance to the level: positive in open space, negative inside solids. Beyond the
    /// grid's sides it reads the nearest cells; below its lowest cells (down by the floor and under
    /// it) it carries on as it changes between the two lowest rows.
    /// </summary>
    public float Distance(Vector3 local)
    {
        float Axis(float at, int n, bool below, out int i)
        {
            var f = Mathf.Min(at / Cell - 0.5f, n - 1);
            if (!below) f = Mathf.Max(f, 0f);
            i = Mathf.Clamp((int)f, 0, n - 2);
            return f - i;
        }
        var tx = Axis(local.x + HalfWidth, NX, false, out var x);
        var ty = Axis(local.y - Bottom, NY, true, out var y);
        var tz = Axis(local.z + HalfWidth, NZ, false, out var z);
        float At(int dx, int dy, int dz) => distance[Index(x + dx, y + dy, z + dz)];
        float Row(int dy, int dz) => Mathf.Lerp(At(0, dy, dz), At(1, dy, dz), tx);
        float Up(int dz) => Row(0, dz) + (Row(1, dz) - Row(0, dz)) * ty;
        return Mathf.Lerp(Up(0), Up(1), tz);
    }

    /// <summary>Whether the point is inside the level's solids.</summary>
    public bool Blocked(Vector3 local) => Distance(local) < 0f;

    /// <summary>
    /// For a point in an overhead pipe or beam: the middle of its cross-section there, which way
    /// it runs (flat, pointing away from the nest's centre) and how tall it is. False when what
    /// is there isn't long and narrow (a slab, a ceiling) or the point is in free space.
    /// </summary>
    public bool Along(Vector3 p, out Vector3 center, out Vector3 outward, out float height)
    {
        center = p;
        outward = Vector3.zero;
        height = 0f;
        const float Step = 0.025f;
        if (!Blocked(p)) return false;
        float low = p.y, high = p.y;
        while (high - low < 1f && Blocked(new Vector3(p.x, low - Step, p.z))) low -= Step;
        while (high - low < 1f && Blocked(new Vector3(p.x, high + Step, p.z))) high += Step;
        if (high - low >= 1f) return false;
        var middle = new Vector3(p.x, (low + high) * 0.5f, p.z);
        // How far the solid goes from the middle one way, up to 3 m.
        float Reach(Vector3 dir)
        {
            var t = 0f;
            while (t < 3f && Blocked(middle + dir * (t + Step))) t += Step;
            return t;
        }
        var along = Vector3.zero;
        var longest = -1f;
        // The longest run through the middle, over twelve directions of half a turn.
        for (var n = 0; n < 12; n++)
        {
            var angle = n * Mathf.PI / 12f;
            var dir = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            var run = Reach(dir) + Reach(-dir);
            if (run > longest) { longest = run; along = dir; }
        }
        var side = Vector3.Cross(Vector3.up, along);
        float right = Reach(side), left = Reach(-side);
        // Long and narrow: at least twice as long as it is wide.
        if (longest < 2f * (right + left + Step)) return false;
        center = middle + side * ((right - left) * 0.5f);
        outward = Vector3.Dot(new Vector3(center.x, 0f, center.z), along) < 0f ? -along : along;
        height = high - low;
        return true;
    }

    /// <summary>
    /// Objects standing on the floor apart from the walls, nearest first: their footprint's corners
    /// (low, high) and how high their top is. Only those whose footprint comes within reach of the
    /// nest's centre, no wider than maxWidth and no taller than maxHeight.
    /// </summary>
    public IEnumerable<(Vector3 low, Vector3 high, float topY)> FloorObjects(float reach, float maxWidth, float maxHeight)
    {
        var seen = new bool[state.Length];
        var found = new List<(Vector3 low, Vector3 high, float topY, float gap)>();
        var samplesOf = new Dictionary<int, List<int>>();
        for (var s = 0; s < sampleCell.Count; s++)
        {
            if (!samplesOf.TryGetValue(sampleCell[s], out var list)) samplesOf[sampleCell[s]] = list = new List<int>();
            list.Add(s);
        }
        for (var z = 0; z < NZ; z++)
            for (var x = 0; x < NX; x++)
            {
                var start = Index(x, 0, z);
                if (seen[start] || state[start] == 2) continue;
                // Every cell of the level joined to this one on the floor.
                var low = Vector3.one * float.MaxValue;
                var high = Vector3.one * float.MinValue;
                var queue = new Queue<int>();
                seen[start] = true;
                queue.Enqueue(start);
                while (queue.Count > 0)
                {
                    var i = queue.Dequeue();
                    var (cx, cy, cz) = (i % NX, i / NX % NY, i / (NX * NY));
                    if (samplesOf.TryGetValue(i, out var list))
                        foreach (var s in list)
                        {
                            low = Vector3.Min(low, samplePoint[s]);
                            high = Vector3.Max(high, samplePoint[s]);
                        }
                    void Step(int nx, int ny, int nz)
                    {
                        if (nx < 0 || ny < 0 || nz < 0 || nx >= NX || ny >= NY || nz >= NZ) return;
                        var n = Index(nx, ny, nz);
                        if (seen[n] || state[n] == 2) return;
                        seen[n] = true;
                        queue.Enqueue(n);
                    }
                    Step(cx - 1, cy, cz); Step(cx + 1, cy, cz);
                    Step(cx, cy - 1, cz); Step(cx, cy + 1, cz);
                    Step(cx, cy, cz - 1); Step(cx, cy, cz + 1);
                }
                if (high.x < low.x || Mathf.Max(high.x - low.x, high.z - low.z) > maxWidth || high.y > maxHeight) continue;
                // The footprint's nearest point to the nest's centre.
                var gap = new Vector2(Mathf.Max(low.x, Mathf.Min(0f, high.x)), Mathf.Max(low.z, Mathf.Min(0f, high.z))).magnitude;
                if (gap <= reach) found.Add((low, high, high.y, gap));
            }
        return found.OrderBy(f => f.gap).Select(f => (f.low, f.high, f.topY)).ToList();
    }
}
