namespace BestiaryRedux.Enemies.HoarderBug;

// What an item does when used.
public enum UseAction { None, Noise, Light, Shot, Swing, PullPin, PullPinAndThrow, Throw, Generic }

public enum EasterEggUse { Off, Throw }

public enum FlashbangUse { Off, Use }

/// <summary>
/// Random picks one of the two ways to use it each time.
/// </summary>
public enum StunGrenadeUse { Off, PullPin, PullPinAndThrow, Random }
