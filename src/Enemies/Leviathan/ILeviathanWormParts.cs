/*
 * References to one worm's scene parts: its root object, three audio sources, several clip sets,
 * an animator and three particle systems. Exists and Variant are bools here, while
 * IWormHost.Variant is a string.
 */
using UnityEngine;

namespace BestiaryRedux.Enemies.Leviathan;

internal interface ILeviathanWormParts
{
    bool Exists { get; }
    bool Variant { get; }
    GameObject Root { get; }
    AudioClip[] GroundRumble { get; }
    AudioClip[] AmbientRumble { get; }
    AudioClip[] Roars { get; }
    AudioClip EmergeFromGround { get; }
    AudioClip HitGround { get; }
    AudioSource CreatureSFX { get; }
    AudioSource CreatureVoice { get; }
    Animator Animator { get; }
    AudioSource GroundAudio { get; }
    ParticleSystem EmergeParticle1 { get; }
    ParticleSystem EmergeParticle2 { get; }
    ParticleSystem HitGroundParticle { get; }
}
