using System;
using System.Collections.Generic;

namespace AshWeather;

// A heat source in a room: its gain (negative for a cooler) and the room temperature, in °C,
// it drives toward.
public readonly record struct HeatSource(double Gain, double CapC);

// Walls of a room that share what lies behind them: the outside air, or another room.
public readonly record struct WallSide(int Count, double TempC, bool Outside);

/// <summary>
/// One room's temperature step. Each wall leans the room toward what lies behind it, an open
/// roof toward the air and a closed one a little, the ground toward GroundC, and each heat
/// source toward its cap while it is short of it. The room relaxes toward the weighted mean of
/// those, so it never overshoots any of them.
/// </summary>
public static class RoomHeat
{
    public const double GroundC = 10;
    // Per hour: per wall for each tile of floor, the open and the closed roof, the ground.
    public const double PerWall = 0.4;
    public const double OpenRoof = 2.0;
    public const double ClosedRoof = 0.1;
    public const double Ground = 0.1;
    // Gain per tile of floor for a pull of 1 per hour.
    public const double GainPerPull = 50;

    public static double Step(double t, double airC, int tiles, double roofed,
        IEnumerable<WallSide> sides, IEnumerable<HeatSource> heat, double dtH)
    {
        if (dtH <= 0) return t;
        int n = Math.Max(1, tiles);
        double r = Climate.Clamp01(roofed);
        double roof = (1 - r) * OpenRoof + r * ClosedRoof;
        double k = roof + Ground, sum = roof * airC + Ground * GroundC;
        if (sides != null)
            foreach (var s in sides)
            {
                double w = s.Count * PerWall / n;
                k += w; sum += w * s.TempC;
            }
        if (heat != null)
            foreach (var h in heat)
            {
                // A heater works only below its cap and a cooler only above it.
                bool works = h.Gain > 0 ? t < h.CapC : h.Gain < 0 && t > h.CapC;
                if (!works) continue;
                double w = Math.Abs(h.Gain) / (GainPerPull * n);
                k += w; sum += w * h.CapC;
            }
        double target = sum / k;
        return target + (t - target) * Math.Exp(-k * dtH);
    }
}
