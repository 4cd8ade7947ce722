/*
 * Five throwable kinds, with None first so that default(ThrowableKind) is None.
 */
namespace BestiaryRedux.ItemUse;

public enum ThrowableKind
{
    None,
    PinGrenade,
    ShortFuseGrenade,
    LandingExplosive,
    Unclear,
}
