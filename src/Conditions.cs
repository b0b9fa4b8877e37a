namespace AshWeather;

/// <summary>
/// The sky at one instant, every value 0..1. Sight and Light are multipliers (1 is a clear
/// day); Water, SnowFall, AshFall and Dust are what comes down, each in its own channel.
/// </summary>
public struct Conditions
{
    public double Cloud, Precip, Wind, Sight, Light, Ash;
    public double Water, SnowFall, AshFall, Dust;
}
