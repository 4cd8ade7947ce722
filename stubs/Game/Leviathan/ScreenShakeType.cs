// Stand-in for the game's ScreenShakeType: how hard the view shakes.
public enum ScreenShakeType
{
    Small,
    Big,
    Long,
    VeryStrong,
}
