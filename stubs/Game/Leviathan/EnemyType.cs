// Stand-in for the game's EnemyType, what the Earth Leviathan's code uses of it: the prefab the
// enemy spawns from, and whether it is an outside enemy.
using UnityEngine;

public partial class EnemyType
{
    public GameObject enemyPrefab;
    public bool isOutsideEnemy;
}
