// Stand-in for the Unity engine's Camera, Light, SystemInfo and GraphicsBuffer: cameras and lights keep their
// settings (the main camera is the first enabled one tagged MainCamera); a GraphicsBuffer holds the bytes put in it.
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public partial class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;
        public int cullingMask = -1;
        public float depth;
        public RenderTexture targetTexture;

        /// <summary>The first enabled camera tagged MainCamera.</summary>
        public static Camera main => allCameras.FirstOrDefault(c => c.CompareTag("MainCamera"));
        /// <summary>The camera being rendered now, or null between renders.</summary>
        public static Camera current { get; internal set; }
        public static Camera[] allCameras => FindObjectsOfType<Camera>().Where(c => c.isActiveAndEnabled).OrderBy(c => c.depth).ToArray();
        public static int allCamerasCount => allCameras.Length;
    }

    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3 }
    public enum LightShadows { None, Hard, Soft }

    public partial class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public float intensity = 1f;
        public Color color = Color.white;
        public float range = 10f;
        public float spotAngle = 30f;
        public LightShadows shadows;
    }

    public static partial class SystemInfo
    {
        /// <summary>The stand-in's renderer reads GPU buffers back (a frame after the request).</summary>
        public static bool supportsAsyncGPUReadback { get; internal set; } = true;
        public static string graphicsDeviceName => "Stand-in renderer";
    }

    /// <summary>A GPU buffer: its bytes, count and stride.</summary>
    public sealed partial class GraphicsBuffer : IDisposable
    {
        [Flags]
        public enum Target { Vertex = 1, Index = 2, CopySource = 4, CopyDestination = 8, Structured = 16, Raw = 32, Append = 64, Counter = 128, IndirectArguments = 256, Constant = 512 }

        internal byte[] bytes;

        public GraphicsBuffer(Target target, int count, int stride) : this(target, count, stride, new byte[count * stride]) { }
        internal GraphicsBuffer(Target target, int count, int stride, byte[] data)
        {
            this.target = target; this.count = count; this.stride = stride; bytes = data;
        }

        public Target target { get; }
        public int count { get; }
        public int stride { get; }
        public string name { get; set; }

        public bool IsValid() => bytes != null;
        public void Release() => bytes = null;
        public void Dispose() => Release();

        public void SetData<T>(T[] data) where T : struct => MemoryMarshal.AsBytes(new ReadOnlySpan<T>(data)).CopyTo(bytes);
        public void GetData<T>(T[] data) where T : struct => new ReadOnlySpan<byte>(bytes, 0, Math.Min(bytes.Length, data.Length * Marshal.SizeOf<T>())).CopyTo(MemoryMarshal.AsBytes(new Span<T>(data)));
    }
}
