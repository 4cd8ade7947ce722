// Stand-in for the game's StartOfRound, what items use of it: every item, the footstep surfaces
// (the sound a blow makes on each) and the layers that block a line of sight.
public partial class StartOfRound
{
    public AllItemsList allItemsList;
    public FootstepSurface[] footstepSurfaces = new FootstepSurface[0];
    public int collidersAndRoomMaskAndDefault = 2305;
}
