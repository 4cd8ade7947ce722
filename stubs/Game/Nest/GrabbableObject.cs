// Stand-in for the game's GrabbableObject, the members the nest uses: holding and falling state,
// physics and meshes switched on and off, scrap value, save data (through the On.GrabbableObject
// hooks).
using Unity.Netcode;
using UnityEngine;

public partial class GrabbableObject : NetworkBehaviour
{
    public bool grabbable = true;
    public bool grabbableToEnemies = true;
    public bool isInShipRoom;
    public bool isInElevator;
    public Transform radarIcon;
    public MeshRenderer mainObjectRenderer;
    public bool hasHitGround;
    public int floorYRot;
    public int scrapValue;

    /// <summary>Its solid colliders on or off.</summary>
    public void EnablePhysics(bool enable)
    {
        foreach (var c in GetComponentsInChildren<Collider>(true))
            if (!c.isTrigger) c.enabled = enable;
    }

    public void EnableItemMeshes(bool enable)
    {
        foreach (var r in GetComponentsInChildren<MeshRenderer>(true)) r.enabled = enable;
    }

    public void SetScrapValue(int setValueTo)
    {
        scrapValue = setValueTo;
        // Without a scan node this stub quietly sets only the field, while the game logs an error.
        var node = GetComponentInChildren<ScanNodeProperties>();
        if (node != null)
        {
            node.scrapValue = setValueTo;
            node.subText = "Value: $" + setValueTo;
        }
    }

    public int GetItemDataToSave() => On.GrabbableObject.GetItemDataToSave_(this, self => 0);

    public void LoadItemSaveData(int saveData) => On.GrabbableObject.LoadItemSaveData_(this, saveData, (self, data) => { });
}

namespace On
{
    public static partial class GrabbableObject
    {
        public delegate int orig_GetItemDataToSave(global::GrabbableObject self);
        public delegate int hook_GetItemDataToSave(orig_GetItemDataToSave orig, global::GrabbableObject self);
        public static event hook_GetItemDataToSave GetItemDataToSave;
        internal static int GetItemDataToSave_(global::GrabbableObject self, orig_GetItemDataToSave body) =>
            HookChain.Build(GetItemDataToSave, body, (h, next) => s => ((hook_GetItemDataToSave)h)(next, s))(self);

        public delegate void orig_LoadItemSaveData(global::GrabbableObject self, int saveData);
        public delegate void hook_LoadItemSaveData(orig_LoadItemSaveData orig, global::GrabbableObject self, int saveData);
        public static event hook_LoadItemSaveData LoadItemSaveData;
        internal static void LoadItemSaveData_(global::GrabbableObject self, int saveData, orig_LoadItemSaveData body) =>
            HookChain.Build(LoadItemSaveData, body, (h, next) => (s, d) => ((hook_LoadItemSaveData)h)(next, s, d))(self, saveData);
    }
}
