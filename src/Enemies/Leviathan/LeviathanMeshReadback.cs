/*
 * Copies a mesh's vertex and index data back from the GPU without blocking. The private
 * constructor first records the layout: the attributes, a stride for each stream, the submeshes,
 * the index format and the vertex count. It then sends one async request for each vertex stream in
 * use and one for the index buffer. Start wraps construction, turning missing readback support or
 * a thrown error into null plus a reason. Poll is called repeatedly and returns false until every
 * request finishes or the timeout passes. It then decodes the data, checks it against the mesh and
 * releases the GPU buffers it took.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace BestiaryRedux.Enemies.Leviathan
{
    /// <summary>
    /// GPU readback of a mesh. It requests the vertex bytes of every buffer stream and the index bytes,
    /// keeps the layouts GetVertexAttributes/GetSubMesh describe, and once the answer arrives decodes
    /// them with <see cref="LeviathanMeshData.Decode"/>. When the renderer has no async readback, a
    /// request fails or doesn't answer in time, there is no decoded copy, and the reason is reported.
    /// </summary>
    internal sealed class LeviathanMeshReadback
    {
        /// <summary>
        /// Seconds of real time, measured from construction with Time.realtimeSinceStartup, which
        /// time scale doesn't affect; once this has passed, Poll stops waiting.
        /// </summary>
        private const float Timeout = 5f;

        private readonly Mesh mesh;
        private readonly VertexAttributeDescriptor[] attributes;
        private readonly int[] strides;
        private readonly SubMeshDescriptor[] subMeshes;
        private readonly IndexFormat format;
        private readonly int vertexCount;
        private readonly List<(int stream, AsyncGPUReadbackRequest request)> streams;
        private readonly AsyncGPUReadbackRequest indices;
        private readonly List<GraphicsBuffer> buffers;
        private readonly float started;

        private LeviathanMeshReadback(Mesh mesh)
        {
            this.mesh = mesh;
            attributes = mesh.GetVertexAttributes();
            // The stream count is the highest stream number used plus one, so gaps still get a
            // slot: attributes on streams 0 and 2 give 3 strides, and slot 1 of Poll's byte array
            // stays null. With no attributes there are 0 streams and only the index request is
            // made.
            var streamCount = attributes.Length == 0 ? 0 : attributes.Max(a => a.stream) + 1;
            strides = Enumerable.Range(0, streamCount).Select(mesh.GetVertexBufferStride).ToArray();
            subMeshes = Enumerable.Range(0, mesh.subMeshCount).Select(i => mesh.GetSubMesh(i)).ToArray();
            format = mesh.indexFormat;
            vertexCount = mesh.vertexCount;

            streams = new List<(int, AsyncGPUReadbackRequest)>();
            buffers = new List<GraphicsBuffer>();
            foreach (var stream in attributes.Select(a => a.stream).Distinct())
            {
                // A null buffer throws out of construction, and Start turns the exception into its
                // reason.
                var buffer = mesh.GetVertexBuffer(stream)
                             ?? throw new InvalidOperationException($"no GPU buffer for vertex stream {stream}");
                // Every buffer taken is recorded here so that Dispose can release it when Poll
                // finishes.
                buffers.Add(buffer);
                streams.Add((stream, AsyncGPUReadback.Request(buffer)));
            }

            var index = mesh.GetIndexBuffer() ?? throw new InvalidOperationException("no GPU index buffer");
            buffers.Add(index);
            indices = AsyncGPUReadback.Request(index);

            started = Time.realtimeSinceStartup;
        }

        /// <summary>Begins the readback of <paramref name="mesh"/>, or returns null — and says why —
        /// when the renderer or the mesh won't give one.</summary>
        internal static LeviathanMeshReadback Start(Mesh mesh, out string? why)
        {
            // Checked before anything is requested, so no buffer is taken on a renderer without
            // readback.
            if (!SystemInfo.supportsAsyncGPUReadback)
            {
                why = "this machine's renderer has no GPU readback";
                return null;
            }

            try
            {
                var r = new LeviathanMeshReadback(mesh);
                why = "";
                return r;
            }
            catch (Exception e)
            {
                why = $"{e.GetType().Name}: {e.Message}";
                return null;
            }
        }

        /// <summary>False while it's still waiting; then either a decoded copy, or — <c>why</c> set —
        /// the reason it isn't there.</summary>
        internal bool Poll(out LeviathanMeshData? data, out string why)
        {
            data = null;
            why = "";
            try
            {
                // Once the deadline has passed, the two waiting checks below stop returning false,
                // so a poll after the deadline always finishes.
                var timedOut = Time.realtimeSinceStartup - started > Timeout;
                foreach (var (_, request) in streams)
                {
                    if (!request.done && !timedOut) return false;
                }

                if (!indices.done && !timedOut) return false;

                if (timedOut)
                {
                    if (!indices.done || streams.Any(s => !s.request.done))
                    {
                        why = $"the GPU didn't answer within {Timeout:0} s";
                        return true;
                    }
                }

                if (indices.hasError || streams.Any(s => s.request.hasError))
                {
                    why = "the game's renderer refused to read the mesh's buffers back";
                    return true;
                }

                // Indexed by stream number, like strides, so Decode can pair each stream's bytes
                // with its stride.
                var bytes = new byte[strides.Length][];
                foreach (var (stream, request) in streams)
                {
                    bytes[stream] = request.GetData<byte>(0).ToArray();
                }

                data = LeviathanMeshData.Decode(attributes, bytes, strides, vertexCount,
                    indices.GetData<byte>(0).ToArray(), format, subMeshes);

                // A decoded copy that Check rejects is dropped, and the problem Check reports
                // becomes the reason.
                var problem = data.Check(mesh);
                if (problem != null)
                {
                    data = null;
                    why = $"what came back doesn't match the mesh ({problem})";
                }

                return true;
            }
            catch (Exception e)
            {
                data = null;
                why = $"{e.GetType().Name}: {e.Message}";
                return true;
            }
            finally
            {
                // Every path that returns true sets either data or a non-empty why, so each
                // finished poll releases the buffers, while a false return keeps them for the next
                // poll.
                if (data != null || why.Length > 0) Dispose();
            }
        }

        internal void Dispose()
        {
            foreach (var buffer in buffers) buffer.Dispose();
            // Clearing the list makes a repeated Dispose do nothing.
            buffers.Clear();
        }
    }
}
