/*
 * Block list of item names that can be checked and extended.
 */
namespace BestiaryRedux.Enemies.HoarderBug;

public interface IBlockList { bool IsBlocked(string itemName); void Add(string itemName); }
