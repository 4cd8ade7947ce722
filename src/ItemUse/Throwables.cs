namespace BestiaryRedux.ItemUse;

/// <summary>
/// Tells the game's throwables apart by how they are set up on their prefab, not by their class:
/// the stun grenade, the homemade flashbang and the easter egg share one script.
/// </summary>
internal static class Throwables
{
    /// <summary>The grenade methods a modded throwable may change the behaviour of.</summary>
    internal static readonly string[] BehaviourMethods =
        { "ItemActivate", "Update", "OnHitGround", "ExplodeStunGrenade", "SetExplodeOnThrowServerRpc" };

    /// <summary>
    /// A pin to pull: a pin grenade; no pin and a fuse: a short-fuse grenade; no pin and going off
    /// on landing: a landing explosive. A pin together with going off on landing fits none.
    /// </summary>
    internal static ThrowableKind Kind(StunGrenadeItem g)
    {
        if (g == null) return ThrowableKind.None;
        if (g.explodeOnCollision) return g.dontRequirePullingPin ? ThrowableKind.LandingExplosive : ThrowableKind.Unclear;
        return g.dontRequirePullingPin ? ThrowableKind.ShortFuseGrenade : ThrowableKind.PinGrenade;
    }

    /// <summary>How the grenade is set off, for the catalog's reason.</summary>
    internal static string Describe(StunGrenadeItem g)
        => (g.dontRequirePullingPin ? "no pin" : "pin pulled")
           + (g.explodeOnCollision ? ", goes off where it lands" : $", goes off {g.TimeToExplode:0.##} s later");

    /// <summary>The vanilla item that behaves this way.</summary>
    internal static string LikeName(ThrowableKind kind) => kind switch
    {
        ThrowableKind.PinGrenade => "stun grenade",
        ThrowableKind.ShortFuseGrenade => "homemade flashbang",
        ThrowableKind.LandingExplosive => "easter egg",
        _ => "unknown throwable",
    };
}
