// Stand-in for the game's WalkieTalkie: a sound played near a walkie-talkie that is switched on is
// heard from every other one switched on.
using UnityEngine;

public partial class WalkieTalkie : GrabbableObject
{
    public AudioSource thisAudio;

    public static void TransmitOneShotAudio(AudioSource audioSource, AudioClip clip, float vol = 1f)
    {
        if (audioSource == null || clip == null) return;
        foreach (var talkie in FindObjectsOfType<WalkieTalkie>())
            if (talkie.isBeingUsed && talkie.thisAudio != null && talkie.thisAudio != audioSource) talkie.thisAudio.PlayOneShot(clip, vol);
    }
}
