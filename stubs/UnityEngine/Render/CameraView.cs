// Stand-in for the Unity engine's Camera, its view: where a world point falls in the camera's
// perspective view (0 to 1 across the view, z the distance in front of the camera).
namespace UnityEngine
{
    public partial class Camera
    {
        float? aspectSet;

        /// <summary>Width over height: the target texture's, else a 16:9 screen's, unless set.</summary>
        public float aspect
        {
            get => aspectSet ?? (targetTexture != null && targetTexture.height > 0 ? (float)targetTexture.width / targetTexture.height : 16f / 9f);
            set => aspectSet = value;
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            var up = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * local.z;
            if (Mathf.Abs(up) < 1e-6f) return new Vector3(0.5f, 0.5f, local.z);
            return new Vector3(local.x / (up * aspect) * 0.5f + 0.5f, local.y / up * 0.5f + 0.5f, local.z);
        }
    }
}
