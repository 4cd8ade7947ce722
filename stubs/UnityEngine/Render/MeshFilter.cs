// Stand-in for the Unity engine's MeshFilter: it holds the mesh set on it; `mesh` gives the filter its own copy first.
namespace UnityEngine
{
    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh;
        Mesh own;

        public Mesh mesh
        {
            get
            {
                if (sharedMesh != null && sharedMesh != own)
                {
                    var copy = Instantiate(sharedMesh);
                    copy.name = sharedMesh.name + " Instance";
                    own = sharedMesh = copy;
                }
                return sharedMesh;
            }
            set => own = sharedMesh = value;
        }

        internal override void ResetClone() => own = null;
    }
}
