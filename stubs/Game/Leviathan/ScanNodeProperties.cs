// Stand-in for the game's ScanNodeProperties: the marker the scanner finds on a creature.
using UnityEngine;

public partial class ScanNodeProperties : MonoBehaviour
{
    public string headerText = "";
}
