// Stand-in for the game's PhysicsProp: a plain grabbable scrap item.
public partial class PhysicsProp : GrabbableObject { }
