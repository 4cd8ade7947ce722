// Stand-in for the Unity engine's Renderer, MeshRenderer, SkinnedMeshRenderer and LODGroup: they hold the
// materials and settings set on them; bounds come from the mesh and the transforms, and a skinned renderer
// skins its mesh by its bones' current transforms and the mesh's bind poses.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Renderer : Component
    {
        Material[] shared = new Material[0];
        Material[] owned = new Material[0];

        public bool enabled = true;
        /// <summary>
        /// Only the enabled flag and the object's active state count here, unlike Unity, where a
        /// renderer is visible when some camera, including the scene view, renders it.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        public uint renderingLayerMask = 1;
        public bool forceRenderingOff;

        public Material sharedMaterial
        {
            get => shared.Length > 0 ? shared[0] : null;
            set { if (shared.Length == 0) shared = new[] { value }; else shared[0] = value; }
        }

        public Material[] sharedMaterials { get => (Material[])shared.Clone(); set => shared = (Material[])(value ?? new Material[0]).Clone(); }

        /// <summary>The renderer's own copy of its first material, made on first use as the engine does.</summary>
        public Material material { get => Owned()[0]; set => sharedMaterial = value; }
        public Material[] materials { get => Owned(); set => sharedMaterials = value; }

        Material[] Owned()
        {
            for (int i = 0; i < shared.Length; i++)
                if (shared[i] != null && !owned.Contains(shared[i]))
                {
                    shared[i] = new Material(shared[i]) { name = shared[i].name + " (Instance)" };
                    owned = owned.Append(shared[i]).ToArray();
                }
            return sharedMaterials;
        }

        /// <summary>A copied renderer makes its own instances again.</summary>
        internal override void ResetClone() => owned = new Material[0];

        public virtual Bounds localBounds { get; set; }

        /// <summary>The world box around the local bounds.</summary>
        public virtual Bounds bounds => WorldBox(localBounds, transform.localToWorldMatrix);

        internal static Bounds WorldBox(Bounds local, Matrix4x4 toWorld)
        {
            Vector3 min = local.min, max = local.max;
            var box = new Bounds(toWorld.MultiplyPoint3x4(min), Vector3.zero);
            for (int i = 1; i < 8; i++)
                box.Encapsulate(toWorld.MultiplyPoint3x4(new Vector3((i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z)));
            return box;
        }
    }

    public partial class MeshRenderer : Renderer
    {
        Bounds? set;
        public override Bounds localBounds
        {
            get => set ?? (GetComponent<MeshFilter>()?.sharedMesh is Mesh m && m != null ? m.bounds : default);
            set => set = value;
        }
    }

    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }

    public partial class SkinnedMeshRenderer : Renderer
    {
        Transform[] boneList = new Transform[0];
        Bounds? set;

        public Mesh sharedMesh;
        public Transform rootBone;
        public bool updateWhenOffscreen;
        public SkinQuality quality;
        public bool skinnedMotionVectors = true;

        public Transform[] bones { get => (Transform[])boneList.Clone(); set => boneList = (Transform[])(value ?? new Transform[0]).Clone(); }

        public override Bounds localBounds
        {
            get => set ?? (sharedMesh != null ? sharedMesh.bounds : default);
            set => set = value;
        }

        /// <summary>The world box: around the skinned vertices when updated off screen, otherwise the local bounds at the root bone.</summary>
        public override Bounds bounds
        {
            get
            {
                if (updateWhenOffscreen && sharedMesh != null && sharedMesh.vertexCount > 0)
                {
                    var world = Skin(out _, out _);
                    var box = new Bounds(world[0], Vector3.zero);
                    foreach (var p in world) box.Encapsulate(p);
                    return box;
                }
                return WorldBox(localBounds, (rootBone != null ? rootBone : transform).localToWorldMatrix);
            }
        }

        /// <summary>
        /// The mesh as drawn now, into <paramref name="mesh"/>: each vertex moved by its bones' current transforms times their bind
        /// poses, relative to the renderer's position and rotation (and scale as well with useScale).
        /// </summary>
        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            if (sharedMesh == null) { mesh.Clear(); return; }
            var world = Skin(out var normals, out var tangents);
            var toLocal = useScale ? transform.worldToLocalMatrix : Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            mesh.Clear(false);
            mesh.vertices = world.Select(toLocal.MultiplyPoint3x4).ToArray();
            if (normals != null) mesh.normals = normals.Select(n => toLocal.MultiplyVector(n).normalized).ToArray();
            if (tangents != null) mesh.tangents = tangents.Select(t => { var d = toLocal.MultiplyVector(t).normalized; return new Vector4(d.x, d.y, d.z, t.w); }).ToArray();
            var colors = sharedMesh.colors;
            if (colors.Length > 0) mesh.colors = colors;
            for (int c = 0; c < 8; c++)
            {
                var uvs = new List<Vector4>();
                sharedMesh.GetUVs(c, uvs);
                if (uvs.Count > 0) mesh.SetUVs(c, uvs);
            }
            mesh.subMeshCount = sharedMesh.subMeshCount;
            for (int s = 0; s < sharedMesh.subMeshCount; s++) mesh.SetIndices(sharedMesh.GetIndices(s), sharedMesh.GetTopology(s), s, false);
            mesh.RecalculateBounds();
        }

        /// <summary>World positions (and normals and tangents) of the mesh's vertices under the bones' current pose.</summary>
        Vector3[] Skin(out Vector3[] normals, out Vector4[] tangents)
        {
            var positions = sharedMesh.vertices;
            var n = sharedMesh.normals;
            var t = sharedMesh.tangents;
            var weights = sharedMesh.Influences();
            var binds = sharedMesh.bindposes;
            var skin = new Matrix4x4[boneList.Length];
            for (int b = 0; b < boneList.Length; b++)
                skin[b] = boneList[b] != null && b < binds.Length ? boneList[b].localToWorldMatrix * binds[b] : transform.localToWorldMatrix;
            normals = n.Length == positions.Length ? new Vector3[positions.Length] : null;
            tangents = t.Length == positions.Length ? new Vector4[positions.Length] : null;
            var world = new Vector3[positions.Length];
            for (int v = 0; v < positions.Length; v++)
            {
                var m = weights.Count == positions.Length && skin.Length > 0 ? Blend(weights[v], skin) : transform.localToWorldMatrix;
                world[v] = m.MultiplyPoint3x4(positions[v]);
                if (normals != null) normals[v] = NormalMatrix(m).MultiplyVector(n[v]).normalized;
                if (tangents != null) { var d = m.MultiplyVector(t[v]).normalized; tangents[v] = new Vector4(d.x, d.y, d.z, t[v].w); }
            }
            return world;
        }

        static Matrix4x4 Blend(List<BoneWeight1> influences, Matrix4x4[] skin)
        {
            Vector4 c0 = default, c1 = default, c2 = default, c3 = default;
            float total = 0;
            foreach (var w in influences)
            {
                if (w.weight <= 0 || w.boneIndex < 0 || w.boneIndex >= skin.Length) continue;
                var m = skin[w.boneIndex];
                c0 += m.GetColumn(0) * w.weight; c1 += m.GetColumn(1) * w.weight; c2 += m.GetColumn(2) * w.weight; c3 += m.GetColumn(3) * w.weight;
                total += w.weight;
            }
            return total <= 0 ? skin[0] : Columns(c0 * (1 / total), c1 * (1 / total), c2 * (1 / total), c3 * (1 / total));
        }

        /// <summary>The inverse transpose, which carries normals.</summary>
        static Matrix4x4 NormalMatrix(Matrix4x4 m)
        {
            var i = m.inverse;
            return Columns(new Vector4(i.m00, i.m01, i.m02, 0), new Vector4(i.m10, i.m11, i.m12, 0), new Vector4(i.m20, i.m21, i.m22, 0), new Vector4(0, 0, 0, 1));
        }

        static Matrix4x4 Columns(Vector4 a, Vector4 b, Vector4 c, Vector4 d) => new Matrix4x4
        {
            m00 = a.x, m10 = a.y, m20 = a.z, m30 = a.w, m01 = b.x, m11 = b.y, m21 = b.z, m31 = b.w,
            m02 = c.x, m12 = c.y, m22 = c.z, m32 = c.w, m03 = d.x, m13 = d.y, m23 = d.z, m33 = d.w,
        };
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    public partial class LODGroup : Component
    {
        LOD[] lods = new LOD[0];
        public bool enabled = true;
        public int lodCount => lods.Length;
        public LOD[] GetLODs() => lods.Select(l => new LOD(l.screenRelativeTransitionHeight, (Renderer[])l.renderers?.Clone() ?? new Renderer[0])).ToArray();
        public void SetLODs(LOD[] scales) => lods = scales.Select(l => new LOD(l.screenRelativeTransitionHeight, (Renderer[])l.renderers?.Clone())).ToArray();
        /// <summary>
        /// Empty in this stub, unlike Unity, which recomputes the group's size and reference point
        /// from its renderers.
        /// </summary>
        public void RecalculateBounds() { }
    }
}
