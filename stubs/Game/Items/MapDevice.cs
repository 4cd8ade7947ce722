// Stand-in for the game's MapDevice: an item the catalog knows by its class; nothing of it is used.
public partial class MapDevice : GrabbableObject { }
