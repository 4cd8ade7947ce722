// Stand-in for the game's RadarBoosterItem: an item the catalog knows by its class; nothing of it is used.
public partial class RadarBoosterItem : GrabbableObject { }
