// Stand-in for the game's SelectableLevel, what the Earth Leviathan's code uses of it: the moon's
// scene name and id, and its outside and daytime enemies.
using System.Collections.Generic;

public partial class SelectableLevel
{
    public string sceneName = "";
    public int levelID;
    public List<SpawnableEnemyWithRarity> OutsideEnemies = new();
    public List<SpawnableEnemyWithRarity> DaytimeEnemies = new();
}
