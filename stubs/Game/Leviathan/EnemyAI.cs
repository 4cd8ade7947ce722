// Stand-in for the game's EnemyAI, what the Earth Leviathan's code uses of it: its search, its AI
// nodes, its voice and animator, and plain bodies for switching its state, stopping a search, and
// killing or hitting it on this machine.
using GameNetcodeStuff;
using UnityEngine;

public partial class EnemyAI
{
    public AISearchRoutine currentSearch;
    public GameObject[] allAINodes;
    public AudioSource creatureVoice;
    public Animator creatureAnimator;

    public void SwitchToBehaviourStateOnLocalClient(int stateIndex) => currentBehaviourStateIndex = stateIndex;

    public void StopSearch(AISearchRoutine search, bool clear = true)
    {
        if (search != null) search.inProgress = false;
    }

    public void KillEnemyOnOwnerClient(bool overrideDestroy = false) => KillEnemy(overrideDestroy);

    public void HitEnemyOnLocalClient(int force = 1, Vector3 hitDirection = default, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) =>
        HitEnemy(force, playerWhoHit, playHitSFX, hitID);
}
