using UnityEngine;

namespace BestiaryRedux.Enemies.Leviathan;

/// <summary>
/// The body mesh's cross-section along the rig's axis: at each station, every <c>step</c> along it, the box the mesh's
/// surface spans across the body (x to the side, y up, in the rig's body frame). <see cref="At"/> reads it anywhere.
/// </summary>
internal sealed class LeviathanProfile
{
    private readonly float from;
    private readonly float step;
    private readonly Vector2[] low;
    private readonly Vector2[] high;

    private LeviathanProfile(float from, float step, Vector2[] low, Vector2[] high)
    {
        this.from = from;
        this.step = step;
        this.low = low;
        this.high = high;
    }

    /// <summary>Cuts the mesh's triangles at a station every <paramref name="step"/> along the rig's axis, from the
    /// mesh's back end to its front; null when the mesh has no triangles to cut.</summary>
    internal static LeviathanProfile Measure(Vector3[] positions, int[] triangles, LeviathanRig rig, float step)
    {
        if (positions.Length == 0 || triangles.Length < 3 || !(step > 0f)) return null;
        // Each vertex in the body frame: across and up from the axis, and its height along it (as the rig's cuts
        // are measured).
        var body = new Vector3[positions.Length];
        float lo = float.MaxValue, hi = float.MinValue;
        for (var i = 0; i < positions.Length; i++)
        {
            var b = rig.MeshToBody * (positions[i] - rig.Centre);
            body[i] = new Vector3(b.x, b.y, Vector3.Dot(positions[i], rig.Axis));
            lo = Mathf.Min(lo, body[i].z);
            hi = Mathf.Max(hi, body[i].z);
        }

        var count = Mathf.FloorToInt((hi - lo) / step) + 1;
        var min = new Vector2[count];
        var max = new Vector2[count];
        var hit = new bool[count];
        for (var t = 0; t + 2 < triangles.Length; t += 3)
        {
            var a = body[triangles[t]];
            var b = body[triangles[t + 1]];
            var c = body[triangles[t + 2]];
            var first = Mathf.Max(0, Mathf.CeilToInt((Mathf.Min(a.z, Mathf.Min(b.z, c.z)) - lo) / step));
            var last = Mathf.Min(count - 1, Mathf.FloorToInt((Mathf.Max(a.z, Mathf.Max(b.z, c.z)) - lo) / step));
            for (var k = first; k <= last; k++)
            {
                var z = lo + k * step;
                Cut(a, b, z, k, min, max, hit);
                Cut(b, c, z, k, min, max, hit);
                Cut(c, a, z, k, min, max, hit);
            }
        }

        // A station no triangle reached takes the nearest one that was.
        var lastHit = -1;
        for (var k = 0; k < count; k++)
            if (hit[k]) { lastHit = k; break; }
        if (lastHit < 0) return null;
        for (var k = 0; k < count; k++)
        {
            if (hit[k]) { lastHit = k; continue; }
            var next = k + 1;
            while (next < count && !hit[next]) next++;
            var take = next < count && (lastHit > k || next - k < k - lastHit) ? next : lastHit;
            min[k] = min[take];
            max[k] = max[take];
        }

        return new LeviathanProfile(lo, step, min, max);
    }

    // Where the edge a-b crosses the station's plane, into the station's box.
    private static void Cut(Vector3 a, Vector3 b, float z, int k, Vector2[] min, Vector2[] max, bool[] hit)
    {
        if ((a.z - z) * (b.z - z) > 0f) return;
        Vector2 p;
        if (Mathf.Abs(b.z - a.z) < 1e-6f)
        {
            // An edge lying in the plane: both its ends.
            Grow(new Vector2(a.x, a.y), k, min, max, hit);
            p = new Vector2(b.x, b.y);
        }
        else
        {
            var f = (z - a.z) / (b.z - a.z);
            p = new Vector2(a.x + (b.x - a.x) * f, a.y + (b.y - a.y) * f);
        }

        Grow(p, k, min, max, hit);
    }

    private static void Grow(Vector2 p, int k, Vector2[] min, Vector2[] max, bool[] hit)
    {
        if (!hit[k])
        {
            min[k] = max[k] = p;
            hit[k] = true;
            return;
        }

        min[k] = new Vector2(Mathf.Min(min[k].x, p.x), Mathf.Min(min[k].y, p.y));
        max[k] = new Vector2(Mathf.Max(max[k].x, p.x), Mathf.Max(max[k].y, p.y));
    }

    /// <summary>The cross-section's box at <paramref name="z"/> along the axis: its low corner (to the left and below)
    /// and its high one, between the stations either side; past the ends, the end station's.</summary>
    internal (Vector2 Low, Vector2 High) At(float z)
    {
        var f = Mathf.Clamp((z - from) / step, 0f, low.Length - 1);
        var i = Mathf.Min(Mathf.FloorToInt(f), low.Length - 1);
        var j = Mathf.Min(i + 1, low.Length - 1);
        var t = f - i;
        return (Vector2.Lerp(low[i], low[j], t), Vector2.Lerp(high[i], high[j], t));
    }
}
