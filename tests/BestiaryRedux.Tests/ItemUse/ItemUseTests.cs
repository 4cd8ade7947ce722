using System;
using System.Linq;
using BestiaryRedux.Core;
using BestiaryRedux.Enemies.HoarderBug;
using BestiaryRedux.Enemies.HoarderBug.Nest;
using BestiaryRedux.ItemUse;
using BestiaryRedux.Tests.Nest;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace BestiaryRedux.Tests.ItemUse;

/// <summary>A modded item that does something of its own, needing no player.</summary>
public class Clicker : GrabbableObject
{
    /// <summary>
    /// Counts ItemActivate calls, so a test can see whether and how often the bug activated the
    /// item; RefusedUseIsTriedAgainWhileReady expects 0 clicks and then 1.
    /// </summary>
    public int clicks;
    public override void ItemActivate(bool used, bool buttonDown = true) => clicks++;
}

/// <summary>A modded item whose use throws.</summary>
public class BrokenGadget : GrabbableObject
{
    /// <summary>
    /// Throws on every activation, so the use fails at once; the auto-block test expects the
    /// exception's type and message to appear in the log line.
    /// </summary>
    public override void ItemActivate(bool used, bool buttonDown = true) => throw new InvalidOperationException("gadget broke");
}

/// <summary>A modded item whose update breaks once it has been used.</summary>
public class LateBreaker : GrabbableObject
{
    public override void ItemActivate(bool used, bool buttonDown = true) { }
    /// <summary>
    /// Activation succeeds. The throw comes only on a later Update once isBeingUsed is set, and the
    /// auto-block test expects that to be reported as an error shortly after use.
    /// </summary>
    public override void Update() { if (isBeingUsed) throw new InvalidOperationException("broke later"); }
}

/// <summary>A modded item whose use needs the player holding it.</summary>
public class PlayerGadget : GrabbableObject
{
    /// <summary>
    /// Reads playerHeldBy inside ItemActivate; the catalog expects its code check to class this
    /// item Risky for exactly that reason.
    /// </summary>
    public override void ItemActivate(bool used, bool buttonDown = true) => playerHeldBy.DamagePlayer(1);
}

/// <summary>
/// Derives from Shovel but overrides ItemActivate; the catalog is expected to treat it as a melee
/// weapon with its own hit and never call its own use.
/// </summary>
public class ModdedShovel : Shovel { public override void ItemActivate(bool used, bool buttonDown = true) { } }
public class ModdedProp : GrabbableObject { }

/// <summary>
/// Shares the World collection so these tests run one at a time with the others that reset the same
/// static game state.
/// </summary>
[Collection("World")]
public class ItemUseTests
{
    /// <summary>
    /// Looked up as a component on the bug each time, so every call reflects the user's current
    /// state.
    /// </summary>
    static HoarderItemUser User(HoarderBugAI bug) => bug.GetComponent<HoarderItemUser>();

    [Fact]
    public void BugGetsAUserAndUsesItsItemOnItsCooldown()
    {
        Bugs.Start();
        // Client 1 joins and sends Hello with a version; the assertions at the end expect the
        // bug's Ready and ItemUse messages to go to it.
        World.Join(1);
        World.Receive(1, "Hello", w => w.WriteValueSafe("1.0.0"));
        World.Sent();
        var bug = Bugs.Bug();
        bug.GrabItem(Bugs.Item<NoisemakerProp>("Airhorn").NetworkObject);
        // 1.9 s is just short of the 2 s readiness, so the bug is not ready and no noise exists
        // yet; the next 0.2 s crosses it.
        StandIn.Run(1.9f);
        Assert.Equal((false, 0), (User(bug).Ready, RoundManager.Instance.audibleNoises.Count));
        StandIn.Run(0.2f);
        // ready at 2 s while carrying: used at once, then cooling down again
        Assert.Single(RoundManager.Instance.audibleNoises);
        Assert.False(User(bug).Ready);
        var sent = World.Sent();
        // Exactly two Ready messages to client 1, matching readiness turning on at 2 s and off
        // again after the use.
        Assert.Equal(new[] { 1UL, 1UL }, sent.Where(m => m.Name == "BestiaryRedux.HoarderBug.Ready").Select(m => m.To));
        Assert.Contains(sent, m => m.Name == "BestiaryRedux.ItemUse" && m.To == 1);
    }

    [Fact]
    public void ClientPlaysTheHostsUsesAndReadiness()
    {
        // As a client, the bug acts only on what arrives from the host, client 0.
        Bugs.Start(host: false);
        var bug = Bugs.Bug();
        var horn = Bugs.Item<NoisemakerProp>("Airhorn");
        // Ready carries the bug's network id and then the flag.
        World.Receive(0, "HoarderBug.Ready", w => { w.WriteValueSafe(bug.NetworkObjectId); w.WriteValueSafe(true); });
        World.Receive(0, "ItemUse", w =>
        {
            // ItemUse carries the action kind, the bug's id, the item's id and an int, here 0.
            // Playing it on the client sounds the horn once locally.
            w.WriteValueSafe(HoarderBugItemUse.NoiseAction);
            w.WriteValueSafe(bug.NetworkObjectId);
            w.WriteValueSafe(horn.NetworkObjectId);
            w.WriteValueSafe(0);
        });
        Assert.True(User(bug).Ready);
        Assert.Single(RoundManager.Instance.audibleNoises);
    }

    [Fact]
    public void EachKindOfItemIsUsedItsWay()
    {
        // A weapon chance of 100 and shotgun safety respected set up the gun cases below: the
        // empty gun, the locked gun and the loaded one.
        Bugs.Start("Weapon chance = 100\nShotgun respects safety = true");
        // Stands 4 m along z from the gun bug at the default spot; the shot is expected to leave
        // this player at health 0.
        var target = Bugs.Player(1, new Vector3(0, 0, 4));
        // Stun grenades pull the pin, so at 2.5 s the grenade is mid-animation, and 3 s later it
        // has exploded.
        HoarderBugConfig.StunGrenadeUseSetting.Default = StunGrenadeUse.PullPin;
        var gun = Bugs.Item<ShotgunItem>("Shotgun");
        var light = Bugs.Item<FlashlightItem>("Flashlight", l => l.flashlightBulb = l.gameObject.AddComponent<Light>());
        var clicker = Bugs.Item<Clicker>("Clicker");
        var grenade = Bugs.Item<StunGrenadeItem>("Stun grenade");
        // The egg explodes on collision and needs no pin. Its bug is expected to let go of it,
        // leaving heldItem null.
        var egg = Bugs.Item<StunGrenadeItem>("Easter egg", e => e.explodeOnCollision = e.dontRequirePullingPin = true);
        var shovel = Bugs.Item<Shovel>("Shovel", s => { s.shovelAudio = Bugs.Audio(s); s.reelUp = Bugs.Clip("reel"); s.swing = Bugs.Clip("swing"); });
        // The player and the enemy get hit bodies close to the shovel bug at x = 60; one swing is
        // expected to leave the player at 80 health and the enemy at 2 HP.
        var victim = Bugs.Body(Bugs.Player(2, default).gameObject, new Vector3(60, 0, 1.2f), 3).GetComponent<GameNetcodeStuff.PlayerControllerB>();
        var enemy = Bugs.Bug(new Vector3(59.4f, 0, 1.4f));
        Bugs.Body(enemy.gameObject, enemy.transform.position, 19).AddComponent<EnemyAICollisionDetect>().mainScript = enemy;
        // Builds a shotgun with a given shell count and safety state and its own audio source, so
        // each gun's sounds are recorded apart.
        ShotgunItem Gun(int shells, bool safety) => Bugs.Item<ShotgunItem>("Shotgun", g =>
            { g.shellsLoaded = shells; g.safetyOn = safety; g.gunAudio = Bugs.Audio(g); g.noAmmoSFX = Bugs.Clip("empty"); g.gunSafetySFX = Bugs.Clip("safety"); });
        var empty = Gun(0, false);
        var locked = Gun(2, true);
        // Bugs are spaced at least 20 m apart along x, so each one's targets and effects stay
        // separate.
        Bugs.Holding(shovel, new Vector3(60, 0, 0));
        Bugs.Holding(empty, new Vector3(80, 0, 0));
        Bugs.Holding(locked, new Vector3(100, 0, 0));
        Bugs.Holding(gun);
        Bugs.Holding(light, new Vector3(20, 0, 0));
        Bugs.Holding(clicker, new Vector3(-20, 0, 0));
        Bugs.Holding(grenade, new Vector3(40, 0, 0));
        var eggBug = Bugs.Holding(egg, new Vector3(-40, 0, 0));
        // 2.5 s passes readiness, so each bug uses its item once.
        StandIn.Run(2.5f);

        // The shot spends a shell, leaving 1.
        Assert.Equal((1, 0), (gun.shellsLoaded, target.health));
        Assert.True(light.isBeingUsed && light.flashlightBulb.enabled);
        Assert.Equal((1, true), (clicker.clicks, clicker.isBeingUsed));
        Assert.True(grenade.inPullingPinAnimation);
        Assert.Null(eggBug.heldItem);
        Assert.Equal(new[] { "reel", "swing" }, shovel.shovelAudio.OneShots.Select(o => o.clip.name));
        Assert.Equal((80, 2), (victim.health, enemy.enemyHP));
        // The empty gun plays its no-ammo sound, and the locked gun plays its safety sound and
        // keeps both shells.
        Assert.Equal(("empty", "safety", 2), (empty.gunAudio.OneShots.Single().clip.name, locked.gunAudio.OneShots.Single().clip.name, locked.shellsLoaded));
        // 3 more seconds let the pin pull finish and the grenade go off; the egg has gone off too.
        StandIn.Run(3f);
        Assert.True(grenade.pinPulled && grenade.hasExploded && egg.hasExploded);
    }

    [Fact]
    public void RulesDecideWhatIsUsedAndWhoIsHurt()
    {
        // Blacklist entries are comma-separated and matched ignoring case and spaces, so "AIR
        // horn" catches "Air horn"; "Old" matches nothing here.
        Bugs.Start("Weapon chance = 100\nWeapons hurt players = false\nUse Item Blacklist = Old , AIR   horn");
        var target = Bugs.Player(1, new Vector3(0, 0, 4));
        // The enemy stands at 6 m, behind the player at 4 m, so the shot that spares the player
        // kills the enemy.
        var enemy = Bugs.Bug(new Vector3(0, 0, 6));
        var gun = Bugs.Item<ShotgunItem>("Shotgun");
        Bugs.Holding(gun);
        Bugs.Holding(Bugs.Item<NoisemakerProp>("Air horn"), new Vector3(20, 0, 0));
        var egg = Bugs.Item<StunGrenadeItem>("Easter egg", e => e.explodeOnCollision = e.dontRequirePullingPin = true);
        // The egg bug stands 47 m out; its blast is expected to cause the local player no damage,
        // flash or ear ringing.
        Bugs.Holding(egg, new Vector3(0, 0, 47));
        StandIn.Run(2.6f);

        // the shot goes off and hurts the enemy, not the player; the blast neither hurts nor flashes
        Assert.Equal((1, 100, true), (gun.shellsLoaded, target.health, enemy.isEnemyDead));
        Assert.True(egg.hasExploded);
        Assert.Equal((100, 0f, 0f), (GameNetworkManager.Instance.localPlayerController.health, HUDManager.Instance.flashFilter,
            SoundManager.Instance.earsRingingTimer));
        // the blacklisted horn never sounds (the shot's noise is the only one)
        Assert.Single(RoundManager.Instance.audibleNoises);
    }

    [Fact]
    public void ItemWhoseUseThrowsIsAutoBlocked()
    {
        Bugs.Start();
        var broken = Bugs.Item<BrokenGadget>("Broken gadget");
        var late = Bugs.Item<LateBreaker>("Late breaker");
        var bug = Bugs.Holding(broken);
        Bugs.Holding(late, new Vector3(20, 0, 0));
        // After 2.1 s both items have been used: the gadget throws in ItemActivate, and the late
        // breaker throws in its next Update.
        StandIn.Run(2.1f);
        // Auto-blocked names are kept in one string joined by ", ".
        Assert.Equal("Broken gadget, Late breaker", ModConfig.AutoBlockedItems);
        Assert.True(World.Logged("\"Broken gadget\" (BrokenGadget) is now auto-blocked for enemies after an error (HoarderBug.Generic: InvalidOperationException: gadget broke)"));
        Assert.True(World.Logged("\"Late breaker\" (LateBreaker) is now auto-blocked for enemies after an error (error shortly after use"));
        // Usable refuses a blocked item and returns the reason through the out string.
        Assert.False(HoarderBugItemUse.Usable(broken, out string why));
        Assert.Equal("on \"Auto-blocked items\"", why);
    }

    [Fact]
    public void CatalogClassesItemsAtLobbyStart()
    {
        // Debug logs are on so the catalog writes one line per item and a total.
        Bugs.Start(general: "Debug Logs = true");
        var all = ScriptableObject.CreateInstance<AllItemsList>();
        foreach (var item in new GrabbableObject[] { Bugs.Item<ShotgunItem>("Shotgun"), Bugs.Item<ModdedShovel>("Big shovel"),
                     Bugs.Item<PlayerGadget>("Zapper"), Bugs.Item<Clicker>("Clicker") })
        {
            // Each item's spawn prefab points back at its own GameObject, which is where its
            // component type is found.
            item.itemProperties.spawnPrefab = item.gameObject;
            all.itemsList.Add(item.itemProperties);
        }
        StartOfRound.Instance.allItemsList = all;
        // Starting the round builds the catalog from allItemsList. Types from outside the game
        // carry their assembly name in the log line.
        StartOfRound.Instance.Start();
        Assert.True(World.Logged("Item catalog: \"Shotgun\" (ShotgunItem) - Weapon (shotgun): fired with the enemy's aim"));
        Assert.True(World.Logged("Item catalog: \"Big shovel\" (ModdedShovel, BestiaryRedux.Tests) - Weapon (melee): based on Shovel: own hit in front of the enemy, never its own use; its own ItemActivate"));
        Assert.True(World.Logged("Item catalog: \"Zapper\" (PlayerGadget, BestiaryRedux.Tests) - Risky: code check: uses playerHeldBy in PlayerGadget.ItemActivate"));
        Assert.True(World.Logged("Item catalog: \"Clicker\" (Clicker, BestiaryRedux.Tests) - Safe: its own activation, code check found nothing that needs a player; generic use"));
        Assert.True(World.Logged("Item catalog: 4 items"));
    }

    [Fact]
    public void UseLeftRunningIsUndoneAndSpentItemsDropped()
    {
        Bugs.Start();
        var taken = Bugs.Item<FlashlightItem>("Flashlight");
        var clicker = Bugs.Item<Clicker>("Clicker");
        var kept = Bugs.Item<FlashlightItem>("Pro-flashlight");
        // A horn already deactivated counts as spent, and its bug is expected to drop it.
        var spent = Bugs.Item<NoisemakerProp>("Spent horn", h => h.deactivated = true);
        Bugs.Holding(taken);
        var dying = Bugs.Holding(clicker, new Vector3(20, 0, 0));
        Bugs.Holding(kept, new Vector3(40, 0, 0));
        var spender = Bugs.Holding(spent, new Vector3(60, 0, 0));
        StandIn.Run(2.1f);
        Assert.True(taken.isBeingUsed && clicker.isBeingUsed && kept.isBeingUsed);
        Assert.Null(spender.heldItem);

        // Marking the flashlight held, and killing the clicker's bug, both make the next step
        // switch those items off.
        taken.isHeld = true;
        dying.KillEnemy();
        StandIn.Step();
        Assert.False(taken.isBeingUsed || clicker.isBeingUsed);
        Assert.True(kept.isBeingUsed);
        // Turning item use off in config switches off the one item still on, at the next step.
        HoarderBugConfig.ItemUse.Set(false);
        StandIn.Step();
        Assert.False(kept.isBeingUsed);
    }

    [Fact]
    public void UseIsUndoneWhenStoredInTheNestAndNothingIsUsedInside()
    {
        // Equal custom minimum and maximum cooldowns of 2 s pin readiness to 2 s, so the 2.1 s run
        // below crosses it.
        Nests.Grown(1, "[3. Hoarding Bug]\nUse frequency = Custom\nCustom min cooldown = 2\nCustom max cooldown = 2");
        var light = Nests.Item<FlashlightItem>("Flashlight", default);
        var bug = Nests.Bug(Nests.Nest.BugSpot);
        bug.GrabItem(light.NetworkObject);
        StandIn.Run(2.1f);
        Assert.True(light.isBeingUsed);
        // brought home: stored, and switched off
        bug.DropItem(light.NetworkObject, bug.nestPosition, true);
        Assert.True(Nests.Nest.IsStored(light));
        Assert.False(light.isBeingUsed);
        // empty-handed it goes in; holding a horn inside, it stays ready and never sounds it
        Assert.True(Nests.Until(() => NestHiddenBug.IsHidden(bug), 5f));
        bug.GrabItem(Nests.Item<NoisemakerProp>("Airhorn", default).NetworkObject);
        // 2.5 s passes its next readiness, yet the horn stays silent while the bug is inside.
        StandIn.Run(2.5f);
        Assert.Empty(RoundManager.Instance.audibleNoises);
        Assert.True(World.Logged("\"Airhorn\" (Safe) - not used: in the nest, stays ready"));
    }

    [Fact]
    public void ReadyBugHoldsItsItemAtTheNestAWhile()
    {
        Bugs.Start();
        var bug = Bugs.Bug();
        var horn = Bugs.Item<NoisemakerProp>("Airhorn");
        // The bug is already ready before it picks up the horn.
        StandIn.Run(2.1f);
        bug.GrabItem(horn.NetworkObject);
        // The drop does not take while the bug is ready: it keeps the horn and sounds it within
        // 1.6 s.
        bug.DropItemAndCallDropRPC(horn.NetworkObject, true);
        StandIn.Run(1.6f);
        // kept, and used meanwhile
        Assert.Equal(horn, bug.heldItem?.itemGrabbableObject);
        Assert.Single(RoundManager.Instance.audibleNoises);
        // 3.5 s later the hold is over, and the same drop call goes through.
        StandIn.Run(3.5f);
        bug.DropItemAndCallDropRPC(horn.NetworkObject, true);
        Assert.Null(bug.heldItem);
    }

    [Fact]
    public void RefusedUseIsTriedAgainWhileReady()
    {
        Bugs.Start();
        // The item's own 3 s cooldown, with all 3 s still remaining, makes it refuse the bug's
        // first try at about 2 s.
        var clicker = Bugs.Item<Clicker>("Clicker", c => { c.useCooldown = 3f; c.currentUseCooldown = 3f; });
        Bugs.Holding(clicker);
        StandIn.Run(2.1f);
        // its own use cooldown refuses the first try; the bug stays ready and tries again
        Assert.Equal(0, clicker.clicks);
        // By 4.6 s the item's 3 s cooldown is over, and the still-ready bug's retry clicks once.
        StandIn.Run(2.5f);
        Assert.Equal(1, clicker.clicks);
    }
}
