// Stand-in for the game's SelectableLevel asset: a moon's names, id and enemy spawn lists.
using System.Collections.Generic;
using UnityEngine;

public partial class SelectableLevel : ScriptableObject
{
    public string PlanetName = "";
    public string sceneName = "";
    public int levelID;
    public List<SpawnableEnemyWithRarity> Enemies = new();
    public List<SpawnableEnemyWithRarity> OutsideEnemies = new();
    public List<SpawnableEnemyWithRarity> DaytimeEnemies = new();
}
