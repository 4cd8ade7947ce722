// Stand-in for the game's FootstepSurface: a surface's tag and the sound a blow makes on it.
using UnityEngine;

public class FootstepSurface
{
    public string surfaceTag = "";
    public AudioClip hitSurfaceSFX;
}
