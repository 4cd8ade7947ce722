/*
 * Host-side services the Leviathan code uses per worm id: sending roars and warnings, and finding
 * worm parts or a position, which may be null.
 */
using UnityEngine;

namespace BestiaryRedux.Enemies.Leviathan;

internal interface ILeviathanHooks
{
    bool IsMessageHost { get; }
    void SendRoar(ulong id, int clip, Vector3 at);
    void SendWarning(ulong id, int cue, float seconds, Vector3 at);
    ILeviathanWormParts WormParts(ulong id);
    Vector3? WormPosition(ulong id);
}
