// Stand-in for the game's Item: an item's definition, shared by every copy of it.
using UnityEngine;

public partial class Item : ScriptableObject
{
    public string itemName = "";
    public GameObject spawnPrefab;
    public bool itemIsTrigger;
    public bool automaticallySetUsingPower = true;
    public bool holdButtonUse;
    public bool syncUseFunction;
    public bool requiresBattery;
    public float batteryUsage;
    public float verticalOffset;
}
