// Stand-in for the game's SelectableLevel: a moon's name and what can spawn on it.
using System.Collections.Generic;
using UnityEngine;

public partial class SelectableLevel : ScriptableObject
{
    public string PlanetName = "";
    public bool spawnEnemiesAndScrap = true;
    public List<SpawnableEnemyWithRarity> Enemies = new();
    public List<SpawnableItemWithRarity> spawnableScrap = new();
}
