// Stand-in for the game's LevelWeatherType: a moon's weather.
public enum LevelWeatherType
{
    None = -1,
    Rainy,
}
