// Stand-in for the game's HoarderBugItem: an item a Hoarding Bug knows of.
public partial class HoarderBugItem
{
    public GrabbableObject itemGrabbableObject;

    public HoarderBugItem(GrabbableObject item) => itemGrabbableObject = item;
}
