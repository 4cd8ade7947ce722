/*
 * Three audio source selectors, numbered 0–2 as int. Their names parallel the CreatureSFX,
 * CreatureVoice and GroundAudio sources in ILeviathanWormParts.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;
using System.Runtime.CompilerServices;

namespace BestiaryRedux.Enemies.Leviathan;

internal enum WormSource : int
{
    Creature,
    Voice,
    Ground,
}
