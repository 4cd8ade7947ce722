using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BestiaryRedux.Enemies.Leviathan
{
    /// <summary>
    /// The jaws' closed and open poses. Closed is the bind pose of the jaw-riding bones; open is the
    /// widest pose the animator's clips reach, or a fixed hinge when the clips don't open the jaws
    /// wider than at rest.
    /// </summary>
    internal sealed class LeviathanMouth
    {
        internal const float FixedAngle = 40f;
        private const int Samples = 24;

        /// <summary>How far the jaw-riding bones reach from the mouth's axis, closed and open.</summary>
        internal float ClosedSpread, OpenSpread;

        /// <summary>Each jaw-riding bone's closed and open pose, by bone index.</summary>
        internal readonly Dictionary<int, (Matrix4x4 closed, Matrix4x4 open)> Pose =
            new Dictionary<int, (Matrix4x4 closed, Matrix4x4 open)>();

        /// <summary>Where the open pose came from: the animator, at which moment of which clip, or the
        /// hinge.</summary>
        internal string How = "";

        internal static LeviathanMouth? For(LeviathanRig rig, Matrix4x4[] binds, Transform[] bones,
            GameObject? animated, AnimationClip[]? clips)
        {
            var riders = rig.Riders().Select(r => r.bone).ToArray();
            // Bones and bind matrices are matched by index, so differing lengths give no mouth at
            // all.
            if (riders.Length == 0 || bones.Length != binds.Length) return null;

            var head = rig.Spine[rig.Spine.Length - 1];
            var m = new LeviathanMouth();
            // The inverse of a bind matrix is that bone's rest pose in mesh space, which is used
            // as the closed pose.
            var closed = riders.ToDictionary(i => i, i => binds[i].inverse);
            m.ClosedSpread = m.Spread(rig, closed);

            var how = "";
            Dictionary<int, Matrix4x4>? animatorPose = null;
            if (animated != null && clips is { Length: > 0 })
            {
                // Restored afterwards, so sampling leaves no pose behind on the skeleton.
                var rest = bones.Select(b => (b.localPosition, b.localRotation, b.localScale)).ToArray();
                try
                {
                    var headToMesh = binds[head].inverse;
                    // Starting from the closed spread means a clip pose is only kept when it opens
                    // wider than rest.
                    var widest = m.ClosedSpread;
                    foreach (var clip in clips.Where(c => c != null).Distinct())
                    {
                        for (var k = 0; k <= Samples; k++)
                        {
                            // Samples+1 moments evenly from start to end inclusive; with 24, a 2 s
                            // clip is sampled every 0.0833 s.
                            var time = clip.length * k / Samples;
                            clip.SampleAnimation(animated, time);

                            // Each bone's pose taken into the head's frame, then through the head's
                            // bind inverse into mesh space.
                            var toHead = bones[head].worldToLocalMatrix;
                            var pose = riders.ToDictionary(i => i,
                                i => headToMesh * toHead * bones[i].localToWorldMatrix);
                            var spread = m.Spread(rig, pose);
                            if (spread > widest)
                            {
                                widest = spread;
                                animatorPose = pose;
                                how = $"its animator's clip \"{clip.name}\" at {time:0.00} s";
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    how = $"its clips couldn't be sampled ({e.GetType().Name})";
                    animatorPose = null;
                }
                finally
                {
                    // In finally so the rest pose comes back even when sampling throws.
                    for (var i = 0; i < bones.Length; i++)
                    {
                        (bones[i].localPosition, bones[i].localRotation, bones[i].localScale) = rest[i];
                    }
                }
            }

            // Floored at 0.001 so a zero closed spread still needs a small opening above zero;
            // with a closed spread of 2, a clip must reach 2.2.
            var closedSpread = Mathf.Max(0.001f, m.ClosedSpread);
            if (animatorPose != null && m.Spread(rig, animatorPose) < m.ClosedSpread + 0.1f * closedSpread)
            {
                // A clip has to open the jaws at least a tenth wider than at rest to count.
                animatorPose = null;
                how = "its clips don't open the jaws wider than at rest";
            }

            m.How = animatorPose == null
                ? $"a fixed {FixedAngle:0}° hinge ({(how.Length > 0 ? how : (animated == null ? "no animator" : "no clips"))})"
                : how;

            // Without a usable clip pose, each rider's closed pose is rotated by the fixed hinge.
            var open = animatorPose ?? Hinged(rig, bones, riders, closed);
            m.OpenSpread = m.Spread(rig, open);
            foreach (var i in riders) m.Pose[i] = (closed[i], open[i]);
            return m;
        }

        /// <summary>Every jaw-riding bone's closed pose, turned FixedAngle about the line across the mouth
        /// through its topmost jaw-riding ancestor.</summary>
        private static Dictionary<int, Matrix4x4> Hinged(LeviathanRig rig, Transform[] bones, int[] riders,
            Dictionary<int, Matrix4x4> closed)
        {
            var pose = new Dictionary<int, Matrix4x4>();
            var up = Quaternion.Inverse(rig.MeshToBody) * Vector3.up;
            foreach (var root in riders)
            {
                var i = root;
                // Walks up while the parent is also a rider, so all bones under one jaw turn about
                // the same hinge point.
                while (bones[i].parent != null)
                {
                    var p = Array.IndexOf(bones, bones[i].parent);
                    if (p < 0 || !riders.Contains(p)) break;
                    i = p;
                }

                // Across: perpendicular to the axis and to the way from the axis to the hinge.
                var position = (Vector3)closed[i].GetColumn(3);
                var u = position - rig.Centre - rig.Axis * Vector3.Dot(position - rig.Centre, rig.Axis);
                // A hinge on the axis has no outward direction, so the body's up in mesh space is
                // used instead to keep the cross product non-zero.
                if (u.sqrMagnitude < 1e-6f) u = up;
                var across = Vector3.Cross(rig.Axis, u.normalized).normalized;

                // Moves the hinge to the origin, rotates, then moves back, so the rotation pivots
                // on the hinge rather than the mesh origin.
                var rotate = Matrix4x4.Translate(position) *
                             Matrix4x4.Rotate(Quaternion.AngleAxis(FixedAngle, across)) *
                             Matrix4x4.Translate(-position);
                pose[root] = rotate * closed[root];
            }

            return pose;
        }

        /// <summary>The widest distance from the mouth's axis, over each pose's origin and the point one
        /// unit along its Y.</summary>
        private float Spread(LeviathanRig rig, Dictionary<int, Matrix4x4> pose)
        {
            var w = 0f;
            foreach (var m in pose.Values)
            {
                var origin = (Vector3)m.GetColumn(3);
                // Measuring a point one unit along Y as well catches a bone that turns in place
                // without its origin moving.
                foreach (var p in new[] { origin, m.MultiplyPoint3x4(Vector3.up) })
                {
                    var d = p - rig.Centre;
                    // Only the part of the offset perpendicular to the axis counts, so sliding
                    // along the axis adds no spread.
                    w = Mathf.Max(w, (d - rig.Axis * Vector3.Dot(d, rig.Axis)).magnitude);
                }
            }

            return w;
        }
    }
}
