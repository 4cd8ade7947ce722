// Stand-in for the game's ExtensionLadderItem: an item the catalog knows by its class; nothing of it is used.
public partial class ExtensionLadderItem : GrabbableObject { }
