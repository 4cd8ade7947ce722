using GameNetcodeStuff;
using UnityEngine;

namespace BestiaryRedux.Enemies.HoarderBug.Nest;

// On the nest's hitbox: a player's swing at a nest that isn't broken goes to the nest module.
internal sealed class NestHitbox : MonoBehaviour, IHittable
{
    public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        // Returns false, so the swing is not handled here, when there is no player, no current
        // nest, or the nest is already broken.
        if (playerWhoHit == null || BugNest.Current == null || BugNest.Current.Growth.Broken) return false;
        return NestModule.LocalHit(playerWhoHit);
    }
}
