// Stand-in for the game's EntranceTeleport: a door to the facility, with its id (0 the main entrance).
using Unity.Netcode;

public partial class EntranceTeleport : NetworkBehaviour
{
    public bool isEntranceToBuilding = true;
    public int entranceId;
}
