// Stand-in for the game's RagdollGrabbableObject: a dead player's body, carried like an item.
public partial class RagdollGrabbableObject : GrabbableObject { }
