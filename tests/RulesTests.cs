/*
 * Unit tests of the pure rules behind the weather: the seeded random stream, frost and growth
 * thresholds, mood, walk, rest and solar factors, exposure meters, harm clocks and limits, room
 * heat, panel snow and the visual looks. Every method takes plain values and a span of hours. Only
 * SevereSettings.Severity is a shared static, and a finally restores it.
 */
using AshWeather;

namespace AshWeather.Tests;

public class RulesTests
{
    [Fact]
    public void RngContinuesFromItsStateAndPicksByWeight()
    {
        var a = new Rng(5);
        a.NextDouble();
        // A new Rng built from State continues the same sequence, so State alone is enough to
        // resume.
        var b = new Rng(a.State);
        Assert.Equal(a.NextDouble(), b.NextDouble());
        // With no positive weight, Pick returns -1.
        Assert.Equal(-1, a.Pick(new double[] { 0, -2 }));
        var counts = new int[3];
        // With weights 1, 0 and 3, index 1 is never drawn, and over 3000 picks index 2 comes about
        // three times as often as index 0.
        for (int i = 0; i < 3000; i++) counts[a.Pick(new double[] { 1, 0, 3 })]++;
        Assert.Equal(0, counts[1]);
        Assert.InRange(counts[2] / (double)counts[0], 2.5, 3.5);
        double sum = 0, sq = 0;
        // Over 4000 draws, Gauss must show a mean near 0 and a variance near 1.
        for (int i = 0; i < 4000; i++) { double g = a.Gauss(); sum += g; sq += g * g; }
        Assert.InRange(sum / 4000, -0.1, 0.1);
        Assert.InRange(sq / 4000, 0.9, 1.1);
    }

    [Fact]
    public void FrostAndGrowthFollowTheirLines()
    {
        // With the second flag false, the frost line is -2 inclusive. With it true, anything below
        // 0 freezes, but 0 itself does not.
        Assert.True(Effects.Freezing(true, false, -2));
        Assert.False(Effects.Freezing(true, false, -1.9));
        Assert.True(Effects.Freezing(true, true, -0.1));
        Assert.False(Effects.Freezing(true, true, 0));
        Assert.True(Effects.HardFreezing(true, true, -6));
        Assert.False(Effects.HardFreezing(true, false, -5.9));
        // Frosting 0.5 over 2 gives 0.4, while a value as small as 0.01 drops straight to 0.
        Assert.Equal(0.4, Effects.Frosted(0.5, 2), 9);
        Assert.Equal(0, Effects.Frosted(0.01, 1));
        Assert.Equal(0.5, Effects.TemperatureGrowth(5), 9);
        Assert.Equal(0, Effects.TemperatureGrowth(45));
        // The season and drought count only outdoors; acid ash stops everything.
        Assert.Equal(0.25, Effects.Growth(true, false, Season.Lean, 20, 0, false), 9);
        Assert.Equal(1, Effects.Growth(true, true, Season.Lean, 20, 0, false), 9);
        Assert.Equal(0.5, Effects.Growth(true, false, Season.LongGreen, 20, 144, false), 9);
        Assert.Equal(0, Effects.Growth(true, true, Season.Planting, 20, 0, true));
    }

    [Fact]
    public void MoodsWalkRestAndSolar()
    {
        var m = new Meters { Cold = 0.7, Wet = 0.5, Ash = 0.1 };
        var s = new Situation { FeltC = 15, ComfortMin = 10, ComfortMax = 26, Enclosed = true, Sheltered = true };
        // Only the third argument, -5 or 15, decides Snug here. Wet at 0.5 is enough for Soaked,
        // but Ash at 0.1 is too little for the ash mood.
        var mood = Effects.Moods(m, s, -5);
        Assert.Equal(2, mood.Cold);
        Assert.True(mood.Soaked);
        Assert.False(mood.Ash);
        Assert.True(mood.Snug);
        Assert.False(Effects.Moods(m, s, 15).Snug);
        Assert.True(Effects.Moods(m, new Situation { FeltC = 12, ComfortMin = 10, NearHeat = true }, 0).ByFire);
        // A true first flag gives full pace. Otherwise the factor falls to 0.6 at 0.2 and to 0.4
        // at 1 of the third argument.
        Assert.Equal(1, Effects.Walk(true, 1, 1));
        Assert.Equal(0.6, Effects.Walk(false, 1, 0.2), 9);
        Assert.Equal(0.4, Effects.Walk(false, 1, 1), 9);
        // With the first flag false, rain at 0.5 costs a quarter of rest, and full rain would
        // halve it; with the flag true, full rain costs nothing.
        Assert.Equal(0.75, Effects.Rest(false, new Conditions { Water = 0.5 }), 9);
        Assert.Equal(1, Effects.Rest(true, new Conditions { Water = 1 }));
        Assert.Equal(1, Effects.SolarSky(new Conditions()));
        Assert.True(Effects.SolarSky(new Conditions { Cloud = 0.6, Dust = 1 }) < 0.1);
    }

    [Fact]
    public void ExposureBuildsOutsideAndWearsOffUnderARoof()
    {
        var m = new Meters();
        var rain = new Conditions { Water = 1, Ash = 0.8 };
        var outside = new Situation { FeltC = -5, ComfortMin = 10, ComfortMax = 26 };
        Exposure.Step(m, outside, rain, 1);
        // Cold climbs as 1 - e^-t, so one hour gives 0.632. One hour of full water gives 0.7 wet,
        // and ash at 0.8 gives 0.5.
        Assert.Equal(1 - Math.Exp(-1), m.Cold, 9);
        Assert.Equal(0.7, m.Wet, 9);
        Assert.Equal(0.5, m.Ash, 9);
        // Sheltered near heat at 20 °C, wet clears within the hour, ash falls from 0.5 to 0.2 and
        // cold drops below 0.3.
        Exposure.Step(m, outside with { Sheltered = true, NearHeat = true, FeltC = 20 }, rain, 1);
        Assert.Equal(0, m.Wet);
        Assert.Equal(0.2, m.Ash, 9);
        Assert.True(m.Cold < 0.3);
        // Zero hours change nothing.
        Exposure.Step(m, outside, rain, 0);
        Assert.Equal(0, m.Wet);
    }

    [Fact]
    public void HarmClocksWoundOncePerIntervalAndStaySmall()
    {
        var m = new Meters();
        var freezing = new MoodStatus { Cold = 2 };
        // With the third flag false, two hours of freezing bring no wound.
        Assert.False(Harm.Step(m, freezing, false, 2).Any);
        var hit = Harm.Step(m, freezing, true, 1.5);
        Assert.True(hit.Frostbite && hit.AcidBurn);
        Assert.Equal(0.5, m.FreezeHours, 9);
        // An hour in a neutral mood resets both clocks to zero.
        Harm.Step(m, new MoodStatus(), false, 1);
        Assert.Equal(0, m.FreezeHours);
        Assert.Equal(0, m.AcidHours);
        // A part keeps a quarter, weather keeps under half, pain under the ceiling.
        Assert.Equal(2, Harm.Allowed(2, 20, 0, 0, 0, 0));
        // A part of 20 must keep a quarter, which is 5. With 14 already taken, only 1 of the 5
        // asked is allowed.
        Assert.Equal(1, Harm.Allowed(5, 20, 14, 0, 0, 0));
        Assert.Equal(0, Harm.Allowed(5, 20, 10, 10, 0, 0));
        Assert.Equal(2, Harm.Allowed(5, 20, 0, 0, 0.3, 0.1));
        try
        {
            // At severity 0 harm shrinks: 2 becomes 1 and 6 becomes 4.
            SevereSettings.Severity = 0;
            Assert.Equal(1, Harm.Scaled(2));
            Assert.Equal(4, Harm.Scaled(6));
        }
        finally { SevereSettings.Severity = 1; }
        // The first roll is the draw itself; the second differs and is pinned to ten places.
        Assert.Equal(0.1, Harm.StrikeRoll(0.1, 1), 9);
        Assert.Equal(0.7180339887, Harm.StrikeRoll(0.1, 2), 9);
        // A low roll of 0.1 kills, while 0.5 does not.
        Assert.True(Harm.LightningKills(0.1));
        Assert.False(Harm.LightningKills(0.5));
    }

    [Fact]
    public void ARoomDriftsTowardTheAirWarmerFromTheGroundAndHeatStopsAtItsCap()
    {
        var walls = new List<WallSide> { new(18, -10, true) };
        double t = -10;
        // A hundred one-hour steps, with -10 air and a ground at 20, settle a little above the
        // air, between -9 and -5.
        for (int i = 0; i < 100; i++) t = RoomHeat.Step(t, -10, 20, 1, walls, null, 1);
        Assert.InRange(t, -9, -5);
        var fire = new List<HeatSource> { new(875, 28) };
        double warm = -10;
        // A source of 875 capped at 28 lifts the same room into the range 10 to 28 °C.
        for (int i = 0; i < 100; i++) warm = RoomHeat.Step(warm, -10, 20, 1, walls, fire, 1);
        Assert.InRange(warm, 10, 28);
        // Above its cap a heater gives nothing; a cooler pulls down only above its own.
        Assert.Equal(RoomHeat.Step(30, 30, 20, 1, walls, null, 1), RoomHeat.Step(30, 30, 20, 1, walls, fire, 1));
        var cooler = new List<HeatSource> { new(-875, 21) };
        Assert.True(RoomHeat.Step(35, 35, 20, 1, walls, cooler, 1) < RoomHeat.Step(35, 35, 20, 1, walls, null, 1));
        // At 5 °C, below the cooler's cap of 21, the cooler has no effect.
        Assert.Equal(RoomHeat.Step(5, 5, 20, 1, walls, null, 1), RoomHeat.Step(5, 5, 20, 1, walls, cooler, 1));
        // A warm neighbour warms, an open roof lets the air in.
        var shared = new List<WallSide> { new(9, -10, true), new(9, 20, false) };
        // The 20 °C side with a false flag is the warm neighbour; it lifts a -10 room above -9 in
        // one hour.
        Assert.True(RoomHeat.Step(-10, -10, 20, 1, shared, null, 1) > -9);
        // With the fourth argument at 0 and no time passing, the room stays at 5.
        Assert.Equal(5.0, RoomHeat.Step(5, 5, 20, 0, walls, null, 0));
    }

    [Fact]
    public void PanelSnowGathersMeltsAndIsSweptOnceItCostsAThird()
    {
        var snowing = new Conditions { SnowFall = 1, Cloud = 1 };
        // An hour of full snowfall at -5 °C lays 0.15 on a panel; with the fifth flag true, none
        // gathers.
        Assert.Equal(0.15, PanelSnow.Step(0, snowing, -5, 12, false, 1), 9);
        Assert.Equal(0, PanelSnow.Step(0, snowing, -5, 12, true, 1));
        // At 10 °C with the fourth argument 0, 0.2 melts in 1/0.9 hours, a rate of 0.18 an hour.
        Assert.Equal(0.3, PanelSnow.Step(0.5, new Conditions(), 10, 0, false, 1 / 0.9), 9);
        // Even at -2 °C the cover shrinks when nothing falls and the fourth argument is 12.
        Assert.True(PanelSnow.Step(0.5, new Conditions(), -2, 12, false, 1) < 0.5);
        // At the WorthAt cover a panel makes two thirds of its power, which is the lost third in
        // the test's name.
        Assert.Equal(2.0 / 3, Effects.PanelFactor(PanelSnow.WorthAt), 9);
        // Sweeping pays from 0.4 but not at 0.39, and not while snow falls, even at 0.9.
        Assert.True(PanelSnow.Worth(0.4, new Conditions(), false));
        Assert.False(PanelSnow.Worth(0.39, new Conditions(), false));
        Assert.False(PanelSnow.Worth(0.9, snowing, false));
        // A true third flag stops the sweep; otherwise it goes on even at 0.03.
        Assert.False(PanelSnow.KeepGoing(0.9, new Conditions(), true));
        Assert.True(PanelSnow.KeepGoing(0.03, new Conditions(), false));
        // Sweeping for 0.5 removes 0.3, a rate of 0.6 per unit, and a long sweep stops at 0.
        Assert.Equal(0.1, PanelSnow.Swept(0.4, 0.5), 9);
        Assert.Equal(0, PanelSnow.Swept(0.4, 3));
    }

    [Fact]
    public void LooksFollowTheSkyAndGlideTowardIt()
    {
        // A full dust storm gives the ochre tint, wind of 3.5 and fog; a clear, bright sky has no
        // fog.
        var dust = Looks.Of(new Conditions { Dust = 1, Sight = 0.3, Light = 0.6, Wind = 1 }, 0, 0, 0, SevereKind.DustStorm, 1);
        Assert.Equal(Looks.Ochre, dust.Tint);
        Assert.Equal(3.5, dust.Wind, 9);
        Assert.True(dust.Fog > 0.0004);
        Assert.Equal(0, Looks.Of(new Conditions { Sight = 1, Light = 1 }, 0, 0, 0, SevereKind.None, 0).Fog);
        // Acid rain sets the sickly tint even when nothing else is in the sky.
        Assert.Equal(Looks.Sickly, Looks.Of(new Conditions { Sight = 1 }, 0, 0, 0, SevereKind.AcidRain, 1).Tint);
        // A rate of ln 2 over 1 hour closes 1 - e^-ln2, half the gap, landing on 0.8 between the
        // vanilla light and the dust's 0.6.
        var half = Looks.Approach(Looks.Vanilla, dust, Math.Log(2), 1);
        Assert.Equal(0.8, half.Light, 9);
        Assert.Same(dust.GetType(), half.GetType());
        // A zero fourth argument returns the target's light outright.
        Assert.Equal(dust.Light, Looks.Approach(Looks.Vanilla, dust, 0.1, 0).Light);
        // Thunder lags by distance over 343 m/s, the speed of sound, so 343 gives one second.
        Assert.Equal(1, Looks.ThunderDelay(343), 9);
        // A gust factor between 1 and 1.33.
        Assert.InRange(Looks.Gust(1, 2), 1, 1.33);
    }
}
