/*
 * Contract for querying the level the worm lives in: ground mask and surface tags, ship bounds,
 * level identity and landing state, outside doors and nodes, camera and players, and host status.
 * It also has two side effects: showing a tip and triggering a LeviathanShake.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BestiaryRedux.Enemies.Leviathan;

internal interface ILeviathanWorld
{
    bool Ready { get; }
    int GroundMask { get; }
    string[] NaturalSurfaceTags { get; }
    string[] FootstepSurfaces { get; }
    string TerrainSurface(Collider c, Vector3 point);
    Collider ShipBounds { get; }

    string PlanetName { get; }
    string LevelKey { get; }
    string SurveyKey { get; }
    bool CompanyMoon { get; }
    bool Landed { get; }

    /// <summary>
    /// Each outside door comes with a flag saying whether it is the main entrance.
    /// </summary>
    List<(Vector3 position, bool main)> OutsideDoors();
    List<Vector3> OutsideNodes();

    Camera ActiveCamera { get; }
    ILeviathanPlayer LocalPlayer { get; }
    IEnumerable<ILeviathanPlayer> Players { get; }

    bool IsHost { get; }
    void Tip(string header, string text);
    void Shake(LeviathanShake kind);
}
