// Stand-in for the game's HoarderBugItem, its nest members: whether the bugs own the item or it was
// stolen from them, and the nest it belongs at.
using UnityEngine;

public partial class HoarderBugItem
{
    public HoarderBugItemStatus status;
    public Vector3 itemNestPosition;

    public HoarderBugItem(GrabbableObject gObject, HoarderBugItemStatus haveItem, Vector3 nestPosition)
    {
        itemGrabbableObject = gObject;
        status = haveItem;
        itemNestPosition = nestPosition;
    }
}
