namespace BestiaryRedux.Enemies.HoarderBug;

using UnityEngine;

/// <summary>
/// The colours of a nest's parts.
/// </summary>
public static class NestLook
{
    public static readonly Color ShellTint = new(0.75f, 0.51f, 0.31f);
    public static readonly Color AccentTint = new(1.0f, 0.57f, 0.25f);

    /// <summary>The plain clay colour.</summary>
    public static readonly Color Clay = new(0.28875f, 0.16116f, 0.07192f);

    /// <summary>How much of the colour the inside keeps.</summary>
    public const float InsideShare = 0.05f;
    /// <summary>How much of the colour the tunnel keeps.</summary>
    public const float TunnelShare = 0.18f;

    /// <summary>
    /// The clay, brightened by 1.6 and capped at full brightness.
    /// </summary>
    public static Color Dust => new(
        Mathf.Min(1f, Clay.r * 1.6f),
        Mathf.Min(1f, Clay.g * 1.6f),
        Mathf.Min(1f, Clay.b * 1.6f));

    /// <summary>The same clay, kept low.</summary>
    public static Color DarkClay => Clay * 0.7f;

    /// <summary>The tint for a named part.</summary>
    public static Color Tint(string part)
    {
        // Any part name other than the three below gets the shell tint.
        return part switch
        {
            "Accent" => AccentTint,
            "Tunnel" => ShellTint * TunnelShare,
            "Inside" => ShellTint * InsideShare,
            _ => ShellTint,
        };
    }

    /// <summary>The clay colour for a named part, with no tint over it.</summary>
    public static Color Plain(string part)
    {
        return part switch
        {
            "Accent" => new Color(
                0.401f * AccentTint.r,
                0.283f * AccentTint.g,
                0.168f * AccentTint.b),
            "Tunnel" => Clay * TunnelShare,
            "Inside" => Clay * InsideShare,
            _ => Clay,
        };
    }
}
