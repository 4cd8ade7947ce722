// Stand-in for the game's GameNetworkManager: which player this game plays.
using GameNetcodeStuff;
using UnityEngine;

public partial class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;

    void Awake() => Instance = this;
}
