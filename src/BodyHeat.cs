using System;
using System.Collections.Generic;
using System.Linq;

namespace AshWeather;

// The slow killers hypothermia and heatstroke. One severity value in [0,1]
// per kind.
public static class BodyHeat
{
    // the labels for the two kinds
    public const string HypothermiaLabel = "hypothermia";
    public const string HeatstrokeLabel = "heatstroke";

    /// <summary>
    /// Degrees past the edge of the comfort band where severity starts to climb. Between the band
    /// edge and this line it neither climbs nor falls.
    /// </summary>
    public const double DangerBeyondC = 12;
    public const double ColdFloorPerHour = 1d / 32;
    public const double HeatFloorPerHour = 1d / 64;
    /// <summary>
    /// Example: 20 degrees of cold gives 0.054 per hour; 10 gives 0.027, so the 1/32 floor applies.
    /// </summary>
    public const double PerDegreePerHour = 43d / 16000;
    public const double FallRate = 9d / 8;
    public const double FallMin = 1d / 16;
    public const double FallMax = 5d / 8;
    public const double DownedAt = 0.62; // stage index 3's threshold

    /// <summary>
    /// Must stay in ascending severity; Pain, StageLabel and StageOf take the last stage reached.
    /// </summary>
    public static readonly (double Severity, double Point, string State)[] Stages =
    {
        (0.04, 0.05, "mild"),
        (0.2, 0.1, "minor"),
        (0.35, 0.3, "serious"),
        (0.62, 1.05, "extreme"),
    };

    private static readonly (double X, double Y)[] HeatCurve =
    {
        (0, 0), (25, 25), (50, 40), (100, 60), (200, 80), (400, 100),
    };

    // One elapsed span. Past the danger line the severity climbs by a
    // per-degree rate with a floor; while comfortable it falls, faster
    // the higher it is, between FallMin and FallMax per hour.
    public static double Step(BodyHeatKind kind, double severity,
        double past, bool comfortable, double dtHours)
    {
        if (dtHours <= 0) return severity;
        if (past > 0)
        {
            var rate = kind == BodyHeatKind.Hypothermia
                ? Math.Max(ColdFloorPerHour, past * PerDegreePerHour)
                : Math.Max(HeatFloorPerHour, Curve(past) * PerDegreePerHour);
            return Math.Min(1, severity + rate * dtHours);
        }
        if (comfortable && severity > 0)
        {
            // Example: severity 0.4 falls at 0.45 per hour, 0.04 at the 1/16 floor, 0.8 at the 5/8
            // cap.
            var fall = Math.Min(FallMax, Math.Max(FallMin, severity * FallRate));
            return Math.Max(0, severity - fall * dtHours);
        }
        return severity;
    }

    public static void Step(Meters m, Situation s, double dtHours)
    {
        if (m == null) return;
        // Example: ComfortMin 16 and FeltC 0 give coldPast 16 - 12 - 0 = 4.
        var coldPast = s.ComfortMin - DangerBeyondC - s.FeltC;
        var heatPast = s.FeltC - (s.ComfortMax + DangerBeyondC);
        // each kind reacts against its own side of the comfortable band
        m.Hypothermia = Step(BodyHeatKind.Hypothermia, m.Hypothermia, coldPast,
            s.FeltC >= s.ComfortMin, dtHours);
        m.Heatstroke = Step(BodyHeatKind.Heatstroke, m.Heatstroke, heatPast,
            s.FeltC <= s.ComfortMax, dtHours);
    }

    // the point of the highest stage the severity has reached
    public static double Pain(double severity)
    {
        var pain = 0.0;
        foreach (var s in Stages)
            if (severity >= s.Severity) pain = s.Point;
        return pain;
    }

    // the label of the highest stage reached, or null
    public static string StageLabel(double severity)
    {
        string state = null;
        foreach (var s in Stages)
            if (severity >= s.Severity) state = s.State;
        return state;
    }

    /// <summary>
    /// -1 below the first stage.
    /// </summary>
    public static int StageOf(double severity)
    {
        var stage = -1;
        for (var i = 0; i < Stages.Length; i++)
            if (severity >= Stages[i].Severity) stage = i;
        return stage;
    }

    // a bound, not ==, so a value a rounding error below 1 still counts
    public static bool Lethal(double severity) => severity >= 1 - 1e-9;

    // piecewise-linear heat curve over the degrees past the danger line
    private static double Curve(double x)
    {
        if (x <= 0) return 0;
        for (var i = 1; i < HeatCurve.Length; i++)
        {
            if (x <= HeatCurve[i].X)
            {
                var (x0, y0) = HeatCurve[i - 1];
                var (x1, y1) = HeatCurve[i];
                return y0 + (y1 - y0) * (x - x0) / (x1 - x0);
            }
        }
        // Beyond 400 degrees past, the curve holds at 100.
        return HeatCurve[HeatCurve.Length - 1].Y;
    }

    // Spread of points over the parts, in tenths: the first part is paid
    // first, the rest by weight, then any remainder wherever caps allow.
    public static Dictionary<string, double> Spread(double points,
        IReadOnlyList<(string Id, double Weight, double AilmentSeverity)> parts)
    {
        var spread = new Dictionary<string, double>(StringComparer.Ordinal);
        if (parts == null || parts.Count == 0) return spread;
        // each part's cap, floored to whole tenths
        var caps = new double[parts.Count];
        for (var i = 0; i < parts.Count; i++)
        {
            // The 1e-6 keeps products such as 2.9999999 from flooring a tenth short. Example:
            // weight 3, ailment 0.5 gives cap 1.5.
            caps[i] = Math.Max(0.0, Math.Floor(
                (parts[i].Weight - 1.0 - parts[i].AilmentSeverity) * 10.0 + 1e-6) / 10.0);
            spread[parts[i].Id] = 0;
        }
        if (points <= 0) return spread;
        // the first part's share first
        var remaining = Math.Round(points * 10.0) / 10.0;
        var guaranteed = Math.Min(caps[0], remaining);
        spread[parts[0].Id] = guaranteed;
        remaining -= guaranteed;
        var weights = 0.0;
        // The first part's weight is left out, since it is already paid.
        for (var i = 1; i < parts.Count; i++) weights += Math.Max(0, parts[i].Weight);
        var target = remaining;
        // the others by weight
        for (var i = 1; i < parts.Count && weights > 0; i++)
        {
            var part = Math.Min(caps[i], Math.Round(target * parts[i].Weight / weights * 10.0) / 10.0);
            spread[parts[i].Id] = part;
            remaining -= part;
        }
        // what is left goes wherever a cap has room
        for (var i = 1; i < parts.Count && remaining > 0.05; i++)
        {
            var left = Math.Min(caps[i] - spread[parts[i].Id],
                Math.Round(remaining * 10.0) / 10.0);
            if (left <= 0) continue;
            spread[parts[i].Id] += left;
            remaining -= left;
        }
        return spread;
    }
}
