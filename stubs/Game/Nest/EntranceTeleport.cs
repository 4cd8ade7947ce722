// Stand-in for the game's EntranceTeleport: a door between outside and the building (id 0 is the
// main entrance).
using UnityEngine;

public partial class EntranceTeleport : MonoBehaviour
{
    public int entranceId;
    public bool isEntranceToBuilding;
}
