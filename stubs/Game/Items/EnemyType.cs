// Stand-in for the game's EnemyType: an enemy's definition.
using UnityEngine;

public partial class EnemyType : ScriptableObject
{
    public string enemyName = "";
}
