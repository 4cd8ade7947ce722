/*
 * An enemy as the Leviathan code sees it: key, position, name, kill and hit.
 */
using UnityEngine;

namespace BestiaryRedux.Enemies.Leviathan;

internal interface ILeviathanEnemy
{
    object Key { get; }
    Vector3 Position { get; }
    string Name { get; }
    void Kill();
    void Hit(int force, Vector3 push, bool pushIt);
}
