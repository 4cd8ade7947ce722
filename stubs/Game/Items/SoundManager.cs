// Stand-in for the game's SoundManager: how long the local player's ears still ring.
using UnityEngine;

public partial class SoundManager : MonoBehaviour
{
    public static SoundManager Instance;
    public float earsRingingTimer;

    void Awake() => Instance = this;
}
