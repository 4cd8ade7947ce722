// Stand-in for the game's SpawnableEnemyWithRarity: an enemy type in a level's spawn list.
public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    public int rarity;
}
