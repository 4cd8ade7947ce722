// Stand-in for the game's JetpackItem: an item the catalog knows by its class; nothing of it is used.
public partial class JetpackItem : GrabbableObject { }
