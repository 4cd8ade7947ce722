// Stand-in for the game's RemoteProp: an item the catalog knows by its class; nothing of it is used.
public partial class RemoteProp : GrabbableObject { }
