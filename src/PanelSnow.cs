using System;

namespace AshWeather;

/// <summary>
/// Snow on one solar panel, 0..1. It gathers from the snow falling on an open panel, melts above
/// 1 °C and in the daytime sun, and comes off with sweeping.
/// </summary>
public static class PanelSnow
{
    public const double GatherPerHour = 0.15;
    public const double MeltPerDegreeHour = 0.02;
    public const double SunMeltPerHour = 0.02;
    public const double SweptPerHour = 0.6;
    // A panel is worth sweeping at this cover: it has lost a third of its power (Effects.PanelFactor).
    public const double WorthAt = 0.4;
    // A sweep goes on down to this.
    public const double DoneBelow = 0.02;

    public static double Step(double snow, Conditions c, double airC, double hourOfDay,
        bool sheltered, double dtH)
    {
        if (dtH <= 0) return snow;
        double gather = sheltered ? 0 : c.SnowFall * GatherPerHour;
        double melt = airC > 1 ? (airC - 1) * MeltPerDegreeHour : 0;
        // The sun warms the glass through a thin sky even below freezing.
        if (hourOfDay >= 6 && hourOfDay < 18 && airC > -5) melt += (1 - c.Cloud) * SunMeltPerHour;
        return Climate.Clamp01(snow + (gather - melt) * dtH);
    }

    public static double Swept(double snow, double hours) =>
        Math.Max(0, snow - Math.Max(0, hours) * SweptPerHour);

    // Sweeping waits for calm: no severe event and the snowfall under half.
    static bool Calm(Conditions c, bool severe) => !severe && c.SnowFall < 0.5;

    public static bool Worth(double snow, Conditions c, bool severe) => Calm(c, severe) && snow >= WorthAt;

    public static bool KeepGoing(double snow, Conditions c, bool severe) => Calm(c, severe) && snow > DoneBelow;
}
