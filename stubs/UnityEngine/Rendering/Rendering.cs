// Stand-in for the Unity engine's UnityEngine.Rendering types: the vertex and index layout descriptions a
// Mesh keeps, GPU readback of a GraphicsBuffer (answered from the bytes the buffer holds, a frame later),
// the render pipeline's hooks and settings.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;

namespace UnityEngine.Rendering
{
    public enum VertexAttribute { Position, Normal, Tangent, Color, TexCoord0, TexCoord1, TexCoord2, TexCoord3, TexCoord4, TexCoord5, TexCoord6, TexCoord7, BlendWeight, BlendIndices }

    public enum VertexAttributeFormat { Float32, Float16, UNorm8, SNorm8, UNorm16, SNorm16, UInt8, SInt8, UInt16, SInt16, UInt32, SInt32 }

    public enum IndexFormat { UInt16, UInt32 }

    [Flags]
    public enum MeshUpdateFlags { Default = 0, DontValidateIndices = 1, DontResetBoneBounds = 2, DontNotifyMeshUsers = 4, DontRecalculateBounds = 8 }

    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }

    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }

    public struct VertexAttributeDescriptor
    {
        public VertexAttribute attribute { get; set; }
        public VertexAttributeFormat format { get; set; }
        public int dimension { get; set; }
        public int stream { get; set; }

        public VertexAttributeDescriptor(VertexAttribute attribute = VertexAttribute.Position, VertexAttributeFormat format = VertexAttributeFormat.Float32, int dimension = 3, int stream = 0)
        {
            this.attribute = attribute; this.format = format; this.dimension = dimension; this.stream = stream;
        }

        public override string ToString() => $"(attr={attribute} fmt={format} dim={dimension} stream={stream})";
    }

    public struct SubMeshDescriptor
    {
        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public MeshTopology topology { get; set; }
        public int baseVertex { get; set; }
        public int firstVertex { get; set; }
        public int vertexCount { get; set; }
        public Bounds bounds { get; set; }

        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles)
        {
            this.indexStart = indexStart; this.indexCount = indexCount; this.topology = topology;
            baseVertex = 0; firstVertex = 0; vertexCount = 0; bounds = default;
        }
    }

    /// <summary>A readback of a buffer's bytes; it answers once a frame has passed since the request.</summary>
    public struct AsyncGPUReadbackRequest
    {
        readonly byte[] data;
        readonly int frame;

        internal AsyncGPUReadbackRequest(byte[] data) { this.data = data; frame = Time.frameCount; }

        public bool done => data == null || Time.frameCount > frame;
        public bool hasError => data == null;

        public NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            if (!done || hasError || layer != 0) throw new InvalidOperationException("Cannot access the data as it is not available");
            return new NativeArray<T>(System.Runtime.InteropServices.MemoryMarshal.Cast<byte, T>(data).ToArray(), Allocator.Temp);
        }
    }

    public static class AsyncGPUReadback
    {
        /// <summary>Reads the buffer's bytes as they are now; a released buffer gives a request with an error.</summary>
        public static AsyncGPUReadbackRequest Request(GraphicsBuffer src) =>
            new AsyncGPUReadbackRequest(src == null || !src.IsValid() ? null : (byte[])src.bytes.Clone());
    }

    public struct ScriptableRenderContext { }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, List<Camera>> beginContextRendering;
        public static event Action<ScriptableRenderContext, List<Camera>> endContextRendering;
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;

        /// <summary>Renders a frame: the enabled cameras in depth order, with the pipeline's hooks around the whole and each camera.</summary>
        internal static void RenderFrame()
        {
            var cameras = Camera.allCameras.ToList();
            beginContextRendering?.Invoke(default, cameras);
            foreach (var camera in cameras)
            {
                Camera.current = camera;
                beginCameraRendering?.Invoke(default, camera);
                endCameraRendering?.Invoke(default, camera);
            }
            Camera.current = null;
            endContextRendering?.Invoke(default, cameras);
        }
    }

    public abstract class RenderPipelineAsset : Object { }

    public static class GraphicsSettings
    {
        public static RenderPipelineAsset currentRenderPipeline { get; set; }
    }
}
