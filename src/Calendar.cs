/*
 * Turns game seconds into days, hours, seasons and years on a calendar of four 30-day seasons (120
 * days a year), and formats day and date labels. Days and years floor, and Mod/ModD keep
 * remainders non-negative, so negative times still give in-range days and hours.
 */
using System;

namespace AshWeather;

// The calendar: 30-day seasons, four to a year, on game seconds.
public static class Calendar
{
    public const double SecPerDay = 86400.0;
    public const double SecPerHour = 3600.0;
    public const int DaysPerSeason = 30;
    public const int SeasonsPerYear = 4;
    public const int DaysPerYear = DaysPerSeason * SeasonsPerYear;

    public static readonly string[] SeasonNames = { "Planting", "The long green", "Harvest", "The lean" };
    public static readonly string[] SeasonPlain = { "spring", "summer", "autumn", "winter" };

    public static double Days(double sec) => sec / SecPerDay;

    public static int Day(double sec) => (int)Math.Floor(sec / SecPerDay);

    /// <summary>
    /// Day of year 0..119 divided by 30 gives a season index 0..3; day 95 gives 3.
    /// </summary>
    public static Season SeasonOf(double sec) =>
        (Season)(DayOfYear(sec) / DaysPerSeason);

    public static int Year(double sec) => (int)Math.Floor(Days(sec) / DaysPerYear);

    public static double DayOfSeason(double sec) => ModD(Days(sec), DaysPerSeason);

    public static double HourOfDay(double sec) => ModD(sec / SecPerHour, 24.0);

    public static string NameOf(Season s) => SeasonNames[(int)s];

    public static int DayOfYear(double sec) => Mod(Day(sec), DaysPerYear);

    /// <summary>
    /// Day of season 29.5 floors to 29, giving 1; a season's first moment gives 30.
    /// </summary>
    public static int DaysToNextSeason(double sec) =>
        DaysPerSeason - (int)Math.Floor(DayOfSeason(sec));

    public static string DayName(int dayOfYear)
    {
        var d = Mod(dayOfYear, DaysPerYear);
        // Days are shown 1-based: day 31 reads as the second season's day 2.
        return $"{SeasonNames[d / DaysPerSeason]} {d % DaysPerSeason + 1}";
    }

    public static string DateLabel(double sec) =>
        $"{DayName(DayOfYear(sec))} · Year {Year(sec) + 1}";

    /// <summary>
    /// C# % keeps the dividend's sign, so Mod(-1, 120) adds m back to give 119.
    /// </summary>
    internal static int Mod(int a, int m) => ((a % m) + m) % m;
    internal static double ModD(double a, double m) => ((a % m) + m) % m;
}
