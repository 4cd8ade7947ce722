// Stand-in for the Unity engine's Mesh: it holds the data set on it.
namespace UnityEngine
{
    public partial class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];

        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        public int vertexCount => verts.Length;
    }
}
