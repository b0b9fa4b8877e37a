using System;
using System.Collections.Generic;
using System.Linq;

namespace AshWeather;

public enum Biome { Forest = 0, Grassland = 1, Arid = 2, Desert = 3 }

// The climate curve. Values are °C: a midday table per biome and season,
// a daily swing per biome, and a day shape around them.
public static class Climate
{
    public const double BlendDays = 5;
    public const double DriftLimit = 6;
    public const double SpellDays = 4.5;
    public const double SpellSd = 2.8;

    public static Biome BiomeOf(string biomeDecName) => biomeDecName switch
    {
        "TemperateForest" => Biome.Forest,
        "Arid" => Biome.Arid,
        "Desert" => Biome.Desert,
        _ => Biome.Grassland,
    };

    // hills and mountains run colder
    public static double TopographyOffset(string topography) => topography switch
    {
        "LargeHills" => -1,
        "Mountainous" => -3,
        _ => 0,
    };

    /// <summary>
    /// Rows in Biome order, columns in Season order.
    /// </summary>
    private static readonly double[][] Midday =
    {
        new[] { 12.0, 23, 14, -4 },
        new[] { 10.0, 20, 12, -7 },
        new[] { 19.0, 32, 22, 5 },
        new[] { 25.0, 40, 28, 9 },
    };

    private static readonly double[] SwingC = { 8, 6, 15, 20 };

    public static double Swing(Biome b) => SwingC[(int)b];

    public static double SeasonMidday(Biome b, Season s) => Midday[(int)b][(int)s];

    // The season's midday mean, blended with the neighbouring season's over
    // the five days either side of a season's edge.
    public static double MiddayMean(Biome b, double sec)
    {
        var d = Calendar.Days(sec);
        var within = Calendar.ModD(d, Calendar.DaysPerSeason);
        var s = Calendar.Mod((int)Math.Floor(d / Calendar.DaysPerSeason), Calendar.SeasonsPerYear);
        var here = Midday[(int)b][s];
        // At the edge itself the value is the midpoint of the two seasons, reached from both
        // sides, so there is no jump. Example: day 0 of The long green in Forest gives (12 + 23) /
        // 2 = 17.5.
        if (within < BlendDays)
        {
            var prev = Midday[(int)b][Calendar.Mod(s - 1, Calendar.SeasonsPerYear)];
            var t = (within + BlendDays) / (2 * BlendDays);
            return prev + (here - prev) * t;
        }
        if (within > Calendar.DaysPerSeason - BlendDays)
        {
            var next = Midday[(int)b][Calendar.Mod(s + 1, Calendar.SeasonsPerYear)];
            var t = (within - (Calendar.DaysPerSeason - BlendDays)) / (2 * BlendDays);
            return here + (next - here) * t;
        }
        return here;
    }

    // The daily shape in [0,1]: rising from 5 to a peak at 14, falling
    // over the fifteen hours after.
    public static double DayShape(double hour) =>
        hour is >= 5 and <= 14
            ? 0.5 - 0.5 * Math.Cos(Math.PI * (hour - 5) / 9)
            : 0.5 + 0.5 * Math.Cos(Math.PI * Calendar.ModD(hour - 14, 24) / 15);

    // The air temperature: the midday mean (or the climate year's, with its
    // anomaly), the daily swing damped by cloud, topography and drift.
    public static double Air(Biome b, double topoOffset, double sec,
        double cloud, double drift, ClimateYear year = null)
    {
        var mean = year == null
            ? MiddayMean(b, sec)
            : MiddayMean(b, year.ClimateSec(sec)) + year.At(sec).AnomalyC;
        var swing = Swing(b);
        // The midday mean is the day's peak and mean - swing the night low. Full cloud halves the
        // swing about its midpoint. Example: Forest in Planting peaks at 12 and bottoms at 4.
        var lowest = mean - swing / 2;
        var cloudDamp = 1 - 0.5 * Clamp01(cloud);
        return lowest + (DayShape(Calendar.HourOfDay(sec)) - 0.5) * swing * cloudDamp
               + topoOffset + drift;
    }

    // the lowest a season is expected to reach
    public static double SeasonFloor(Biome b, Season s, double topoOffset)
    {
        var here = SeasonMidday(b, s);
        const double pull = 0.9;
        // Neighbouring seasons are pulled 90% of the way in, so a colder neighbour lowers the
        // floor.
        var lowest = Math.Min(here,
            Math.Min(
                here + (SeasonMidday(b, (Season)Calendar.Mod((int)s - 1, Calendar.SeasonsPerYear)) - here) * pull,
                here + (SeasonMidday(b, (Season)Calendar.Mod((int)s + 1, Calendar.SeasonsPerYear)) - here) * pull));
        return lowest - Swing(b) + topoOffset - 6 - 4;
    }

    // The night low of a day: the midday mean at five in the morning minus
    // the swing.
    public static double NightLow(Biome b, double topoOffset, int dayOfYear) =>
        MiddayMean(b, Calendar.Mod(dayOfYear, Calendar.DaysPerYear) * Calendar.SecPerDay + 18000) - Swing(b) + topoOffset;

    // The runs of days in a year whose night low is at or below a threshold,
    // merged across the year's end.
    public static List<(int Start, int End)> ColdRuns(
        Biome b, double topoOffset, double thresholdC)
    {
        const int year = Calendar.DaysPerYear;
        var cold = new bool[year];
        // The first warm day; scanning starts just after it, so a cold run over the year's end is
        // never split in two.
        var warm = -1;
        for (var day = 0; day < year; day++)
        {
            cold[day] = NightLow(b, topoOffset, day) <= thresholdC;
            if (!cold[day] && warm < 0) warm = day;
        }
        var runs = new List<(int, int)>();
        if (warm < 0)
        {
            runs.Add((0, year - 1)); // the whole year holds
            return runs;
        }
        for (var k = 1; k <= year; k++)
        {
            var d = (warm + k) % year;
            if (!cold[d]) continue;
            var start = d;
            var end = d;
            // k is bounded so the scan never passes a full year and reaches the warm day again.
            while (k < year && cold[(warm + k + 1) % year])
            {
                k++;
                end = (warm + k) % year;
            }
            runs.Add((start, end));
        }
        return runs;
    }

    internal static double Clamp01(double v) => v < 0 ? 0 : v > 1 ? 1 : v;
}
