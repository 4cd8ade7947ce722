// Stand-in for the game's TetraChemicalItem: an item the catalog knows by its class; nothing of it is used.
public partial class TetraChemicalItem : GrabbableObject { }
