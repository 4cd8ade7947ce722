// Stand-in for the game's SprayPaintItem: an item the catalog knows by its class; nothing of it is used.
public partial class SprayPaintItem : GrabbableObject { }
