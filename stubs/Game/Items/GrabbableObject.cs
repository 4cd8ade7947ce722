// Stand-in for the game's GrabbableObject (every item): the state the game keeps on an item, a use
// cooldown that counts down, an item that follows what holds it and falls to where it is dropped.
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public partial class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool isBeingUsed;
    public bool isHeld;
    public bool isPocketed;
    public bool isHeldByEnemy;
    public bool deactivated;
    public bool itemUsedUp;
    public float useCooldown;
    public float currentUseCooldown;
    public Battery insertedBattery;
    public PlayerControllerB playerHeldBy;
    public Transform parentObject;
    public Vector3 startFallingPosition;
    public Vector3 targetFloorPosition;
    public float fallTime = 1f;
    public bool reachedFloorTarget = true;

    public virtual void ItemActivate(bool used, bool buttonDown = true) { }

    public virtual void OnHitGround() { }

    /// <summary>The floor below the item (the first collider hit straight down), raised by the item's offset.</summary>
    public Vector3 GetItemFloorPosition(Vector3 startPosition = default)
    {
        if (startPosition == Vector3.zero) startPosition = transform.position;
        float offset = itemProperties != null ? itemProperties.verticalOffset : 0f;
        return Physics.Raycast(startPosition, Vector3.down, out RaycastHit hit, 80f, 268437761, QueryTriggerInteraction.Ignore)
            ? hit.point + Vector3.up * offset : startPosition;
    }

    /// <summary>Drops the item where it is towards the floor given: it falls there over half a second.</summary>
    public void FallToGround(Vector3 floor)
    {
        parentObject = null;
        isHeldByEnemy = false;
        startFallingPosition = transform.position;
        targetFloorPosition = floor;
        fallTime = 0f;
        reachedFloorTarget = false;
    }

    public virtual void Update()
    {
        if (currentUseCooldown > 0f) currentUseCooldown -= Time.deltaTime;
        if (reachedFloorTarget || parentObject != null) return;
        fallTime = Mathf.Min(1f, fallTime + Time.deltaTime * 2f);
        transform.position = Vector3.Lerp(startFallingPosition, targetFloorPosition, fallTime);
        if (fallTime < 1f) return;
        reachedFloorTarget = true;
        OnHitGround();
    }

    public virtual void LateUpdate()
    {
        if (parentObject != null) transform.SetPositionAndRotation(parentObject.position, parentObject.rotation);
    }
}
