// Stand-in for the game's BeltBagItem: an item the catalog knows by its class; nothing of it is used.
public partial class BeltBagItem : GrabbableObject { }
