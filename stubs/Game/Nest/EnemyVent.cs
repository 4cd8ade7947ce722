// Stand-in for the game's EnemyVent: where enemies come in, with the floor point below it.
using UnityEngine;

public partial class EnemyVent : MonoBehaviour
{
    public Transform floorNode;
}
