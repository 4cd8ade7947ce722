/*
 * Holds one nest chunk's mesh together with its stage and value, and converts it to and from a
 * compact byte form and Base64 text. Positions are stored as 16-bit steps of 0.001 and UVs as
 * steps of 1/1024. From rounds on the way in, so a chunk survives ToBytes and TryFromBytes
 * unchanged. Hash fingerprints the saved bytes, and Generic builds a fixed lump. NestChunkValue
 * gives a default value range per stage and rolls a value within a range.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace BestiaryRedux.Enemies.HoarderBug
{
    public sealed class NestChunkData
    {
        public const float LargeSize = 0.75f;

        /// <summary>
        /// 16-bit steps limit positions to about ±32.767 and UVs to about ±32. Anything beyond is
        /// clamped by Q.
        /// </summary>
        private const float PositionStep = 0.001f;
        private const float UvStep = 1f / 1024;

        /// <summary>
        /// Written first and checked first when reading.
        /// </summary>
        private const int Magic = 0x4E430001;

        public int Stage;
        public int Value;

        public Vector3[] Vertices = Array.Empty<Vector3>();
        public Vector2[] Uvs = Array.Empty<Vector2>();
        public int[] Triangles = Array.Empty<int>();

        /// <summary>
        /// True when the bounding box exceeds 0.75 on any axis.
        /// </summary>
        public bool TwoHanded => Size.x > LargeSize || Size.y > LargeSize || Size.z > LargeSize;

        /// <summary>
        /// The axis-aligned bounding box extent, recomputed on every read, and zero when there are
        /// no vertices.
        /// </summary>
        public Vector3 Size
        {
            get
            {
                if (Vertices.Length == 0)
                {
                    return Vector3.zero;
                }

                var low = Vertices[0];
                var high = low;
                foreach (var v in Vertices)
                {
                    low = Vector3.Min(low, v);
                    high = Vector3.Max(high, v);
                }

                return high - low;
            }
        }

        /// <summary>
        /// When the UV count differs from the vertex count, the UVs are replaced by zeros, one per
        /// vertex, so the saved form always has as many UVs as vertices. The triangles are cloned,
        /// so later edits to the source do not reach this chunk.
        /// </summary>
        public static NestChunkData From(NestGenerator.PartData mesh, int stage, int value) => new NestChunkData
        {
            Stage = stage,
            Value = value,
            // Round positions here so the value readable back is exactly what the saved bytes hold,
            // not the float before rounding.
            Vertices = mesh.Vertices.Select(Round).ToArray(),
            Uvs = mesh.Uvs.Length == mesh.Vertices.Length
                ? mesh.Uvs.Select(u => new Vector2(Q(u.x, UvStep) * UvStep, Q(u.y, UvStep) * UvStep)).ToArray()
                : new Vector2[mesh.Vertices.Length],
            Triangles = (int[])mesh.Triangles.Clone()
        };

        /// <summary>
        /// Snaps each coordinate to the nearest 0.001 with clamping. For example, 0.12345 becomes
        /// 123 steps and reads back as 0.123, while 40 is clamped to 32767 steps, about 32.767.
        /// </summary>
        private static Vector3 Round(Vector3 v) =>
            new Vector3(Q(v.x, PositionStep) * PositionStep, Q(v.y, PositionStep) * PositionStep,
                Q(v.z, PositionStep) * PositionStep);

        // The shared quantiser, so ToBytes and Round cannot disagree about the result.
        private static short Q(float x, float step) =>
            (short)Mathf.Clamp(Mathf.RoundToInt(x / step), short.MinValue, short.MaxValue);

        public NestGenerator.PartData ToPart() => new NestGenerator.PartData
        {
            Vertices = (Vector3[])Vertices.Clone(),
            Uvs = (Vector2[])Uvs.Clone(),
            Triangles = (int[])Triangles.Clone()
        };

        /// <summary>
        /// Layout: five Int32 values (magic, stage, value, vertex count, index count), then three
        /// Int16 per vertex, two Int16 per UV and one UInt16 per index. For Generic that is 20 +
        /// 74×6 + 74×4 + 432×2 = 1624 bytes.
        /// </summary>
        public byte[] ToBytes()
        {
            using (var memory = new MemoryStream())
            using (var writer = new BinaryWriter(memory))
            {
                writer.Write(Magic);
                writer.Write(Stage);
                writer.Write(Value);
                writer.Write(Vertices.Length);
                writer.Write(Triangles.Length);
                foreach (var v in Vertices)
                {
                    writer.Write(Q(v.x, PositionStep));
                    writer.Write(Q(v.y, PositionStep));
                    writer.Write(Q(v.z, PositionStep));
                }

                foreach (var uv in Uvs)
                {
                    writer.Write(Q(uv.x, UvStep));
                    writer.Write(Q(uv.y, UvStep));
                }

                foreach (var i in Triangles)
                {
                    writer.Write((ushort)i);
                }

                return memory.ToArray();
            }
        }

        /// <summary>
        /// data is never null on return, but after a false result it may be partly filled. Any read
        /// past the end, or any other exception, gives false.
        /// </summary>
        public static bool TryFromBytes(byte[] bytes, out NestChunkData data)
        {
            data = new NestChunkData();
            try
            {
                using (var memory = new MemoryStream(bytes))
                using (var reader = new BinaryReader(memory))
                {
                    if (reader.ReadInt32() != Magic)
                    {
                        return false;
                    }

                    data.Stage = reader.ReadInt32();
                    data.Value = reader.ReadInt32();
                    var vertices = reader.ReadInt32();
                    var triangles = reader.ReadInt32();
                    // At most 65535 vertices, so every vertex index fits in a UInt16. The index
                    // count must be positive, a multiple of three and no more than 65535 / 3 × 9 =
                    // 196605.
                    if (vertices <= 0 || vertices > 65535 || triangles <= 0 || triangles % 3 != 0 ||
                        triangles > 65535 / 3 * 9)
                    {
                        return false;
                    }

                    data.Vertices = new Vector3[vertices];
                    data.Uvs = new Vector2[vertices];
                    data.Triangles = new int[triangles];
                    for (var i = 0; i < vertices; i++)
                    {
                        data.Vertices[i] = new Vector3(reader.ReadInt16() * PositionStep,
                            reader.ReadInt16() * PositionStep, reader.ReadInt16() * PositionStep);
                    }

                    for (var i = 0; i < vertices; i++)
                    {
                        data.Uvs[i] = new Vector2(reader.ReadInt16() * UvStep, reader.ReadInt16() * UvStep);
                    }

                    for (var i = 0; i < triangles; i++)
                    {
                        var index = reader.ReadUInt16();
                        // Every index is checked against the vertex count, so a decoded chunk
                        // never points at a missing vertex.
                        if (index >= vertices)
                        {
                            return false;
                        }

                        data.Triangles[i] = index;
                    }

                    // Any bytes after the last index are ignored.
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        public string Encode() => Convert.ToBase64String(ToBytes());

        /// <summary>
        /// Text that is not valid Base64 gives false instead of throwing.
        /// </summary>
        public static bool TryDecode(string text, out NestChunkData data)
        {
            data = new NestChunkData();
            try
            {
                return TryFromBytes(Convert.FromBase64String(text), out data);
            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// Depends only on the saved bytes, so two chunks that save identically hash identically.
        /// The bytes are rebuilt on every read.
        /// </summary>
        public int Hash
        {
            get
            {
                // 32-bit FNV-1a over the saved bytes.
                var hash = unchecked((int)2166136261);
                foreach (var b in ToBytes())
                {
                    hash = unchecked((hash ^ b) * 16777619);
                }

                return hash;
            }
        }

        // A fixed, seeded lump: twelve segments round, six rings high, closed at the bottom and
        // at the top.
        public static NestChunkData Generic()
        {
            // A fixed seed, so every call yields the same shape and therefore the same Hash.
            var rng = new System.Random(812026);
            // Random phase offsets for the sine bumps that shape the lump.
            var lump = new[] { 0f, 1f, 2f, 3f, 4f, 5f }.Select(_ => (float)rng.NextDouble() * 6.28f).ToArray();
            const int n = 12, rings = 6;
            // polar runs from 0 at the bottom to π at the top. With s = 1 the shape is an
            // ellipsoid 0.48 wide and 0.336 tall, and s scales the radius and the height together.
            Vector3 Point(float polar, float th, float s)
            {
                var r = 0.24f * s * Mathf.Sin(polar);
                return new Vector3(
                    Mathf.Cos(th) * r,
                    0.168f * (1 - Mathf.Cos(polar)) * s,
                    Mathf.Sin(th) * r);
            }
            // Index 0 is the bottom pole, and each ring holds 12 vertices starting at 1. seg % n
            // wraps seg 12 back to 0 to close the seam: ring 2, seg 12 gives 13.
            int VertexIndex(int ring, int seg) => 1 + (ring - 1) * n + seg % n;

            var positions = new System.Collections.Generic.List<Vector3> { Point(0, 0, 0) };
            var uvs = new System.Collections.Generic.List<Vector2> { new Vector2(0.5f, 0f) };
            for (var ring = 1; ring <= rings; ring++)
            {
                // Dividing by rings + 1 keeps all six rings strictly between the poles.
                var polar = Mathf.PI * ring / (rings + 1);
                for (var seg = 0; seg < n; seg++)
                {
                    var th = 2f * Mathf.PI * seg / n;
                    // s stays within about 0.8 to 1.2, so the lump stays under 0.6 wide and 0.4
                    // tall and is never TwoHanded.
                    var s = 1 + 0.12f * Mathf.Sin(th * 2 + lump[0]) * Mathf.Sin(polar * 3 + lump[1])
                              + 0.08f * Mathf.Sin(th * 3 + lump[2]);
                    positions.Add(Point(polar, th, s));
                    uvs.Add(new Vector2(th * 0.24f, polar * 0.24f));
                }
            }

            // The top pole, index 73, after the bottom pole and the 72 ring vertices.
            var apex = positions.Count;
            positions.Add(new Vector3(0, 0.336f, 0));
            uvs.Add(new Vector2(0.5f, 1f));

            var triangles = new System.Collections.Generic.List<int>();
            // The bottom cap: a fan from the bottom pole to the first ring.
            for (var seg = 0; seg < n; seg++)
            {
                triangles.AddRange(new[] { 0, VertexIndex(1, seg), VertexIndex(1, seg + 1) });
            }

            for (var ring = 1; ring < rings; ring++)
            {
                for (var seg = 0; seg < n; seg++)
                {
                    // Two triangles for each quad between neighbouring rings.
                    triangles.AddRange(new[] { VertexIndex(ring, seg), VertexIndex(ring + 1, seg), VertexIndex(ring + 1, seg + 1),
                                                 VertexIndex(ring, seg), VertexIndex(ring + 1, seg + 1), VertexIndex(ring, seg + 1) });
                }
            }

            for (var seg = 0; seg < n; seg++)
            {
                // The top cap: a fan from the last ring to the top pole, giving 144 triangles in
                // all.
                triangles.AddRange(new[] { VertexIndex(rings, seg), apex, VertexIndex(rings, seg + 1) });
            }

            var part = new NestGenerator.PartData
            {
                Vertices = positions.ToArray(), Uvs = uvs.ToArray(),
                Triangles = triangles.ToArray()
            };
            // From, so every position and UV is already on its quantisation step.
            return From(part, 0, 0);
        }
    }

    public static class NestChunkValue
    {
        /// <summary>
        /// Inclusive value ranges for stages 1 to 5.
        /// </summary>
        public static readonly (int Min, int Max)[] Defaults =
            { (30, 50), (50, 80), (70, 110), (110, 160), (150, 200) };

        // A stage's default spread, stages counted from 1 and clamped into the table.
        public static (int Min, int Max) Default(int stage) =>
            Defaults[Mathf.Clamp(stage, 1, Defaults.Length) - 1];

        /// <summary>
        /// Both ends are inclusive, a reversed range is swapped, and negative ends are raised to 0.
        /// Roll(50, 30) calls Next(30, 51) and gives 30 to 50; Roll(-5, -2) always gives 0.
        /// </summary>
        public static int Roll(int min, int max, System.Random rng)
        {
            if (min > max)
            {
                var top = max;
                max = min;
                min = top;
            }

            return rng.Next(Mathf.Max(0, min), Mathf.Max(0, max) + 1);
        }
    }
}
