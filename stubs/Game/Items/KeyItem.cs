// Stand-in for the game's KeyItem: an item the catalog knows by its class; nothing of it is used.
public partial class KeyItem : GrabbableObject { }
