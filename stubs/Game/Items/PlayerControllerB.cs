// Stand-in for the game's player controller, its health: damage lowers it and kills the player at 0;
// DamagePlayer and KillPlayer are reached through the On.GameNetcodeStuff.PlayerControllerB hooks.
using UnityEngine;

namespace GameNetcodeStuff
{
    public partial class PlayerControllerB : IHittable
    {
        public int health = 100;
        public CauseOfDeath causeOfDeath;

        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown,
            int deathAnimation = 0, bool fallDamage = false, Vector3 force = default) =>
            On.GameNetcodeStuff.PlayerControllerB.DamagePlayer_(this, damageNumber, hasDamageSFX, callRPC, causeOfDeath, deathAnimation, fallDamage, force,
                (self, damage, sfx, rpc, cause, animation, fall, push) =>
                {
                    if (self.isPlayerDead || !self.isPlayerControlled) return;
                    self.health = Mathf.Max(0, self.health - damage);
                    if (self.health == 0) self.KillPlayer(push, true, cause, animation);
                });

        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0,
            Vector3 positionOffset = default) =>
            On.GameNetcodeStuff.PlayerControllerB.KillPlayer_(this, bodyVelocity, spawnBody, causeOfDeath, deathAnimation, positionOffset,
                (self, velocity, body, cause, animation, offset) =>
                {
                    if (self.isPlayerDead) return;
                    self.health = 0;
                    self.isPlayerDead = true;
                    self.causeOfDeath = cause;
                });

        /// <summary>Another player's (or an enemy's) blow, sent to the player's own game.</summary>
        public void DamagePlayerFromOtherClientServerRpc(int damageAmount, Vector3 hitDirection, int playerWhoHit) =>
            DamagePlayer(damageAmount, true, true, CauseOfDeath.Bludgeoning, 0, false, hitDirection);

        public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            // The RPC called here has no Netcode ServerRpc attribute, so the damage is applied on
            // this machine at once instead of being sent to the server.
            DamagePlayerFromOtherClientServerRpc(force * 10, hitDirection, playerWhoHit != null ? (int)playerWhoHit.playerClientId : -1);
            return true;
        }
    }
}

namespace On.GameNetcodeStuff
{
    public static partial class PlayerControllerB
    {
        public delegate void orig_DamagePlayer(global::GameNetcodeStuff.PlayerControllerB self, int damageNumber, bool hasDamageSFX, bool callRPC,
            global::CauseOfDeath causeOfDeath, int deathAnimation, bool fallDamage, global::UnityEngine.Vector3 force);
        public delegate void hook_DamagePlayer(orig_DamagePlayer orig, global::GameNetcodeStuff.PlayerControllerB self, int damageNumber, bool hasDamageSFX,
            bool callRPC, global::CauseOfDeath causeOfDeath, int deathAnimation, bool fallDamage, global::UnityEngine.Vector3 force);
        public static event hook_DamagePlayer DamagePlayer;
        internal static void DamagePlayer_(global::GameNetcodeStuff.PlayerControllerB self, int damage, bool sfx, bool rpc, global::CauseOfDeath cause,
            int animation, bool fall, global::UnityEngine.Vector3 force, orig_DamagePlayer body) =>
            global::On.HookChain.Build(DamagePlayer, body, (h, next) => (s, a, b, c, d, e, f, g) => ((hook_DamagePlayer)h)(next, s, a, b, c, d, e, f, g))
                (self, damage, sfx, rpc, cause, animation, fall, force);

        public delegate void orig_KillPlayer(global::GameNetcodeStuff.PlayerControllerB self, global::UnityEngine.Vector3 bodyVelocity, bool spawnBody,
            global::CauseOfDeath causeOfDeath, int deathAnimation, global::UnityEngine.Vector3 positionOffset);
        public delegate void hook_KillPlayer(orig_KillPlayer orig, global::GameNetcodeStuff.PlayerControllerB self, global::UnityEngine.Vector3 bodyVelocity,
            bool spawnBody, global::CauseOfDeath causeOfDeath, int deathAnimation, global::UnityEngine.Vector3 positionOffset);
        public static event hook_KillPlayer KillPlayer;
        internal static void KillPlayer_(global::GameNetcodeStuff.PlayerControllerB self, global::UnityEngine.Vector3 velocity, bool body,
            global::CauseOfDeath cause, int animation, global::UnityEngine.Vector3 offset, orig_KillPlayer orig) =>
            global::On.HookChain.Build(KillPlayer, orig, (h, next) => (s, a, b, c, d, e) => ((hook_KillPlayer)h)(next, s, a, b, c, d, e))
                (self, velocity, body, cause, animation, offset);
    }
}
