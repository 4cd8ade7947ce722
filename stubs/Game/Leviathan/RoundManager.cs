// Stand-in for the game's RoundManager, what the Earth Leviathan's code uses of it: the moon's
// outside AI nodes, props container and quicksand prefab, and a plain body for loading a moon
// (MoonScene stands in for its scene).
using UnityEngine;

public partial class RoundManager
{
    public GameObject[] outsideAINodes = new GameObject[0];
    public GameObject mapPropsContainer;
    public GameObject quicksandPrefab;

    public void LoadNewLevel(int randomSeed, SelectableLevel newLevel) => MoonScene.Load(this, newLevel, randomSeed);
}
