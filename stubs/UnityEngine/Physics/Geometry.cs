// Stand-in for the Unity engine's physics maths (its collision library): the plain geometry the
// queries answer from: slabs, triangles, segments, and the meeting of two convex shapes.
using System;

namespace UnityEngine
{
    internal static class Geometry
    {
        internal static float At(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;

        /// <summary>Where the line o + d t enters and leaves the box lo..hi; side is axis * 2, plus 1 when entered through the high face.</summary>
        internal static bool Slab(Vector3 o, Vector3 d, Vector3 lo, Vector3 hi, out float near, out float far, out int side)
        {
            near = float.NegativeInfinity; far = float.PositiveInfinity; side = 0;
            for (int i = 0; i < 3; i++)
            {
                float oi = At(o, i), di = At(d, i), l = At(lo, i), h = At(hi, i);
                if (Math.Abs(di) < 1e-12f) { if (oi < l || oi > h) return false; continue; }
                float t1 = (l - oi) / di, t2 = (h - oi) / di;
                int s = 0;
                if (t1 > t2) { (t1, t2) = (t2, t1); s = 1; }
                if (t1 > near) { near = t1; side = i * 2 + s; }
                if (t2 < far) far = t2;
                if (near > far) return false;
            }
            return true;
        }

        internal static Bounds Box(Vector3 min, Vector3 max) => new Bounds((min + max) * 0.5f, max - min);

        internal static bool BoxesMeet(Bounds a, Bounds b) =>
            a.min.x <= b.max.x && a.max.x >= b.min.x && a.min.y <= b.max.y && a.max.y >= b.min.y && a.min.z <= b.max.z && a.max.z >= b.min.z;

        /// <summary>The first t at which the ray meets the sphere from outside; -1 when it doesn't.</summary>
        internal static float RaySphere(Vector3 o, Vector3 d, Vector3 c, float r)
        {
            var m = o - c;
            float b = Vector3.Dot(m, d), cc = Vector3.Dot(m, m) - r * r;
            if (cc > 0 && b > 0) return -1;
            float disc = b * b - cc;
            return disc < 0 ? -1 : Math.Max(0, -b - (float)Math.Sqrt(disc));
        }

        internal static Vector3 OnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            var ab = b - a;
            float len = ab.sqrMagnitude;
            return len < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
        }

        /// <summary>The point of triangle abc nearest p.</summary>
        internal static Vector3 OnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0 && d2 <= 0) return a;
            var bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0 && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * (d1 / (d1 - d3));
            var cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0 && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            float sum = va + vb + vc;
            if (!(sum > 0)) return OnSegment(p, a, b);
            return a + ab * (vb / sum) + ac * (vc / sum);
        }

        /// <summary>The ray against triangle abc; only its front (clockwise from the front, as the engine winds) unless twoSided.</summary>
        internal static bool RayTriangle(Vector3 o, Vector3 d, Vector3 a, Vector3 b, Vector3 c, bool twoSided, out float t)
        {
            t = 0;
            Vector3 e1 = b - a, e2 = c - a, pv = Vector3.Cross(d, e2);
            float det = Vector3.Dot(e1, pv);
            if (twoSided ? Math.Abs(det) < 1e-12f : det < 1e-12f) return false;
            float inv = 1f / det;
            var tv = o - a;
            float u = Vector3.Dot(tv, pv) * inv;
            if (u < 0 || u > 1) return false;
            var qv = Vector3.Cross(tv, e1);
            float v = Vector3.Dot(d, qv) * inv;
            if (v < 0 || u + v > 1) return false;
            t = Vector3.Dot(e2, qv) * inv;
            return t >= 0;
        }

        /// <summary>
        /// Whether two convex shapes, each given by the nearest point it holds to any point, meet:
        /// projecting back and forth closes in on a shared point, or settles at the gap between them.
        /// </summary>
        internal static bool Meet(Func<Vector3, Vector3> first, Func<Vector3, Vector3> second, Vector3 start)
        {
            var x = first(start);
            for (int i = 0; i < 100; i++)
            {
                var y = second(x);
                var z = first(y);
                if ((z - y).sqrMagnitude < 1e-8f) return true;
                if ((z - x).sqrMagnitude < 1e-14f) return false;
                x = z;
            }
            return false;
        }
    }
}
