using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BestiaryRedux.Enemies.Leviathan;

/// <summary>
/// The snake body plan: the game's own model, or one read out of a replacement model's bones, split
/// into a head, middle pieces and a tail.
/// </summary>
internal sealed class LeviathanRig
{
    internal int[] Spine = [];
    internal int[] FollowsSpine = [];

    internal float[] Middle = [];

    internal float HeadFront, TailBack, HeadBack, MiddleBack, MiddleFront, TailFront, Overlap;
    internal float MiddleSquash = 1f, TailSquash = 1f;

    internal string Bending = "at its own bones";
    internal bool ExactLength;
    internal string Carries = "its own mesh";
    internal string CutsMatched = "";
    internal Vector3 Axis = Vector3.forward;
    internal Vector3 Centre;
    internal Quaternion MeshToBody = Quaternion.identity;
    internal Mesh Mesh;
    internal Matrix4x4[] Binds;
    internal int[] RiderOf;
    internal LeviathanProfile Profile;

    internal int Bones => FollowsSpine.Length;

    internal const int MinSpine = 4;

    internal float Scale;
    internal bool Vanilla;
    internal string Name = "vanilla";

    /// <summary>Pairs each piece that is not on the spine with the bone it rides on.</summary>
    internal IEnumerable<(int piece, int bone)> Riders()
    {
        if (RiderOf != null)
        {
            for (var k = 0; k < RiderOf.Length; k++)
            {
                // With RiderOf set, extra pieces are numbered after the spine pieces.
                yield return (Spine.Length + k, RiderOf[k]);
            }

            yield break;
        }

        for (var b = 0; b < Bones; b++)
        {
            if (Array.IndexOf(Spine, b) < 0)
            {
                yield return (b, b);
            }
        }
    }

    /// <summary>The body plan of the game's own model.</summary>
    internal static LeviathanRig ForVanilla(float scale) => new()
    {
        Spine = [0, 1, 2, 3],
        FollowsSpine = [0, 1, 2, 3],
        Middle = [-2.15f, 0.75f, 3.35f, 6.2f],
        HeadFront = 7.6f, TailBack = -3.8f,
        HeadBack = 2f, MiddleBack = -0.5f, MiddleFront = 4.75f, TailFront = 2f, Overlap = 1f,
        Scale = scale, Vanilla = true
    };

    /// <summary>The game's own mesh, by its measurements rather than by whatever it is named.</summary>
    private static readonly Vector3 VanillaCentre = new(0f, 0f, 1.92f), VanillaExtents = new(1.15f, 1.13f, 5.71f);

    internal static bool IsVanillaModel(SkinnedMeshRenderer r)
    {
        if (r == null || r.sharedMesh == null || r.bones == null || r.bones.Length != 4)
        {
            return false;
        }

        var bounds = r.sharedMesh.bounds;
        // Recognised by mesh bounds within 0.15 of the known centre and extents.
        return (bounds.center - VanillaCentre).magnitude < 0.15f && (bounds.extents - VanillaExtents).magnitude < 0.15f;
    }

    /// <summary>
    /// Reads a replacement body out of the mesh it carries. Returns null, with the reason, when the model
    /// has no usable chain of at least <see cref="MinSpine"/> bones.
    /// </summary>
    internal static LeviathanRig ForVariant(string name, SkinnedMeshRenderer source, SkinnedMeshRenderer restPose, Transform? headHint, out string why)
    {
        var mesh = source.sharedMesh;
        var bones = source.bones ?? [];
        if (mesh == null)
        {
            why = "its renderer has no mesh";
            return null;
        }

        if (bones.Length == 0 || bones.Any(b => b == null))
        {
            why = $"its renderer's bones are missing ({bones.Count(b => b == null)} of {bones.Length})";
            return null;
        }

        Matrix4x4[] binds = null;
        // Bind poses that can't be read are treated like missing ones.
        try
        {
            binds = mesh.bindposes;
        }
        catch (Exception)
        {
            binds = null;
        }

        if (binds == null || binds.Length != bones.Length)
        {
            // Rebuilt from the rest pose's bones.
            UnityEngine.SkinnedMeshRenderer? basis = restPose != null && restPose.bones != null && restPose.bones.Length == bones.Length && restPose.bones.All(b => b != null) ? restPose : null;
            if (basis == null)
            {
                why = "its mesh's bind poses can't be read and there's no rest pose to take them from";
                return null;
            }

            binds = new Matrix4x4[bones.Length];
            for (var i = 0; i < bones.Length; i++)
            {
                // The bind pose is the bone's inverse world matrix relative to the renderer, taken
                // at rest.
                binds[i] = basis.bones[i].worldToLocalMatrix * basis.transform.localToWorldMatrix;
            }
        }

        var index = new Dictionary<Transform, int>();
        for (var i = 0; i < bones.Length; i++)
        {
            index[bones[i]] = i;
        }

        // parents[i] is -1 for a bone whose parent isn't one of the renderer's own.
        var parents = bones.Select(b => b.parent != null && index.TryGetValue(b.parent, out var i) ? i : -1).ToArray();

        var spine = LongestChain(parents);
        if (spine.Length < MinSpine)
        {
            why = $"its longest row of bones is {spine.Length} long ({MinSpine} needed)";
            return null;
        }

        var first = spine[0];
        var last = spine[^1];
        bool reversed;
        if (headHint == null)
        {
            why = "it has no voice source to tell its head from its tail";
            return null;
        }

        // A voice source under the last bone means the chain already runs tail to head.
        if (headHint.IsChildOf(bones[last]))
        {
            reversed = false;
        }
        else if (headHint.IsChildOf(bones[first]) && !headHint.IsChildOf(bones[spine[1]]))
        {
            reversed = true;
        }
        else
        {
            // Otherwise the end nearer the voice source is the head.
            reversed = (headHint.position - bones[first].position).sqrMagnitude < (headHint.position - bones[last].position).sqrMagnitude;
        }

        var ordered = reversed ? Enumerable.Reverse(spine).ToArray() : spine;
        // The bind pose's inverse holds the bone's position in mesh space in its last column.
        var along = ordered.Select(i => (Vector3)binds[i].inverse.GetColumn(3)).ToArray();
        var axis = along[^1] - along[0];
        if (axis.sqrMagnitude < 1e-6f)
        {
            why = "its spine bones are all in one place";
            return null;
        }

        axis.Normalize();
        var alongAxis = along.Select(p => Vector3.Dot(p, axis)).ToArray();
        for (var i = 1; i < alongAxis.Length; i++)
        {
            // Each bone must lie at least 1e-4 further along the axis than the one before.
            if (alongAxis[i] <= alongAxis[i - 1] + 1e-4f)
            {
                why = "its spine bones don't run one after another";
                return null;
            }
        }

        var centre = Vector3.zero;
        for (var i = 0; i < along.Length; i++)
        {
            // Only the part of each position off the axis is added, so the centre is the axis'
            // mean offset.
            centre += along[i] - (axis * alongAxis[i]);
        }

        centre /= along.Length;

        // The mesh's own ends, on the axis.
        var bounds = mesh.bounds;
        var lo = float.MaxValue;
        var hi = float.MinValue;
        for (var i = 0; i < 8; i++)
        {
            // The i bits pick the sign on each axis, covering all eight corners of the bounds.
            var corner = bounds.center + Vector3.Scale(bounds.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
            var cornerAlong = Vector3.Dot(corner, axis);
            lo = Mathf.Min(lo, cornerAlong);
            hi = Mathf.Max(hi, cornerAlong);
        }

        // Where each piece begins and ends: the bones, with the ends stretched out to the mesh's own ends.
        var lastPiece = ordered.Length - 1;
        var edges = new float[ordered.Length + 1];
        // The end edges stretch to the mesh's ends but never fall inside the first or last bone.
        edges[0] = Mathf.Min(lo, alongAxis[0]);
        edges[lastPiece + 1] = Mathf.Max(hi, alongAxis[lastPiece]);
        for (var i = 1; i <= lastPiece; i++)
        {
            edges[i] = reversed ? alongAxis[i - 1] : alongAxis[i];
        }

        var middles = lastPiece - 1;
        var head = edges[lastPiece + 1] - edges[lastPiece];
        var tail = edges[1] - edges[0];
        if (head < 1e-3f || tail < 1e-3f)
        {
            why = "its model ends at its first or last bone";
            return null;
        }

        // Which spine bone drives each bone: the nearest spine bone above it, or else the nearest by position.
        var follows = new int[bones.Length];
        for (var i = 0; i < bones.Length; i++)
        {
            var run = Array.IndexOf(ordered, i);
            var ancestor = i;
            // Climbs the parents until it reaches a spine bone or a root.
            while (run < 0 && ancestor >= 0)
            {
                run = Array.IndexOf(ordered, ancestor);
                ancestor = parents[ancestor];
            }

            if (run < 0)
            {
                var here = (Vector3)binds[i].inverse.GetColumn(3);
                // A bone with no spine bone above it follows the spine bone nearest at bind time.
                run = Enumerable.Range(0, ordered.Length).OrderBy(k => (along[k] - here).sqrMagnitude).First();
            }

            follows[i] = run;
        }

        var pose = restPose != null && restPose.bones != null && restPose.bones.Length == bones.Length && restPose.bones.All(x => x != null) ? restPose : source;
        var headBone = ordered[^1];
        var frame = pose.bones[headBone].localToWorldMatrix * binds[headBone];
        // The model's up, taken into mesh space at the head bone and flattened off the axis.
        var meshUp = frame.inverse.MultiplyVector(pose.transform.root.up);
        meshUp -= axis * Vector3.Dot(meshUp, axis);
        if (meshUp.sqrMagnitude < 1e-6f)
        {
            // Where up runs along the axis, any direction off it is picked instead.
            meshUp = Vector3.Cross(axis, Mathf.Abs(axis.y) < 0.9f ? Vector3.up : Vector3.right);
            meshUp = Vector3.Cross(meshUp, axis);
        }

        var orientation = Quaternion.LookRotation(axis, meshUp.normalized);

        var s = (bones[headBone].localToWorldMatrix * binds[headBone]).lossyScale.x;
        if (!(s > 1e-5f) || float.IsInfinity(s))
        {
            why = $"its model's scale can't be read ({s})";
            return null;
        }

        // n picks the middle of the spine so MiddleBack and MiddleFront hold two pieces between
        // them.
        var n = middles / 2;
        why = "";
        return new LeviathanRig
        {
            Spine = ordered,
            FollowsSpine = follows,
            Middle = Enumerable.Range(0, ordered.Length).Select(k => (edges[k] + edges[k + 1]) * 0.5f).ToArray(),
            HeadFront = edges[lastPiece + 1],
            TailBack = edges[0],
            HeadBack = edges[lastPiece - 1],
            TailFront = edges[2],
            MiddleBack = edges[n],
            MiddleFront = edges[n + 2],
            Overlap = 0.385f * (edges[lastPiece] - edges[1]) / Mathf.Max(1, middles),
            ExactLength = true,
            Axis = axis, Centre = centre, MeshToBody = Quaternion.Inverse(orientation), Scale = s, Name = name
        };
    }

    /// <summary>The longest chain of bones running down from a root, each bone followed by its deepest child.</summary>
    private static int[] LongestChain(int[] parent)
    {
        var n = parent.Length;
        var depth = new int[n];
        var next = new int[n];

        int Depth(int i)
        {
            // Depth 0 means not yet worked out; every computed depth is at least 1.
            if (depth[i] > 0)
            {
                return depth[i];
            }

            var below = 0;
            for (var k = 0; k < n; k++)
            {
                if (parent[k] != i)
                {
                    continue;
                }

                var d = Depth(k);
                if (d > below)
                {
                    below = d;
                    next[i] = k;
                }
            }

            // One for the bone itself plus its deepest child chain.
            return depth[i] = below + 1;
        }

        for (var i = 0; i < n; i++)
        {
            next[i] = -1;
        }

        var top = -1;
        var deepest = 0;
        for (var i = 0; i < n; i++)
        {
            if (parent[i] >= 0)
            {
                continue;
            }

            var d = Depth(i);
            // Ties keep the first root found.
            if (d > deepest)
            {
                deepest = d;
                top = i;
            }
        }

        var chain = new List<int>();
        var at = top;
        while (at >= 0)
        {
            chain.Add(at);
            at = next[at];
        }

        return chain.ToArray();
    }

    /// <summary>How long the body is for a given number of middle pieces.</summary>
    internal float LengthWith(int middles) =>
        HeadFront
        - (((HeadBack - (middles * MiddleStep)) + Overlap - (TailFront * TailSquash)) + (TailBack * TailSquash));

    /// <summary>
    /// Each extra middle piece adds its squashed length less the overlap.
    /// </summary>
    internal float MiddleStep => ((MiddleFront - MiddleBack) * MiddleSquash) - Overlap;

    /// <summary>Which middle points lie between the given back and front.</summary>
    internal bool[] Showing(float back, float front) =>
        Middle.Select(m => m >= back - 0.001f && m <= front + 0.001f).ToArray();

    /// <summary>
    /// The same body with its middle pieces squashed, never so short that a piece is no longer than its
    /// overlap.
    /// </summary>
    internal LeviathanRig WithShortPieces(float squash)
    {
        var rig = (LeviathanRig)MemberwiseClone();
        // The lower bound keeps a squashed piece at least 0.01 longer than the overlap, plus a
        // margin of 0.05.
        rig.MiddleSquash = Mathf.Max(squash, (Overlap + 0.01f) / Mathf.Max(0.001f, MiddleFront - MiddleBack) + 0.05f);
        rig.Bending = $"at its own bones, middle pieces {rig.MiddleSquash:0.##} × as long";
        return rig;
    }

    internal LeviathanRig Copy() => (LeviathanRig)MemberwiseClone();

    /// <summary>
    /// Moves the cuts between the head, the middle pieces and the tail to where the profiles on either
    /// side of each overlap match best, and returns the mismatch before and after.
    /// </summary>
    internal (float before, float after) MatchCuts()
    {
        if (Profile == null)
        {
            return (0, 0);
        }

        const int columns = 4;
        var p = Profile;
        var overlap = Overlap;
        float grid;
        // How far apart the two profiles are across the overlap at the given cuts.
        float Apart(float back, float front)
        {
            var v = 0f;
            for (var i = 0; i <= columns; i++)
            {
                // Five samples across the overlap, from its start to its end.
                var x = overlap * i / columns;
                var (ab, aw) = p.At(back + x);
                var (fb, fw) = p.At(front - overlap + x);
                // The worst sample counts, not the average.
                v = Mathf.Max(v, (ab - fb).magnitude + (aw - fw).magnitude);
            }

            return v;
        }

        // A small cost per grid step keeps cuts near where they started when fits are close.
        float Moved(int cx) => Mathf.Abs(cx) * grid * 0.01f;

        var gap = Mathf.Max(Apart(MiddleBack, MiddleFront), Mathf.Max(Apart(HeadBack, MiddleFront), Apart(MiddleBack, TailFront)));

        var quarterSpan = 0.25f * (MiddleFront - MiddleBack);

        // One step is a sixteenth of a quarter of the middle span, so ±16 steps move a cut by up
        // to a quarter of it.
        grid = quarterSpan / 4f / 4f;
        // The middle pair first, with the ends left where they are.
        var at = (back: MiddleBack, front: MiddleFront);
        var betterPair = float.MaxValue;
        for (var x = -16; x <= 16; x++)
        {
            for (var y = -16; y <= 16; y++)
            {
                var from = MiddleBack + (x * grid);
                var to = MiddleFront + (y * grid);
                // Both overlaps must still fit in the middle span.
                if (to - from < 2f * overlap)
                {
                    continue;
                }

                var penalised = Apart(from, to) + Moved(x) + Moved(y);
                if (penalised < betterPair)
                {
                    betterPair = penalised;
                    at = (from, to);
                }
            }
        }

        // Then the head's back against the new middle front, and the tail's front against the new middle back.
        var headBack = HeadBack;
        var headLo = float.MaxValue;
        for (var x = -16; x <= 16; x++)
        {
            var c = HeadBack + (x * grid);
            // A cut must stay more than an overlap inside the body's ends.
            if (c <= TailBack + overlap || c >= HeadFront - overlap)
            {
                continue;
            }

            var t = Apart(c, at.front) + Moved(x);
            if (t < headLo)
            {
                headLo = t;
                headBack = c;
            }
        }

        var tailFront = TailFront;
        var tailLo = float.MaxValue;
        for (var y = -16; y <= 16; y++)
        {
            var c = TailFront + (y * grid);
            if (c <= TailBack + overlap || c >= HeadFront - overlap)
            {
                continue;
            }

            var t = Apart(at.back, c) + Moved(y);
            if (t < tailLo)
            {
                tailLo = t;
                tailFront = c;
            }
        }

        MiddleBack = at.back;
        MiddleFront = at.front;
        HeadBack = headBack;
        TailFront = tailFront;
        // The first value is the worst mismatch before the move, the second after it.
        return (gap, Mathf.Max(Apart(MiddleBack, MiddleFront), Mathf.Max(Apart(HeadBack, MiddleFront), Apart(MiddleBack, TailFront))));
    }
}
