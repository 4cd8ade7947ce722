/*
 * Two views of a player for the Leviathan code. ILeviathanInput can hold and release the player.
 * ILeviathanPlayer reports position, facing, name, state flags, camera, visor and slot.
 */
using UnityEngine;

namespace BestiaryRedux.Enemies.Leviathan;

internal interface ILeviathanInput
{
    void HoldPlayer();
    void ReleasePlayer();
}

internal interface ILeviathanPlayer
{
    Vector3 Position { get; }
    Vector3 Forward { get; }
    string Name { get; }
    bool Controlled { get; }
    bool Dead { get; }
    bool InsideFactory { get; }
    bool InShipRoom { get; }
    bool InElevator { get; }
    bool Grounded { get; }
    Camera Camera { get; }
    Transform Visor { get; }
    int Slot { get; }
}
