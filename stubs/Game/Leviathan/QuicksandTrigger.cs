// Stand-in for the game's QuicksandTrigger: how much it slows and sinks a player, which step sound
// it plays, and whether it is sinking the local player.
using GameNetcodeStuff;
using UnityEngine;

public partial class QuicksandTrigger : MonoBehaviour
{
    public bool isWater;
    public int audioClipIndex;
    public float movementHinderance = 1.6f;
    public float sinkingSpeedMultiplier = 0.15f;
    public bool sinkingLocalPlayer;

    public void StopSinkingLocalPlayer(PlayerControllerB playerScript) => sinkingLocalPlayer = false;
}
