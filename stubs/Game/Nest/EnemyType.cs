// Stand-in for the game's EnemyType: an enemy's name, prefab and spawn counts.
using UnityEngine;

public partial class EnemyType : ScriptableObject
{
    public GameObject enemyPrefab;
    public float PowerLevel = 1f;
    public int MaxCount = 1;
    public int numberSpawned;
    public bool spawningDisabled;
    public bool hasSpawnedAtLeastOne;
}
