// Stand-in for the game's KnifeItem: its hit force, sounds and blood (a player's stab is not played here).
using UnityEngine;

public partial class KnifeItem : GrabbableObject
{
    public int knifeHitForce = 1;
    public AudioSource knifeAudio;
    public AudioClip[] swingSFX = new AudioClip[0];
    public AudioClip[] hitSFX = new AudioClip[0];
    public ParticleSystem bloodParticle;
}
