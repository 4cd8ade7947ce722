// Stand-in for the Unity engine's Collider, BoxCollider, SphereCollider, CapsuleCollider,
// MeshCollider, TerrainCollider and Rigidbody: each collider keeps its shape in world space, taken
// again from its transform chain whenever that has moved, and answers rays, nearest points and
// overlaps from it.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Collider : Component
    {
        bool on = true, trigger;
        /// <summary>Bumped when the shape's own settings change.</summary>
        internal int version;
        int built = -1;
        Transform[] chain;
        Vector3[] chainPos, chainScale;
        Quaternion[] chainRot;
        internal Bounds worldBounds;

        public Collider() => Physics.Register(this);

        public bool enabled { get => on; set => on = value; }
        public bool isTrigger { get => trigger; set => trigger = value; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);

        /// <summary>
        /// Gives the shape's box even when the collider is disabled or its object inactive; Unity
        /// gives empty bounds then.
        /// </summary>
        public Bounds bounds { get { Ready(); return worldBounds; } }

        /// <summary>The point of the collider nearest the given one; a point inside is its own answer.</summary>
        public Vector3 ClosestPoint(Vector3 position) => Ready() ? Project(position) : position;

        internal override void ResetClone()
        {
            base.ResetClone();
            chain = null;
            Physics.Register(this);
        }

        /// <summary>Brings the world shape up to date; false when the collider has no shape (a mesh collider without a mesh).</summary>
        internal virtual bool Ready()
        {
            if (!Fresh())
            {
                var list = new List<Transform>();
                for (var t = transform; t != null; t = t.parent) list.Add(t);
                chain = list.ToArray();
                chainPos = Array.ConvertAll(chain, t => t.localPosition);
                chainRot = Array.ConvertAll(chain, t => t.localRotation);
                chainScale = Array.ConvertAll(chain, t => t.localScale);
                built = version;
                Build(transform.localToWorldMatrix);
            }
            return HasShape;
        }

        bool Fresh()
        {
            if (chain == null || built != version) return false;
            int i = 0;
            for (var t = transform; t != null; t = t.parent, i++)
            {
                if (i >= chain.Length || !ReferenceEquals(chain[i], t) || !t.localPosition.Equals(chainPos[i]) || !t.localScale.Equals(chainScale[i])) return false;
                Quaternion q = t.localRotation, r = chainRot[i];
                if (q.x != r.x || q.y != r.y || q.z != r.z || q.w != r.w) return false;
            }
            return i == chain.Length;
        }

        internal virtual bool HasShape => true;
        internal virtual void Build(Matrix4x4 m) { }
        /// <summary>The point of the solid nearest p.</summary>
        internal virtual Vector3 Project(Vector3 p) => p;
        /// <summary>The first t in 0..max at which the ray (d a unit vector) enters the collider, with the surface normal there.</summary>
        internal virtual bool RayHit(Vector3 o, Vector3 d, float max, bool backfaces, out float t, out Vector3 normal) { t = 0; normal = Vector3.zero; return false; }
        /// <summary>Whether a convex probe (given by its own nearest-point rule) touches the collider.</summary>
        internal virtual bool Overlaps(Func<Vector3, Vector3> probe, Vector3 start, Bounds around) => Geometry.Meet(probe, Project, start);

        internal static float Largest(params float[] v) { float m = 0; foreach (var x in v) m = Math.Max(m, Math.Abs(x)); return m; }
        internal static Vector3 Column(Matrix4x4 m, int i) => (Vector3)m.GetColumn(i);
    }

    public partial class BoxCollider : Collider
    {
        Vector3 c, s = Vector3.one;
        Vector3 mid, ext;
        readonly Vector3[] axes = new Vector3[3];

        public Vector3 center { get => c; set { c = value; version++; } }
        public Vector3 size { get => s; set { s = value; version++; } }

        internal override void Build(Matrix4x4 m)
        {
            mid = m.MultiplyPoint3x4(c);
            var e = new float[3];
            for (int i = 0; i < 3; i++)
            {
                var col = Column(m, i);
                e[i] = col.magnitude * Math.Abs(Geometry.At(s, i)) * 0.5f;
                axes[i] = col.normalized;
            }
            ext = new Vector3(e[0], e[1], e[2]);
            var reach = new Vector3(
                Math.Abs(axes[0].x) * e[0] + Math.Abs(axes[1].x) * e[1] + Math.Abs(axes[2].x) * e[2],
                Math.Abs(axes[0].y) * e[0] + Math.Abs(axes[1].y) * e[1] + Math.Abs(axes[2].y) * e[2],
                Math.Abs(axes[0].z) * e[0] + Math.Abs(axes[1].z) * e[1] + Math.Abs(axes[2].z) * e[2]);
            worldBounds = new Bounds(mid, reach * 2f);
        }

        Vector3 Local(Vector3 v) => new Vector3(Vector3.Dot(v, axes[0]), Vector3.Dot(v, axes[1]), Vector3.Dot(v, axes[2]));

        internal override Vector3 Project(Vector3 p)
        {
            var l = Local(p - mid);
            return mid + axes[0] * Mathf.Clamp(l.x, -ext.x, ext.x) + axes[1] * Mathf.Clamp(l.y, -ext.y, ext.y) + axes[2] * Mathf.Clamp(l.z, -ext.z, ext.z);
        }

        internal override bool RayHit(Vector3 o, Vector3 d, float max, bool backfaces, out float t, out Vector3 normal)
        {
            normal = Vector3.zero;
            var lo = Local(o - mid);
            // A ray starting inside the box does not see it, as in the engine.
            if (!Geometry.Slab(lo, Local(d), -ext, ext, out t, out _, out int side) || t <= 0 || t > max) return false;
            normal = axes[side / 2] * (side % 2 == 0 ? -1f : 1f);
            return true;
        }
    }

    public partial class SphereCollider : Collider
    {
        Vector3 c;
        float r = 0.5f;
        Vector3 mid;
        float radiusWorld;

        public Vector3 center { get => c; set { c = value; version++; } }
        public float radius { get => r; set { r = value; version++; } }

        internal override void Build(Matrix4x4 m)
        {
            mid = m.MultiplyPoint3x4(c);
            radiusWorld = Math.Abs(r) * Largest(Column(m, 0).magnitude, Column(m, 1).magnitude, Column(m, 2).magnitude);
            worldBounds = new Bounds(mid, Vector3.one * radiusWorld * 2f);
        }

        internal override Vector3 Project(Vector3 p)
        {
            var v = p - mid;
            return v.magnitude <= radiusWorld ? p : mid + v.normalized * radiusWorld;
        }

        internal override bool RayHit(Vector3 o, Vector3 d, float max, bool backfaces, out float t, out Vector3 normal)
        {
            normal = Vector3.zero;
            t = (o - mid).magnitude <= radiusWorld ? -1 : Geometry.RaySphere(o, d, mid, radiusWorld);
            if (t < 0 || t > max) return false;
            normal = (o + d * t - mid).normalized;
            return true;
        }
    }

    public partial class CapsuleCollider : Collider
    {
        Vector3 c;
        float r = 0.5f, h = 2f;
        int dir = 1;
        Vector3 a, b;
        float radiusWorld;

        public Vector3 center { get => c; set { c = value; version++; } }
        public float radius { get => r; set { r = value; version++; } }
        public float height { get => h; set { h = value; version++; } }
        /// <summary>The axis it lies along: 0 x, 1 y, 2 z.</summary>
        public int direction { get => dir; set { dir = value; version++; } }

        internal override void Build(Matrix4x4 m)
        {
            var mid = m.MultiplyPoint3x4(c);
            var axis = Column(m, dir);
            radiusWorld = Math.Abs(r) * Largest(Column(m, (dir + 1) % 3).magnitude, Column(m, (dir + 2) % 3).magnitude);
            float half = Math.Max(0, Math.Abs(h) * axis.magnitude * 0.5f - radiusWorld);
            a = mid - axis.normalized * half;
            b = mid + axis.normalized * half;
            worldBounds = Geometry.Box(Vector3.Min(a, b) - Vector3.one * radiusWorld, Vector3.Max(a, b) + Vector3.one * radiusWorld);
        }

        internal override Vector3 Project(Vector3 p)
        {
            var on = Geometry.OnSegment(p, a, b);
            var v = p - on;
            return v.magnitude <= radiusWorld ? p : on + v.normalized * radiusWorld;
        }

        internal override bool RayHit(Vector3 o, Vector3 d, float max, bool backfaces, out float t, out Vector3 normal)
        {
            normal = Vector3.zero;
            t = -1;
            if ((o - Geometry.OnSegment(o, a, b)).magnitude <= radiusWorld) return false;
            Vector3 ba = b - a, oa = o - a;
            float baba = Vector3.Dot(ba, ba), bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa);
            float k2 = baba - bard * bard;
            if (k2 > 1e-9f * Math.Max(baba, 1e-9f))
            {
                float k1 = baba * Vector3.Dot(oa, d) - baoa * bard;
                float k0 = baba * Vector3.Dot(oa, oa) - baoa * baoa - radiusWorld * radiusWorld * baba;
                float disc = k1 * k1 - k2 * k0;
                if (disc < 0) return false;
                t = (-k1 - (float)Math.Sqrt(disc)) / k2;
                float y = baoa + t * bard;
                if (y <= 0 || y >= baba) t = Geometry.RaySphere(o, d, y <= 0 ? a : b, radiusWorld);
            }
            else
            {
                float ta = Geometry.RaySphere(o, d, a, radiusWorld), tb = Geometry.RaySphere(o, d, b, radiusWorld);
                t = ta < 0 ? tb : tb < 0 ? ta : Math.Min(ta, tb);
            }
            if (t < 0 || t > max) return false;
            var p = o + d * t;
            normal = (p - Geometry.OnSegment(p, a, b)).normalized;
            return true;
        }
    }

    public partial class MeshCollider : Collider
    {
        Mesh mesh;
        bool isConvex;
        Vector3[] localVerts = new Vector3[0];
        int[] tris = new int[0];
        Vector3[] verts = new Vector3[0];
        Vector3[] planeNormals = new Vector3[0];

        /// <summary>The mesh's triangles are taken when it is set, as the engine bakes them then.</summary>
        public Mesh sharedMesh
        {
            get => mesh;
            set
            {
                mesh = value;
                localVerts = value != null ? value.vertices : new Vector3[0];
                tris = value != null ? value.triangles : new int[0];
                version++;
            }
        }

        public bool convex { get => isConvex; set { isConvex = value; version++; } }

        internal override bool HasShape => mesh != null && tris.Length >= 3;

        internal override void Build(Matrix4x4 m)
        {
            verts = Array.ConvertAll(localVerts, v => m.MultiplyPoint3x4(v));
            var box = new Bounds(verts.Length > 0 ? verts[0] : m.MultiplyPoint3x4(Vector3.zero), Vector3.zero);
            foreach (var v in verts) box.Encapsulate(v);
            worldBounds = box;
            // A convex collider is a solid: each face's plane, turned away from the middle.
            planeNormals = new Vector3[tris.Length / 3];
            // The solid is bounded by the mesh's own faces, which matches Unity only for a mesh
            // that is already convex; Unity bakes a convex hull of its vertices.
            for (int i = 0; i < planeNormals.Length; i++)
            {
                var n = Normal(i);
                planeNormals[i] = Vector3.Dot(n, box.center - verts[tris[i * 3]]) > 0 ? -n : n;
            }
        }

        Vector3 Normal(int tri) =>
            Vector3.Cross(verts[tris[tri * 3 + 1]] - verts[tris[tri * 3]], verts[tris[tri * 3 + 2]] - verts[tris[tri * 3]]).normalized;

        bool Inside(Vector3 p)
        {
            for (int i = 0; i < planeNormals.Length; i++)
                if (Vector3.Dot(p - verts[tris[i * 3]], planeNormals[i]) > 1e-5f) return false;
            return true;
        }

        Vector3 OnTri(int i, Vector3 p) => Geometry.OnTriangle(p, verts[tris[i * 3]], verts[tris[i * 3 + 1]], verts[tris[i * 3 + 2]]);

        internal override Vector3 Project(Vector3 p)
        {
            if (isConvex && Inside(p)) return p;
            // A concave mesh gives its nearest surface point here, whereas Unity's ClosestPoint
            // supports only convex mesh colliders.
            Vector3 best = p;
            float bestSq = float.PositiveInfinity;
            for (int i = 0; i < tris.Length / 3; i++)
            {
                var q = OnTri(i, p);
                float sq = (q - p).sqrMagnitude;
                if (sq < bestSq) { bestSq = sq; best = q; }
            }
            return best;
        }

        internal override bool RayHit(Vector3 o, Vector3 d, float max, bool backfaces, out float t, out Vector3 normal)
        {
            t = float.PositiveInfinity;
            normal = Vector3.zero;
            if (isConvex && Inside(o)) return false;
            for (int i = 0; i < tris.Length / 3; i++)
                if (Geometry.RayTriangle(o, d, verts[tris[i * 3]], verts[tris[i * 3 + 1]], verts[tris[i * 3 + 2]], isConvex || backfaces, out float ti) && ti < t)
                {
                    t = ti;
                    normal = Normal(i);
                }
            if (t > max) return false;
            if (Vector3.Dot(normal, d) > 0) normal = -normal;
            return true;
        }

        /// <summary>A concave mesh is only its surface: the probe meets it where it meets one of its triangles.</summary>
        internal override bool Overlaps(Func<Vector3, Vector3> probe, Vector3 start, Bounds around)
        {
            if (isConvex) return base.Overlaps(probe, start, around);
            for (int i = 0; i < tris.Length / 3; i++)
            {
                var box = new Bounds(verts[tris[i * 3]], Vector3.zero);
                box.Encapsulate(verts[tris[i * 3 + 1]]);
                box.Encapsulate(verts[tris[i * 3 + 2]]);
                int tri = i;
                if (Geometry.BoxesMeet(box, around) && Geometry.Meet(probe, p => OnTri(tri, p), start)) return true;
            }
            return false;
        }
    }

    /// <summary>The ground: a level plane at its transform's height, over the terrain data's size when it has one.</summary>
    public partial class TerrainCollider : Collider
    {
        TerrainData data;
        float level;
        Vector3 low, high;
        const float Far = 1e6f;

        public TerrainData terrainData { get => data; set { data = value; version++; } }

        internal override bool Ready() { Build(Matrix4x4.identity); return true; }

        internal override void Build(Matrix4x4 m)
        {
            var at = transform.position;
            level = at.y;
            bool sized = data != null && data.size.x > 0 && data.size.z > 0;
            // Without terrain data the plane spreads a million units each way; in Unity a terrain
            // collider without data has no surface.
            low = sized ? new Vector3(at.x, level, at.z) : new Vector3(-Far, level, -Far);
            high = sized ? new Vector3(at.x + data.size.x, level, at.z + data.size.z) : new Vector3(Far, level, Far);
            worldBounds = Geometry.Box(low, high);
        }

        /// <summary>The ground counts as solid below its surface.</summary>
        internal override Vector3 Project(Vector3 p) =>
            new Vector3(Mathf.Clamp(p.x, low.x, high.x), Math.Min(p.y, level), Mathf.Clamp(p.z, low.z, high.z));

        internal override bool RayHit(Vector3 o, Vector3 d, float max, bool backfaces, out float t, out Vector3 normal)
        {
            t = -1;
            normal = Vector3.up;
            if (d.y < 0 && o.y >= level) t = (o.y - level) / -d.y;
            else if (backfaces && d.y > 0 && o.y <= level) { t = (level - o.y) / d.y; normal = Vector3.down; }
            if (t < 0 || t > max) return false;
            var p = o + d * t;
            return p.x >= low.x && p.x <= high.x && p.z >= low.z && p.z <= high.z;
        }
    }

    public partial class Rigidbody : Component
    {
        /// <summary>
        /// Only these two flags are kept and nothing moves the body; a Unity rigidbody also has
        /// mass and velocity and falls under gravity unless kinematic.
        /// </summary>
        public bool isKinematic;
        public bool useGravity = true;
    }
}
