// Stand-in for the game's SpawnableItemWithRarity: a scrap item a level can spawn, and how often.
public partial class SpawnableItemWithRarity
{
    public Item spawnableItem;
    public int rarity;
}
