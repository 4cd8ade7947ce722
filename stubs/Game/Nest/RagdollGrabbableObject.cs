// Stand-in for the game's RagdollGrabbableObject: a dead player's body as an item, over its ragdoll.
public partial class RagdollGrabbableObject : GrabbableObject
{
    public DeadBodyInfo ragdoll;
    public bool heldByEnemy;
    public bool bodySetToHold;
    public bool heldByEnemyThisFrame;
}
