// Stand-in for the game's Item (an item's properties), the members of scrap and of spawning and
// holding it that the nest sets and reads.
using UnityEngine;

public partial class Item : ScriptableObject
{
    public bool isScrap;
    public int minValue;
    public int maxValue;
    public float weight = 1f;
    public bool twoHanded;
    public bool twoHandedAnimation;
    public bool itemSpawnsOnGround;
    public bool saveItemVariable;
    public bool canBeGrabbedBeforeGameStart;
    public Vector3 restingRotation;
    public Vector3 positionOffset;
    public string[] toolTips;
    public AudioClip grabSFX;
    public AudioClip dropSFX;
    public AudioClip pocketSFX;
    public AudioClip throwSFX;
    public Sprite itemIcon;
    public string grabAnim;
}
