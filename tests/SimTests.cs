/*
 * Tests for the weather simulation and its severe-event scheduler. Each test builds a fresh sim,
 * advances it by absolute clock seconds, and checks stepping, fades, seeded repeatability,
 * state-transition weights, the rain/snow switch, and warned, forced and stopped severe events.
 * Some tests flip static settings such as SevereSettings.Enabled, which is why test
 * parallelization is turned off for the assembly.
 */
using AshWeather;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AshWeather.Tests;

public class SimTests
{
    /// <summary>
    /// Every test sim is for map "home" with a seed derived from the given one, so equal arguments
    /// give equal sims; the last argument is 0.
    /// </summary>
    static WeatherSim Fresh(ulong seed = 42, Biome biome = Biome.Forest) =>
        WeatherSim.Create("home", WeatherSim.SeedFor(seed, "home"), biome, 0);

    [Fact]
    public void AdvanceStepsInWholeStepsAndKeepsTheRest()
    {
        var sim = Fresh();
        // The first Advance only starts the sim, and later calls measure from it.
        sim.Advance(0);
        Assert.True(sim.Begun);
        // Steps are 600 s, so 1000 s gives one whole step ending at 600, and the remaining 400 s
        // carry over to the next call.
        sim.Advance(1000);
        Assert.Equal(600, sim.LastStep);
        sim.Advance(1200);
        Assert.Equal(1200, sim.LastStep);
        // The clock moving back only moves LastStep.
        var to = sim.To;
        // Going back to 300 after 1200 only resets LastStep; the target state To keeps its value.
        sim.Advance(300);
        Assert.Equal(300, sim.LastStep);
        Assert.Equal(to, sim.To);
    }

    [Fact]
    public void ALongGapSlidesPendingTimesInsteadOfReplaying()
    {
        var sim = Fresh();
        sim.Advance(0);
        double ends = sim.EndsAt, next = sim.NextAt;
        // The RNG state is kept so the test can show that the gap drew no numbers, meaning nothing
        // was replayed.
        ulong state = sim.Rng.State;
        // One step past the freeze gap shifts EndsAt and NextAt by the whole elapsed time.
        sim.Advance(WeatherSim.FreezeGapSec + 600);
        Assert.Equal(ends + WeatherSim.FreezeGapSec + 600, sim.EndsAt);
        Assert.Equal(next + WeatherSim.FreezeGapSec + 600, sim.NextAt);
        Assert.Equal(state, sim.Rng.State);
    }

    [Fact]
    public void AFadeTakesSixStepsAndTheArrivingStateDominatesFromHalfway()
    {
        var sim = Fresh();
        sim.Advance(0);
        // Set at 0, the fade runs 3600 s, which is six 600 s steps; 1800 s is three steps, so
        // Blend is 0.5.
        sim.Set(WeatherKind.Fog, 0);
        var from = sim.From;
        Assert.Equal(0, sim.Blend);
        Assert.Equal(from, sim.Dominant);
        sim.Advance(1800);
        Assert.Equal(0.5, sim.Blend, 9);
        Assert.Equal(sim.To, sim.Dominant);
        sim.Advance(3600);
        Assert.Equal(1, sim.Blend, 9);
    }

    [Fact]
    public void TheSameSeedGivesTheSameWeather()
    {
        var a = Fresh(7);
        var b = Fresh(7);
        // Hourly steps over twenty days, with both sims fed the same times.
        for (double t = 0; t <= 20 * 86400; t += 3600) { a.Advance(t); b.Advance(t); }
        Assert.Equal(a.Rng.State, b.Rng.State);
        Assert.Equal(a.AirC, b.AirC);
        Assert.Equal(a.To, b.To);
    }

    [Fact]
    public void NextWeightsFollowTheStateRules()
    {
        var w = WeatherStates.NextWeights(Biome.Forest, Season.Planting, WeatherKind.Rain, 12);
        Assert.Equal(0, w[(int)WeatherKind.Rain]);          // no state follows itself
        Assert.Equal(0, w[(int)WeatherKind.Fog]);           // fog only in the morning
        // The same rain-to-fog weight at hour 5 is above zero, unlike at hour 12.
        Assert.True(WeatherStates.NextWeights(Biome.Forest, Season.Planting, WeatherKind.Rain, 5)[(int)WeatherKind.Fog] > 0);
        Assert.Equal(0, WeatherStates.NextWeights(Biome.Forest, Season.Lean, WeatherKind.Snow, 12)[(int)WeatherKind.Rain]);
        var heavy = WeatherStates.NextWeights(Biome.Forest, Season.Planting, WeatherKind.HeavyRain, 12);
        // After heavy rain at noon in the forest at planting, Clear weighs 12 and Rain weighs 45.
        Assert.Equal(12, heavy[(int)WeatherKind.Clear], 9);
        Assert.Equal(45, heavy[(int)WeatherKind.Rain], 9);
        // The tilt leaves the shared table alone.
        WeatherStates.NextWeights(Biome.Forest, Season.Planting, WeatherKind.Clear, 12, 1);
        // Passing a tilt of 1 must not change the shared start table, whose first weight stays 30.
        Assert.Equal(30, WeatherStates.StartWeights(Biome.Forest, Season.Planting)[0]);
    }

    [Fact]
    public void RainAndSnowTurnByTheAir()
    {
        // The switch points differ by direction. Heavy rain turns to snow at 1 °C, rain stays rain
        // at 1.5 °C, snow stays snow at 2 °C and only turns to rain at 2.1 °C. Fog is never
        // switched.
        Assert.Equal(WeatherKind.Snow, WeatherStates.ByTemperature(WeatherKind.HeavyRain, 1));
        Assert.Equal(WeatherKind.Rain, WeatherStates.ByTemperature(WeatherKind.Rain, 1.5));
        Assert.Equal(WeatherKind.Snow, WeatherStates.ByTemperature(WeatherKind.Snow, 2));
        Assert.Equal(WeatherKind.Rain, WeatherStates.ByTemperature(WeatherKind.Snow, 2.1));
        Assert.Equal(WeatherKind.Fog, WeatherStates.ByTemperature(WeatherKind.Fog, -20));
    }

    [Fact]
    public void TheSchedulerPlansAfterDaySixAndNeverRepeatsTheLastEvent()
    {
        // 39 seeds, each with AshStorm as the last event, which the plan must not repeat.
        for (ulong seed = 1; seed < 40; seed++)
        {
            var ev = SevereScheduler.Default.Plan(new SevereContext
            {
                Biome = Biome.Forest, Now = 0, Last = SevereKind.AshStorm, Rng = new Rng(seed),
                Year = new ClimateYear(seed),
            });
            // An event never starts before day FirstDay, counted in seconds.
            Assert.True(ev.StartsAt >= SevereEvents.FirstDay * 86400);
            Assert.NotEqual(SevereKind.AshStorm, ev.Kind);
            if (ev.Kind != SevereKind.None)
            {
                var d = SevereEvents.Of(ev.Kind);
                var season = new ClimateYear(seed).SeasonAt(ev.StartsAt);
                Assert.True(SevereEvents.Eligible(Biome.Forest, season, ev.Kind));
                // The planned length in hours lies in the event's MinHours to MaxHours range.
                Assert.InRange((ev.EndsAt - ev.StartsAt) / 3600, d.MinHours, d.MaxHours);
            }
        }
    }

    [Fact]
    public void AWarnedEventIsToldStartedAndEnded()
    {
        var sim = Fresh();
        sim.Advance(0);
        // With the warning given at 0, a warning item is posted by the first step, and the event
        // is active 2 hours in.
        sim.WarnSevere(SevereKind.ColdSnap, 0, 2);
        sim.Advance(600);
        Assert.Equal(NewsKind.Warning, sim.News.Last().What);
        Assert.True(sim.SevereWarningHours > 0);
        sim.Advance(2 * 3600);
        Assert.Equal(SevereKind.ColdSnap, sim.Active);
        Assert.Equal(NewsKind.Started, sim.News.Last().What);
        // The snap pulls the air under what the climate gives.
        sim.Advance(5 * 3600);
        // Five hours into the snap, the air is more than 10 °C under the climate's base
        // temperature.
        Assert.True(sim.AirC < sim.BaseAirC - 10);
        sim.StopSevere(sim.LastStep);
        Assert.Equal(SevereKind.None, sim.Active);
        Assert.Equal(NewsKind.Ended, sim.News.Last().What);
        // Stopping gives the air back to the base temperature at once, not over a fade.
        Assert.Equal(sim.BaseAirC, sim.AirC);
    }

    [Fact]
    public void AThunderstormStrikesWhileItLasts()
    {
        var sim = Fresh();
        sim.Advance(0);
        sim.ForceSevere(SevereKind.Thunderstorm, 0);
        sim.Advance(3 * 3600);
        var strikes = sim.News.Where(n => n.What == NewsKind.Strike).ToList();
        Assert.NotEmpty(strikes);
        // Each strike carries a U value in the range 0 to 1.
        Assert.All(strikes, s => Assert.InRange(s.U, 0, 1));
        // Three hours of storm leave more than half the event's Precip as water.
        Assert.True(sim.Now().Water > 0.5 * SevereEvents.Of(SevereKind.Thunderstorm).Precip);
    }

    [Fact]
    public void SevereWeatherOffEndsTheEventAndPlansNothing()
    {
        var sim = Fresh();
        sim.Advance(0);
        sim.ForceSevere(SevereKind.HeatWave, 0);
        // The static switch is restored in finally, so later tests see severe weather on again.
        try
        {
            SevereSettings.Enabled = false;
            sim.Advance(600);
            Assert.Equal(SevereKind.None, sim.Active);
            Assert.False(sim.Planned);
        }
        finally { SevereSettings.Enabled = true; }
    }

    [Fact]
    public void SnowCollectsInTheColdAndMeltsInTheWarm()
    {
        // A grassland sim with seed 3, under a blizzard, collects more than 0.3 snow cover in 12
        // hours.
        var sim = Fresh(3, Biome.Grassland);
        sim.Advance(0);
        sim.ForceSevere(SevereKind.Blizzard, 0);
        sim.Advance(12 * 3600);
        Assert.True(sim.SnowCover > 0.3);
        double snow = sim.SnowCover;
        sim.StopSevere(sim.LastStep);
        // The heat wave starts where the blizzard stopped, and 12 more hours must melt some of the
        // snow.
        sim.ForceSevere(SevereKind.HeatWave, sim.LastStep);
        sim.Advance(sim.LastStep + 12 * 3600);
        Assert.True(sim.SnowCover < snow);
    }
}
