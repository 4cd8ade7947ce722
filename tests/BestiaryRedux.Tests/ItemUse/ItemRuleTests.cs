/*
 * Tests the rules behind the hoarding bug's item use: cooldown ranges per use frequency, blacklist
 * name matching, the order of refusals in Decide, and how ItemCatalog classes items by type,
 * prefab fields and overridden methods. It also covers how weapon damage rules combine and how the
 * weapon chance spends a turn. Pure rules are called directly. The other tests build a game with
 * Bugs.Start and advance time with StandIn.Run, with the bug first ready at 2 s.
 */
using BestiaryRedux.Enemies.HoarderBug;
using BestiaryRedux.ItemUse;
using UnityEngine;
using Xunit;

namespace BestiaryRedux.Tests.ItemUse;

/// <summary>
/// Overrides OnHitGround, so the catalog reason below notes its own OnHitGround.
/// </summary>
public class ModdedGrenade : StunGrenadeItem { public override void OnHitGround() { } }
/// <summary>
/// A subclass with nothing of its own, to show the class follows the base type.
/// </summary>
public class ModdedRagdoll : RagdollGrabbableObject { }

/// <summary>
/// xUnit does not run tests of one collection in parallel, which these tests need since they share
/// the static World.
/// </summary>
[Collection("World")]
public class ItemRuleTests
{
    public ItemRuleTests() => World.Reset();

    [Fact]
    public void CooldownRangesFollowUseFrequency()
    {
        // For preset frequencies the custom min and max (1, 2) are ignored.
        Assert.Equal((90f, 180f), HoarderBugTiming.CooldownRange(UseFrequency.Rare, 1f, 2f));
        Assert.Equal((30f, 90f), HoarderBugTiming.CooldownRange(UseFrequency.Occasional, 1f, 2f));
        Assert.Equal((10f, 30f), HoarderBugTiming.CooldownRange(UseFrequency.Frequent, 1f, 2f));
        Assert.Equal((3f, 10f), HoarderBugTiming.CooldownRange(UseFrequency.Chaos, 1f, 2f));
        Assert.Equal((5f, 20f), HoarderBugTiming.CooldownRange(UseFrequency.Custom, 5f, 20f));
        // a custom min above the max is taken the other way round
        Assert.Equal((5f, 20f), HoarderBugTiming.CooldownRange(UseFrequency.Custom, 20f, 5f));
    }

    [Fact]
    public void BlacklistMatchesWholeNamesIgnoringCaseAndSpacing()
    {
        // The list is split on commas; names are compared without case and with the spacing around
        // and between words ignored, but "Airhorn" does not match "Air horn".
        Assert.True(ItemNameList.Contains("Old , AIR   horn,", " air horn "));
        Assert.False(ItemNameList.Contains("Old, Air horn", "Airhorn"));
        Assert.False(ItemNameList.Contains("", "Air horn"));
        // Blank entries never match, even a blank name.
        Assert.False(ItemNameList.Contains(" , ", " "));
    }

    [Fact]
    public void NothingIsUsedInTheNestAndTheBlacklistComesFirst()
    {
        var settings = new HoarderBugItemActions.Settings { ModdedItems = true };
        Assert.Equal(UseAction.None, HoarderBugItemActions.Decide(UseItemKind.Noisemaker,
            new HoarderBugItemActions.State { InNest = true }, settings, null, out string why));
        Assert.Equal("in the nest", why);
        // With NeverUse also set, the blacklist reason is given instead of the nest, so the
        // blacklist is checked first.
        HoarderBugItemActions.Decide(UseItemKind.Noisemaker, new HoarderBugItemActions.State { InNest = true, NeverUse = true }, settings, null, out why);
        Assert.Equal("on \"Use Item Blacklist\"", why);
    }

    static ItemCatalog.Entry Entry<T>(System.Action<T> set = null) where T : GrabbableObject
        => ItemCatalog.Get(Bugs.Item(typeof(T).Name, set));

    [Fact]
    public void CatalogClassesByTypePrefabAndCode()
    {
        Assert.Equal((ItemClass.Never, "needs a player"), (Entry<JetpackItem>().Class, Entry<JetpackItem>().Reason));
        Assert.Equal(ItemClass.Workaround, Entry<FlashlightItem>().Class);
        Assert.Equal(ItemClass.NoActivation, Entry<RagdollGrabbableObject>().Class);
        Assert.Equal((ItemClass.NoActivation, "based on RagdollGrabbableObject: nothing happens when used"),
            (Entry<ModdedRagdoll>().Class, Entry<ModdedRagdoll>().Reason));
        Assert.Equal(ItemClass.NoActivation, Entry<ModdedProp>().Class);

        // the one grenade script, told apart by its prefab
        var stun = Entry<StunGrenadeItem>();
        // Trace by prefab fields: neither flag gives PinGrenade, dontRequirePullingPin alone gives
        // ShortFuseGrenade, and both give LandingExplosive. explodeOnCollision alone matches none,
        // so it is Unknown and not usable by default.
        Assert.Equal((ItemClass.WeaponThrowable, ThrowableKind.PinGrenade, "pin pulled, goes off 2.25 s later"), (stun.Class, stun.Throwable, stun.Reason));
        Assert.Equal(ThrowableKind.ShortFuseGrenade, Entry<StunGrenadeItem>(g => g.dontRequirePullingPin = true).Throwable);
        Assert.Equal(ThrowableKind.LandingExplosive, Entry<StunGrenadeItem>(g => g.dontRequirePullingPin = g.explodeOnCollision = true).Throwable);
        var odd = Entry<StunGrenadeItem>(g => g.explodeOnCollision = true);
        Assert.Equal((ItemClass.Unknown, false), (odd.Class, odd.UsableByDefault));
        Assert.Equal("based on StunGrenadeItem, behaves like the stun grenade: pin pulled, goes off 2.25 s later; its own OnHitGround (watched by the error guard)",
            Entry<ModdedGrenade>().Reason);
    }

    [Fact]
    public void WeaponRulesCombineAndNeedTheDamageHooks()
    {
        // weaponDamage: false marks WeaponDamage as Broken, as if its hooks had failed.
        Bugs.Start("Weapons hurt players = false", weaponDamage: false);
        var bug = Bugs.Bug();
        // without the damage hooks a weapon is left alone unless the rules allow everything
        Assert.False(HoarderBugItemUse.Usable(Bugs.Item<ShotgunItem>("Shotgun"), out string why));
        Assert.Equal("weapon damage rules unavailable (their hooks failed to install)", why);

        WeaponDamage.AddRules(enemy => new WeaponDamage.Rules(true, false, "calm"));
        WeaponDamage.AddRules(enemy => null);
        var rules = WeaponDamage.For(bug).Value;
        // Trace: the added rules allow players but not enemies, the setting forbids players, and
        // the null provider adds nothing. Both flags end false, with the setting's reason.
        Assert.Equal((false, false, "\"Weapons hurt players\" is off"), (rules.HurtPlayers, rules.HurtEnemies, rules.Why));
        Assert.Null(WeaponDamage.For(null));
    }

    [Fact]
    public void WeaponChanceAndEnemyRule()
    {
        Bugs.Start("Weapon chance = 0\nWeapons hurt enemies = false");
        var target = Bugs.Player(1, new Vector3(0, 0, 4));
        var enemy = Bugs.Bug(new Vector3(0, 0, 6));
        var gun = Bugs.Item<ShotgunItem>("Shotgun");
        var bug = Bugs.Holding(gun);
        // At 2.1 s the bug's first turn comes, the 0% chance refuses, and no shell is fired.
        StandIn.Run(2.1f);
        // the chance said no, and the turn is spent
        Assert.Equal((2, false), (gun.shellsLoaded, bug.GetComponent<HoarderItemUser>().Ready));
        HoarderBugConfig.WeaponChance.Set(100);
        StandIn.Run(2f);
        // On the next turn one shell is fired: the player 4 m ahead drops to 0 health, while the
        // bug 6 m ahead lives because weapons may not hurt enemies.
        Assert.Equal((1, 0, false), (gun.shellsLoaded, target.health, enemy.isEnemyDead));
    }
}
