// Stand-in for the game's PatcherTool: an item the catalog knows by its class; nothing of it is used.
public partial class PatcherTool : GrabbableObject { }
