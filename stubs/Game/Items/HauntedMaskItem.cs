// Stand-in for the game's HauntedMaskItem: an item the catalog knows by its class; nothing of it is used.
public partial class HauntedMaskItem : GrabbableObject { }
