using System;

namespace AshWeather;

// The severe-events catalogue and scheduler.
//
// One at a time: a `SevereKind` names the single event that runs, or
// `None` when nothing severe happens. Each event has one weight row per
// biome and one weight per season; a zero weight means the event never
// fires there.
//
// Two families: weather events (blizzard, dust storm, ash storm, acid
// rain, thunderstorm) change the sky; the temperature swings (cold snap,
// heat wave) shift the air temperature only.
public static class SevereEvents
{
    // No event starts before this day.
    public const double FirstDay = 6.0;

    // How far ahead, in hours, an event is announced.
    public const double WarningHours = 12;

    // The range of gaps between events, in days, per frequency setting.
    public static readonly double[][] GapDays =
    {
        new double[] { 12.0, 20.0 },          // Sparse (frequency 0)
        new double[] { 7.0, 12.0 },           // Normal
        new double[] { 4.0, 7.0 },            // Frequent
    };

    public const double MinGapDays = 2.0;     // days
    public const double MaxGapTimes = 3.0;    // times the mean gap

    public const double StrikeMinMinutes = 20;
    public const double StrikeMaxMinutes = 60;

    // The length of an event's ramp in and out, in seconds.
    public const double RampSec = 60 * 60;

    /// <summary>
    /// This one array is shared by every row that uses it, so writing into it would change all of
    /// those rows at once.
    /// </summary>
    static readonly double[] Never = W(0, 0, 0, 0);

    // Indexed by `SevereKind`; slot 0 is None.
    public static readonly SevereDef[] All =
    {
        null,
        new SevereDef {
            Kind = SevereKind.Blizzard,
            Title = "Blizzard",
            Label = "blizzard",
            MinHours = 12, MaxHours = 36,
            Fall = Fall.Snow,
            Cloud = 1.0, Precip = 1.0, Wind = 0.9, Sight = 0.35, Light = 0.50,
            AirCap = -12,
            Warning = "A blizzard is coming.",
            Advice = "Snow and wind hard enough to freeze anyone caught outside. Keep survivors indoors and near a fire.",
            Weights = new[]
            {
                W(     0,        0,        0,        3 ),
                W(     0,        0,        0,        3 ),
                Never,
                Never,
            },
        },
        new SevereDef {
            Kind = SevereKind.ColdSnap,
            Title = "Cold snap",
            Label = "cold snap",
            MinHours = 48, MaxHours = 96,
            AirShift = -15,
            Warning = "A cold snap is coming.",
            Advice = "The air turns bitter. Crops in the open can freeze; warm clothes and fires keep people well.",
            Weights = new[]
            {
                W(     0,        0,        1,        3 ),
                W(     0,        0,        1,        3 ),
                W(     0,        0,        1,        3 ),
                W(     0,        0,        1,        3 ),
            },
        },
        new SevereDef {
            Kind = SevereKind.HeatWave,
            Title = "Heat wave",
            Label = "heat wave",
            MinHours = 48, MaxHours = 96,
            AirShift = +10,
            Warning = "A heat wave is coming.",
            Advice = "Fierce heat that dries the ground out fast. Shade and a roof keep people from wilting.",
            Weights = new[]
            {
                W(     0,        3,        0,        0 ),
                W(     0,        3,        0,        0 ),
                W(     0,        3,        0,        0 ),
                W(     0,        3,        0,        0 ),
            },
        },
        new SevereDef {
            Kind = SevereKind.DustStorm,
            Title = "Dust storm",
            Label = "dust storm",
            MinHours = 6, MaxHours = 12,
            Fall = Fall.Dust,
            Cloud = 0.6, Precip = 0.0, Wind = 1.0, Sight = 0.30, Light = 0.6,
            Warning = "A dust storm is coming.",
            Advice = "A wall of dust: no one can see far, and solar panels fall nearly silent until it passes.",
            Weights = new[]
            {
                Never,
                Never,
                W(     2,        2,        2,        1 ),
                W(     2,        2,        2,        1 ),
            },
        },
        new SevereDef {
            Kind = SevereKind.AshStorm,
            Title = "Ash storm",
            Label = "ash storm",
            MinHours = 6, MaxHours = 18,
            Fall = Fall.Ash,
            Cloud = 1.0, Precip = 1.0, Wind = 0.3, Sight = 0.35, Light = 0.35,
            Ash = 1.0,
            PlantsStop = true,
            Warning = "An ash storm is coming.",
            Advice = "Heavy ash buries the light: plants stop growing and anyone outside chokes. Get under a roof.",
            Weights = new[]
            {
                W(     1,        1,        1,        1 ),
                W(     1,        1,        1,        1 ),
                W(     1,        1,        1,        1 ),
                W(     1,        1,        1,        1 ),
            },
        },
        new SevereDef {
            Kind = SevereKind.AcidRain,
            Title = "Acid rain",
            Label = "acid rain",
            MinHours = 4, MaxHours = 10,
            Fall = Fall.Water,
            Cloud = 0.9, Precip = 0.5, Wind = 0.4, Sight = 0.8, Light = 0.6,
            Acid = true,
            Warning = "Acid rain is coming.",
            Advice = "Rain that burns: crops in the open lose growth and anyone outside takes small burns.",
            Weights = new[]
            {
                W(     1,        1,        1,        0 ),
                W(     1,        1,        1,        0 ),
                W(     1,        1,        1,        0 ),
                W(   0.5,      0.5,      0.5,        0 ),
            },
        },
        new SevereDef {
            Kind = SevereKind.Thunderstorm,
            Title = "Thunderstorm",
            Label = "thunderstorm",
            MinHours = 3, MaxHours = 8,
            Fall = Fall.Water,
            Cloud = 1.0, Precip = 1.0, Wind = 0.8, Sight = 0.6, Light = 0.4,
            Lightning = true,
            Warning = "A thunderstorm is coming.",
            Advice = "Heavy rain and lightning. Strikes fall on tall things: trees and buildings. Stay inside.",
            Weights = new[]
            {
                W(      0,        3,        2,        0 ),
                W(      0,        3,        2,        0 ),
                Never,
                Never,
            },
        },
    };

    // The mean gap in days for a frequency setting (clamped to 0..2).
    public static double MeanGapDays(int frequency)
    {
        // Out-of-range settings are clamped rather than rejected: -1 reads as Sparse and 5 as
        // Frequent.
        double[] range = GapDays[Math.Max(0, Math.Min(2, frequency))];
        // The mean is the midpoint of the range. For Frequent that is (4 + 7) / 2 = 5.5 days.
        return (range[0] + range[1]) / 2;
    }

    // One weight per season.
    static double[] W(double planting, double green, double harvest, double lean)
        => new[] { planting, green, harvest, lean };

    // The number of slots in the catalogue (including None).
    public static int Count => All.Length;

    // The definition for `k`, or null for None.
    public static SevereDef Of(SevereKind k)
        => k == SevereKind.None ? null : All[(int)k];

    // True when the event `k` can fall in biome `b` and season `s`.
    public static bool Eligible(Biome b, Season s, SevereKind k)
        => k != SevereKind.None && All[(int)k].Weights[(int)b][(int)s] > 0;

    // What a severe event does to the air: shift it by the event's
    // `AirShift`, cap it at `AirCap` (both scaled by the settings), and
    // blend toward that target by `strength`.
    public static double Air(double airC, SevereKind k, double strength)
    {
        // A strength at or below 0, or a None kind, returns the air unchanged.
        var d = Of(k);
        if (d == null || strength <= 0) return airC;
        double scale = SevereSettings.Scale, target = airC + d.AirShift * scale;
        // A NaN AirCap means no cap. Otherwise the cap can only lower the target, never raise it.
        if (!double.IsNaN(d.AirCap)) target = Math.Min(target, d.AirCap * scale);
        // Strength is clamped to 1, so the result never passes the target. For example, air 5 °C,
        // AirShift -15, no cap, scale 1 and strength 0.5 give a target of -10 and a result of
        // -2.5.
        return airC + (target - airC) * Math.Min(1.0, strength);
    }

    // What a sky event does to the conditions: blend the sky toward a
    // target built from the definition — cloud, precip, wind,
    // visibility, light — and toward the fall's own form. Zero strength
    // is the input unchanged, and so is a definition with no sky effect
    // (every temperature event).
    public static Conditions Sky(Conditions c, SevereKind k, double strength)
    {
        var d = Of(k);
        // A definition with no Fall leaves the sky alone, so temperature events return the input
        // here.
        if (d == null || d.Fall == null || strength <= 0) return c;
        double t = Math.Min(1.0, strength);
        c.Cloud   = Lerp(c.Cloud,   d.Cloud,   t);
        c.Precip  = Lerp(c.Precip,  d.Precip,  t);
        c.Wind    = Lerp(c.Wind,    d.Wind,    t);
        c.Sight   = Lerp(c.Sight,   d.Sight,   t);
        c.Light   = Lerp(c.Light,   d.Light,   t);
        c.Ash     = Lerp(c.Ash,     d.Ash,     t);
        // Each fall field targets the event's precip only for its own kind of fall and 0 for every
        // other kind. Acid rain, for example, pulls Water toward 0.5 and SnowFall, AshFall and
        // Dust toward 0.
        double water = d.Fall == Fall.Water ? d.Precip : 0;
        double snow = d.Fall == Fall.Snow ? d.Precip : 0;
        double ash  = d.Fall == Fall.Ash  ? d.Precip : 0;
        // Dust targets a full 1.0 rather than Precip, because the dust storm's Precip is 0.
        double dust = d.Fall == Fall.Dust ? 1.0      : 0;
        c.Water    = Lerp(c.Water,    water, t);
        c.SnowFall = Lerp(c.SnowFall, snow, t);
        c.AshFall  = Lerp(c.AshFall,  ash,  t);
        c.Dust     = Lerp(c.Dust,     dust, t);
        return c;
    }

    /// <summary>
    /// t = 0 gives a and t = 1 gives b.
    /// </summary>
    static double Lerp(double a, double b, double t) => a + (b - a) * t;
}

// The scheduler: draws the gap until the next event from the mean gap of
// the frequency setting, scaled by the year's storminess, then picks
// which single event comes, weighted by biome, season and the year's
// temperature and wetness.
public sealed class SevereScheduler : ISevereScheduler
{
    /// <summary>
    /// Every 3 °C of anomaly scales a weight by a factor of e. At +3 °C, cold events get ×0.37 and
    /// the heat wave gets ×2.72.
    /// </summary>
    public const double AnomalyPerE = 3.0;    // lean is e^(±anomaly/3)

    /// <summary>
    /// The scheduler has no fields, so one instance can be shared.
    /// </summary>
    public static readonly SevereScheduler Default = new SevereScheduler();

    public SevereEvent Plan(SevereContext ctx)
    {
        double meanDays = SevereEvents.MeanGapDays(SevereSettings.Frequency);
        // Without a climate year the storminess is 1.0.
        double storm = (ctx.Year?.At(ctx.Now + ctx.SeasonShiftSec) ?? new SeasonCharacter{ Storm = 1 }).Storm;
        // Storminess above 1 shortens the mean gap. Normal's 9.5 days at storminess 2 becomes
        // 4.75.
        double effectiveMean = meanDays / storm;
        // Inverse CDF of a memoryless event: the gap until the next roll.
        double gap = SevereEvents.MinGapDays - (effectiveMean - SevereEvents.MinGapDays) * Math.Log(1 - ctx.Rng.NextDouble());
        // While effectiveMean is at least 2, the draw is at least 2 days and averages
        // effectiveMean. The cap uses the unscaled mean, so storminess does not move it; Normal
        // caps at 3 × 9.5 = 28.5 days.
        gap = Math.Min(gap, SevereEvents.MaxGapTimes * meanDays);

        double t = ctx.Now + gap * Calendar.SecPerDay;
        // An early draw is pushed to the start of day 6 (518400 s) instead of being redrawn.
        t = Math.Max(t, SevereEvents.FirstDay * Calendar.SecPerDay);

        // The season is read at the event's start with the same shift used for storminess, not at
        // the current time.
        double shiftedT = t + ctx.SeasonShiftSec;
        Season season = ctx.Year?.SeasonAt(shiftedT)
            ?? Calendar.SeasonOf(shiftedT);

        // Weight this space's eligible events.
        SeasonCharacter year = ctx.Year?.At(shiftedT) ?? default;
        double[] w = new double[SevereEvents.Count];
        // The loop starts at 1, so None (slot 0, a null definition) keeps weight 0. A Last of None
        // excludes nothing.
        for (int i = 1; i < w.Length; i++)
            // The event that just ended cannot be picked again.
            w[i] = i == (int)ctx.Last ? 0
                 : SevereEvents.All[i].Weights[(int)ctx.Biome][(int)season]
                 * Lean((SevereKind)i, year);
        int pick = ctx.Rng.Pick(w);
        // This draw happens even when nothing is picked, so every plan consumes the same number of
        // random draws.
        double lengthDraw = ctx.Rng.Range(0.0, 1.0);

        // A non-positive pick yields a None event that starts and ends at t.
        if (pick <= 0) return new SevereEvent { Kind = SevereKind.None, StartsAt = t, EndsAt = t };
        // The length is spread uniformly between MinHours and MaxHours. A blizzard with a draw of
        // 0.5 lasts 24 h, or 86400 s.
        var d = SevereEvents.All[pick];
        return new SevereEvent
        {
            Kind    = (SevereKind)pick,
            StartsAt = t,
            EndsAt   = t + (d.MinHours + (d.MaxHours - d.MinHours) * lengthDraw) * Calendar.SecPerHour,
        };
    }

    // How the year's character scales an event's weight:
    //
    //   warm year (anomaly +): cold events less likely, heat more
    //   cold year (anomaly -): cold events more likely, heat less
    //   wet year: rain events more likely, dust less
    public static double Lean(SevereKind k, SeasonCharacter c)
    {
        // Without a climate year, anomaly and wetness are 0, so every lean is 1.
        switch (k)
        {
            case SevereKind.Blizzard: case SevereKind.ColdSnap:
                return Math.Exp(-c.AnomalyC / AnomalyPerE);
            case SevereKind.HeatWave:
                return Math.Exp(c.AnomalyC / AnomalyPerE);
            case SevereKind.AcidRain: case SevereKind.Thunderstorm:
                // A wetness of 1 scales rain events by e^0.8 ≈ 2.23. The dust storm gets the
                // inverse, ≈ 0.45.
                return Math.Exp(c.Wet * 0.8);
            case SevereKind.DustStorm:
                return Math.Exp(-c.Wet * 0.8);
        }
        // Every other event: neutral.
        return 1;
    }
}
