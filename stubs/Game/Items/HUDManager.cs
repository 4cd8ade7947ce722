// Stand-in for the game's HUDManager, its flash: how white the local player's screen is (0 to 1).
public partial class HUDManager
{
    public float flashFilter;
}
