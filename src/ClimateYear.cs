using System;

namespace AshWeather;

/// <summary>
/// One season's character in a climate year. AnomalyC is added to the season's mean air, Wet
/// tilts the weather toward rain (above 0) or dry spells (below), and Storm scales how often
/// severe events come; 1 is neutral.
/// </summary>
public struct SeasonCharacter
{
    public double AnomalyC, Wet, Storm;
}

/// <summary>
/// A map's climate years, drawn from its seed: each calendar season gets its own character and
/// runs a few days early or late. Neighbouring seasons blend over the five days either side of
/// their edge, as Climate.MiddayMean does, so nothing jumps.
/// </summary>
public sealed class ClimateYear
{
    public const double MaxAnomalyC = 3;
    public const double MaxLeadDays = 4;
    const double BlendDays = 5;

    public readonly ulong Seed;

    public ClimateYear(ulong seed) { Seed = seed; }

    // The climate's seed from a map's seed, apart from the weather's own stream.
    public static ulong SeedFor(ulong seed) => new Rng(seed ^ 0xC11A7E5EA5011UL).Next();

    public SeasonCharacter At(double sec) => Blend(sec).c;

    /// <summary>
    /// The instant on the climate's own clock: ahead of the calendar in a season that runs early.
    /// </summary>
    public double ClimateSec(double sec) => sec + Blend(sec).lead * Calendar.SecPerDay;

    public Season SeasonAt(double sec) => Calendar.SeasonOf(ClimateSec(sec));

    /// <summary>
    /// The warmest a spell may run: a warm season leaves less room, so anomaly and spell together
    /// stay within Climate.DriftLimit.
    /// </summary>
    public double SpellCeiling(double sec) => Climate.DriftLimit - Math.Max(0, At(sec).AnomalyC);

    (SeasonCharacter c, double lead) Blend(double sec)
    {
        double d = Calendar.Days(sec);
        long k = (long)Math.Floor(d / Calendar.DaysPerSeason);
        double within = d - k * Calendar.DaysPerSeason;
        if (within < BlendDays) return Mix(Of(k - 1), Of(k), (within + BlendDays) / (2 * BlendDays));
        if (within > Calendar.DaysPerSeason - BlendDays)
            return Mix(Of(k), Of(k + 1), (within - (Calendar.DaysPerSeason - BlendDays)) / (2 * BlendDays));
        return Of(k);
    }

    // One calendar season's draw; k counts seasons from day 0.
    (SeasonCharacter c, double lead) Of(long k)
    {
        var r = new Rng(Seed ^ (ulong)k * 0xD1B54A32D192ED03UL);
        var c = new SeasonCharacter
        {
            AnomalyC = r.Range(-MaxAnomalyC, MaxAnomalyC),
            Wet = r.Range(-1, 1),
            // e^±0.5, so a stormy season and a calm one balance out.
            Storm = Math.Exp(r.Range(-0.5, 0.5)),
        };
        return (c, r.Range(-MaxLeadDays, MaxLeadDays));
    }

    static (SeasonCharacter c, double lead) Mix((SeasonCharacter c, double lead) a,
        (SeasonCharacter c, double lead) b, double t) =>
        (new SeasonCharacter
        {
            AnomalyC = a.c.AnomalyC + (b.c.AnomalyC - a.c.AnomalyC) * t,
            Wet = a.c.Wet + (b.c.Wet - a.c.Wet) * t,
            Storm = a.c.Storm + (b.c.Storm - a.c.Storm) * t,
        }, a.lead + (b.lead - a.lead) * t);
}
