using System;

namespace AshWeather;

/// <summary>
/// The weather states and what each one means to everything that reads the
/// world. Kept separate from the clock so the clock can be tested against it
/// and so nothing here knows Godot exists.
/// </summary>
public sealed class StateDef
{
    public WeatherKind Kind;
    public string Label;
    public double Cloud;       // 0..1 sky cover
    public double Precip;      // 0..1 intensity
    public double Wind;        // 0..1
    public double Sight;       // 0..1 visibility, 1 = unlimited
    public double Light;       // 0..1 outdoor light multiplier
    public double Ash;         // 0..1 traveling ash in the air
    public Fall Fall;          // what actually lands and collects
    public double MinHours, MaxHours;  // how long a spell lasts
}

public static class WeatherStates
{
    static StateDef S(WeatherKind k, string label, double cloud, double precip,
        double wind, double sight, double light, double ash, Fall fall,
        double minH, double maxH) =>
        new StateDef { Kind = k, Label = label, Cloud = cloud, Precip = precip,
            Wind = wind, Sight = sight, Light = light, Ash = ash, Fall = fall,
            MinHours = minH, MaxHours = maxH };

    /// <summary>
    /// Order must match the WeatherKind values, since Of indexes by (int)k.
    /// </summary>
    public static readonly StateDef[] All =
    {
        S(WeatherKind.Clear,    "Clear",      0.00, 0.00, 0.20, 1.00, 1.00, 0.00, Fall.None, 4, 24),
        S(WeatherKind.Overcast, "Overcast",   0.80, 0.00, 0.30, 0.95, 0.70, 0.00, Fall.None, 4, 20),
        S(WeatherKind.Fog,      "Fog",        0.60, 0.00, 0.05, 0.45, 0.75, 0.00, Fall.None, 2, 6),
        S(WeatherKind.Windy,    "Windy",      0.30, 0.00, 0.80, 0.95, 0.95, 0.00, Fall.None, 3, 12),
        S(WeatherKind.Rain,     "Rain",       0.90, 0.50, 0.40, 0.80, 0.60, 0.00, Fall.Water, 3, 16),
        S(WeatherKind.HeavyRain,"Heavy rain", 1.00, 1.00, 0.70, 0.60, 0.45, 0.00, Fall.Water, 2, 8),
        S(WeatherKind.Snow,     "Snow",       0.90, 0.60, 0.30, 0.70, 0.75, 0.00, Fall.Snow,  3, 16),
        S(WeatherKind.Dust,     "Dust",       0.40, 0.00, 0.70, 0.65, 0.80, 0.00, Fall.Dust,  3, 12),
        S(WeatherKind.Ashfall,  "Ashfall",    0.80, 0.40, 0.20, 0.70, 0.55, 1.00, Fall.Ash,   4, 18),
    };

    public static StateDef Of(WeatherKind k) => All[(int)k];
    public static int Count => All.Length;

    // Weights per biome, per season, per state. A weight of zero means the
    // state does not occur in that biome then at all.
    static readonly double[][][] Weights =
    {
        new[] {
            new double[]{   30,20, 8,10,18, 6, 0,0, 8},
            new double[]{   40,15, 3,12,12, 6, 0,0, 8},
            new double[]{   30,22,10,10,14, 5, 0,0, 9},
            new double[]{   22,28, 6,10,18, 4, 0,0,12}},
        new[] {
            new double[]{   25,22,12, 6,20, 7, 0,0, 8},
            new double[]{   35,18, 6, 8,16, 8, 0,0, 8},
            new double[]{   25,22,14, 6,18, 6, 0,0, 9},
            new double[]{   20,28, 8, 6,20, 5, 0,0,13}},

        new[] {
            new double[]{  45,15, 2,15, 6, 2, 0,8, 7},
            new double[]{  55,10, 0,15, 3, 2, 0,8, 7},
            new double[]{  45,15, 2,15, 6, 2, 0,8, 7},
            new double[]{  35,22, 3,14,10, 3, 0,5, 8}},

        new[] {
            new double[]{  50,10, 0,18, 2, 1, 0,12, 7},
            new double[]{  55, 8, 0,18, 1, 1, 0,10, 7},
            new double[]{  50,10, 0,18, 2, 1, 0,12, 7},
            new double[]{  42,15, 2,16, 5, 2, 0,10, 8}},
    };

    /// <summary>
    /// Weights are indexed by biome, then season, then state in All's order. Snow's column is zero
    /// everywhere, so Snow only comes from ByTemperature.
    /// </summary>
    public static double[] NextWeights(Biome b, Season s, WeatherKind current,
        double hour, double wet = 0)
    {
        // Cloned because Tilt multiplies in place and the shared table must stay intact.
        var w = Tilt((double[])Weights[(int)b][(int)s].Clone(), wet);
        w[(int)current] = 0;                     // a state does not follow itself
        if (current == WeatherKind.Snow) w[(int)WeatherKind.Rain] = 0;  // no cliff
        // Fog forms only in the morning.
        if (hour < FogFromHour || hour >= FogToHour) w[(int)WeatherKind.Fog] = 0;   // morning state

        // After heavy rain, rain and overcast linger and clear skies are rarer.
        if (current == WeatherKind.HeavyRain)
        {
            // Applied after Tilt. On the first row, Clear 30 becomes 12, Overcast 20 becomes 40
            // and Rain 18 becomes 45.
            w[(int)WeatherKind.Rain] *= 2.5;
            w[(int)WeatherKind.Overcast] *= 2.0;
            w[(int)WeatherKind.Clear] *= 0.4;
        }
        return w;
    }

    // The first weights a map draws on a fresh save: the season's blend,
    // tilted by the climate.
    public static double[] StartWeights(Biome b, Season s, double wet = 0)
        => Tilt((double[])Weights[(int)b][(int)s].Clone(), wet);

    // The season's blend, pulled toward drier or wetter by the climate.
    // Identity at 0.
    public static double[] Tilt(double[] w, double wet)
    {
        // wet 1 gives x = e^0.8, about 2.23, and a negative wet favours the dry states. The array
        // passed in is changed.
        if (wet == 0) return w;
        double x = Math.Exp(wet * 0.8);
        w[(int)WeatherKind.Rain] *= x;
        w[(int)WeatherKind.HeavyRain] *= x;
        w[(int)WeatherKind.Clear] /= x;
        w[(int)WeatherKind.Windy] /= x;
        w[(int)WeatherKind.Dust] /= x;
        return w;
    }

    /// <summary>
    /// Reads the raw table, without the tilt or the hour and follow rules.
    /// </summary>
    public static bool Eligible(Biome b, Season s, WeatherKind k) =>
        Weights[(int)b][(int)s][(int)k] > 0;

    /// <summary>
    /// Rain turns to snow in freezing air, and snow to rain in warm air.
    /// </summary>
    public static WeatherKind ByTemperature(WeatherKind k, double airC)
    {
        // HeavyRain freezes to plain Snow, and Snow thaws to plain Rain.
        if (k == WeatherKind.Rain || k == WeatherKind.HeavyRain)
            if (airC <= SnowBelowC) return WeatherKind.Snow;
        // Between 1 and 2 °C neither switch fires, so each state stays as it is. At exactly 1,
        // rain turns to snow.
        if (k == WeatherKind.Snow && airC > RainAboveC)
            return WeatherKind.Rain;
        return k;
    }

    // The thresholds, in air Celsius.
    public const double SnowBelowC = 1.0;
    /// <summary>
    /// Must stay above SnowBelowC to keep that band.
    /// </summary>
    public const double RainAboveC = 2.0;
    public const double FogFromHour = 3, FogToHour = 9;   // fog is morning state
}
