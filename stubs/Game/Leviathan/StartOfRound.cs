// Stand-in for the game's StartOfRound, what the Earth Leviathan's code uses of it: the moons and
// the current one, the natural surface tags, the ship's inner room, the camera and the map seed.
using UnityEngine;

public partial class StartOfRound
{
    public SelectableLevel[] levels = new SelectableLevel[0];
    public SelectableLevel currentLevel;
    public int currentLevelID;
    public int randomMapSeed;
    public string[] naturalSurfaceTags = new string[0];
    public Collider shipInnerRoomBounds;
    public Camera activeCamera;

    public void ChangeLevel(int levelID)
    {
        currentLevelID = levelID;
        currentLevel = levels[levelID];
    }
}
