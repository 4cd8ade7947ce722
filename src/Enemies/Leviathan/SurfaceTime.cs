namespace BestiaryRedux.Enemies.Leviathan;

/// <summary>How much of its time the worm spends on the surface.</summary>
public enum SurfaceTime
{
    Rarely,
    Sometimes,
    Often,
}
