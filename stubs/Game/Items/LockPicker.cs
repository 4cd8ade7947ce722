// Stand-in for the game's LockPicker: an item the catalog knows by its class; nothing of it is used.
public partial class LockPicker : GrabbableObject { }
