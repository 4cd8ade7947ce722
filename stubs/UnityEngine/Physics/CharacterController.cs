// Stand-in for the Unity engine's CharacterController: the collider a player moves with; grounded
// while the ground lies right under its feet.
namespace UnityEngine
{
    public partial class CharacterController : Collider
    {
        public bool isGrounded =>
            Physics.Raycast(transform.position + Vector3.up * 0.1f, Vector3.down, 0.3f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
    }
}
