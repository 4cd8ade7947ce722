/*
 * Settable animation and agent flags, a read-only search flag, and StopSearch.
 */
using UnityEngine;

namespace BestiaryRedux.Enemies.Leviathan;

internal interface IVanillaWormAI
{
    bool SpecialAnimation { get; set; }
    bool AgentEnabled { get; set; }
    bool Searching { get; }

    void StopSearch();
}
