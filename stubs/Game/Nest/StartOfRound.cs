// Stand-in for the game's StartOfRound, the members the nest uses: the level's layer masks, the
// props container, the item list, the active camera and the current level and map seed.
using UnityEngine;

public partial class StartOfRound
{
    /// <summary>The layers players walk on: Default, Room, Colliders and the terrain's (28).</summary>
    public int walkableSurfacesMask = 1 | 1 << 8 | 1 << 11 | 1 << 28;
    public Transform propsContainer;
    public Camera activeCamera;
    public int currentLevelID;
    public int randomMapSeed;
}
