using AshLoader;

namespace AshWeather.Tests;

// The mod started once for the whole run, on the loader route, with its log in a file of its own.
static class ModUnderTest
{
    static readonly string LogPath = Path.GetTempFileName();

    static ModUnderTest()
    {
        Environment.SetEnvironmentVariable("ASHWEATHER_LOG", LogPath);
        Loader.Boot();
        Loader.StartMod(WeatherMod.ModId, "Weather & Climate", WeatherMod.StartFromLoader);
    }

    public static string Log => File.ReadAllText(LogPath);
}
