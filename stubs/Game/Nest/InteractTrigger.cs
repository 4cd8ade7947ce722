// Stand-in for the game's InteractTrigger: something a player uses, such as a ladder.
using UnityEngine;

public partial class InteractTrigger : MonoBehaviour
{
    public bool isLadder;
}
