// Stand-in for the game's Shovel: its hit force and sounds (a player's swing is not played here).
using UnityEngine;

public partial class Shovel : GrabbableObject
{
    public int shovelHitForce = 1;
    public AudioSource shovelAudio;
    public AudioClip reelUp;
    public AudioClip swing;
    public AudioClip[] hitSFX = new AudioClip[0];
}
