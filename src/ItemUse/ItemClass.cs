/*
 * Nine item categories, implicitly numbered 0–8, so inserting one shifts later values.
 */
namespace BestiaryRedux.ItemUse;

public enum ItemClass
{
    Safe,
    WeaponShotgun,
    WeaponMelee,
    WeaponThrowable,
    Workaround,
    Never,
    Risky,
    NoActivation,
    Unknown,
}
