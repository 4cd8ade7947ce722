// Stand-in for the game's EnemyAI (every enemy's base): its health, hits and death; HitEnemy is
// reached through the On.EnemyAI hooks. No AI is played.
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public partial class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public int thisEnemyIndex;
    public bool isEnemyDead;
    public int enemyHP = 3;
    public Transform eye;

    public virtual void Start() { }

    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) =>
        On.EnemyAI.HitEnemy_(this, force, playerWhoHit, playHitSFX, hitID, (self, f, p, sfx, id) =>
        {
            if (self.isEnemyDead) return;
            // The game's own EnemyAI.HitEnemy takes no health off; this stub subtracts force and
            // kills the enemy at zero or below.
            self.enemyHP -= f;
            if (self.enemyHP <= 0) self.KillEnemy();
        });

    public void KillEnemy(bool destroy = false)
    {
        if (isEnemyDead) return;
        isEnemyDead = true;
        if (destroy) Destroy(gameObject);
    }
}

namespace On
{
    public static partial class EnemyAI
    {
        public delegate void orig_HitEnemy(global::EnemyAI self, int force, global::GameNetcodeStuff.PlayerControllerB playerWhoHit, bool playHitSFX, int hitID);
        public delegate void hook_HitEnemy(orig_HitEnemy orig, global::EnemyAI self, int force, global::GameNetcodeStuff.PlayerControllerB playerWhoHit, bool playHitSFX, int hitID);
        public static event hook_HitEnemy HitEnemy;
        internal static void HitEnemy_(global::EnemyAI self, int force, global::GameNetcodeStuff.PlayerControllerB playerWhoHit, bool playHitSFX, int hitID, orig_HitEnemy body) =>
            HookChain.Build(HitEnemy, body, (h, next) => (s, f, p, sfx, id) => ((hook_HitEnemy)h)(next, s, f, p, sfx, id))(self, force, playerWhoHit, playHitSFX, hitID);
    }
}
