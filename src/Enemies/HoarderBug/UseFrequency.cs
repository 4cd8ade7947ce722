namespace BestiaryRedux.Enemies.HoarderBug;

public enum UseFrequency
{
    Rare,
    Occasional,
    Frequent,
    Chaos,
    /// <summary>
    /// Any other value leaves the custom cooldowns unread.
    /// </summary>
    Custom,      // the custom min and max cooldowns are read too
}
