// Stand-in for the Unity engine's Mesh: it holds the data set on it. Every vertex channel is kept as
// floats under a layout of attributes (format, dimension, stream); the raw vertex and index buffers are
// packed from and unpacked into those channels, so data set through either side reads back through both.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public struct BoneWeight1
    {
        public int boneIndex;
        public float weight;
    }

    public sealed partial class Mesh : Object
    {
        const int Channels = 14;
        int count;
        VertexAttributeDescriptor[] layout = new VertexAttributeDescriptor[0];
        float[][] data = new float[Channels][];
        int[] indexBuffer = new int[0];
        IndexFormat format;
        SubMeshDescriptor[] subs = { new SubMeshDescriptor(0, 0) };
        Matrix4x4[] poses = new Matrix4x4[0];
        Bounds box;
        bool readable = true;

        public Mesh() { }

        internal override Object CloneAsset()
        {
            var copy = (Mesh)base.CloneAsset();
            copy.data = data.Select(d => (float[])d?.Clone()).ToArray();
            return copy;
        }

        public int vertexCount => count;
        public bool isReadable => readable;
        public Bounds bounds { get => box; set => box = value; }
        public IndexFormat indexFormat
        {
            get => format;
            set
            {
                if (value == IndexFormat.UInt16 && indexBuffer.Any(i => i > ushort.MaxValue)) { Debug.LogError($"Mesh '{name}': indices past 65535 don't fit 16-bit indices"); return; }
                format = value;
            }
        }

        /// <summary>
        /// Empty in this stub; in Unity it only hints that the mesh will be updated often so its
        /// buffers are kept in a form suited to that, and the mesh data itself is unaffected either
        /// way.
        /// </summary>
        public void MarkDynamic() { }
        /// <summary>
        /// Only the readable flag changes in this stub, and vertices and the other getters keep
        /// returning the data; in Unity, marking the mesh no longer readable frees its CPU copy
        /// after the upload, and those getters then log an error and return nothing.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) readable = false; }

        public void Clear() => Clear(true);
        public void Clear(bool keepVertexLayout)
        {
            count = 0;
            data = new float[Channels][];
            if (!keepVertexLayout) layout = new VertexAttributeDescriptor[0];
            foreach (var d in layout) data[(int)d.attribute] = new float[0];
            indexBuffer = new int[0];
            subs = new[] { new SubMeshDescriptor(0, 0) };
            box = default;
        }

        // ---- channels ----

        float[] Channel(VertexAttribute a) => data[(int)a];
        int Dim(VertexAttribute a) { foreach (var d in layout) if (d.attribute == a) return d.dimension; return 0; }
        public bool HasVertexAttribute(VertexAttribute a) => data[(int)a] != null;

        /// <summary>Stores a channel; an empty one removes it. Positions set the vertex count; other channels must match it.</summary>
        void SetChannel(VertexAttribute a, int dim, VertexAttributeFormat fmt, float[] values, int n)
        {
            if (a != VertexAttribute.Position && n != 0 && n != count)
            {
                Debug.LogError($"Mesh '{name}': {a} has {n} values, the mesh {count} vertices");
                return;
            }
            if (a == VertexAttribute.Position && n != count)
            {
                foreach (var d in layout.Where(d => d.attribute != a))
                {
                    var old = data[(int)d.attribute];
                    var resized = new float[n * d.dimension];
                    Array.Copy(old, resized, Math.Min(old.Length, resized.Length));
                    data[(int)d.attribute] = resized;
                }
                count = n;
            }
            var list = layout.Where(d => d.attribute != a).ToList();
            data[(int)a] = null;
            if (n > 0)
            {
                var existing = layout.Where(d => d.attribute == a).Select(d => (int?)d.stream).FirstOrDefault();
                int stream = existing ?? (a >= VertexAttribute.BlendWeight ? list.Where(d => d.attribute < VertexAttribute.BlendWeight).Select(d => d.stream + 1).DefaultIfEmpty(0).Max() : 0);
                list.Add(new VertexAttributeDescriptor(a, fmt, dim, stream));
                data[(int)a] = values;
            }
            layout = list.OrderBy(d => d.attribute).ToArray();
        }

        T[] Read<T>(VertexAttribute a, Func<float[], int, int, T> make)
        {
            var values = Channel(a);
            if (values == null) return new T[0];
            int dim = Dim(a);
            var result = new T[count];
            for (int i = 0; i < count; i++) result[i] = make(values, i * dim, dim);
            return result;
        }

        static float At(float[] v, int at, int k, int dim, float missing = 0f) => k < dim ? v[at + k] : missing;
        static Vector2 V2(float[] v, int at, int dim) => new Vector2(At(v, at, 0, dim), At(v, at, 1, dim));
        static Vector3 V3(float[] v, int at, int dim) => new Vector3(At(v, at, 0, dim), At(v, at, 1, dim), At(v, at, 2, dim));
        static Vector4 V4(float[] v, int at, int dim) => new Vector4(At(v, at, 0, dim), At(v, at, 1, dim), At(v, at, 2, dim), At(v, at, 3, dim));
        static Color C(float[] v, int at, int dim) => new Color(At(v, at, 0, dim), At(v, at, 1, dim), At(v, at, 2, dim), At(v, at, 3, dim, 1f));

        static float[] Flat<T>(IList<T> items, int dim, Func<T, int, float> part)
        {
            var values = new float[(items?.Count ?? 0) * dim];
            for (int i = 0; i < values.Length; i++) values[i] = part(items[i / dim], i % dim);
            return values;
        }

        void Set2(VertexAttribute a, IList<Vector2> v) => SetChannel(a, 2, VertexAttributeFormat.Float32, Flat(v, 2, (x, k) => k == 0 ? x.x : x.y), v?.Count ?? 0);
        void Set3(VertexAttribute a, IList<Vector3> v) => SetChannel(a, 3, VertexAttributeFormat.Float32, Flat(v, 3, (x, k) => k == 0 ? x.x : k == 1 ? x.y : x.z), v?.Count ?? 0);
        void Set4(VertexAttribute a, IList<Vector4> v) => SetChannel(a, 4, VertexAttributeFormat.Float32, Flat(v, 4, (x, k) => k == 0 ? x.x : k == 1 ? x.y : k == 2 ? x.z : x.w), v?.Count ?? 0);

        public Vector3[] vertices { get => Read(VertexAttribute.Position, V3); set => Set3(VertexAttribute.Position, value); }
        public Vector3[] normals { get => Read(VertexAttribute.Normal, V3); set => Set3(VertexAttribute.Normal, value); }
        public Vector4[] tangents { get => Read(VertexAttribute.Tangent, V4); set => Set4(VertexAttribute.Tangent, value); }
        public Color[] colors { get => Read(VertexAttribute.Color, C); set => SetColors(value); }
        public Color32[] colors32
        {
            get => Read(VertexAttribute.Color, (v, at, d) => (Color32)C(v, at, d));
            set => SetChannel(VertexAttribute.Color, 4, VertexAttributeFormat.UNorm8, Flat(value, 4, (x, k) => k == 0 ? x.r / 255f : k == 1 ? x.g / 255f : k == 2 ? x.b / 255f : x.a / 255f), value?.Length ?? 0);
        }
        public Vector2[] uv { get => Uv(0); set => Set2(VertexAttribute.TexCoord0, value); }
        public Vector2[] uv2 { get => Uv(1); set => Set2(VertexAttribute.TexCoord1, value); }
        Vector2[] Uv(int channel) => Read(VertexAttribute.TexCoord0 + channel, V2);

        public void SetVertices(IList<Vector3> inVertices) => Set3(VertexAttribute.Position, inVertices);
        public void SetNormals(IList<Vector3> inNormals) => Set3(VertexAttribute.Normal, inNormals);
        public void SetTangents(IList<Vector4> inTangents) => Set4(VertexAttribute.Tangent, inTangents);
        public void SetColors(IList<Color> inColors) =>
            SetChannel(VertexAttribute.Color, 4, VertexAttributeFormat.Float32, Flat(inColors, 4, (x, k) => k == 0 ? x.r : k == 1 ? x.g : k == 2 ? x.b : x.a), inColors?.Count ?? 0);
        public void SetUVs(int channel, IList<Vector2> uvs) => Set2(VertexAttribute.TexCoord0 + channel, uvs);
        public void SetUVs(int channel, IList<Vector3> uvs) => Set3(VertexAttribute.TexCoord0 + channel, uvs);
        public void SetUVs(int channel, IList<Vector4> uvs) => Set4(VertexAttribute.TexCoord0 + channel, uvs);

        public void GetVertices(List<Vector3> into) { into.Clear(); into.AddRange(vertices); }
        public void GetNormals(List<Vector3> into) { into.Clear(); into.AddRange(normals); }
        public void GetUVs(int channel, List<Vector2> into) { into.Clear(); into.AddRange(Uv(channel)); }
        public void GetUVs(int channel, List<Vector3> into) { into.Clear(); into.AddRange(Read(VertexAttribute.TexCoord0 + channel, V3)); }
        public void GetUVs(int channel, List<Vector4> into) { into.Clear(); into.AddRange(Read(VertexAttribute.TexCoord0 + channel, V4)); }

        // ---- skinning ----

        public Matrix4x4[] bindposes { get => (Matrix4x4[])poses.Clone(); set => poses = (Matrix4x4[])(value ?? new Matrix4x4[0]).Clone(); }

        public BoneWeight[] boneWeights
        {
            get
            {
                var all = Influences();
                return all.Select(list =>
                {
                    BoneWeight w = default;
                    for (int k = 0; k < list.Count && k < 4; k++)
                        switch (k)
                        {
                            case 0: w.boneIndex0 = list[k].boneIndex; w.weight0 = list[k].weight; break;
                            case 1: w.boneIndex1 = list[k].boneIndex; w.weight1 = list[k].weight; break;
                            case 2: w.boneIndex2 = list[k].boneIndex; w.weight2 = list[k].weight; break;
                            default: w.boneIndex3 = list[k].boneIndex; w.weight3 = list[k].weight; break;
                        }
                    return w;
                }).ToArray();
            }
            set => SetInfluences(value?.Select(w => new List<BoneWeight1>
            {
                new BoneWeight1 { boneIndex = w.boneIndex0, weight = w.weight0 }, new BoneWeight1 { boneIndex = w.boneIndex1, weight = w.weight1 },
                new BoneWeight1 { boneIndex = w.boneIndex2, weight = w.weight2 }, new BoneWeight1 { boneIndex = w.boneIndex3, weight = w.weight3 },
            }).ToList());
        }

        /// <summary>Each vertex's influences, heaviest first; the vertex channels hold at most four.</summary>
        public void SetBoneWeights(NativeArray<byte> bonesPerVertex, NativeArray<BoneWeight1> weights)
        {
            var per = bonesPerVertex.ToArray();
            var all = weights.ToArray();
            var lists = new List<List<BoneWeight1>>();
            for (int v = 0, at = 0; v < per.Length; at += per[v++]) lists.Add(all.Skip(at).Take(per[v]).ToList());
            SetInfluences(lists);
        }


        void SetInfluences(List<List<BoneWeight1>> lists)
        {
            if (lists == null || lists.Count == 0)
            {
                SetChannel(VertexAttribute.BlendWeight, 0, 0, null, 0);
                SetChannel(VertexAttribute.BlendIndices, 0, 0, null, 0);
                return;
            }
            // This stub keeps at most four influences per vertex, so SetBoneWeights drops any
            // beyond the first four; Unity keeps up to 255 per vertex from SetBoneWeights and
            // returns them all through GetAllBoneWeights.
            int dim = Math.Max(1, Math.Min(4, lists.Max(l => l.Count)));
            var w = new float[lists.Count * dim];
            var b = new float[lists.Count * dim];
            for (int v = 0; v < lists.Count; v++)
                for (int k = 0; k < dim && k < lists[v].Count; k++) { w[v * dim + k] = lists[v][k].weight; b[v * dim + k] = lists[v][k].boneIndex; }
            SetChannel(VertexAttribute.BlendWeight, dim, VertexAttributeFormat.Float32, w, lists.Count);
            SetChannel(VertexAttribute.BlendIndices, dim, VertexAttributeFormat.UInt16, b, lists.Count);
        }

        internal List<List<BoneWeight1>> Influences()
        {
            var w = Channel(VertexAttribute.BlendWeight);
            var b = Channel(VertexAttribute.BlendIndices);
            int wd = Dim(VertexAttribute.BlendWeight), bd = Dim(VertexAttribute.BlendIndices);
            var result = new List<List<BoneWeight1>>();
            if (b == null) return result;
            for (int v = 0; v < count; v++)
            {
                var list = new List<BoneWeight1>();
                for (int k = 0; k < bd; k++)
                    list.Add(new BoneWeight1 { boneIndex = (int)Math.Round(b[v * bd + k]), weight = w == null ? (k == 0 ? 1f : 0f) : k < wd ? w[v * wd + k] : 0f });
                result.Add(list);
            }
            return result;
        }

        // ---- indices and submeshes ----

        public int subMeshCount
        {
            get => subs.Length;
            set
            {
                if (value < 0) throw new ArgumentException("subMeshCount can't be negative");
                var keep = subs.Take(value).ToList();
                while (keep.Count < value) keep.Add(new SubMeshDescriptor(indexBuffer.Length, 0));
                subs = keep.ToArray();
            }
        }

        public SubMeshDescriptor GetSubMesh(int index) => subs[index];
        public uint GetIndexCount(int submesh) => (uint)subs[submesh].indexCount;
        public uint GetIndexStart(int submesh) => (uint)subs[submesh].indexStart;
        public MeshTopology GetTopology(int submesh) => subs[submesh].topology;

        public int[] GetIndices(int submesh, bool applyBaseVertex = true)
        {
            var s = subs[submesh];
            var result = new int[s.indexCount];
            for (int i = 0; i < s.indexCount; i++) result[i] = indexBuffer[s.indexStart + i] + (applyBaseVertex ? s.baseVertex : 0);
            return result;
        }

        public int[] GetTriangles(int submesh, bool applyBaseVertex = true) =>
            subs[submesh].topology == MeshTopology.Triangles ? GetIndices(submesh, applyBaseVertex) : new int[0];

        public int[] triangles
        {
            get => Enumerable.Range(0, subs.Length).SelectMany(s => GetTriangles(s)).ToArray();
            set { subMeshCount = 1; SetTriangles(value, 0); }
        }

        public void SetTriangles(IList<int> triangles, int submesh, bool calculateBounds = true, int baseVertex = 0) =>
            SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds, baseVertex);

        /// <summary>Replaces one submesh's indices; the index buffer is laid out again, submesh after submesh.</summary>
        public void SetIndices(IList<int> indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            indices ??= new int[0];
            if (submesh < 0 || submesh >= subs.Length) { Debug.LogError($"Mesh '{name}': submesh {submesh} out of range ({subs.Length})"); return; }
            if (indices.Any(i => i + baseVertex < 0 || i + baseVertex >= count)) { Debug.LogError($"Mesh '{name}': some indices reference out of bounds vertices ({count})"); return; }
            if (format == IndexFormat.UInt16 && indices.Any(i => i > ushort.MaxValue)) { Debug.LogError($"Mesh '{name}': indices past 65535 need the 32-bit index format"); return; }
            var parts = Enumerable.Range(0, subs.Length).Select(s => s == submesh ? indices.ToArray() : GetIndices(s, false)).ToList();
            indexBuffer = parts.SelectMany(p => p).ToArray();
            for (int s = 0, start = 0; s < subs.Length; start += parts[s].Length, s++)
            {
                var d = subs[s];
                d.indexStart = start;
                d.indexCount = parts[s].Length;
                if (s == submesh) { d.topology = topology; d.baseVertex = baseVertex; }
                subs[s] = Measured(d);
            }
            if (calculateBounds) RecalculateBounds();
        }

        public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            if (index < 0 || index >= subs.Length) throw new IndexOutOfRangeException($"submesh {index} out of range ({subs.Length})");
            if (desc.indexStart < 0 || desc.indexStart + desc.indexCount > indexBuffer.Length) throw new ArgumentException("the submesh's indices are past the index buffer");
            subs[index] = (flags & MeshUpdateFlags.DontRecalculateBounds) != 0 ? desc : Measured(desc);
        }

        SubMeshDescriptor Measured(SubMeshDescriptor d)
        {
            var used = Enumerable.Range(d.indexStart, d.indexCount).Select(i => indexBuffer[i] + d.baseVertex).Where(i => i >= 0 && i < count).ToList();
            var p = Channel(VertexAttribute.Position);
            d.firstVertex = used.Count > 0 ? used.Min() : 0;
            d.vertexCount = used.Count > 0 ? used.Max() - d.firstVertex + 1 : 0;
            d.bounds = Enclose(used.Select(i => V3(p, i * 3, Dim(VertexAttribute.Position))));
            return d;
        }

        static Bounds Enclose(IEnumerable<Vector3> points)
        {
            bool any = false;
            var b = default(Bounds);
            foreach (var q in points) { if (!any) b = new Bounds(q, Vector3.zero); else b.Encapsulate(q); any = true; }
            return b;
        }

        public void RecalculateBounds() => RecalculateBounds(MeshUpdateFlags.Default);
        public void RecalculateBounds(MeshUpdateFlags flags)
        {
            box = Enclose(vertices);
            for (int s = 0; s < subs.Length; s++) subs[s] = Measured(subs[s]);
        }

        /// <summary>Area-weighted face normals summed at each vertex the triangles share.</summary>
        public void RecalculateNormals()
        {
            var p = vertices;
            var n = new Vector3[p.Length];
            foreach (var t in Triangles())
            {
                var face = Vector3.Cross(p[t.b] - p[t.a], p[t.c] - p[t.a]);
                n[t.a] += face; n[t.b] += face; n[t.c] += face;
            }
            normals = n.Select(x => x.normalized).ToArray();
        }

        /// <summary>Tangents from the first UV channel, made orthogonal to the normals, w the handedness.</summary>
        public void RecalculateTangents()
        {
            var p = vertices;
            var uvs = uv;
            var n = normals;
            if (uvs.Length != p.Length || n.Length != p.Length) return;
            var tan = new Vector3[p.Length];
            var bit = new Vector3[p.Length];
            foreach (var t in Triangles())
            {
                Vector3 e1 = p[t.b] - p[t.a], e2 = p[t.c] - p[t.a];
                Vector2 d1 = uvs[t.b] - uvs[t.a], d2 = uvs[t.c] - uvs[t.a];
                float det = d1.x * d2.y - d2.x * d1.y;
                if (Mathf.Abs(det) < 1e-12f) continue;
                float r = 1f / det;
                var sdir = (e1 * d2.y - e2 * d1.y) * r;
                var tdir = (e2 * d1.x - e1 * d2.x) * r;
                foreach (var i in new[] { t.a, t.b, t.c }) { tan[i] += sdir; bit[i] += tdir; }
            }
            var result = new Vector4[p.Length];
            for (int i = 0; i < p.Length; i++)
            {
                var t = tan[i] - n[i] * Vector3.Dot(n[i], tan[i]);
                if (t.sqrMagnitude < 1e-12f) t = Vector3.Cross(n[i], Mathf.Abs(n[i].x) < 0.9f ? Vector3.right : Vector3.up);
                t = t.normalized;
                result[i] = new Vector4(t.x, t.y, t.z, Vector3.Dot(Vector3.Cross(n[i], t), bit[i]) < 0f ? -1f : 1f);
            }
            tangents = result;
        }

        IEnumerable<(int a, int b, int c)> Triangles()
        {
            for (int s = 0; s < subs.Length; s++)
            {
                var t = GetTriangles(s);
                for (int i = 0; i + 2 < t.Length; i += 3) yield return (t[i], t[i + 1], t[i + 2]);
            }
        }

        // ---- raw vertex and index buffers ----

        public int vertexAttributeCount => layout.Length;
        public VertexAttributeDescriptor GetVertexAttribute(int index) => layout[index];
        public VertexAttributeDescriptor[] GetVertexAttributes() => (VertexAttributeDescriptor[])layout.Clone();
        public int GetVertexAttributeDimension(VertexAttribute a) => Dim(a);
        public int vertexBufferCount => layout.Length == 0 ? 0 : layout.Max(d => d.stream) + 1;
        public int GetVertexBufferStride(int stream) => layout.Where(d => d.stream == stream).Sum(d => FormatSize(d.format) * d.dimension);

        /// <summary>A new layout; channels the old one had are kept (resized to the new count), others start at zero.</summary>
        public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes)
        {
            if (attributes.Select(a => a.attribute).Distinct().Count() != attributes.Length) throw new ArgumentException("a vertex attribute appears twice");
            if (attributes.Any(a => a.dimension < 1 || a.dimension > 4 || a.stream < 0 || a.stream > 3)) throw new ArgumentException("a vertex attribute's dimension or stream is out of range");
            var next = new float[Channels][];
            foreach (var a in attributes)
            {
                next[(int)a.attribute] = new float[vertexCount * a.dimension];
                var old = data[(int)a.attribute];
                int oldDim = Dim(a.attribute);
                if (old != null)
                    for (int v = 0; v < Math.Min(count, vertexCount); v++)
                        for (int k = 0; k < Math.Min(oldDim, a.dimension); k++) next[(int)a.attribute][v * a.dimension + k] = old[v * oldDim + k];
            }
            data = next;
            count = vertexCount;
            layout = attributes.OrderBy(a => a.attribute).ToArray();
        }

        public void SetVertexBufferData<T>(T[] values, int dataStart, int meshBufferStart, int count, int stream = 0, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            var stride = GetVertexBufferStride(stream);
            if (stride == 0) throw new ArgumentException($"no vertex attribute uses stream {stream}");
            var bytes = PackStream(stream);
            var source = MemoryMarshal.AsBytes(new ReadOnlySpan<T>(values, dataStart, count));
            int at = meshBufferStart * Marshal.SizeOf<T>();
            if (at + source.Length > bytes.Length) throw new ArgumentException("the data runs past the vertex buffer");
            source.CopyTo(new Span<byte>(bytes, at, source.Length));
            UnpackStream(stream, bytes);
        }
        public void SetVertexBufferData<T>(NativeArray<T> values, int dataStart, int meshBufferStart, int count, int stream = 0, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct =>
            SetVertexBufferData(values.ToArray(), dataStart, meshBufferStart, count, stream, flags);

        public void SetIndexBufferParams(int indexCount, IndexFormat format)
        {
            var next = new int[indexCount];
            Array.Copy(indexBuffer, next, Math.Min(indexCount, indexBuffer.Length));
            indexBuffer = next;
            this.format = format;
        }

        public void SetIndexBufferData<T>(T[] values, int dataStart, int meshBufferStart, int count, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            var bytes = PackIndices();
            var source = MemoryMarshal.AsBytes(new ReadOnlySpan<T>(values, dataStart, count));
            int at = meshBufferStart * Marshal.SizeOf<T>();
            if (at + source.Length > bytes.Length) throw new ArgumentException("the data runs past the index buffer");
            source.CopyTo(new Span<byte>(bytes, at, source.Length));
            int size = format == IndexFormat.UInt16 ? 2 : 4;
            for (int i = 0; i < indexBuffer.Length; i++)
                indexBuffer[i] = size == 2 ? BitConverter.ToUInt16(bytes, i * 2) : BitConverter.ToInt32(bytes, i * 4);
        }
        public void SetIndexBufferData<T>(NativeArray<T> values, int dataStart, int meshBufferStart, int count, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct =>
            SetIndexBufferData(values.ToArray(), dataStart, meshBufferStart, count, flags);

        /// <summary>A copy of one vertex stream in a GPU buffer; null for a stream no attribute uses.</summary>
        public GraphicsBuffer GetVertexBuffer(int index) =>
            index >= 0 && index < vertexBufferCount && GetVertexBufferStride(index) > 0 ? new GraphicsBuffer(GraphicsBuffer.Target.Vertex, count, GetVertexBufferStride(index), PackStream(index)) : null;

        /// <summary>
        /// This stub returns a copy of the packed indices, so writing into the returned buffer
        /// leaves the mesh unchanged; in Unity it gives direct access to the mesh's own GPU index
        /// buffer.
        /// </summary>
        public GraphicsBuffer GetIndexBuffer() => new GraphicsBuffer(GraphicsBuffer.Target.Index, indexBuffer.Length, format == IndexFormat.UInt16 ? 2 : 4, PackIndices());

        internal byte[] PackStream(int stream)
        {
            int stride = GetVertexBufferStride(stream);
            var bytes = new byte[count * stride];
            int offset = 0;
            foreach (var d in layout.Where(d => d.stream == stream))
            {
                int size = FormatSize(d.format);
                var values = data[(int)d.attribute];
                for (int v = 0; v < count; v++)
                    for (int k = 0; k < d.dimension; k++) Write(bytes, v * stride + offset + k * size, d.format, values[v * d.dimension + k]);
                offset += size * d.dimension;
            }
            return bytes;
        }

        void UnpackStream(int stream, byte[] bytes)
        {
            int stride = GetVertexBufferStride(stream);
            int offset = 0;
            foreach (var d in layout.Where(d => d.stream == stream))
            {
                int size = FormatSize(d.format);
                var values = data[(int)d.attribute];
                for (int v = 0; v < count; v++)
                    for (int k = 0; k < d.dimension; k++) values[v * d.dimension + k] = ReadValue(bytes, v * stride + offset + k * size, d.format);
                offset += size * d.dimension;
            }
        }

        internal byte[] PackIndices()
        {
            int size = format == IndexFormat.UInt16 ? 2 : 4;
            var bytes = new byte[indexBuffer.Length * size];
            for (int i = 0; i < indexBuffer.Length; i++)
                if (size == 2) BitConverter.GetBytes((ushort)indexBuffer[i]).CopyTo(bytes, i * 2);
                else BitConverter.GetBytes(indexBuffer[i]).CopyTo(bytes, i * 4);
            return bytes;
        }

        internal static int FormatSize(VertexAttributeFormat f) => f switch
        {
            VertexAttributeFormat.Float32 or VertexAttributeFormat.UInt32 or VertexAttributeFormat.SInt32 => 4,
            VertexAttributeFormat.Float16 or VertexAttributeFormat.UNorm16 or VertexAttributeFormat.SNorm16 or VertexAttributeFormat.UInt16 or VertexAttributeFormat.SInt16 => 2,
            _ => 1,
        };

        static float ReadValue(byte[] b, int at, VertexAttributeFormat f) => f switch
        {
            VertexAttributeFormat.Float32 => BitConverter.ToSingle(b, at),
            VertexAttributeFormat.Float16 => Mathf.HalfToFloat(BitConverter.ToUInt16(b, at)),
            VertexAttributeFormat.UNorm8 => b[at] / 255f,
            VertexAttributeFormat.SNorm8 => Math.Max(-1f, (sbyte)b[at] / 127f),
            VertexAttributeFormat.UNorm16 => BitConverter.ToUInt16(b, at) / 65535f,
            VertexAttributeFormat.SNorm16 => Math.Max(-1f, BitConverter.ToInt16(b, at) / 32767f),
            VertexAttributeFormat.UInt8 => b[at],
            VertexAttributeFormat.SInt8 => (sbyte)b[at],
            VertexAttributeFormat.UInt16 => BitConverter.ToUInt16(b, at),
            VertexAttributeFormat.SInt16 => BitConverter.ToInt16(b, at),
            VertexAttributeFormat.UInt32 => BitConverter.ToUInt32(b, at),
            _ => BitConverter.ToInt32(b, at),
        };

        static void Write(byte[] b, int at, VertexAttributeFormat f, float v)
        {
            double R(double x, double lo, double hi) => Math.Round(Math.Min(hi, Math.Max(lo, x)));
            byte[] bytes = f switch
            {
                VertexAttributeFormat.Float32 => BitConverter.GetBytes(v),
                VertexAttributeFormat.Float16 => BitConverter.GetBytes(FloatToHalf(v)),
                VertexAttributeFormat.UNorm8 => new[] { (byte)R(v * 255.0, 0, 255) },
                VertexAttributeFormat.SNorm8 => new[] { (byte)(sbyte)R(v * 127.0, -127, 127) },
                VertexAttributeFormat.UNorm16 => BitConverter.GetBytes((ushort)R(v * 65535.0, 0, 65535)),
                VertexAttributeFormat.SNorm16 => BitConverter.GetBytes((short)R(v * 32767.0, -32767, 32767)),
                VertexAttributeFormat.UInt8 => new[] { (byte)R(v, 0, 255) },
                VertexAttributeFormat.SInt8 => new[] { (byte)(sbyte)R(v, -128, 127) },
                VertexAttributeFormat.UInt16 => BitConverter.GetBytes((ushort)R(v, 0, 65535)),
                VertexAttributeFormat.SInt16 => BitConverter.GetBytes((short)R(v, -32768, 32767)),
                VertexAttributeFormat.UInt32 => BitConverter.GetBytes((uint)R(v, 0, uint.MaxValue)),
                _ => BitConverter.GetBytes((int)R(v, int.MinValue, int.MaxValue)),
            };
            bytes.CopyTo(b, at);
        }

        /// <summary>A float to IEEE 754 half precision bits, rounded to nearest.</summary>
        static ushort FloatToHalf(float value)
        {
            int bits = BitConverter.ToInt32(BitConverter.GetBytes(value), 0);
            int sign = (bits >> 16) & 0x8000, exponent = ((bits >> 23) & 0xff) - 127 + 15, mantissa = bits & 0x7fffff;
            if (((bits >> 23) & 0xff) == 0xff) return (ushort)(sign | 0x7c00 | (mantissa != 0 ? 0x200 : 0));
            if (exponent >= 31) return (ushort)(sign | 0x7c00);
            if (exponent <= 0)
            {
                if (exponent < -10) return (ushort)sign;
                mantissa |= 0x800000;
                int shift = 14 - exponent;
                return (ushort)(sign | ((mantissa + (1 << (shift - 1))) >> shift));
            }
            int half = sign | (exponent << 10) | (mantissa >> 13);
            if ((mantissa & 0x1fff) > 0x1000 || ((mantissa & 0x1fff) == 0x1000 && (half & 1) == 1)) half++;
            return (ushort)half;
        }

        // ---- read-only snapshots ----

        public static MeshDataArray AcquireReadOnlyMeshData(Mesh mesh)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            if (!mesh.isReadable) throw new InvalidOperationException($"Not allowed to access vertex data on mesh '{mesh.name}' (isReadable is false; Read/Write must be enabled in import settings)");
            return new MeshDataArray(new[] { new MeshData(mesh) });
        }

        public struct MeshDataArray : IDisposable
        {
            readonly MeshData[] items;
            internal MeshDataArray(MeshData[] items) => this.items = items;
            public int Length => items.Length;
            public MeshData this[int index] => items[index];
            /// <summary>
            /// Does nothing in this stub, so the snapshot stays usable after disposal; in Unity,
            /// Dispose releases the mesh data, which must not be used afterwards.
            /// </summary>
            public void Dispose() { }
        }

        /// <summary>A snapshot of a mesh's buffers as they were when acquired.</summary>
        public struct MeshData
        {
            readonly byte[][] streams;
            readonly byte[] indices;
            readonly SubMeshDescriptor[] subs;

            internal MeshData(Mesh mesh)
            {
                vertexCount = mesh.count;
                streams = Enumerable.Range(0, mesh.vertexBufferCount).Select(mesh.PackStream).ToArray();
                indices = mesh.PackIndices();
                indexFormat = mesh.format;
                subs = (SubMeshDescriptor[])mesh.subs.Clone();
            }

            public int vertexCount { get; }
            public int vertexBufferCount => streams.Length;
            public IndexFormat indexFormat { get; }
            public int subMeshCount => subs.Length;
            public SubMeshDescriptor GetSubMesh(int index) => subs[index];
            public NativeArray<T> GetVertexData<T>(int stream = 0) where T : struct => Cast<T>(streams[stream]);
            public NativeArray<T> GetIndexData<T>() where T : struct => Cast<T>(indices);
            static NativeArray<T> Cast<T>(byte[] bytes) where T : struct => new NativeArray<T>(MemoryMarshal.Cast<byte, T>(bytes).ToArray(), Allocator.None);
        }
    }
}
