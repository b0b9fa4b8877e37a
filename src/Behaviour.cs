using System;

namespace AshWeather;

// Colonists sheltering from storms, keeping warm, and taking strain from
// severe weather. The storm gates are pure over (enabled, storm, strength,
// colonist, drafted).
public static class Behaviour
{
    // storm strength at which colonists seek shelter
    public const double SeekAtStrength = 0.5;

    /// <summary>
    /// How far, in tiles, a sheltering colonist strays from where they stand indoors.
    /// </summary>
    public const int IndoorWander = 6;

    /// <summary>
    /// Hysteresis: seeking starts at 0.04 and, once started, goes on until severity drops below
    /// 0.01, so a colonist near the line does not toggle every step.
    /// </summary>
    public const double SeekWarmthAt = 0.04;
    public const double WarmEnoughBelow = 0.01;

    /// <summary>
    /// Severity at which a colonist may leave for a place that merely beats where they are, and at
    /// which a sleeper is woken.
    /// </summary>
    public const double AnywhereAt = 0.35;

    public const double StrainPerHour = 0.05;
    public const double StrainPerStorm = 0.2;

    /// <summary>
    /// For a given storm exactly one of this and ShouldStayIn holds, decided by enclosed.
    /// </summary>
    public static bool ShouldSeekShelter(bool enabled, SevereKind active,
        double strength, bool colonist, bool drafted, bool enclosed) =>
        Storm(enabled, active, strength, colonist, drafted) && !enclosed;

    public static bool ShouldStayIn(bool enabled, SevereKind active,
        double strength, bool colonist, bool drafted, bool enclosed) =>
        Storm(enabled, active, strength, colonist, drafted) && enclosed;

    public static bool ShouldHoldOutdoorWork(bool enabled, SevereKind active,
        double strength, bool colonist, bool drafted) =>
        Storm(enabled, active, strength, colonist, drafted);

    private static bool Storm(bool enabled, SevereKind active,
        double strength, bool colonist, bool drafted) =>
        enabled && active != SevereKind.None && strength >= SeekAtStrength && colonist && !drafted;

    // a colonist goes if somewhere suits, or if it is bad enough here
    public static bool Goes(bool somewhereSuits, double severity, bool worseHere) =>
        somewhereSuits || (severity >= AnywhereAt && worseHere);

    public static bool WakesSleeper(double severity) => severity >= AnywhereAt;

    public static bool ShouldSeekWarmth(bool seeking, double severity) =>
        seeking ? severity >= WarmEnoughBelow : severity >= SeekWarmthAt;

    // one storm gives each unsheltered, suffering colonist at most
    // StrainPerStorm of strain, at StrainPerHour
    public static double StormStrain(MoodStatus mood, bool sheltered, bool severe,
        double dtHours, double givenThisStorm)
    {
        // A zero or negative span gives nothing.
        if (!severe || sheltered || dtHours <= 0) return 0;
        // Only a colonist at Cold or Heat level 2, soaked, or in ash takes strain.
        if (mood.Cold != 2 && mood.Heat != 2 && !mood.Soaked && !mood.Ash) return 0;
        // Example: 1 hour with 0.18 already given yields min(0.05, 0.02) = 0.02; once 0.2 is
        // reached it yields 0.
        return Math.Max(0, Math.Min(StrainPerHour * dtHours, StrainPerStorm - givenThisStorm));
    }
}
