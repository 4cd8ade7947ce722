// Stand-in for the game's BoomboxItem: an item the catalog knows by its class; nothing of it is used.
public partial class BoomboxItem : GrabbableObject { }
