// Stand-in for the game's DoorLock: a door in the building.
using UnityEngine;

public partial class DoorLock : MonoBehaviour { }
