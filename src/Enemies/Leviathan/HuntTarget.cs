using UnityEngine;

namespace BestiaryRedux.Enemies.Leviathan;

/// <summary>The player a worm hunts.</summary>
internal sealed class HuntTarget
{
    internal HuntTarget(ILeviathanPlayer player) => Player = player;

    internal ILeviathanPlayer Player { get; }
    internal Vector3 Position => Player.Position;
    internal string Name => Player.Name;
    /// <summary>A stand-in target that is no player of the round (it has no slot).</summary>
    internal bool IsDummy => Player != null && Player.Slot < 0;
}
