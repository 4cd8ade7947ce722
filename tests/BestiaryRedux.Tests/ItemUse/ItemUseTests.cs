using System;
using System.Linq;
using BestiaryRedux.Core;
using BestiaryRedux.Enemies.HoarderBug;
using BestiaryRedux.ItemUse;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace BestiaryRedux.Tests.ItemUse;

/// <summary>A modded item that does something of its own, needing no player.</summary>
public class Clicker : GrabbableObject
{
    public int clicks;
    public override void ItemActivate(bool used, bool buttonDown = true) => clicks++;
}

/// <summary>A modded item whose use throws.</summary>
public class BrokenGadget : GrabbableObject
{
    public override void ItemActivate(bool used, bool buttonDown = true) => throw new InvalidOperationException("gadget broke");
}

/// <summary>A modded item whose update breaks once it has been used.</summary>
public class LateBreaker : GrabbableObject
{
    public override void ItemActivate(bool used, bool buttonDown = true) { }
    public override void Update() { if (isBeingUsed) throw new InvalidOperationException("broke later"); }
}

/// <summary>A modded item whose use needs the player holding it.</summary>
public class PlayerGadget : GrabbableObject
{
    public override void ItemActivate(bool used, bool buttonDown = true) => playerHeldBy.DamagePlayer(1);
}

public class ModdedShovel : Shovel { public override void ItemActivate(bool used, bool buttonDown = true) { } }
public class ModdedProp : GrabbableObject { }

[Collection("World")]
public class ItemUseTests
{
    static HoarderItemUser User(HoarderBugAI bug) => bug.GetComponent<HoarderItemUser>();

    [Fact]
    public void BugGetsAUserAndUsesItsItemOnItsCooldown()
    {
        Bugs.Start();
        World.Join(1);
        World.Receive(1, "Hello", w => w.WriteValueSafe("1.0.0"));
        World.Sent();
        var bug = Bugs.Bug();
        bug.GrabItem(Bugs.Item<NoisemakerProp>("Airhorn").NetworkObject);
        StandIn.Run(1.9f);
        Assert.Equal((false, 0), (User(bug).Ready, RoundManager.Instance.audibleNoises.Count));
        StandIn.Run(0.2f);
        // ready at 2 s while carrying: used at once, then cooling down again
        Assert.Single(RoundManager.Instance.audibleNoises);
        Assert.False(User(bug).Ready);
        var ready = World.Sent().Where(m => m.Name == "BestiaryRedux.HoarderBug.Ready").ToList();
        Assert.Equal(new[] { 1UL, 1UL }, ready.Select(m => m.To));
    }

    [Fact]
    public void EachKindOfItemIsUsedItsWay()
    {
        Bugs.Start("Weapon chance = 100");
        var target = Bugs.Player(1, new Vector3(0, 0, 4));
        HoarderBugConfig.StunGrenadeUseSetting.Default = StunGrenadeUse.PullPin;
        var gun = Bugs.Item<ShotgunItem>("Shotgun");
        var light = Bugs.Item<FlashlightItem>("Flashlight", l => l.flashlightBulb = l.gameObject.AddComponent<Light>());
        var clicker = Bugs.Item<Clicker>("Clicker");
        var grenade = Bugs.Item<StunGrenadeItem>("Stun grenade");
        var egg = Bugs.Item<StunGrenadeItem>("Easter egg", e => e.explodeOnCollision = e.dontRequirePullingPin = true);
        Bugs.Holding(gun);
        Bugs.Holding(light, new Vector3(20, 0, 0));
        Bugs.Holding(clicker, new Vector3(-20, 0, 0));
        Bugs.Holding(grenade, new Vector3(40, 0, 0));
        var eggBug = Bugs.Holding(egg, new Vector3(-40, 0, 0));
        StandIn.Run(2.1f);

        Assert.Equal((1, 0), (gun.shellsLoaded, target.health));
        Assert.True(light.isBeingUsed && light.flashlightBulb.enabled);
        Assert.Equal((1, true), (clicker.clicks, clicker.isBeingUsed));
        Assert.True(grenade.inPullingPinAnimation);
        Assert.Null(eggBug.heldItem);
        StandIn.Run(3.5f);
        Assert.True(grenade.pinPulled && grenade.hasExploded && egg.hasExploded);
    }
}
