// Stand-in for the game's SpawnableEnemyWithRarity: an enemy a level can spawn, and how often.
public partial class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    public int rarity;
}
