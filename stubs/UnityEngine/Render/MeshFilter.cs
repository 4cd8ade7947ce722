// Stand-in for the Unity engine's MeshFilter: it holds the mesh set on it.
namespace UnityEngine
{
    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh;
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }
}
