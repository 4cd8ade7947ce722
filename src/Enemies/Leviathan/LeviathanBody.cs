/*
 * Builds a long worm body from several skinned copies of one worm mesh (a head, some middle pieces
 * and a tail), each with its own bone hierarchy, and poses those copies along a path that the
 * caller supplies. ForWorm picks the route. A variant model's rig is used if the host names one;
 * otherwise the 4-bone vanilla mesh is used. When the mesh data can be read, it is rebuilt into a
 * smoothed rig. Otherwise the body bends at the mesh's own bones, and a SmoothJob may read the
 * mesh back from the GPU for a later rebuild. Make lays the pieces end to end with overlap,
 * MatchThickness evens the cross-section at each join, and Place, Joints and SetMouth then drive
 * the finished hierarchy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;
namespace BestiaryRedux.Enemies.Leviathan {
    internal sealed class LeviathanBody {
        /// <summary>
        /// Scale given to hidden joints so their part of the mesh shrinks to a point, and the lower
        /// bound for every span used as a divisor.
        /// </summary>
        private const float Collapsed = 0.001f;
        /// <summary>
        /// Spacing in metres of the rebuilt rig's bones; Smoothed divides it by the rig's scale to
        /// get mesh units, so a scale of 8 gives 0.5.
        /// </summary>
        internal const float SmoothStep = 4f;
        /// <summary>
        /// Passed to WithShortPieces when a variant has to bend at its own bones.
        /// </summary>
        internal const float ShortPieces = 0.5f;
        /// <summary>
        /// Vanilla world scale used only when no prefab renderer is found to read it from.
        /// </summary>
        internal const float VanillaMeshScale = 8.468f;
        private readonly LeviathanRig rig;
        private LeviathanMouth mouth;

        public GameObject Root { get; }
        public float Scale => rig.Scale;
        /// <summary>
        /// Build passes the rig's own scale here, and BuildVariant passes the vanilla worm's scale.
        /// </summary>
        public float ContactScale { get; }
        public int Middles { get; }
        /// <summary>
        /// Length in metres from the head's front to the tail's back end, set once by Make.
        /// </summary>
        public float Length { get; private set; }
        public string BindPoseSource { get; }
        public string Look => rig.Name;
        public string Bending => rig.Bending;
        public string Carries => rig.Carries;
        public int SpineBones => rig.Spine.Length;
        public bool HasMouth => mouth != null;
        public string MouthHow => mouth?.How ?? "no jaw bones";
        /// <summary>
        /// The last clamped value passed to SetMouth, which is kept even when there is no mouth to
        /// pose.
        /// </summary>
        public float MouthOpen { get; private set; }

        /// <summary>
        /// One piece of the body. A mesh height z sits at body coordinate z * Squash + Offset, and
        /// the body coordinate falls toward the tail. Back and Front bound the slice of mesh this
        /// piece shows. The arrays run per spine joint, except Bones, which runs per mesh bone. Fit
        /// and Shift reshape each joint's cross-section, and Shift is in units of thickness.
        /// </summary>
        private sealed class Copy {
            public float Offset, Back, Front;
            public SkinnedMeshRenderer Renderer;
            public Transform[] Frames = Array.Empty<Transform>();
            public Transform[] Parts = Array.Empty<Transform>();
            public Transform[] Bones = Array.Empty<Transform>();
            public bool[] Shown = Array.Empty<bool>();
            public Vector2[] Fit = Array.Empty<Vector2>();
            public Vector2[] Shift = Array.Empty<Vector2>();
            public float Squash = 1f;
        }

        /// <summary>
        /// Filled by Make in order (head, then the middles, then the tail); MatchThickness pairs
        /// neighbours by this order, and SetMouth poses only entry 0.
        /// </summary>
        private readonly List<Copy> copies = new List<Copy>();
        private LeviathanBody(GameObject root, LeviathanRig rig, float contactScale, int middles, string bindPoseSource) { this.Root = root; this.rig = rig; this.ContactScale = contactScale; this.Middles = middles; this.BindPoseSource = bindPoseSource; }

        /// <summary>
        /// Counts the extra middle pieces a length factor calls for, measured in head-to-tail spans
        /// of the unit-scale vanilla rig. Mathf.RoundToInt rounds halves to even: a factor of 2
        /// with a span of 10 and a step of 4 gives 2.5, which rounds to 2. A factor of 1 or less
        /// gives 0.
        /// </summary>
        internal static int VanillaMiddles(float lengthFactor) {
            LeviathanRig rig = LeviathanRig.ForVanilla(1f);
            return Mathf.Max(0, Mathf.RoundToInt((lengthFactor - 1f) * (rig.HeadFront - rig.TailBack) / rig.MiddleStep));
        }
        /// <summary>
        /// Length in metres of the vanilla body with those middles: the rig's length in mesh units
        /// times the vanilla scale.
        /// </summary>
        internal static float VanillaLength(float lengthFactor, float vanillaScale) { LeviathanRig rig = LeviathanRig.ForVanilla(vanillaScale); return rig.LengthWith(VanillaMiddles(lengthFactor)) * vanillaScale; }
        /// <summary>
        /// Returns one bind matrix per bone. The mesh's own bind poses are used when they can be
        /// read and their count matches. Otherwise each matrix is rebuilt from bone worldToLocal
        /// times renderer localToWorld, taken from the rest-pose renderer if its bone count
        /// matches, else from the source's current pose. bindSource names the choice for logs.
        /// </summary>
        private static Matrix4x4[] Binds(SkinnedMeshRenderer source, SkinnedMeshRenderer restPose, int count, out string bindSource) {
            Matrix4x4[] binds = null;
            bindSource = "mesh";
            try { binds = source.sharedMesh.bindposes; } catch (Exception exn) { LeviathanRuntime.Debug("Leviathan: the mesh's bind poses can't be read (" + exn.GetType().Name + "); taken from the rest pose"); }
            if (binds != null && binds.Length == count) return binds;
            SkinnedMeshRenderer rest = restPose != null && restPose.bones != null && restPose.bones.Length == count ? restPose : source;
            binds = new Matrix4x4[count];
            for (int i = 0; i < count; i++) binds[i] = rest.bones[i].worldToLocalMatrix * rest.transform.localToWorldMatrix;
            bindSource = rest != source ? "prefab's rest pose" : "worm's current pose";
            return binds;
        }

        /// <summary>
        /// Vanilla body; it needs a mesh with exactly 4 bones and returns null with a warning
        /// otherwise. A smoothed rig, when given, brings its own bind matrices and scale in place
        /// of the vanilla ones.
        /// </summary>
        internal static LeviathanBody Build(SkinnedMeshRenderer source, SkinnedMeshRenderer restPose, float lengthFactor, LeviathanRig smooth = null) {
            Mesh mesh = source.sharedMesh;
            if (mesh == null || source.bones == null || source.bones.Length != 4) { LeviathanRuntime.Warning($"Leviathan: the worm's renderer isn't the expected one (mesh {(mesh != null ? mesh.name : "none")}, {(source.bones?.Length ?? 0)} bones); no long body."); return null; }
            Matrix4x4[] binds = Binds(source, restPose, 4, out string bindSource);
            LeviathanRig rig = smooth ?? LeviathanRig.ForVanilla(source.transform.lossyScale.x);
            return Make(source, smooth?.Binds ?? binds, rig, rig.Scale, VanillaMiddles(lengthFactor), bindSource, null);
        }
        /// <summary>
        /// Sizes a variant to the vanilla body's length. exact is that length in the variant's mesh
        /// units, and extra is what its head and tail alone leave to be filled.
        /// </summary>
        internal static LeviathanBody BuildVariant(LeviathanRig rig, SkinnedMeshRenderer source, SkinnedMeshRenderer restPose, float lengthFactor, float vanillaScale) {
            Matrix4x4[] binds = rig.Binds ?? Binds(source, restPose, rig.Bones, out _);
            string bindSource = rig.Binds != null ? "rebuilt mesh" : "mesh";
            float exact = VanillaLength(lengthFactor, vanillaScale) / rig.Scale;
            float extra = exact - rig.LengthWith(0);
            int middles = Mathf.Max(0, Mathf.RoundToInt(extra / rig.MiddleStep));
            if (middles == 0 && extra > 0.5f * rig.MiddleStep) middles = 1;
            // With no middle piece, the tail is stretched to fill the gap: a tail span of 4 with 1
            // extra gives a squash of 1.25. The rig is copied first, so the caller's rig is never
            // changed.
            if (middles == 0 && extra > 0) { rig = rig.Copy(); rig.TailSquash = 1f + extra / Mathf.Max(Collapsed, rig.TailFront - rig.TailBack); }
            // Each middle is stretched so that its span, less the overlap, covers one step. With 9
            // extra over 3 middles the step is 3; an overlap of 0.5 and a span of 2.5 give a
            // squash of 1.4, and 2.5 × 1.4 − 0.5 = 3.
            if (middles > 0) { float step = extra / middles; float squash = (step + rig.Overlap) / Mathf.Max(Collapsed, rig.MiddleFront - rig.MiddleBack); rig = rig.Copy(); rig.MiddleSquash = squash; }
            LeviathanRuntime.Debug($"Leviathan: {rig.Name}'s body: {middles} middle pieces {rig.MiddleSquash:0.###} × as long, (tail {rig.TailSquash:0.###} ×) for {exact * rig.Scale:0.0} m (its head and tail {rig.LengthWith(0) * rig.Scale:0.0} m, overlap {rig.Overlap * rig.Scale:0.0} m, cuts {rig.HeadBack:0.##} / {rig.MiddleBack:0.##}-{rig.MiddleFront:0.##} / {rig.TailFront:0.##}){(rig.CutsMatched.Length > 0 ? "; " + rig.CutsMatched : "")}");

            return Make(source, binds, rig, vanillaScale, middles, bindSource, exact) ?? throw new InvalidOperationException("no body made");
        }

        /// <summary>
        /// Places the pieces in body coordinates: the head stays as modelled, with offset 0 and
        /// squash 1. Each next piece's front end reaches Overlap past the previous piece's back
        /// end. Any failure destroys the half-built root before rethrowing, so no stray GameObjects
        /// are left behind.
        /// </summary>
        private static LeviathanBody Make(SkinnedMeshRenderer source, Matrix4x4[] binds, LeviathanRig rig, float contactScale, int middles, string bindSource, float? exact) {
            GameObject rootObject = new GameObject("BestiaryRedux LeviathanBody");
            LeviathanBody body = new LeviathanBody(rootObject, rig, contactScale, middles, bindSource);
            Mesh mesh = rig.Mesh != null ? rig.Mesh : source.sharedMesh;
            try {
                body.copies.Add(body.MakeCopy(source, mesh, binds, "Head", 0f, 1f, rig.HeadBack, rig.HeadFront));
                float back = rig.HeadBack;
                float squash = rig.MiddleSquash;
                for (int i = 0; i < middles; i++) {
                    // Moves each middle's front end to back + Overlap; the new back end then lies
                    // exactly one step (span × squash − Overlap) farther toward the tail.
                    float offset = back + rig.Overlap - rig.MiddleFront * squash;
                    body.copies.Add(body.MakeCopy(source, mesh, binds, "Middle" + (i + 1), offset, squash, rig.MiddleBack, rig.MiddleFront));
                    back = rig.MiddleBack * squash + offset;
                }
                float tailOffset = back + rig.Overlap - rig.TailFront * rig.TailSquash;
                // When a target length is given, the tail is pulled forward so that its back end
                // lies no farther behind the head's front than that length (or the head and tail
                // alone, if those are longer).
                if (exact.HasValue) tailOffset = Mathf.Max(tailOffset, rig.HeadFront - rig.TailBack * rig.TailSquash - Mathf.Max(exact.Value, rig.LengthWith(0)));
                body.copies.Add(body.MakeCopy(source, mesh, binds, "Tail", tailOffset, rig.TailSquash, rig.TailBack, rig.TailFront));
                // Converts the span from head front to tail back into metres.
                body.Length = (rig.HeadFront - (rig.TailBack * rig.TailSquash + tailOffset)) * rig.Scale;
                body.MatchThickness();
            } catch {
                Object.Destroy(rootObject);
                throw;
            }
            return body;
        }

        /// <summary>
        /// Builds one piece's hierarchy under Root. Each spine joint gets a Frame, which Place
        /// poses, and a Part beneath it. The Part turns mesh space into body space and moves the
        /// joint's axis point to the frame's origin. Each bone hangs under the Part of the joint it
        /// follows, at its inverse bind pose, so the skinned mesh around each joint rides that
        /// joint's frame.
        /// </summary>
        private Copy MakeCopy(SkinnedMeshRenderer source, Mesh mesh, Matrix4x4[] binds, string name, float offset, float squash, float back, float front) {
            int joints = rig.Spine.Length;
            Copy copy = new Copy {
                Frames = new Transform[joints],
                Parts = new Transform[joints],
                Shown = rig.Showing(back, front),
                Offset = offset,
                Squash = squash,
                Back = back,
                Front = front,
                Fit = Enumerable.Repeat(Vector2.one, joints).ToArray(),
                Shift = new Vector2[joints],
            };
            GameObject pieceObject = new GameObject(name) { layer = source.gameObject.layer };
            pieceObject.transform.SetParent(Root.transform, false);
            for (int i = 0; i < joints; i++) {
                Transform frame = new GameObject("Frame" + i).transform;
                frame.SetParent(pieceObject.transform, false);
                Transform part = new GameObject("Part").transform;
                part.SetParent(frame, false);
                part.localRotation = rig.MeshToBody;
                part.localPosition = rig.MeshToBody * -(rig.Centre + rig.Axis * rig.Middle[i]);
                copy.Frames[i] = frame;
                copy.Parts[i] = part;
            }
            // rig.Bones is the count of mesh bones, which can differ from the count of spine
            // joints.
            Transform[] bones = new Transform[rig.Bones];
            for (int i = 0; i < rig.Bones; i++) {
                Transform bone = new GameObject("Bone" + i).transform;
                bone.SetParent(copy.Parts[rig.FollowsSpine[i]], false);
                Matrix4x4 placed = binds[i].inverse;
                bone.localPosition = placed.GetColumn(3);
                bone.localRotation = placed.rotation;
                bone.localScale = placed.lossyScale;
                bones[i] = bone;
            }
            copy.Bones = bones;
            SkinnedMeshRenderer renderer = pieceObject.AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMesh = mesh;
            renderer.sharedMaterials = LeviathanSkin.For(source.sharedMaterials);
            renderer.bones = bones;
            // Spine holds bone indices; the root bone is the bone of the second spine joint, or of
            // the first when there is only one.
            renderer.rootBone = bones[rig.Spine[Mathf.Min(1, joints - 1)]];
            // Keeps the bounds updated while the frames move the bones far from the renderer's own
            // transform.
            renderer.updateWhenOffscreen = true;
            renderer.quality = source.quality;
            renderer.shadowCastingMode = source.shadowCastingMode;
            renderer.receiveShadows = source.receiveShadows;
            copy.Renderer = renderer;
            return copy;
        }

        /// <summary>
        /// -1 when there are no pieces or the head's renderer has been destroyed.
        /// </summary>
        internal int Layer => copies.Count > 0 && copies[0].Renderer != null ? copies[0].Renderer.gameObject.layer : -1;
        internal void SetLayer(int layer) { foreach (Copy copy in copies) if (copy.Renderer != null) copy.Renderer.gameObject.layer = layer; }

        /// <summary>
        /// Relies on Unity's == null being true for destroyed objects; Place and Joints do nothing
        /// unless every renderer and frame still exists.
        /// </summary>
        internal bool Intact {
            get {
                if (Root == null) return false;
                foreach (Copy copy in copies) { if (copy.Renderer == null) return false; foreach (Transform frame in copy.Frames) if (frame == null) return false; }
                return true;
            }
        }

        /// <summary>
        /// Metres behind the head's front for mesh height z in this piece: with HeadFront 10, z 2,
        /// squash 1.5 and offset −4, this is 10 − (3 − 4) = 11, times the scale.
        /// </summary>
        private float Behind(Copy copy, float z) => (rig.HeadFront - (z * copy.Squash + copy.Offset)) * rig.Scale;
        /// <summary>
        /// pathBehindHead maps a distance behind the head to a pose. Returns false, leaving
        /// everything as it was, once the hierarchy is broken.
        /// </summary>
        internal bool Place(Func<float, PathPose> pathBehindHead) {
            if (!Intact) return false;
            float thickness = rig.Scale;
            foreach (Copy copy in copies) {
                // A piece is drawn only if its ends, or one of roughly every eighth joint, lie
                // near; with 20 joints the stride is 2, so joints 0, 2 … 18 are tried until one is
                // near. Its frames are posed either way.
                bool near = pathBehindHead(Behind(copy, copy.Front)).Near || pathBehindHead(Behind(copy, copy.Back)).Near;
                for (int i = 0, count = Mathf.Max(1, rig.Middle.Length / 8); i < rig.Middle.Length && !near; i += count) near = pathBehindHead(Behind(copy, rig.Middle[i])).Near;
                copy.Renderer.enabled = near;
                for (int i = 0; i < rig.Middle.Length; i++) {
                    float height = rig.Middle[i];
                    // A hidden joint is pinned to the nearer cut (the back cut if it lies below
                    // it, else the front cut) and shrunk to Collapsed, so the mesh beyond the
                    // piece's slice folds into its end.
                    float spine = copy.Shown[i] ? height : height < copy.Back ? copy.Back : copy.Front;
                    PathPose pose = pathBehindHead(Behind(copy, spine));
                    Transform frame = copy.Frames[i];
                    frame.SetPositionAndRotation(pose.Position + pose.Rotation * (copy.Shift[i] * thickness), pose.Rotation);
                    // Cross-section scale is the rig scale times Fit; along the axis, the rig
                    // scale times the piece's squash.
                    frame.localScale = copy.Shown[i] ? new Vector3(thickness * copy.Fit[i].x, thickness * copy.Fit[i].y, thickness * copy.Squash) : Vector3.one * Collapsed;
                }
            }
            return true;
        }

        /// <summary>
        /// Global switch read only when a body is made; turning it off leaves every Fit at 1 and
        /// every Shift at zero.
        /// </summary>
        internal static bool MatchJoins = true;
        /// <summary>
        /// Works only for rigs with a profile and an exact length. For each join, [low, high] is
        /// the overlap in body coordinates: low is the front piece's back end and high is the next
        /// piece's front end. Both pieces are reshaped over that range. spread records, for the
        /// log, the largest gap between the two pieces' outlines at either end.
        /// </summary>
        private void MatchThickness() {
            LeviathanProfile profile = rig.Profile;
            if (profile == null || !MatchJoins || !rig.ExactLength) return;
            float spread = 0f;
            for (int join = 0; join + 1 < copies.Count; join++) {
                Copy front = copies[join], back = copies[join + 1];
                float low = front.Back * front.Squash + front.Offset, high = back.Front * back.Squash + back.Offset;
                if (high - low < 0.0001f) continue;
                foreach (float at in new[] { low, high }) {
                    (Vector2 fl, Vector2 fr) = profile.At((at - front.Offset) / front.Squash);
                    (Vector2 bl, Vector2 br) = profile.At((at - back.Offset) / back.Squash);
                    spread = Mathf.Max(spread, Mathf.Max(Mathf.Abs(fr.y - br.y), Mathf.Abs(fl.y - bl.y)));
                }
                Fit(front, front, back, low, high, profile);
                Fit(back, front, back, low, high, profile);
            }
            LeviathanRuntime.Debug($"Leviathan: {Look}'s body: its pieces' thickness matched at {copies.Count - 1} joins (a step of up to {spread * rig.Scale:0.00} m on its silhouette evened out)");
        }
        /// <summary>
        /// One entry per join: the metres behind the head of the middle of its overlap, in
        /// head-to-tail order.
        /// </summary>
        internal List<float> JoinsBehind() {
            List<float> behind = new List<float>();
            for (int join = 0; join + 1 < copies.Count; join++) {
                float frontEnd = copies[join].Back * copies[join].Squash + copies[join].Offset;
                float next = copies[join + 1].Front * copies[join + 1].Squash + copies[join + 1].Offset;
                behind.Add((rig.HeadFront - (frontEnd + next) * 0.5f) * rig.Scale);
            }
            return behind;
        }
        /// <summary>
        /// For this piece's shown joints inside the overlap, the cross-section is blended from the
        /// front piece's profile at high to the back piece's at low, using a smoothstep. Fit is the
        /// ratio of blended to own half-widths, clamped to 0.5–2. Shift moves the scaled own centre
        /// onto the blended centre.
        /// </summary>
        private void Fit(Copy copy, Copy front, Copy back, float low, float high, LeviathanProfile profile) {
            bool first = copy == front;
            for (int i = 0; i < rig.Middle.Length; i++) {
                float at = rig.Middle[i] * copy.Squash + copy.Offset;
                if (!copy.Shown[i] || at < low || at > high) continue;
                float alongTheChord = (high - at) / (high - low);
                (Vector2 fl, Vector2 fr) = profile.At((at - front.Offset) / front.Squash);
                (Vector2 bl, Vector2 br) = profile.At((at - back.Offset) / back.Squash);
                float blend = Mathf.SmoothStep(0f, 1f, alongTheChord);
                Vector2 blendLeft = Vector2.Lerp(fl, bl, blend), blendRight = Vector2.Lerp(fr, br, blend);
                // A small opposite bulge for each piece, zero at both ends and at the middle; its
                // largest size is about 0.0077 near a quarter of the way in, so the two outlines
                // cross once at the middle.
                float crossing = Crossing * (1f - 2f * alongTheChord) * 4f * alongTheChord * (1f - alongTheChord) * (first ? 1f : -1f);
                Vector2 blendCentre = (blendLeft + blendRight) * 0.5f, blendHalf = (blendRight - blendLeft) * (0.5f * (1f + crossing));
                Vector2 ownLeft = first ? fl : bl;
                Vector2 ownRight = first ? fr : br;
                Vector2 ownCentre = (ownLeft + ownRight) * 0.5f, ownHalf = (ownRight - ownLeft) * 0.5f;
                Vector2 ratio = new Vector2(Ratio(blendHalf.x, ownHalf.x), Ratio(blendHalf.y, ownHalf.y));
                copy.Fit[i] = ratio;
                copy.Shift[i] = blendCentre - Vector2.Scale(ownCentre, ratio);
            }
        }
        /// <summary>
        /// Target 1.2 over own 1 gives 1.2, and 3 over 1 gives 2; an own half-width of 0.0001 or
        /// less leaves the scale at 1.
        /// </summary>
        private static float Ratio(float target, float own) => own > 0.0001f ? Mathf.Clamp(target / own, 0.5f, 2f) : 1f;

        private const float Crossing = 0.02f;
        /// <summary>
        /// Near decides whether Place draws a piece.
        /// </summary>
        internal readonly struct PathPose {
            public readonly Vector3 Position; public readonly Quaternion Rotation; public readonly bool Near;
            public PathPose(Vector3 position, Quaternion rotation, bool near) { Position = position; Rotation = rotation; Near = near; }
        }

        /// <summary>
        /// Fills the list with the world position of every shown joint's axis point together with
        /// its metres behind the head. The list is sorted so that the overlapping pieces' points
        /// interleave from head to tail. It is left empty when the hierarchy is broken.
        /// </summary>
        internal void Joints(List<(Vector3 Position, float Behind)> into) {
            into.Clear();
            if (!Intact) return;
            foreach (Copy copy in copies)
                for (int i = rig.Middle.Length - 1; i >= 0; i--) if (copy.Shown[i]) { float height = rig.Middle[i]; into.Add((copy.Parts[i].TransformPoint(rig.Centre + rig.Axis * height), Behind(copy, height))); }
            into.Sort((a, b) => a.Behind.CompareTo(b.Behind));
        }

        internal void SetMouth(float open) {
            open = Mathf.Clamp01(open);
            // Tiny changes are skipped only between the ends, so fully open or fully closed is
            // always applied again.
            if (mouth == null || (Mathf.Abs(open - MouthOpen) < 0.0001f && open > 0 && open < 1)) { MouthOpen = open; return; }
            MouthOpen = open;
            if (copies.Count == 0) return;
            // Only the head piece carries the jaws; its bones are posed between each rider's
            // closed and open local pose, which mouth.Pose keys by the bone's original index.
            Transform[] bones = copies[0].Bones;
            foreach ((int joint, int original) in rig.Riders()) {
                if (!mouth.Pose.TryGetValue(original, out (Matrix4x4 Closed, Matrix4x4 Open) pose)) continue;
                if (bones[joint] == null) continue;
                bones[joint].localPosition = Vector3.Lerp(pose.Closed.GetColumn(3), pose.Open.GetColumn(3), open);
                bones[joint].localRotation = Quaternion.Slerp(pose.Closed.rotation, pose.Open.rotation, open);
                bones[joint].localScale = Vector3.Lerp(pose.Closed.lossyScale, pose.Open.lossyScale, open);
            }
        }

        /// <summary>
        /// Object.Destroy is deferred and only allowed in play mode; edit mode needs
        /// DestroyImmediate.
        /// </summary>
        internal void Destroy() { if (Root != null && Application.isPlaying) Object.Destroy(Root); else if (Root != null) Object.DestroyImmediate(Root); }

        internal static SkinnedMeshRenderer PrefabRenderer() => LeviathanRuntime.Assets.WormPrefabRenderer();
        /// <summary>
        /// Rebuilt rigs keyed by source mesh and kept for the process's lifetime, so each mesh is
        /// smoothed once.
        /// </summary>
        private static readonly Dictionary<Mesh, LeviathanRig> smoothed = new Dictionary<Mesh, LeviathanRig>();
        private static LeviathanRig Smoothed(LeviathanMeshData data, LeviathanRig rig, Matrix4x4[] binds, Mesh source, string bending) {
            // A cached rig is reused only while its rebuilt mesh still exists, and it takes the
            // asking rig's scale, name and ExactLength.
            if (smoothed.TryGetValue(source, out LeviathanRig known) && known.Mesh != null) return Rescaled(known, rig);
            LeviathanRig fit = data.Smooth(rig, binds, source, Mathf.Max(Collapsed, SmoothStep / rig.Scale), bending); smoothed[source] = fit; return fit;
        }
        private static LeviathanRig Rescaled(LeviathanRig known, LeviathanRig rig) { LeviathanRig rescaled = known.Copy(); rescaled.Scale = rig.Scale; rescaled.Name = rig.Name; rescaled.ExactLength = rig.ExactLength; return rescaled; }

        /// <summary>
        /// Tries the variant model first. On any failure it warns and falls back to the vanilla
        /// look, built from the prefab's renderer. For the vanilla mesh, readable data gives a
        /// smoothed body; otherwise a bone-bent body is returned, and for an unreadable mesh smooth
        /// carries a GPU readback job for the caller to poll. why is empty on success.
        /// </summary>
        internal static LeviathanBody ForWorm(IWormHost host, float lengthFactor, out string why, out SmoothJob smooth) {
            smooth = null;
            SkinnedMeshRenderer source = host.VanillaRenderer, restPose = PrefabRenderer();
            string variant = host.Variant;
            float vanillaScale = restPose != null ? restPose.transform.lossyScale.x : VanillaMeshScale;
            if (variant != null) {
                string reason = "no renderer found"; LeviathanBody made = null;
                try {
                    AudioSource voice = host.Parts.CreatureVoice;
                    LeviathanRig rig = source != null ? LeviathanRig.ForVariant(variant, source, host.PrefabRenderer, voice != null ? voice.transform : null, out reason) : null;
                    if (rig != null && source != null) { Matrix4x4[] binds = Binds(source, host.PrefabRenderer, rig.Bones, out _); LeviathanMouth mouth = MouthOf(host, rig, binds, source); made = VariantBody(host, rig, binds, source, lengthFactor, vanillaScale, mouth, out smooth); }
                } catch (Exception exn) { reason = exn.GetType().Name + ": " + exn.Message; made = null; smooth?.Cancel(); smooth = null; }
                if (made != null) { why = ""; return made; }
                LeviathanRuntime.Warning(host.Label + ": its model (" + variant + ") can't be made into the long body (" + reason + "); it gets the vanilla-looking body instead");
                source = restPose;
            }
            if (source == null) { why = "no renderer found"; return null; }
            Mesh mesh = source.bones != null && source.bones.Length == 4 ? source.sharedMesh : null;
            if (mesh != null && mesh.isReadable) {
                LeviathanMeshData data = LeviathanMeshData.FromReadable(mesh, out string readReason);
                // Check returns a reason when the read data doesn't fit the mesh, and such data is
                // dropped.
                if (data != null && data.Check(mesh) != null) data = null;
                if (data != null) {
                    try {
                        LeviathanRig known = LeviathanRig.ForVanilla(source.transform.lossyScale.x);
                        LeviathanBody smoothBody = Build(source, restPose, lengthFactor, Smoothed(data, known, Binds(source, restPose, 4, out _), mesh, "smoothly (its mesh is readable)"));
                        if (smoothBody != null) { why = ""; return smoothBody; }
                    } catch (Exception exn) { LeviathanRuntime.Debug("Leviathan: the vanilla mesh couldn't be rebuilt (" + exn.GetType().Name + ": " + exn.Message + "); it bends at its own bones"); }
                }
            }
            LeviathanBody body = Build(source, restPose, lengthFactor);
            why = body == null ? "its renderer isn't the expected one" : "";
            if (body != null && mesh != null && !mesh.isReadable) {
                LeviathanMeshReadback readback = LeviathanMeshReadback.Start(mesh, out string reason);
                if (readback != null) smooth = new SmoothJob(readback, host, LeviathanRig.ForVanilla(source.transform.lossyScale.x), Binds(source, restPose, 4, out _), source, restPose, lengthFactor, vanillaScale, null, false);
                else LeviathanRuntime.Debug("Leviathan: the vanilla mesh can't be read back from the GPU (" + reason + "); it bends at its own bones");
            }
            return body;
        }

        /// <summary>
        /// A readable mesh that reads correctly gives a smoothed body. Otherwise the body bends at
        /// the variant's own bones with shorter middle pieces. For an unreadable mesh, the job
        /// keeps the full rig and the mouth so the smoothed body can replace this one later.
        /// </summary>
        private static LeviathanBody VariantBody(IWormHost host, LeviathanRig rig, Matrix4x4[] binds, SkinnedMeshRenderer source, float factor, float vanillaScale, LeviathanMouth mouth, out SmoothJob smooth) {
            smooth = null;
            Mesh mesh = source.sharedMesh;
            if (mesh.isReadable) {
                LeviathanMeshData data = LeviathanMeshData.FromReadable(mesh, out string reason);
                if (data != null) { string bad = data.Check(mesh); if (bad != null) { reason = bad; data = null; } }
                if (data != null) {
                    LeviathanRig fit = Smoothed(data, rig, binds, mesh, "smoothly (its mesh is readable)");
                    LeviathanBody smoothBody = BuildVariant(fit, source, host.PrefabRenderer, factor, vanillaScale);
                    smoothBody.mouth = mouth;
                    LeviathanRuntime.Debug($"{host.Label}: {rig.Name}'s body bends {smoothBody.Bending}: {smoothBody.SpineBones} bones of our own every {SmoothStep:0} m");
                    return smoothBody;
                }
                Warn(rig.Name, $"{host.Label}: {rig.Name}'s readable mesh couldn't be read ({reason}); it bends at its own bones, with shorter middle pieces");
            }
            LeviathanBody body = BuildVariant(rig.WithShortPieces(ShortPieces), source, host.PrefabRenderer, factor, vanillaScale);
            body.mouth = mouth;
            if (!mesh.isReadable) {
                LeviathanMeshReadback readback = LeviathanMeshReadback.Start(mesh, out string reason);
                if (readback != null) { smooth = new SmoothJob(readback, host, rig, binds, source, host.PrefabRenderer, factor, vanillaScale, mouth, true); LeviathanRuntime.Debug($"{host.Label}: {rig.Name}'s mesh isn't readable; it bends {body.Bending} while its mesh is read back from the GPU"); }
                else Warn(rig.Name, $"{host.Label}: {rig.Name}'s mesh can't be read back from the GPU ({reason}); it bends {body.Bending}");
            }
            return body;
        }
        /// <summary>
        /// Logs a warning the first time a kind is seen and only debug output after that, across
        /// every worm.
        /// </summary>
        internal static void Warn(string kind, string text) { if (warned.Add(kind)) LeviathanRuntime.Warning(text); else LeviathanRuntime.Debug(text); }
        private static readonly HashSet<string> warned = new HashSet<string>();

        /// <summary>
        /// Hands the host animator's clips, if any, to LeviathanMouth.For, which may return null
        /// when no jaw can be posed.
        /// </summary>
        private static LeviathanMouth MouthOf(IWormHost host, LeviathanRig rig, Matrix4x4[] binds, SkinnedMeshRenderer source) {
            Animator animator = host.Parts.Animator;
            AnimationClip[] clips = animator != null && animator.runtimeAnimatorController != null ? animator.runtimeAnimatorController.animationClips : null;
            LeviathanMouth mouth = LeviathanMouth.For(rig, binds, source.bones, animator != null ? animator.gameObject : null, clips);
            if (mouth != null) LeviathanRuntime.Debug($"{host.Label}: {rig.Name}'s jaws open to {mouth.How} ({mouth.ClosedSpread * rig.Scale:0.0} m to {mouth.OpenSpread * rig.Scale:0.0} m from its spine)");
            return mouth;
        }
        /// <summary>
        /// Holds everything needed to repeat the smoothed build once the GPU readback ends; variant
        /// chooses BuildVariant over Build.
        /// </summary>
        internal sealed class SmoothJob {
            private readonly LeviathanMeshReadback readback;
            private readonly IWormHost host;
            private readonly LeviathanRig rig;
            private readonly Matrix4x4[] binds;
            private readonly SkinnedMeshRenderer source;
            private readonly SkinnedMeshRenderer restPose;
            private readonly float factor;
            private readonly float vanillaScale;
            private readonly LeviathanMouth mouth;
            private readonly bool variant;
            internal SmoothJob(LeviathanMeshReadback readback, IWormHost host, LeviathanRig rig, Matrix4x4[] binds, SkinnedMeshRenderer source, SkinnedMeshRenderer restPose, float factor, float vanillaScale, LeviathanMouth mouth, bool variant) { this.readback = readback; this.host = host; this.rig = rig; this.binds = binds; this.source = source; this.restPose = restPose; this.factor = factor; this.vanillaScale = vanillaScale; this.mouth = mouth; this.variant = variant; }
            /// <summary>
            /// False while the readback is pending. True once it is done: body is then the new
            /// body, or null with why set if no data came back or the build failed.
            /// </summary>
            internal bool Poll(out LeviathanBody body, out string why) {
                body = null;
                if (!readback.Poll(out LeviathanMeshData data, out why)) return false;
                if (data == null) return true;
                try { LeviathanRig fit = Smoothed(data, rig, binds, source.sharedMesh, "smoothly (its mesh read back from the GPU)"); body = variant ? BuildVariant(fit, source, restPose, factor, vanillaScale) : Build(source, restPose, factor, fit); if (body == null) { why = "the smooth body couldn't be made"; return true; } body.mouth = mouth; }
                catch (Exception exn) { body = null; why = exn.GetType().Name + ": " + exn.Message; }
                return true;
            }
            /// <summary>
            /// Disposes the readback; the job isn't polled after this.
            /// </summary>
            internal void Cancel() => readback.Dispose();
        }
    }
}
