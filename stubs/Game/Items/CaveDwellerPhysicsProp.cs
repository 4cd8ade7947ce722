// Stand-in for the game's CaveDwellerPhysicsProp: an item the catalog knows by its class; nothing of it is used.
public partial class CaveDwellerPhysicsProp : GrabbableObject { }
