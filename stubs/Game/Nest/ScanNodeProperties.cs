// Stand-in for the game's ScanNodeProperties: what the scanner shows for an object.
using UnityEngine;

public partial class ScanNodeProperties : MonoBehaviour
{
    public string headerText;
    public string subText;
    public int nodeType;
    public int minRange;
    public int maxRange;
    public bool requiresLineOfSight;
    public int creatureScanID;
    public int scrapValue;
}
