using System;

namespace AshWeather;

// What the weather does to the colony, as numbers the patches apply: moods, walking, rest,
// solar output and plant growth. Pure, like BodyHeat.
public static class Effects
{
    // Frost: a sown crop outdoors at -2 °C or colder, one in a room below 0 °C; a hard freeze,
    // which kills after six hours, is -6 °C or colder.
    public const double FrostOutdoorsC = -2;
    public const double FrostIndoorsC = 0;
    public const double HardFreezeC = -6;
    public const double FrostLossPerHour = 0.05;
    // Drought: this many hours without rain in The long green halves crop growth.
    public const double DroughtHours = 144;

    // Growth by season for sown crops outdoors, in Season order.
    static readonly double[] SeasonGrowth = { 1.0, 1.0, 0.7, 0.25 };

    public static MoodStatus Moods(Meters m, Situation s, double airC)
    {
        bool comfortable = s.FeltC >= s.ComfortMin && s.FeltC <= s.ComfortMax;
        bool harshOutside = airC < s.ComfortMin || airC > s.ComfortMax || s.Severe;
        return new MoodStatus
        {
            Cold = Level(m.Cold),
            Heat = Level(m.Heat),
            Soaked = m.Wet >= 0.5,
            Ash = m.Ash >= 0.3,
            // Warming up by a fire on a cold day.
            ByFire = s.NearHeat && airC < s.ComfortMin,
            // Comfortable in a room while it is bad outside.
            Snug = s.Enclosed && comfortable && harshOutside,
        };
    }

    static int Level(double v) => v >= 0.6 ? 2 : v >= 0.2 ? 1 : 0;

    /// <summary>
    /// Walking speed: snow and mud slow it outdoors, down to 0.4. Ground wet up to 0.3 is not mud.
    /// </summary>
    public static double Walk(bool sheltered, double snowCover, double wetness) =>
        sheltered ? 1
        : Math.Max(0.4, 1 - 0.4 * Climate.Clamp01(snowCover) - 0.2 * Climate.Clamp01((wetness - 0.3) / 0.7));

    // Rest: rain falling on a sleeper outdoors spoils up to half of it.
    public static double Rest(bool sheltered, Conditions c) =>
        sheltered ? 1 : 1 - 0.5 * Climate.Clamp01(c.Water);

    // The sky's share of solar output: cloud, ash in the air and dust each cut it.
    public static double SolarSky(Conditions c) =>
        (1 - 0.6 * Climate.Clamp01(c.Cloud)) * (1 - 0.8 * Climate.Clamp01(c.Ash))
        * (1 - 0.85 * Climate.Clamp01(c.Dust));

    /// <summary>
    /// A panel's share under its snow. A full cover still lets a sixth through, and 0.4 of cover
    /// takes a third.
    /// </summary>
    public static double PanelFactor(double snow) => 1 - 5.0 / 6 * Climate.Clamp01(snow);

    /// <summary>
    /// Growth by temperature: none at 0 °C or below, full from 10 to 30 °C, none again from 42 °C.
    /// </summary>
    public static double TemperatureGrowth(double airC) =>
        airC <= 0 ? 0 : airC < 10 ? airC / 10 : airC <= 30 ? 1 : airC < 42 ? (42 - airC) / 12 : 0;

    /// <summary>
    /// A plant's growth fraction. Indoors only the room's temperature counts; outdoors a sown crop
    /// also follows the season and drought. Ash from an ash storm stops it.
    /// </summary>
    public static double Growth(bool sown, bool indoors, Season season, double feltC,
        double dryHours, bool buried)
    {
        if (buried) return 0;
        double g = TemperatureGrowth(feltC);
        if (indoors || !sown) return g;
        g *= SeasonGrowth[(int)season];
        if (season == Season.LongGreen && dryHours >= DroughtHours) g *= 0.5;
        return g;
    }

    public static bool Freezing(bool sown, bool indoors, double feltC) =>
        sown && (indoors ? feltC < FrostIndoorsC : feltC <= FrostOutdoorsC);

    public static bool HardFreezing(bool sown, bool indoors, double feltC) =>
        sown && feltC <= HardFreezeC;

    // Growth after frost has set it back for dtH hours, floored at 0.
    public static double Frosted(double growth, double dtH) =>
        Math.Max(0, growth - FrostLossPerHour * dtH);
}

// How the weather builds up on a colonist: the cold and heat levels follow the felt
// temperature within about an hour, rain and snow soak and ash settles on the unsheltered,
// and both wear off under a roof, wet faster by a fire.
public static class Exposure
{
    // Degrees out of comfort at which a level reaches 1.
    public const double FullAtC = 15;
    public const double DryPerHour = 0.3;
    public const double DryByFirePerHour = 1.0;
    public const double AshOffPerHour = 0.3;

    public static void Step(Meters m, Situation s, Conditions c, double dtH)
    {
        if (m == null || dtH <= 0) return;
        double k = 1 - Math.Exp(-dtH);
        m.Cold += (Climate.Clamp01((s.ComfortMin - s.FeltC) / FullAtC) - m.Cold) * k;
        m.Heat += (Climate.Clamp01((s.FeltC - s.ComfortMax) / FullAtC) - m.Heat) * k;
        double soak = s.Sheltered ? 0 : c.Water + 0.5 * c.SnowFall;
        m.Wet = Climate.Clamp01(m.Wet + (soak - (s.NearHeat ? DryByFirePerHour : DryPerHour)) * dtH);
        double ash = s.Sheltered ? 0 : c.Ash;
        m.Ash = Climate.Clamp01(m.Ash + (ash - AshOffPerHour) * dtH);
    }
}

// What one step of exposure injures.
public struct HarmStep
{
    public bool Frostbite, AcidBurn;
    public bool Any => Frostbite || AcidBurn;
}

// Weather injuries, kept small: frostbite on the hands and feet after hours in severe cold,
// burns after an hour in acid rain, and lightning.
public static class Harm
{
    public const double FrostbiteEveryHours = 3;
    public const double BurnEveryHours = 1;
    // Weather wounds never push pain past this.
    public const double PainCeiling = 0.5;
    // A direct lightning hit kills below this roll.
    public const double KillBelow = 0.15;

    public static readonly string[] FrostbiteParts = { "LeftHand", "RightHand", "LeftFoot", "RightFoot" };

    /// <summary>
    /// Runs the clocks: each counts while its condition holds and restarts when it lifts. A full
    /// interval gives one wound and starts the next.
    /// </summary>
    public static HarmStep Step(Meters m, MoodStatus mood, bool inAcid, double dtH)
    {
        var r = new HarmStep();
        if (m == null || dtH <= 0) return r;
        m.FreezeHours = mood.Cold == 2 ? m.FreezeHours + dtH : 0;
        m.HeatHours = mood.Heat == 2 ? m.HeatHours + dtH : 0;
        m.AcidHours = inAcid ? m.AcidHours + dtH : 0;
        if (m.FreezeHours >= FrostbiteEveryHours) { m.FreezeHours -= FrostbiteEveryHours; r.Frostbite = true; }
        if (m.AcidHours >= BurnEveryHours) { m.AcidHours -= BurnEveryHours; r.AcidBurn = true; }
        return r;
    }

    // Damage points by the severity setting, at least 1.
    public static int Scaled(int points) => Math.Max(1, (int)Math.Round(points * SevereSettings.Scale));

    /// <summary>
    /// How much of a wound a part may take: it keeps a quarter of its health, weather wounds on it
    /// stay under half of it, and pain stays under PainCeiling.
    /// </summary>
    public static int Allowed(int amount, double maxHealth, double damage, double ours,
        double pain, double painPerPoint)
    {
        double room = Math.Min(maxHealth * 0.75 - damage, maxHealth * 0.5 - ours);
        if (painPerPoint > 0) room = Math.Min(room, (PainCeiling - pain) / painPerPoint);
        return Math.Max(0, Math.Min(amount, (int)Math.Floor(room)));
    }

    // Each further person near the bolt rolls on from the first by the golden ratio.
    public static double StrikeRoll(double roll, int nearby)
    {
        double r = (roll + Math.Max(0, nearby - 1) * 0.6180339887) % 1.0;
        return r < 0 ? r + 1 : r;
    }

    public static bool LightningKills(double roll) => roll < KillBelow;
}
