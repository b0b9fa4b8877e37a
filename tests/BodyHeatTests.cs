/*
 * Checks the body-heat rules as plain static calls with no game running. It covers meters stepped
 * hour by hour from a Situation, the stage, pain and death readings of a severity, the share of
 * damage over body parts, and the storm gates and strain that Behaviour decides.
 */
using AshWeather;

namespace AshWeather.Tests;

public class BodyHeatTests
{
    [Fact]
    public void SeverityClimbsPastTheDangerLineAndFallsWhenComfortable()
    {
        var m = new Meters();
        var cold = new Situation { FeltC = -22, ComfortMin = 10, ComfortMax = 26 };
        BodyHeat.Step(m, cold, 1);
        // At -22 °C against a comfort floor of 10, one hour adds 20 degrees' worth of
        // PerDegreePerHour, not 32, so only part of the cold counts; heat stays at zero.
        Assert.Equal(20 * BodyHeat.PerDegreePerHour, m.Hypothermia, 9);
        Assert.Equal(0, m.Heatstroke);
        // Out of comfort but short of the danger line: it holds.
        double held = m.Hypothermia;
        BodyHeat.Step(m, new Situation { FeltC = 5, ComfortMin = 10, ComfortMax = 26 }, 1);
        Assert.Equal(held, m.Hypothermia);
        BodyHeat.Step(m, new Situation { FeltC = 20, ComfortMin = 10, ComfortMax = 26 }, 1);
        Assert.Equal(0, m.Hypothermia);
        // The five-argument overload returns an hourly rate, and from zero severity it still
        // climbs at HeatFloorPerHour.
        Assert.Equal(BodyHeat.HeatFloorPerHour, BodyHeat.Step(BodyHeatKind.Heatstroke, 0, 1, false, 1), 9);
    }

    [Fact]
    public void StagesPainAndDeath()
    {
        // A severity of 0.01 lies below the first stage, so there is no stage number and no label.
        Assert.Equal(-1, BodyHeat.StageOf(0.01));
        Assert.Null(BodyHeat.StageLabel(0.01));
        Assert.Equal("serious", BodyHeat.StageLabel(0.4));
        Assert.Equal(0.3, BodyHeat.Pain(0.4));
        Assert.Equal(3, BodyHeat.StageOf(BodyHeat.DownedAt));
        // Death comes only at a severity of practically 1; 0.99 still lives.
        Assert.True(BodyHeat.Lethal(1 - 1e-12));
        Assert.False(BodyHeat.Lethal(0.99));
    }

    [Fact]
    public void SpreadPaysTheFirstPartThenByWeightWithinCaps()
    {
        // Each tuple holds a part, a cap and a third number. The shares sum to the 5 spread: Leg,
        // whose third number is 3, gets 1 and the other two get 2 each.
        var s = BodyHeat.Spread(5, new List<(string, double, double)>
            { ("Torso", 3, 0), ("Arm", 3, 0), ("Leg", 5, 3) });
        Assert.Equal(2, s["Torso"], 9);
        Assert.Equal(2, s["Arm"], 9);
        Assert.Equal(1, s["Leg"], 9);
        Assert.Equal(0, BodyHeat.Spread(0, new List<(string, double, double)> { ("Torso", 3, 0) })["Torso"]);
    }

    [Fact]
    public void StormGatesAndStrain()
    {
        // The two shelter calls differ only in the fifth flag, and setting it turns the decision
        // off.
        Assert.True(Behaviour.ShouldSeekShelter(true, SevereKind.Blizzard, 0.5, true, false, false));
        Assert.False(Behaviour.ShouldSeekShelter(true, SevereKind.Blizzard, 0.5, true, true, false));
        Assert.True(Behaviour.ShouldStayIn(true, SevereKind.Blizzard, 0.9, true, false, true));
        Assert.False(Behaviour.ShouldHoldOutdoorWork(true, SevereKind.None, 1, true, false));
        Assert.True(Behaviour.ShouldSeekWarmth(true, 0.02));
        Assert.False(Behaviour.ShouldSeekWarmth(false, 0.02));
        // Strain comes from Cold at 2; Cold 1 adds nothing even over a full hour.
        var freezing = new MoodStatus { Cold = 2 };
        Assert.Equal(0.02, Behaviour.StormStrain(freezing, false, true, 1, 0.18), 9);
        Assert.Equal(0, Behaviour.StormStrain(new MoodStatus { Cold = 1 }, false, true, 1, 0));
    }
}
