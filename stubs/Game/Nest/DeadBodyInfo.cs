// Stand-in for the game's DeadBodyInfo: a dead player's ragdoll, its body parts and what it is
// attached to.
using GameNetcodeStuff;
using UnityEngine;

public partial class DeadBodyInfo : MonoBehaviour
{
    public PlayerControllerB playerScript;
    public Rigidbody[] bodyParts = new Rigidbody[0];
    public Transform attachedTo;
    public Rigidbody attachedLimb;
    public bool matchPositionExactly;
    public bool isInShip;

    public void SetBodyPartsKinematic(bool setKinematic = true)
    {
        foreach (var part in bodyParts)
            if (part != null) part.isKinematic = setKinematic;
    }

    /// <summary>The body is moved, parts and all, so that it lies at the position.</summary>
    public void SetRagdollPositionSafely(Vector3 newPosition, bool disableSpecialEffects = false)
    {
        attachedTo = null;
        attachedLimb = null;
        transform.position = newPosition;
    }
}
