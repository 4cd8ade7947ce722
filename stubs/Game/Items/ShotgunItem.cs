// Stand-in for the game's ShotgunItem: a shot uses a shell and hurts the players and enemies in a
// cone ahead, more the closer they are; reached through the On.ShotgunItem hooks.
using GameNetcodeStuff;
using UnityEngine;

public partial class ShotgunItem : GrabbableObject
{
    public int shellsLoaded = 2;
    public bool safetyOn;
    public EnemyAI heldByEnemy;
    public bool localClientSendingShootGunRPC;
    public AudioSource gunAudio;
    public AudioSource gunShootAudio;
    public AudioClip gunShootSFX;
    public AudioClip gunSafetySFX;
    public AudioClip noAmmoSFX;

    const float Reach = 15f, Cone = 30f;

    public void ShootGun(Vector3 shotgunPosition, Vector3 shotgunForward) => On.ShotgunItem.ShootGun_(this, shotgunPosition, shotgunForward, (self, position, forward) =>
    {
        self.shellsLoaded = Mathf.Max(0, self.shellsLoaded - 1);
        if (self.gunShootAudio != null && self.gunShootSFX != null) self.gunShootAudio.PlayOneShot(self.gunShootSFX);
        RoundManager.Instance?.PlayAudibleNoise(position, 60f, 1f);
        foreach (var player in StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : new PlayerControllerB[0])
            if (player != null && player.isPlayerControlled && !player.isPlayerDead && player != self.playerHeldBy
                && InCone(position, forward, player.transform.position + Vector3.up, out float d))
                player.DamagePlayer(d < 5f ? 100 : d < 10f ? 50 : 20, true, true, CauseOfDeath.Gunshots, 0, false, forward * 30f);
        foreach (var enemy in FindObjectsOfType<EnemyAI>())
            if (enemy != self.heldByEnemy && !enemy.isEnemyDead && InCone(position, forward, enemy.transform.position + Vector3.up * 0.5f, out float d))
                enemy.HitEnemy(d < 5f ? 5 : d < 10f ? 3 : 2, self.playerHeldBy, true);
    });

    static bool InCone(Vector3 from, Vector3 forward, Vector3 target, out float distance)
    {
        Vector3 to = target - from;
        distance = to.magnitude;
        return distance < Reach && Vector3.Angle(forward, to) < Cone;
    }

    /// <summary>The shot as sent to the other players; the game that sent it has fired already.</summary>
    public void ShootGunServerRpc(Vector3 shotgunPosition, Vector3 shotgunForward)
    {
        // This method has no Netcode ServerRpc attribute, so it runs on the machine that calls it.
        // A set flag only stops the machine that has already fired from firing a second time, and
        // is cleared so that the next call fires.
        if (localClientSendingShootGunRPC) { localClientSendingShootGunRPC = false; return; }
        ShootGun(shotgunPosition, shotgunForward);
    }
}

namespace On
{
    public static partial class ShotgunItem
    {
        public delegate void orig_ShootGun(global::ShotgunItem self, global::UnityEngine.Vector3 shotgunPosition, global::UnityEngine.Vector3 shotgunForward);
        public delegate void hook_ShootGun(orig_ShootGun orig, global::ShotgunItem self, global::UnityEngine.Vector3 shotgunPosition, global::UnityEngine.Vector3 shotgunForward);
        public static event hook_ShootGun ShootGun;
        internal static void ShootGun_(global::ShotgunItem self, global::UnityEngine.Vector3 position, global::UnityEngine.Vector3 forward, orig_ShootGun body) =>
            HookChain.Build(ShootGun, body, (h, next) => (s, p, f) => ((hook_ShootGun)h)(next, s, p, f))(self, position, forward);
    }
}
