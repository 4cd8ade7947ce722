/*
 * Turns a Unity mesh into plain per-vertex arrays and rebuilds it as a skinned tube that a rig can
 * bend. FromReadable copies the mesh's raw vertex streams, index buffer and submesh descriptors,
 * then hands them to Decode, which unpacks every attribute into floats and then into the typed
 * channels below. Check compares the decoded data with the live mesh, and Carries names what was
 * found. Smooth runs Subdivide, which grows every per-vertex channel in step and rewrites Indices
 * in place, then lays joints along the rig axis and writes a new Mesh with bone weights and bind
 * poses. Because Subdivide mutates this instance, Carries and VertexCount have to be read before
 * it runs, and Smooth does exactly that.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Object = UnityEngine.Object;
using UnityEngine;
using UnityEngine.Rendering;

namespace BestiaryRedux.Enemies.Leviathan;

// A mesh's vertex channels and submeshes, read from its raw buffers. **Check** reports a channel that did not come through,
// **Subdivide** splits long triangles along an axis so the tube has vertices to bend, and **Smooth** rebuilds it as one
// skinned mesh over joints along the body.
internal sealed class LeviathanMeshData
{
    /// <summary>
    /// Every other per-vertex channel is indexed in step with this one, and VertexCount follows its
    /// length.
    /// </summary>
    internal Vector3[] Positions = Array.Empty<Vector3>();
    internal Vector3[]? Normals;
    internal Vector4[]? Tangents;
    internal Color[]? Colors;
    /// <summary>
    /// One list per texture channel, TexCoord0 to TexCoord7, always held as Vector4 whatever the
    /// source width. A list stays null when its channel is absent. Subdivide appends to these lists
    /// directly.
    /// </summary>
    internal readonly List<Vector4>?[] Uvs = new List<Vector4>?[8];
    /// <summary>
    /// The source width of each UV channel, so that Smooth can write it back as Vector2, Vector3 or
    /// Vector4.
    /// </summary>
    internal readonly int[] UvDims = new int[8];
    /// <summary>
    /// Set only when the mesh had blend indices. Weights on their own are never turned into this
    /// array.
    /// </summary>
    internal BoneWeight[]? Weights;
    /// <summary>
    /// One index array per submesh, with baseVertex already added, so each entry is an absolute
    /// vertex index.
    /// </summary>
    internal int[][] Indices = Array.Empty<int[]>();
    /// <summary>
    /// Runs parallel to Indices. Subdivide splits only the submeshes marked Triangles.
    /// </summary>
    internal MeshTopology[] Topologies = Array.Empty<MeshTopology>();
    internal int VertexCount => Positions.Length;

    // Streams come packed end to end in whatever format the mesh asked for, which need not be floats: a mesh can ship its
    // colours as bytes, or its UVs as half floats. UnityEngine.Rendering.VertexAttributeFormat has the names.
    internal static LeviathanMeshData Decode(VertexAttributeDescriptor[] attributes, byte[][] streams, int[] strides,
        int vertexCount, byte[] indexBytes, IndexFormat format, SubMeshDescriptor[] subMeshes)
    {
        LeviathanMeshData data = new();
        // The running byte offset of the next attribute within one vertex of each stream.
        // Attributes are packed in the order given. For example, Float32×3 position then Float32×3
        // normal in stream 0 gives the position offset 0 and the normal offset 12.
        int[] offsets = new int[streams.Length];
        float[]? blendWeights = null;
        int[]? blendIndices = null;
        int weightDims = 0, indexDims = 0;
        foreach (VertexAttributeDescriptor attribute in attributes)
        {
            int width = FormatSize(attribute.format) * attribute.dimension;
            int offset = offsets[attribute.stream];
            offsets[attribute.stream] += width;
            byte[]? stream = attribute.stream < streams.Length ? streams[attribute.stream] : null;
            if (stream == null)
                throw new InvalidOperationException($"stream {attribute.stream} wasn't read");
            int stride = strides[attribute.stream];
            float[] values = new float[vertexCount * attribute.dimension];
            for (int vertex = 0; vertex < vertexCount; vertex++)
                for (int d = 0; d < attribute.dimension; d++)
                    values[vertex * attribute.dimension + d] = Read(stream, vertex * stride + offset + d * FormatSize(attribute.format), attribute.format);
            switch (attribute.attribute)
            {
                case VertexAttribute.Position: data.Positions = Vec3(values, attribute.dimension, vertexCount); break;
                case VertexAttribute.Normal: data.Normals = Vec3(values, attribute.dimension, vertexCount); break;
                case VertexAttribute.Tangent: data.Tangents = Vec4(values, attribute.dimension, vertexCount); break;
                // A colour with only three components gets an alpha of 1, through the default w
                // passed to Vec4.
                case VertexAttribute.Color: Vector4[] rgba = Vec4(values, attribute.dimension, vertexCount, 1f);
                    data.Colors = rgba.Select(x => new Color(x.x, x.y, x.z, x.w)).ToArray(); break;
                case VertexAttribute.BlendWeight: blendWeights = values; weightDims = attribute.dimension; break;
                // Read returns floats, so bone indices are rounded back to integers.
                case VertexAttribute.BlendIndices: blendIndices = values.Select(x => (int)Math.Round(x)).ToArray(); indexDims = attribute.dimension; break;
                default:
                {
                    // Any other attribute is treated as a texture channel by its distance from
                    // TexCoord0. Anything outside 0 to 7 is dropped.
                    int channel = (int)attribute.attribute - (int)VertexAttribute.TexCoord0;
                    if (channel is >= 0 and < 8)
                    {
                        data.Uvs[channel] = Vec4(values, attribute.dimension, vertexCount).ToList();
                        data.UvDims[channel] = attribute.dimension;
                    }
                    break;
                }
            }
        }
        // Only the Position case assigns an array of vertexCount length. With any vertices, a mesh
        // without a position attribute therefore fails here.
        if (data.Positions.Length != vertexCount)
            throw new InvalidOperationException("no positions");
        if (blendIndices != null)
        {
            data.Weights = new BoneWeight[vertexCount];
            for (int v = 0; v < vertexCount; v++)
            {
                // Slots past the index width get weight 0. If no weight stream exists, or the slot
                // lies past its width, the first slot gets 1 and the rest get 0. So a one-index
                // mesh without weights binds each vertex wholly to its single bone.
                float W(int i) => i < indexDims
                    ? blendWeights == null || i >= weightDims ? i == 0 ? 1f : 0f : blendWeights[v * weightDims + i]
                    : 0f;
                int I(int i) => i < indexDims ? blendIndices[v * indexDims + i] : 0;
                data.Weights[v] = new BoneWeight { boneIndex0 = I(0), weight0 = W(0), boneIndex1 = I(1), weight1 = W(1),
                    boneIndex2 = I(2), weight2 = W(2), boneIndex3 = I(3), weight3 = W(3) };
            }
        }
        // Any format other than UInt16 is read as 4-byte indices.
        int indexSize = format == IndexFormat.UInt16 ? 2 : 4;
        data.Indices = new int[subMeshes.Length][];
        data.Topologies = new MeshTopology[subMeshes.Length];
        for (int s = 0; s < subMeshes.Length; s++)
        {
            SubMeshDescriptor sub = subMeshes[s];
            int[] triangles = new int[sub.indexCount];
            for (int i = 0; i < sub.indexCount; i++)
            {
                // indexStart counts indices, not bytes, so it is scaled by the index size.
                int at = (sub.indexStart + i) * indexSize;
                int idx = (int)(indexSize == 2 ? BitConverter.ToUInt16(indexBytes, at) : BitConverter.ToUInt32(indexBytes, at));
                // Adding baseVertex makes the index absolute. The range check then rejects
                // anything outside the decoded vertices rather than letting it reach Subdivide or
                // Smooth.
                triangles[i] = idx + sub.baseVertex;
                if (triangles[i] < 0 || triangles[i] >= vertexCount)
                    throw new InvalidOperationException($"an index ({triangles[i]}) past its {vertexCount} vertices");
            }
            data.Indices[s] = triangles;
            data.Topologies[s] = sub.topology;
        }
        return data;
    }

    // A readable mesh, read through MeshDataArray.
    internal static LeviathanMeshData? FromReadable(Mesh mesh, out string why)
    {
        // A mesh that isn't readable is refused up front, and why explains it, instead of reaching
        // AcquireReadOnlyMeshData.
        if (!mesh.isReadable)
        {
            why = "its mesh isn't readable";
            return null;
        }
        try
        {
            using Mesh.MeshDataArray arrays = Mesh.AcquireReadOnlyMeshData(mesh);
            // Only one mesh was acquired, so the array holds a single entry.
            Mesh.MeshData data = arrays[0];
            List<VertexAttributeDescriptor> attributes = new();
            // The attributes are kept in the mesh's declared order, because Decode derives each
            // one's byte offset from the order within its stream.
            for (int i = 0; i < mesh.vertexAttributeCount; i++)
                attributes.Add(mesh.GetVertexAttribute(i));
            int streamCount = data.vertexBufferCount;
            byte[][] streams = new byte[streamCount][];
            int[] strides = new int[streamCount];
            for (int stream = 0; stream < streamCount; stream++)
            {
                // The buffers are copied into managed arrays, since the MeshDataArray is disposed
                // when this block ends.
                streams[stream] = data.GetVertexData<byte>(stream).ToArray();
                strides[stream] = mesh.GetVertexBufferStride(stream);
            }
            byte[] indexBytes = data.GetIndexData<byte>().ToArray();
            var subMeshes = Enumerable.Range(0, data.subMeshCount).Select(data.GetSubMesh).ToArray();
            // On success why is empty. On failure the return is null and why holds the reason.
            why = "";
            return Decode(attributes.ToArray(), streams, strides, data.vertexCount, indexBytes, data.indexFormat, subMeshes);
        }
        catch (Exception e)
        {
            // Any exception raised while reading or decoding becomes a null result carrying the
            // exception's type and message.
            why = e.GetType().Name + ": " + e.Message;
            return null;
        }
    }

    // The test. Null when it is a copy of **that** mesh, not just one the right size; otherwise what differs.
    internal string? Check(Mesh mesh)
    {
        // Counts are compared first, and the first difference found is the one reported.
        if (VertexCount != mesh.vertexCount)
            return $"positions: {VertexCount} vertices, not {mesh.vertexCount}";
        if (Indices.Length != mesh.subMeshCount)
            return $"submeshes: {Indices.Length}, not {mesh.subMeshCount}";
        // The decoded positions' box must match mesh.bounds in both centre and size to within 2%
        // of the mesh's diagonal, and never less than 0.001. For a diagonal of 10, each may be off
        // by at most 0.2.
        Bounds box = new(Positions[0], Vector3.zero);
        foreach (Vector3 p in Positions)
            box.Encapsulate(p);
        float size = Mathf.Max(0.001f, mesh.bounds.size.magnitude);
        if ((box.center - mesh.bounds.center).magnitude > 0.02f * size || (box.size - mesh.bounds.size).magnitude > 0.02f * size)
            return $"positions: they span {box}, the mesh {mesh.bounds}";
        // The number of distinct UVs a channel must show is a function of VertexCount, bounded
        // below by 2 and above by 16. For example, 100 vertices gives 12, 8 vertices gives 2 and
        // 1000 gives 16.
        int buckets = Mathf.Min(16, Mathf.Max(2, VertexCount / 8));
        // Only the channels the live mesh declares are checked, so an extra decoded channel never
        // fails the test.
        foreach (VertexAttributeDescriptor attribute in mesh.GetVertexAttributes())
        {
            switch (attribute.attribute)
            {
                case VertexAttribute.Normal:
                    if (Normals is not { } normals) return "normals: not read";
                    float normalLength = normals.Average(x => x.magnitude);
                    // The average normal length must lie between 0.9 and 1.1, which a mis-scaled
                    // format would not give.
                    if (normalLength is < 0.9f or > 1.1f)
                        return $"normals: their length averages {normalLength:0.00}, not 1";
                    break;
                case VertexAttribute.Tangent:
                    if (Tangents is not { } tangents) return "tangents: not read";
                    float tangentLength = tangents.Average(x => new Vector3(x.x, x.y, x.z).magnitude);
                    // Besides the average length, every tangent's w must be within 0.01 of +1 or
                    // −1.
                    if (tangentLength is (< 0.9f or > 1.1f) || tangents.Any(x => Mathf.Abs(Mathf.Abs(x.w) - 1f) > 0.01f))
                        return $"tangents: their length averages {tangentLength:0.00} or their sign isn't ±1";
                    break;
                case VertexAttribute.Color:
                    if (Colors == null) return "colours: not read";
                    break;
                // Both blend attributes test the same combined Weights. Each vertex's four weights
                // must sum to 1 within 0.02.
                case VertexAttribute.BlendWeight or VertexAttribute.BlendIndices:
                    if (Weights == null) return "bone weights: not read";
                    if (Weights.Any(w => Mathf.Abs(w.weight0 + w.weight1 + w.weight2 + w.weight3 - 1f) > 0.02f)) return "bone weights: they don't add up to 1";
                    break;
                default:
                    int channel = (int)attribute.attribute - (int)VertexAttribute.TexCoord0;
                    // Position and any other attribute that isn't a texture channel land here and
                    // are skipped.
                    if (channel is < 0 or >= 8) break;
                    List<Vector4>? uv = Uvs[channel];
                    if (uv == null) return $"uv{channel}: not read";
                    // few distinct values, or all of them in one spot, draw one flat colour
                    int distinct = uv.Select(x => new Vector2(x.x, x.y)).Distinct().Take(buckets).Count();
                    float spread = Mathf.Max(uv.Max(x => x.x) - uv.Min(x => x.x), uv.Max(x => x.y) - uv.Min(x => x.y));
                    // For example, with buckets 12, a channel with 5 distinct values fails, and so
                    // does one whose values all lie within 0.001 of each other on both axes.
                    if (distinct < buckets || spread < 1e-3f)
                        return $"uv{channel}: only {distinct} different values spread over {spread:0.000} (it would draw one flat colour)";
                    break;
            }
        }
        return null;
    }

    // What is on it, in the words the console line uses.
    internal string Carries()
    {
        // Positions always lead, the UV channels come in channel order, and the submesh count
        // closes the list.
        List<string> carries = ["positions"];
        if (Normals != null) carries.Add("normals");
        if (Tangents != null) carries.Add("tangents");
        for (int channel = 0; channel < Uvs.Length; channel++)
            if (Uvs[channel] != null) carries.Add($"uv{channel}");
        if (Colors != null) carries.Add("colours");
        if (Weights != null) carries.Add("bone weights");
        carries.Add($"{Indices.Length} submeshes");
        return string.Join(", ", carries);
    }

    // Midpoint split of every triangle longer than **span** along **axis**, repeatedly, so the straight runs between the rings
    // get vertices to bend. Everything is lerped, which keeps every channel consistent.
    internal void Subdivide(Vector3 axis, float span, int maxTriangles = 400_000)
    {
        // The fixed arrays are copied into lists so that Mid can append to them. They are written
        // back once every pass is done.
        List<Vector3> positions = Positions.ToList();
        List<Vector3>? normals = Normals?.ToList();
        List<Vector4>? tangents = Tangents?.ToList();
        List<Color>? colors = Colors?.ToList();
        List<BoneWeight>? weights = Weights?.ToList();
        // An edge counts as long when its extent along axis is greater than span.
        bool Long(int a, int b) => Mathf.Abs(Vector3.Dot(positions[a] - positions[b], axis)) > span;
        // Each pass halves a long edge at most once, so at most twelve halvings happen. Edges that
        // are still long after that stay unsplit.
        for (int pass = 0; pass < 12; pass++)
        {
            // The midpoints are shared across all submeshes within a pass. An edge used by two
            // triangles therefore gets one midpoint vertex, and the surface stays connected.
            Dictionary<(int, int), int> mids = new();
            int Mid(int a, int b)
            {
                (int, int) key = a < b ? (a, b) : (b, a);
                if (mids.TryGetValue(key, out int found)) return found;
                // Every per-vertex list, including Uvs, grows by one here, so the new vertex has
                // the same index in all of them.
                int index = positions.Count;
                positions.Add((positions[a] + positions[b]) * 0.5f);
                normals?.Add((normals[a] + normals[b]).normalized);
                if (tangents != null)
                {
                    Vector3 t = (Vector3)tangents[a] + (Vector3)tangents[b];
                    // When the two tangents cancel out, the first end's tangent is kept. Its w is
                    // always taken from the first end.
                    t = t.sqrMagnitude > 1e-8f ? t.normalized : (Vector3)tangents[a];
                    tangents.Add(new Vector4(t.x, t.y, t.z, tangents[a].w));
                }
                colors?.Add(Color.Lerp(colors[a], colors[b], 0.5f));
                for (int channel = 0; channel < 8; channel++)
                    Uvs[channel]?.Add((Uvs[channel]![a] + Uvs[channel]![b]) * 0.5f);
                weights?.Add(Blend(weights[a], weights[b]));
                mids[key] = index;
                return index;
            }
            bool changed = false;
            // The triangle count is taken over all submeshes, whatever their topology. Once it
            // passes maxTriangles, the rest of the triangles are copied unsplit, and each split
            // adds to it as it happens.
            int total = Indices.Sum(i => i.Length) / 3;
            for (int s = 0; s < Indices.Length; s++)
            {
                if (Topologies[s] != MeshTopology.Triangles) continue;
                int[] old = Indices[s];
                List<int> next = new(old.Length * 2);
                // Indices are read three at a time, so a leftover one or two at the end are not
                // carried into next.
                for (int t = 0; t + 2 < old.Length; t += 3)
                {
                    int a = old[t]; int b = old[t + 1]; int c = old[t + 2];
                    bool ab = Long(a, b), bc = Long(b, c), ca = Long(c, a);
                    int count = (ab ? 1 : 0) + (bc ? 1 : 0) + (ca ? 1 : 0);
                    if (count == 0 || total > maxTriangles) { next.AddRange(new[] { a, b, c }); continue; }
                    changed = true;
                    // With all three sides long, the triangle becomes four: three corner triangles
                    // and a middle one, each keeping the original winding.
                    if (count == 3)
                    {
                        int ab2 = Mid(a, b), bc2 = Mid(b, c), ca2 = Mid(c, a);
                        next.AddRange(new[] { a, ab2, ca2, ab2, b, bc2, ca2, bc2, c, ab2, bc2, ca2 });
                        total += 3;
                    }
                    else
                    {
                        // rotate so a long side is (a, b), and with two of them (b, c) as well
                        if (count == 1) { if (bc) { (a, b, c) = (b, c, a); } else if (ca) { (a, b, c) = (c, a, b); } }
                        else if (!ab) { (a, b, c) = (b, c, a); }
                        else if (!bc) { (a, b, c) = (c, a, b); }
                        // One long side gives two triangles that share the midpoint. Two long
                        // sides give three. The rotations above only cycle the corners, so the
                        // winding is unchanged.
                        if (count == 1) { int m = Mid(a, b); next.AddRange(new[] { a, m, c, m, b, c }); total++; }
                        else { int ab2 = Mid(a, b), bc2 = Mid(b, c); next.AddRange(new[] { a, ab2, bc2, a, bc2, c, ab2, b, bc2 }); total += 2; }
                    }
                }
                Indices[s] = next.ToArray();
            }
            // A pass that split nothing ends the loop early.
            if (!changed) break;
        }
        Positions = positions.ToArray();
        Normals = normals?.ToArray();
        Tangents = tangents?.ToArray();
        Colors = colors?.ToArray();
        Weights = weights?.ToArray();
    }

    // A midpoint's weight: both ends' weights at half each, the heaviest four kept and normalised.
    private static BoneWeight Blend(BoneWeight x, BoneWeight y)
    {
        // Each end contributes half its weight per bone, and bones with zero weight are skipped.
        // For example, x wholly on bone 3 and y split 0.5/0.5 between bones 3 and 5 give bone 3
        // 0.75 and bone 5 0.25.
        Dictionary<int, float> sum = new();
        foreach ((int bone, float w) in new[] { (x.boneIndex0, x.weight0), (x.boneIndex1, x.weight1), (x.boneIndex2, x.weight2), (x.boneIndex3, x.weight3),
            (y.boneIndex0, y.weight0), (y.boneIndex1, y.weight1), (y.boneIndex2, y.weight2), (y.boneIndex3, y.weight3) })
            if (w > 0) sum[bone] = (sum.TryGetValue(bone, out float s) ? s : 0) + w * .5f;
        List<KeyValuePair<int, float>> top = sum.OrderByDescending(kv => kv.Value).Take(4).ToList();
        // The floor on the total only guards the division. With no positive weights at all, top is
        // empty and the result stays all zero.
        float total = Mathf.Max(1e-6f, top.Sum(kv => kv.Value));
        BoneWeight result = new();
        if (top.Count > 0) { result.boneIndex0 = top[0].Key; result.weight0 = top[0].Value / total; }
        if (top.Count > 1) { result.boneIndex1 = top[1].Key; result.weight1 = top[1].Value / total; }
        if (top.Count > 2) { result.boneIndex2 = top[2].Key; result.weight2 = top[2].Value / total; }
        if (top.Count > 3) { result.boneIndex3 = top[3].Key; result.weight3 = top[3].Value / total; }
        return result;
    }

    // The mesh a rig bends: joints every **step** along the body, each vertex weighted over its two neighbouring joints, and
    // the limbs kept as riders on the bind poses they had.
    internal LeviathanRig Smooth(LeviathanRig rig, Matrix4x4[] binds, Mesh source, float step, string bending)
    {
        // The channel list and vertex count are taken before Subdivide changes both, for the
        // Carries line at the end.
        string carries = Carries();
        int countBefore = VertexCount;
        Subdivide(rig.Axis, step);
        LeviathanRig result = rig.Copy();
        if (rig.ExactLength)
            result.Overlap = Mathf.Min(rig.Overlap, 1.5f * step);
        // The tube's per-ring cross-sections, to put the cuts where the sections match.
        LeviathanProfile? profile = LeviathanProfile.Measure(Positions, Indices.Length > 0 ? Indices[0] : Array.Empty<int>(), rig, step * 0.5f);
        string matched = "";
        if (rig.ExactLength && profile != null)
        {
            result.Profile = profile;
            (float before, float after) = result.MatchCuts();
            // MatchCuts reports the distance before and after. Multiplying by rig.Scale gives the
            // metres shown in the text.
            matched = $"its cuts moved to where the pieces' cross-sections match ({before * rig.Scale:0.00} m apart before, {after * rig.Scale:0.00} m now)";
        }
        // The joints: where the rig laid the cuts...
        List<float> knots = new[] { result.TailBack, result.TailFront, result.MiddleBack, result.MiddleFront, result.HeadBack, result.HeadFront }
            .Where(x => x >= rig.TailBack && x <= rig.HeadFront).OrderBy(x => x).ToList();
        // ...every step in between, so the tube has vertices to bend...
        List<float> stops = new() { knots[0] };
        for (int i = 0; i + 1 < knots.Count; i++)
        {
            float from = knots[i], to = knots[i + 1];
            // Cuts closer than 1e-4 add no stop, so no two joints share a position.
            if (to - from < 1e-4f) continue;
            // Each gap is cut into pieces no longer than step. A gap of 2.5 with step 1 gives 3
            // pieces. A gap of exactly 2 gives 2, because the small epsilon stops an exact
            // multiple from rounding up.
            int pieces = Mathf.Max(1, Mathf.CeilToInt((to - from) / step - 1e-4f));
            for (int k = 1; k <= pieces; k++) stops.Add(Mathf.Lerp(from, to, (float)k / pieces));
        }
        float[] t = stops.ToArray();
        int count = t.Length;
        // ...each vertex weighted over its two neighbouring joints...
        HashSet<int> spine = new(rig.Spine);
        // Every bone that isn't on the spine becomes a rider. In the new mesh, rider r is bone
        // count + r, after all the joints.
        int[] riders = Enumerable.Range(0, rig.Bones).Where(b => !spine.Contains(b)).ToArray();
        List<BoneWeight1> all = new();
        byte[] influenceCounts = new byte[VertexCount];
        for (int i = 0; i < VertexCount; i++)
        {
            List<(int bone, float weight)> keep = new();
            float pinned = 0;
            if (Weights is { } weights)
            {
                BoneWeight w = weights[i];
                foreach ((int b, float wgt) in new[] { (w.boneIndex0, w.weight0), (w.boneIndex1, w.weight1), (w.boneIndex2, w.weight2), (w.boneIndex3, w.weight3) })
                {
                    int rider = Array.IndexOf(riders, b);
                    // the limbs keep their own weights, the two heaviest of them
                    if (wgt > 0 && rider >= 0) { keep.Add((count + rider, wgt)); pinned += wgt; }
                }
            }
            // Only the two heaviest rider weights survive. pinned is then recomputed from those
            // two and capped at 1, replacing the sum over all riders.
            keep = keep.OrderByDescending(x => x.weight).Take(2).ToList();
            pinned = Mathf.Clamp01(keep.Sum(x => x.weight));
            float at = Vector3.Dot(Positions[i], rig.Axis);
            // A miss gives the insertion point as a complement, and the joint below it is one
            // less. Clamping keeps hit + 1 valid, so vertices beyond either end attach to the end
            // pair. For example, t = [0, 1, 2] and at = 1.4 give hit 1 and toward 0.4.
            int hit = Array.BinarySearch(t, at); hit = Mathf.Clamp(hit < 0 ? ~hit - 1 : hit, 0, count - 2);
            float toward = Mathf.Clamp01(Mathf.InverseLerp(t[hit], t[hit + 1], at));
            float rest = 1 - pinned;
            // Whatever weight the riders leave is shared between the two joints around the vertex,
            // in proportion to how close the vertex lies to each.
            keep.AddRange(new[] { (hit, rest * (1 - toward)), (hit + 1, rest * toward) });
            // Weights that are too small are dropped, and the rest are sorted heaviest first, as
            // SetBoneWeights takes them per vertex.
            keep = keep.Where(x => x.weight > 1e-5f).OrderByDescending(x => x.weight).ToList();
            // A vertex with nothing left is tied wholly to its lower joint.
            if (keep.Count == 0) keep.Add((hit, 1f));
            // There are at most two riders and two joints, so the count always fits in a byte.
            influenceCounts[i] = (byte)keep.Count;
            float total = keep.Sum(x => x.weight);
            foreach ((int bone, float w) in keep)
                all.Add(new BoneWeight1 { boneIndex = bone, weight = w / total });
        }
        // ...and written back as the mesh it was smoothed from, so the same shader, textures and submeshes draw it.
        Mesh mesh = new()
        {
            name = "BestiaryRedux " + source.name + " (smooth)",
            indexFormat = VertexCount > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16
        };
        mesh.SetVertices(Positions);
        if (Normals != null) mesh.SetNormals(Normals);
        if (Tangents != null) mesh.SetTangents(Tangents);
        if (Colors != null) mesh.SetColors(Colors);
        for (int channel = 0; channel < Uvs.Length; channel++)
            if (Uvs[channel] is { } uv)
            {
                // Each UV channel is written back at the width it was decoded from, so a shader
                // still reads the same components.
                if (UvDims[channel] <= 2) mesh.SetUVs(channel, uv.Select(x => new Vector2(x.x, x.y)).ToList());
                else if (UvDims[channel] == 3) mesh.SetUVs(channel, uv.Select(x => new Vector3(x.x, x.y, x.z)).ToList());
                else mesh.SetUVs(channel, uv);
            }
        mesh.subMeshCount = Indices.Length;
        for (int s = 0; s < Indices.Length; s++)
            mesh.SetIndices(Indices[s], Topologies[s], s, false);
        // The temporary native arrays are freed as soon as SetBoneWeights returns.
        using (Unity.Collections.NativeArray<byte> counts = new(influenceCounts, Unity.Collections.Allocator.Temp))
        using (Unity.Collections.NativeArray<BoneWeight1> weights = new(all.ToArray(), Unity.Collections.Allocator.Temp))
            mesh.SetBoneWeights(counts, weights);
        // the joints ride at the body's own, and the limbs keep the bind poses they had
        Matrix4x4[] poses = new Matrix4x4[count + riders.Length];
        // The joints are identity poses, while the rider poses are copied in rider order so that
        // they line up with bone numbers count + r.
        for (int i = 0; i < count; i++) poses[i] = Matrix4x4.identity;
        // the limbs' average position along the axis
        float chest = riders.Length > 0 ? riders.Average(b => Vector3.Dot(binds[b].inverse.GetColumn(3), rig.Axis)) : 0;
        for (int i = 0; i < riders.Length; i++) poses[count + i] = binds[riders[i]];
        mesh.bindposes = poses;
        mesh.RecalculateBounds();
        LeviathanRig smooth = rig.Copy();
        // The copy's spine becomes the new joints, 0 to count − 1, and t becomes their positions
        // along the axis.
        smooth.Spine = Enumerable.Range(0, count).ToArray();
        smooth.Middle = t;
        // each limb follows the joint nearest the limbs' average
        int NearestJoint(float along) => Enumerable.Range(0, count).OrderBy(k => Mathf.Abs(t[k] - along)).First();
        int[] follows = new int[count + riders.Length];
        for (int i = 0; i < count; i++) follows[i] = i;
        // Every rider follows the single joint closest to the riders' average position.
        for (int i = 0; i < riders.Length; i++) follows[count + i] = NearestJoint(chest);
        smooth.FollowsSpine = follows;
        smooth.Mesh = mesh;
        smooth.Binds = poses;
        smooth.MiddleSquash = 1;
        smooth.Overlap = result.Overlap;
        smooth.HeadBack = result.HeadBack;
        smooth.MiddleBack = result.MiddleBack;
        smooth.MiddleFront = result.MiddleFront;
        smooth.TailFront = result.TailFront;
        smooth.Profile = profile!;
        smooth.CutsMatched = matched;
        smooth.RiderOf = riders;
        smooth.Bending = bending;
        // The step is multiplied by rig.Scale so that the line reports it in metres.
        smooth.Carries = $"{carries}; {countBefore} vertices, {VertexCount} after splitting it every {step * rig.Scale:0.#} m";
        return smooth;
    }

    private static Vector3[] Vec3(float[] v, int dim, int n)
    {
        Vector3[] result = new Vector3[n];
        for (int i = 0; i < n; i++)
            result[i] = new Vector3(v[i * dim], dim > 1 ? v[i * dim + 1] : 0, dim > 2 ? v[i * dim + 2] : 0);
        return result;
    }

    private static Vector4[] Vec4(float[] v, int dim, int n, float w = 0)
    {
        Vector4[] result = new Vector4[n];
        for (int i = 0; i < n; i++)
            result[i] = new Vector4(v[i * dim], dim > 1 ? v[i * dim + 1] : 0, dim > 2 ? v[i * dim + 2] : 0, dim > 3 ? v[i * dim + 3] : w);
        return result;
    }

    /// <summary>
    /// Component size in bytes: 4 for 32-bit formats, 2 for 16-bit ones and 1 for everything else.
    /// </summary>
    internal static int FormatSize(VertexAttributeFormat f) => f switch
    {
        VertexAttributeFormat.Float32 or VertexAttributeFormat.UInt32 or VertexAttributeFormat.SInt32 => 4,
        VertexAttributeFormat.Float16 or VertexAttributeFormat.UNorm16 or VertexAttributeFormat.UInt16
            or VertexAttributeFormat.SNorm16 or VertexAttributeFormat.SInt16 => 2,
        _ => 1,
    };

    /// <summary>
    /// Normalised formats are scaled into 0 to 1 or −1 to 1, with the lowest signed value clamped
    /// to −1, while integer formats keep their raw value as a float. A format with no case here
    /// throws, which FromReadable turns into a reason.
    /// </summary>
    private static float Read(byte[] b, int at, VertexAttributeFormat f) => f switch
    {
        VertexAttributeFormat.Float32 => BitConverter.ToSingle(b, at),
        VertexAttributeFormat.Float16 => Mathf.HalfToFloat(BitConverter.ToUInt16(b, at)),
        VertexAttributeFormat.UNorm8 => b[at] / 255f,
        VertexAttributeFormat.SNorm8 => Mathf.Max(-1f, unchecked((sbyte)b[at]) / 127f),
        VertexAttributeFormat.UNorm16 => BitConverter.ToUInt16(b, at) / 65535f,
        VertexAttributeFormat.SNorm16 => Mathf.Max(-1f, BitConverter.ToInt16(b, at) / 32767f),
        VertexAttributeFormat.UInt8 => b[at],
        VertexAttributeFormat.SInt8 => unchecked((sbyte)b[at]),
        VertexAttributeFormat.UInt16 => BitConverter.ToUInt16(b, at),
        VertexAttributeFormat.SInt16 => BitConverter.ToInt16(b, at),
        VertexAttributeFormat.UInt32 => BitConverter.ToUInt32(b, at),
        VertexAttributeFormat.SInt32 => BitConverter.ToInt32(b, at),
        _ => throw new InvalidOperationException($"format {f}"),
    };
}
