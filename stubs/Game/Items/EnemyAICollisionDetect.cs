// Stand-in for the game's EnemyAICollisionDetect: on an enemy's collider, passes a hit on to the enemy.
using GameNetcodeStuff;
using UnityEngine;

public partial class EnemyAICollisionDetect : MonoBehaviour, IHittable
{
    public EnemyAI mainScript;

    public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (mainScript == null) return false;
        mainScript.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
        return true;
    }
}
