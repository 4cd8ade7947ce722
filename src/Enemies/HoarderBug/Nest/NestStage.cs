/*
 * Nest stages Stage0 to Stage5 have values 0 to 5, and Broken is 6.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using BestiaryRedux.Core;

namespace BestiaryRedux.Enemies.HoarderBug.Nest;

public enum NestStage
{
    Stage0,
    Stage1,
    Stage2,
    Stage3,
    Stage4,
    Stage5,
    Broken,
}
