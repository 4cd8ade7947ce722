// Stand-in for the game's RoundManager, its sounds: a noise enemies can hear is kept, where and how
// far it carries, so the host's part or a test can read it; a random clip of a set is played.
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

public partial class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;
    public readonly List<(Vector3 position, float range)> audibleNoises = new();

    void Awake() => Instance = this;

    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f, int timesPlayedInSameSpot = 0,
        bool noiseIsInsideClosedShip = false, int noiseID = 0) => audibleNoises.Add((noisePosition, noiseRange));

    public static int PlayRandomClip(AudioSource audioSource, AudioClip[] clipsArray, bool randomize = true, float oneShotVolume = 1f)
    {
        if (audioSource == null || clipsArray == null || clipsArray.Length == 0) return -1;
        int index = randomize ? Random.Range(0, clipsArray.Length) : 0;
        audioSource.PlayOneShot(clipsArray[index], oneShotVolume);
        return index;
    }
}
