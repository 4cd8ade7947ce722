// Stand-in for the game's HUDManager (the camera shake the Earth Leviathan asks for): each shake
// asked for is kept, in order.
using System.Collections.Generic;

public partial class HUDManager
{
    public readonly List<ScreenShakeType> cameraShakes = new();

    public void ShakeCamera(ScreenShakeType shakeType) => cameraShakes.Add(shakeType);
}
