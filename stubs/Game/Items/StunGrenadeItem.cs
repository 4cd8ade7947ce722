// Stand-in for the game's StunGrenadeItem (stun grenade, homemade flashbang, easter egg: one script,
// set up apart on each prefab): a pulled pin starts the fuse, one set to go off on impact goes off
// once it has hit the ground; going off flashes and deafens the local player near it, and the
// impact kind blasts the players and enemies around. Reached through the On.StunGrenadeItem hooks.
using GameNetcodeStuff;
using UnityEngine;

public partial class StunGrenadeItem : GrabbableObject
{
    public bool pinPulled;
    public bool inPullingPinAnimation;
    public bool dontRequirePullingPin;
    public bool explodeOnCollision;
    public bool hasCollided;
    public bool hasExploded;
    public bool DestroyGrenade;
    public float TimeToExplode = 2.25f;
    public float explodeTimer;
    public float chanceToExplode = 100f;
    public Animator itemAnimator;
    public AudioSource itemAudio;
    public AudioClip pullPinSFX;

    const float FlashRange = 15f, BlastRange = 6f, KillRange = 2f;

    public override void Update()
    {
        base.Update();
        if (!pinPulled || hasExploded) return;
        if (explodeOnCollision) { if (hasCollided) ExplodeStunGrenade(DestroyGrenade); return; }
        explodeTimer += Time.deltaTime;
        if (explodeTimer >= TimeToExplode) ExplodeStunGrenade(DestroyGrenade);
    }

    public override void OnHitGround() => On.StunGrenadeItem.OnHitGround_(this, self => { });

    /// <summary>A thrown one that goes off on impact is armed when its chance comes up.</summary>
    public void SetExplodeOnThrowServerRpc()
    {
        if (explodeOnCollision && Random.Range(0f, 100f) < chanceToExplode) pinPulled = true;
    }

    public void ExplodeStunGrenade(bool destroy = false) => On.StunGrenadeItem.ExplodeStunGrenade_(this, destroy, (self, destroyIt) =>
    {
        if (self.hasExploded) return;
        self.hasExploded = true;
        Vector3 at = self.transform.position;
        var local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (local != null && !local.isPlayerDead && Vector3.Distance(local.transform.position, at) < FlashRange)
        {
            if (HUDManager.Instance != null) HUDManager.Instance.flashFilter = 1f;
            if (SoundManager.Instance != null) SoundManager.Instance.earsRingingTimer = 1f;
        }
        if (self.explodeOnCollision)
        {
            foreach (var player in StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : new PlayerControllerB[0])
            {
                if (player == null || !player.isPlayerControlled || player.isPlayerDead) continue;
                float d = Vector3.Distance(player.transform.position, at);
                if (d < KillRange) player.KillPlayer((player.transform.position - at).normalized * 40f, true, CauseOfDeath.Blast);
                else if (d < BlastRange) player.DamagePlayer(50, true, true, CauseOfDeath.Blast);
            }
            foreach (var enemy in FindObjectsOfType<EnemyAI>())
                if (!enemy.isEnemyDead && Vector3.Distance(enemy.transform.position, at) < BlastRange) enemy.HitEnemy(6);
        }
        if (destroyIt) Destroy(self.gameObject);
    });
}

namespace On
{
    public static partial class StunGrenadeItem
    {
        public delegate void orig_OnHitGround(global::StunGrenadeItem self);
        public delegate void hook_OnHitGround(orig_OnHitGround orig, global::StunGrenadeItem self);
        public static event hook_OnHitGround OnHitGround;
        internal static void OnHitGround_(global::StunGrenadeItem self, orig_OnHitGround body) =>
            HookChain.Build(OnHitGround, body, (h, next) => s => ((hook_OnHitGround)h)(next, s))(self);

        public delegate void orig_ExplodeStunGrenade(global::StunGrenadeItem self, bool destroy);
        public delegate void hook_ExplodeStunGrenade(orig_ExplodeStunGrenade orig, global::StunGrenadeItem self, bool destroy);
        public static event hook_ExplodeStunGrenade ExplodeStunGrenade;
        internal static void ExplodeStunGrenade_(global::StunGrenadeItem self, bool destroy, orig_ExplodeStunGrenade body) =>
            HookChain.Build(ExplodeStunGrenade, body, (h, next) => (s, d) => ((hook_ExplodeStunGrenade)h)(next, s, d))(self, destroy);
    }
}
