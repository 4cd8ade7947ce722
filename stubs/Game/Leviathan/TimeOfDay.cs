// Stand-in for the game's TimeOfDay: the current moon's weather.
using Unity.Netcode;

public partial class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance;
    public LevelWeatherType currentLevelWeather = LevelWeatherType.None;

    void Awake() => Instance = this;
    void OnDestroy() { if (Instance == this) Instance = null; }
}
