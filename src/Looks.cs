using System;

namespace AshWeather;

// A colour, each channel 0..1.
public readonly record struct Rgb(double R, double G, double B)
{
    public static Rgb Lerp(Rgb a, Rgb b, double t) =>
        new Rgb(a.R + (b.R - a.R) * t, a.G + (b.G - a.G) * t, a.B + (b.B - a.B) * t);

    public override string ToString() => $"({R:0.00}, {G:0.00}, {B:0.00})";
}

/// <summary>
/// What the weather looks and sounds like: light and tint, fog, the sway of the wind (1 is the
/// game's own), particles as fractions of full, the ground's covers, and the sound beds'
/// volumes. RainHeavy and WindStorm crossfade each bed into its heavy one.
/// </summary>
public sealed class Look
{
    public double Light = 1;
    public Rgb Tint = Looks.White;
    public double TintAmount;
    public double Fog;
    public Rgb FogColor = Looks.Mist;
    public double Wind = 1;
    public double Rain, Snow, AshFlakes, Dust;
    public double GroundWet, GroundSnow, GroundAsh;
    public double RainVol, RainHeavy, WindVol, WindStorm, DustVol, AcidVol, SnowVol, AshVol;
}

public static class Looks
{
    public static readonly Rgb White = new(1, 1, 1);
    public static readonly Rgb Mist = new(0.75, 0.78, 0.82);
    public static readonly Rgb Grey = new(0.70, 0.74, 0.80);
    public static readonly Rgb Ochre = new(0.85, 0.66, 0.42);
    public static readonly Rgb Cinder = new(0.62, 0.55, 0.50);
    public static readonly Rgb Sickly = new(0.72, 0.85, 0.45);

    // Fog density at no sight at all; a clear sky has none.
    public const double FogAtBlind = 0.02;
    public const double SoundSpeed = 343;   // m/s

    /// <summary>The game as it is without weather.</summary>
    public static readonly Look Vanilla = new();

    public static Look Of(Conditions c, double wetness, double snowCover, double ashCover,
        SevereKind active, double strength)
    {
        // The tint goes to what fills the air most: dust, then ash, else grey cloud. Acid rain
        // turns it sickly.
        var (tint, amount) = c.Dust >= c.Ash && c.Dust > 0.05 ? (Ochre, 0.5 * c.Dust)
            : c.Ash > 0.05 ? (Cinder, 0.5 * c.Ash) : (Grey, 0.25 * c.Cloud);
        if (active == SevereKind.AcidRain) (tint, amount) = (Sickly, Math.Max(amount, 0.3 * strength));
        double blind = 1 - Climate.Clamp01(c.Sight);
        return new Look
        {
            Light = c.Light,
            Tint = tint,
            TintAmount = amount,
            Fog = FogAtBlind * blind * blind,
            FogColor = Rgb.Lerp(Mist, tint, Math.Min(1, 2 * amount)),
            Wind = 0.6 + 2.9 * c.Wind,
            Rain = c.Water,
            Snow = c.SnowFall,
            AshFlakes = c.AshFall,
            Dust = c.Dust,
            GroundWet = wetness,
            GroundSnow = snowCover,
            GroundAsh = ashCover,
            RainVol = Math.Min(1, 1.5 * c.Water),
            RainHeavy = Climate.Clamp01((c.Water - 0.5) / 0.5),
            WindVol = c.Wind,
            WindStorm = Climate.Clamp01((c.Wind - 0.6) / 0.4),
            DustVol = c.Dust,
            AcidVol = active == SevereKind.AcidRain ? Climate.Clamp01(strength) : 0,
            SnowVol = 0.6 * c.SnowFall,
            AshVol = c.AshFall,
        };
    }

    /// <summary>
    /// One frame's glide from a look toward a target: about two thirds of the way in smoothSec.
    /// </summary>
    public static Look Approach(Look now, Look target, double dt, double smoothSec)
    {
        double t = smoothSec <= 0 ? 1 : 1 - Math.Exp(-Math.Max(0, dt) / smoothSec);
        double L(double a, double b) => a + (b - a) * t;
        return new Look
        {
            Light = L(now.Light, target.Light),
            Tint = Rgb.Lerp(now.Tint, target.Tint, t),
            TintAmount = L(now.TintAmount, target.TintAmount),
            Fog = L(now.Fog, target.Fog),
            FogColor = Rgb.Lerp(now.FogColor, target.FogColor, t),
            Wind = L(now.Wind, target.Wind),
            Rain = L(now.Rain, target.Rain),
            Snow = L(now.Snow, target.Snow),
            AshFlakes = L(now.AshFlakes, target.AshFlakes),
            Dust = L(now.Dust, target.Dust),
            GroundWet = L(now.GroundWet, target.GroundWet),
            GroundSnow = L(now.GroundSnow, target.GroundSnow),
            GroundAsh = L(now.GroundAsh, target.GroundAsh),
            RainVol = L(now.RainVol, target.RainVol),
            RainHeavy = L(now.RainHeavy, target.RainHeavy),
            WindVol = L(now.WindVol, target.WindVol),
            WindStorm = L(now.WindStorm, target.WindStorm),
            DustVol = L(now.DustVol, target.DustVol),
            AcidVol = L(now.AcidVol, target.AcidVol),
            SnowVol = L(now.SnowVol, target.SnowVol),
            AshVol = L(now.AshVol, target.AshVol),
        };
    }

    // The sway with gusts: two slow waves that meet now and then, up to a third above the wind.
    public static double Gust(double wind, double seconds) =>
        wind * (1 + 0.33 * Math.Max(0, Math.Sin(seconds * 0.9) * Math.Sin(seconds * 0.23)));

    // Seconds from the flash to the thunder at a distance in metres.
    public static double ThunderDelay(double distance) => Math.Max(0, distance) / SoundSpeed;
}
