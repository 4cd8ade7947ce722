using System;
using System.Collections.Generic;
using BestiaryRedux.Core;
using GameNetcodeStuff;
using UnityEngine;

namespace BestiaryRedux.ItemUse;

/// <summary>
/// Keeps the damage a weapon held or armed by an enemy deals within the rules the enemy's module
/// gives ("Weapons hurt players" / "Weapons hurt enemies"). A shot from a shotgun an enemy holds is
/// filtered here alone; other weapon code runs its damage inside <see cref="WithRules"/>. The game's
/// damage methods are hooked and skip the damage the rules in force forbid.
/// </summary>
internal class WeaponDamage : Module
{
    /// <summary>What an enemy's weapon may hurt, and why not when it may not hurt everything.</summary>
    internal readonly struct Rules
    {
        public readonly bool HurtPlayers;
        public readonly bool HurtEnemies;
        public readonly string Why;

        public Rules(bool hurtPlayers, bool hurtEnemies, string why)
        {
            HurtPlayers = hurtPlayers;
            HurtEnemies = hurtEnemies;
            Why = why;
        }

        public bool AllowsAll => HurtPlayers && HurtEnemies;
    }

    private static readonly List<Func<EnemyAI, Rules?>> sources = new();
    private static WeaponDamage instance;
    // the rules for the damage being dealt now; null outside any enemy's weapon
    private static Rules? current;

    internal WeaponDamage() => instance = this;

    public override string Name => "Weapon damage";
    // Runs once any module has rules to apply.
    public override bool ShouldRun => sources.Count > 0;

    /// <summary>The damage hooks are in, so damage can be filtered.</summary>
    internal static bool Ready => instance != null && instance.State == ModuleState.On;

    /// <summary>Adds the rules a module gives for its enemies; null leaves an enemy to the other rules.</summary>
    internal static void AddRules(Func<EnemyAI, Rules?> rules) => sources.Add(rules);

    /// <summary>Runs the damage in action under the given rules.</summary>
    internal static void WithRules(Rules rules, Action action)
    {
        Rules? outer = current;
        current = rules;
        try { action(); }
        finally { current = outer; }
    }

    /// <summary>Every rule that applies to the enemy together: each kind of damage must be allowed by all of them.</summary>
    internal static Rules? For(EnemyAI enemy)
    {
        if (enemy == null) return null;
        Rules? all = null;
        foreach (var source in sources)
        {
            if (!(source(enemy) is Rules r)) continue;
            if (all is not Rules a) { all = r; continue; }
            all = new Rules(a.HurtPlayers && r.HurtPlayers, a.HurtEnemies && r.HurtEnemies, a.AllowsAll ? r.Why : a.Why);
        }
        return all;
    }

    protected override void RegisterHooks()
    {
        Hook(() => On.ShotgunItem.ShootGun += ShotgunItem_ShootGun, () => On.ShotgunItem.ShootGun -= ShotgunItem_ShootGun);
        Hook(() => On.GameNetcodeStuff.PlayerControllerB.DamagePlayer += PlayerControllerB_DamagePlayer,
             () => On.GameNetcodeStuff.PlayerControllerB.DamagePlayer -= PlayerControllerB_DamagePlayer);
        Hook(() => On.GameNetcodeStuff.PlayerControllerB.KillPlayer += PlayerControllerB_KillPlayer,
             () => On.GameNetcodeStuff.PlayerControllerB.KillPlayer -= PlayerControllerB_KillPlayer);
        Hook(() => On.EnemyAI.HitEnemy += EnemyAI_HitEnemy, () => On.EnemyAI.HitEnemy -= EnemyAI_HitEnemy);
    }

    protected override void OnDisable() => current = null;

    private void ShotgunItem_ShootGun(On.ShotgunItem.orig_ShootGun orig, ShotgunItem self, Vector3 shotgunPosition, Vector3 shotgunForward)
    {
        // A gun held by a player, or by an enemy no rules cover, fires unchanged.
        Rules? rules = Run(() => For(Holder(self)), null);
        if (rules is Rules r && !r.AllowsAll) WithRules(r, () => orig(self, shotgunPosition, shotgunForward));
        else orig(self, shotgunPosition, shotgunForward);
    }

    private void PlayerControllerB_DamagePlayer(On.GameNetcodeStuff.PlayerControllerB.orig_DamagePlayer orig, PlayerControllerB self,
        int damageNumber, bool hasDamageSFX, bool callRPC, CauseOfDeath causeOfDeath, int deathAnimation, bool fallDamage, Vector3 force)
    {
        if (Run(() => Spares(self, "damage to " + self.playerUsername), false)) return;
        orig(self, damageNumber, hasDamageSFX, callRPC, causeOfDeath, deathAnimation, fallDamage, force);
    }

    private void PlayerControllerB_KillPlayer(On.GameNetcodeStuff.PlayerControllerB.orig_KillPlayer orig, PlayerControllerB self,
        Vector3 bodyVelocity, bool spawnBody, CauseOfDeath causeOfDeath, int deathAnimation, Vector3 positionOffset)
    {
        if (Run(() => Spares(self, "killing " + self.playerUsername), false)) return;
        orig(self, bodyVelocity, spawnBody, causeOfDeath, deathAnimation, positionOffset);
    }

    private void EnemyAI_HitEnemy(On.EnemyAI.orig_HitEnemy orig, EnemyAI self, int force, PlayerControllerB playerWhoHit, bool playHitSFX, int hitID)
    {
        if (Run(() => Spares(self, "hit on " + self.enemyType?.enemyName), false)) return;
        orig(self, force, playerWhoHit, playHitSFX, hitID);
    }

    // True when the rules in force forbid hurting this player or enemy.
    private static bool Spares(Component victim, string what)
    {
        if (!(current is Rules r)) return false;
        bool spared = victim is PlayerControllerB ? !r.HurtPlayers : !r.HurtEnemies;
        if (spared) Log.Debug("Weapon damage: " + what + " skipped (" + r.Why + ")");
        return spared;
    }

    // The enemy holding the item: the one the game names, else the one whose body the item follows.
    private static EnemyAI Holder(GrabbableObject item)
    {
        if (item is ShotgunItem gun && gun.heldByEnemy != null) return gun.heldByEnemy;
        return item.isHeldByEnemy && item.parentObject != null ? item.parentObject.GetComponentInParent<EnemyAI>() : null;
    }
}
