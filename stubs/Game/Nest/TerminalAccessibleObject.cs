// Stand-in for the game's TerminalAccessibleObject: a thing the terminal opens, such as a security door.
using UnityEngine;

public partial class TerminalAccessibleObject : MonoBehaviour
{
    public bool isBigDoor;
}
