// Stand-in for the game's StartOfRound, what the Earth Leviathan's code uses of it: the moons and
// the current one, the natural surface tags and the ship's inner room.
using UnityEngine;

public partial class StartOfRound
{
    public SelectableLevel[] levels = new SelectableLevel[0];
    public SelectableLevel currentLevel;
    public string[] naturalSurfaceTags = new string[0];
    public Collider shipInnerRoomBounds;

    public void ChangeLevel(int levelID)
    {
        currentLevelID = levelID;
        currentLevel = levels[levelID];
    }
}
