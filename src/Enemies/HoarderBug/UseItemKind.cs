namespace BestiaryRedux.Enemies.HoarderBug;

// What sort of thing an item is.
public enum UseItemKind
{
    Noisemaker,
    Flashlight,
    Shotgun,
    Melee,
    StunGrenade,
    Flashbang,
    EasterEgg,
    Generic,
    /// <summary>
    /// Other is kept apart from Generic, which does have a use of its own.
    /// </summary>
    Other,
}
