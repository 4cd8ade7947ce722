// Stand-in for the game's GiftBoxItem: an item the catalog knows by its class; nothing of it is used.
public partial class GiftBoxItem : GrabbableObject { }
