// Stand-in for the Unity engine's navigation (UnityEngine.AI): no nav mesh is baked here, so the
// walkable surfaces are the tops of the scene's fixed solid colliders: a surface a downward ray
// reaches whose normal is steeper up than 0.7, with nothing solid just above it and not carved out
// by a carving NavMeshObstacle. Paths are straight walks along that ground.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete = 0, PathPartial = 1, PathInvalid = 2 }

    public enum NavMeshObstacleShape { Capsule = 0, Box = 1 }

    public struct NavMeshHit
    {
        public Vector3 position;
        public Vector3 normal;
        public float distance;
        public bool hit;
    }

    public sealed class NavMeshPath
    {
        internal Vector3[] points = new Vector3[0];

        public Vector3[] corners => (Vector3[])points.Clone();
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        const float Walkable = 0.7f, Climb = 0.6f, Step = 0.25f, Knee = 0.5f, OnMesh = 1f;

        /// <summary>The fixed solid colliders near a place: no triggers, nothing on a body.</summary>
        static List<Collider> Ground(Bounds around) =>
            Physics.Candidates(Physics.AllLayers, QueryTriggerInteraction.Ignore, around).Where(c => c.attachedRigidbody == null).ToList();

        static Bounds Around(Vector3 a, Vector3 b, float reach) => Geometry.Box(Vector3.Min(a, b) - Vector3.one * reach, Vector3.Max(a, b) + Vector3.one * reach);

        /// <summary>The walkable points straight under top, down to length below it.</summary>
        static IEnumerable<RaycastHit> Column(List<Collider> ground, Vector3 top, float length)
        {
            foreach (var h in Physics.Cast(ground, top, Vector3.down, length, false))
            {
                var above = h.point + Vector3.up * 0.05f;
                if (h.normal.y > Walkable && !ground.Any(c => (c.Project(above) - above).sqrMagnitude < 1e-8f) && !NavMeshObstacle.Carved(h.point))
                    yield return h;
            }
        }

        /// <summary>The nearest walkable point within maxDistance: columns down through the sphere, at its middle and on three rings.</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            if (!(maxDistance > 0)) return false;
            var ground = Ground(Around(sourcePosition, sourcePosition, maxDistance));
            for (int ring = 0; ring <= 3; ring++)
                for (int spoke = 0; spoke < (ring == 0 ? 1 : 8); spoke++)
                {
                    float r = maxDistance * 0.3f * ring, angle = spoke * Mathf.PI / 4f;
                    float half = Mathf.Sqrt(Mathf.Max(0, maxDistance * maxDistance - r * r));
                    var top = sourcePosition + new Vector3(Mathf.Cos(angle) * r, half + 0.01f, Mathf.Sin(angle) * r);
                    foreach (var h in Column(ground, top, 2 * half + 0.02f))
                    {
                        float d = (h.point - sourcePosition).magnitude;
                        if (d <= maxDistance && (!hit.hit || d < hit.distance))
                            hit = new NavMeshHit { position = h.point, normal = h.normal, distance = d, hit = true };
                    }
                }
            return hit.hit;
        }

        /// <summary>
        /// Walks from a nav mesh point straight toward another across the ground, a step at a time,
        /// while there is walkable ground within a climb of the last step and nothing solid at knee
        /// height between them; reached is where it stops.
        /// </summary>
        internal static bool Walk(Vector3 from, Vector3 to, out Vector3 reached)
        {
            var ground = Ground(Around(from, to, 2f));
            reached = from;
            var flat = new Vector3(to.x - from.x, 0, to.z - from.z);
            int steps = Mathf.CeilToInt(flat.magnitude / Step);
            for (int i = 1; i <= steps; i++)
            {
                var want = from + flat * ((float)i / steps);
                var at = reached;
                var under = Column(ground, new Vector3(want.x, at.y + Climb, want.z), 2 * Climb).OrderBy(h => Mathf.Abs(h.point.y - at.y)).ToList();
                if (under.Count == 0) return false;
                var next = under[0].point;
                if (Physics.Cast(ground, at + Vector3.up * Knee, next - at, (next - at).magnitude, false).Count > 0) return false;
                reached = next;
            }
            return Mathf.Abs(reached.y - to.y) < Climb;
        }

        /// <summary>
        /// A straight path: false (invalid) when the start isn't on the nav mesh; complete when the
        /// walk reaches the target's nav mesh point, else partial up to where it stopped.
        /// </summary>
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.points = new Vector3[0];
            path.status = NavMeshPathStatus.PathInvalid;
            if (!SamplePosition(sourcePosition, out var start, OnMesh, areaMask)) return false;
            bool endOnMesh = SamplePosition(targetPosition, out var end, OnMesh, areaMask);
            bool arrived = Walk(start.position, endOnMesh ? end.position : targetPosition, out var reached) && endOnMesh;
            path.points = new[] { start.position, arrived ? end.position : reached };
            path.status = arrived ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathPartial;
            return true;
        }
    }

    public partial class NavMeshAgent : Behaviour
    {
        const float Reach = 1f;

        public bool isOnNavMesh => isActiveAndEnabled && NavMesh.SamplePosition(transform.position, out _, Reach, NavMesh.AllAreas);

        /// <summary>Puts the agent on the nav mesh point nearest the position; false when there is none near it.</summary>
        public bool Warp(Vector3 newPosition)
        {
            if (!NavMesh.SamplePosition(newPosition, out var hit, Reach, NavMesh.AllAreas)) return false;
            transform.position = hit.position;
            return true;
        }

        /// <summary>Moves the agent by the offset along the ground, stopping where the way is blocked.</summary>
        public void Move(Vector3 offset)
        {
            if (!isActiveAndEnabled || !NavMesh.SamplePosition(transform.position, out var on, Reach, NavMesh.AllAreas)) return;
            NavMesh.Walk(on.position, on.position + offset, out var reached);
            transform.position = reached;
        }
    }

    /// <summary>An obstacle; a carving one cuts its box (in its own frame, from center and size) out of the nav mesh.</summary>
    public partial class NavMeshObstacle : Behaviour
    {
        static readonly List<NavMeshObstacle> all = new();

        public NavMeshObstacleShape shape;
        public Vector3 center;
        public Vector3 size = Vector3.one;
        public bool carving;
        public bool carveOnlyStationary = true;

        public NavMeshObstacle() => all.Add(this);

        internal override void ResetClone()
        {
            base.ResetClone();
            all.Add(this);
        }

        internal static bool Carved(Vector3 p)
        {
            all.RemoveAll(o => o.destroyed);
            foreach (var o in all)
            {
                if (!o.carving || !o.isActiveAndEnabled || o.transform.root.gameObject.asset) continue;
                var local = o.transform.InverseTransformPoint(p) - o.center;
                var e = o.size * 0.5f;
                if (Mathf.Abs(local.x) <= e.x && Mathf.Abs(local.z) <= e.z && local.y >= -e.y - 0.3f && local.y <= e.y + 0.3f) return true;
            }
            return false;
        }
    }
}
