// Stand-in for the Unity engine's Physics queries, RaycastHit, QueryTriggerInteraction,
// QueryParameters and RaycastCommand: every query is answered from the enabled colliders of the
// active objects in the scene, filtered by layer mask and trigger rule, nearest first.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Jobs;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct RaycastHit
    {
        internal Collider hitCollider;

        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider => hitCollider;
        /// <summary>The hit collider's instance id; 0 for no hit.</summary>
        public int colliderInstanceID => hitCollider != null ? hitCollider.GetInstanceID() : 0;
        public Rigidbody rigidbody => hitCollider != null ? hitCollider.attachedRigidbody : null;
        /// <summary>The body's transform when the collider belongs to one, else the collider's own.</summary>
        public Transform transform => rigidbody != null ? rigidbody.transform : hitCollider != null ? hitCollider.transform : null;
    }

    public static partial class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = -1;

        public static bool queriesHitTriggers = true;
        /// <summary>Whether rays hit the back of concave mesh triangles (and the ground from below).</summary>
        public static bool queriesHitBackfaces;

        static readonly List<Collider> colliders = new();

        internal static void Register(Collider c) => colliders.Add(c);

        /// <summary>Nothing to do: every query reads the colliders' transforms as they are.</summary>
        public static void SyncTransforms() { }

        /// <summary>The colliders a query looks at, their shapes brought up to date; only those whose bounds meet <paramref name="around"/> when given.</summary>
        internal static List<Collider> Candidates(int layerMask, QueryTriggerInteraction triggers, Bounds? around = null)
        {
            bool withTriggers = triggers == QueryTriggerInteraction.Collide || (triggers == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            colliders.RemoveAll(c => c.destroyed);
            var found = new List<Collider>();
            foreach (var c in colliders)
            {
                var go = c.gameObject;
                if (go == null || !c.enabled || (layerMask & (1 << go.layer)) == 0 || (c.isTrigger && !withTriggers)) continue;
                if (!go.activeInHierarchy || c.transform.root.gameObject.asset || !c.Ready()) continue;
                if (around.HasValue && !Geometry.BoxesMeet(c.worldBounds, around.Value)) continue;
                found.Add(c);
            }
            return found;
        }

        static RaycastHit Hit(Collider c, Vector3 point, Vector3 normal, float distance) =>
            new RaycastHit { hitCollider = c, point = point, normal = normal, distance = distance };

        /// <summary>One hit per collider the ray enters within maxDistance, nearest first.</summary>
        internal static List<RaycastHit> Cast(List<Collider> candidates, Vector3 origin, Vector3 direction, float maxDistance, bool backfaces)
        {
            var hits = new List<RaycastHit>();
            float length = direction.magnitude;
            if (length < 1e-12f || !(maxDistance >= 0)) return hits;
            var d = direction / length;
            foreach (var c in candidates)
            {
                var b = c.worldBounds;
                if (!Geometry.Slab(origin, d, b.min, b.max, out float near, out float far, out _) || near > maxDistance || far < 0) continue;
                if (c.RayHit(origin, d, maxDistance, backfaces, out float t, out var normal)) hits.Add(Hit(c, origin + d * t, normal, t));
            }
            return hits.OrderBy(h => h.distance).ToList();
        }

        static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q) =>
            Cast(Candidates(layerMask, q), origin, direction, maxDistance, queriesHitBackfaces);

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        /// <summary>
        /// RaycastAll and RaycastNonAlloc here return hits sorted nearest first. In Unity the order
        /// of their results is not defined, so code that works against this stub may still need to
        /// sort the hits itself.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        /// <summary>Fills results with up to its length of hits; returns how many.</summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            int n = Math.Min(hits.Count, results.Length);
            hits.CopyTo(0, results, 0, n);
            return n;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Linecast(start, end, out _, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        /// <summary>
        /// A sphere swept along the ray: a hit per collider, at the first distance it touches it. One
        /// touching at the start comes back at distance 0 with a zero point, as in the engine.
        /// </summary>
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            float length = direction.magnitude;
            if (length < 1e-12f) return hits.ToArray();
            var d = direction / length;
            foreach (var c in Candidates(layerMask, queryTriggerInteraction))
            {
                var b = c.worldBounds;
                if (!Geometry.Slab(origin, d, b.min - Vector3.one * radius, b.max + Vector3.one * radius, out float near, out float far, out _) || near > maxDistance || far < 0) continue;
                // Marches along the ray by the gap to the collider, which can never overshoot it.
                float t = Math.Max(0, near);
                for (int i = 0; i < 200 && t <= maxDistance; i++)
                {
                    var at = origin + d * t;
                    var q = c.Project(at);
                    float gap = (at - q).magnitude - radius;
                    if (gap < 1e-4f)
                    {
                        hits.Add(t <= 0 ? Hit(c, Vector3.zero, -d, 0) : Hit(c, q, (at - q).normalized, t));
                        break;
                    }
                    t += gap;
                }
            }
            return hits.OrderBy(h => h.distance).ToArray();
        }

        /// <summary>The colliders a convex probe touches.</summary>
        static List<Collider> Overlap(Func<Vector3, Vector3> probe, Vector3 start, Bounds around, int layerMask, QueryTriggerInteraction q) =>
            Candidates(layerMask, q, around).Where(c => c.Overlaps(probe, start, around)).ToList();

        static Func<Vector3, Vector3> Ball(Vector3 a, Vector3 b, float radius) => p =>
        {
            var on = Geometry.OnSegment(p, a, b);
            var v = p - on;
            return v.magnitude <= radius ? p : on + v.normalized * radius;
        };

        static Bounds Around(Vector3 a, Vector3 b, Vector3 reach) => Geometry.Box(Vector3.Min(a, b) - reach, Vector3.Max(a, b) + reach);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(Ball(position, position, radius), position, Around(position, position, Vector3.one * radius), layerMask, queryTriggerInteraction).ToArray();

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var found = OverlapSphere(position, radius, layerMask, queryTriggerInteraction);
            int n = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, n);
            return n;
        }

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(Ball(point0, point1, radius), (point0 + point1) * 0.5f, Around(point0, point1, Vector3.one * radius), layerMask, queryTriggerInteraction).ToArray();

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 x = orientation * Vector3.right, y = orientation * Vector3.up, z = orientation * Vector3.forward;
            Vector3 Probe(Vector3 p)
            {
                var v = p - center;
                return center + x * Mathf.Clamp(Vector3.Dot(v, x), -halfExtents.x, halfExtents.x)
                    + y * Mathf.Clamp(Vector3.Dot(v, y), -halfExtents.y, halfExtents.y) + z * Mathf.Clamp(Vector3.Dot(v, z), -halfExtents.z, halfExtents.z);
            }
            var reach = new Vector3(
                Math.Abs(x.x) * halfExtents.x + Math.Abs(y.x) * halfExtents.y + Math.Abs(z.x) * halfExtents.z,
                Math.Abs(x.y) * halfExtents.x + Math.Abs(y.y) * halfExtents.y + Math.Abs(z.y) * halfExtents.z,
                Math.Abs(x.z) * halfExtents.x + Math.Abs(y.z) * halfExtents.y + Math.Abs(z.z) * halfExtents.z);
            return Overlap(Probe, center, Around(center, center, reach), layerMask, queryTriggerInteraction).ToArray();
        }
    }

    public struct QueryParameters
    {
        public int layerMask;
        public bool hitMultipleFaces;
        public QueryTriggerInteraction hitTriggers;
        public bool hitBackfaces;

        public QueryParameters(int layerMask = Physics.DefaultRaycastLayers, bool hitMultipleFaces = false,
            QueryTriggerInteraction hitTriggers = QueryTriggerInteraction.UseGlobal, bool hitBackfaces = false)
        {
            this.layerMask = layerMask;
            this.hitMultipleFaces = hitMultipleFaces;
            this.hitTriggers = hitTriggers;
            this.hitBackfaces = hitBackfaces;
        }
    }

    /// <summary>One ray of a batch; the batch is cast when its job handle is completed.</summary>
    public struct RaycastCommand
    {
        public Vector3 from;
        public Vector3 direction;
        public float distance;
        public QueryParameters queryParameters;

        public RaycastCommand(Vector3 from, Vector3 direction, QueryParameters queryParameters, float distance = float.MaxValue)
        {
            this.from = from;
            this.direction = direction;
            this.queryParameters = queryParameters;
            this.distance = distance;
        }

        /// <summary>Results hold maxHits slots per command, nearest first; unused slots keep a null collider.</summary>
        public static JobHandle ScheduleBatch(NativeArray<RaycastCommand> commands, NativeArray<RaycastHit> results, int minCommandsPerJob,
            int maxHits, JobHandle dependsOn = default)
        {
            // minCommandsPerJob is ignored here: every command runs in one pass when the handle
            // completes. Unity instead splits the batch into jobs of at least that many commands.
            // The results are the same either way.
            if (maxHits < 1 || results.Length < commands.Length * maxHits)
                throw new ArgumentException("The results array must hold maxHits hits for each command.");
            return new JobHandle(() =>
            {
                dependsOn.Complete();
                for (int i = 0; i < commands.Length; i++)
                {
                    var c = commands[i];
                    // queryParameters.hitMultipleFaces is never read, so each collider gives at
                    // most one hit. In Unity, setting it can report several hits against the same
                    // mesh collider.
                    var hits = Physics.Cast(Physics.Candidates(c.queryParameters.layerMask, c.queryParameters.hitTriggers), c.from, c.direction,
                        c.distance, c.queryParameters.hitBackfaces);
                    for (int k = 0; k < maxHits; k++) results[i * maxHits + k] = k < hits.Count ? hits[k] : default;
                }
            });
        }
    }
}
