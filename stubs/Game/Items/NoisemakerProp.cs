// Stand-in for the game's NoisemakerProp (horns, toys): using it plays one of its sounds, heard by
// the enemies around.
using UnityEngine;

public partial class NoisemakerProp : GrabbableObject
{
    public AudioSource noiseAudio;
    public AudioClip[] noiseSFX = new AudioClip[0];
    public float noiseRange = 60f;
    public float noiseLoudness = 1f;

    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        if (noiseSFX.Length > 0 && noiseAudio != null) RoundManager.PlayRandomClip(noiseAudio, noiseSFX);
        RoundManager.Instance?.PlayAudibleNoise(transform.position, noiseRange, noiseLoudness);
    }
}
