using System;

namespace AshWeather;

// One severe event's definition in the SevereEvents catalogue.
public sealed class SevereDef
{
    public SevereKind Kind;
    public string Title, Label, Warning, Advice;
    public double MinHours, MaxHours;
    /// <summary>
    /// The fall the sky is pulled toward. Null for the temperature events, which leave the sky
    /// alone.
    /// </summary>
    public Fall? Fall;
    public double Cloud, Precip, Wind, Sight = 1, Light = 1, Ash;
    // °C added to the air, and the most it may then be; NaN is no cap.
    public double AirShift;
    public double AirCap = double.NaN;
    public bool PlantsStop, Acid, Lightning;
    // One row per biome, one weight per season.
    public double[][] Weights;
}

// The player's severe-weather choices, written by the settings page.
public static class SevereSettings
{
    public static bool Enabled = true;
    public static int Frequency = 1;   // index into FrequencyNames
    public static int Severity = 1;    // index into SeverityNames

    public static readonly string[] FrequencyNames = { "Rare", "Normal", "Frequent" };
    public static readonly string[] SeverityNames = { "Mild", "Normal", "Harsh" };
    static readonly double[] Scales = { 0.6, 1.0, 1.4 };

    /// <summary>
    /// How far events move the air and how much the weather hurts, by severity. Out-of-range
    /// settings are clamped.
    /// </summary>
    public static double Scale => Scales[Math.Max(0, Math.Min(Scales.Length - 1, Severity))];
}

// What the sim tells of a severe event; a strike carries its three draws in U, V, W.
public struct SevereNews
{
    public NewsKind What;
    public SevereKind Kind;
    public double At, Hours;
    public double U, V, W;
}

// What a scheduler is told when it plans the next event.
public sealed class SevereContext
{
    public Biome Biome;
    public double Now, SeasonShiftSec;
    public SevereKind Last;
    public Rng Rng;
    public ClimateYear Year;
}

// A planned event; a None kind plans nothing until StartsAt.
public struct SevereEvent
{
    public SevereKind Kind;
    public double StartsAt, EndsAt;
}

public interface ISevereScheduler
{
    SevereEvent Plan(SevereContext ctx);
}
