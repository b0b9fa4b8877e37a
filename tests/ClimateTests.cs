/*
 * Pins the climate curves: the midday mean by biome and season, the daily swing of the air, the
 * cold runs of a year, a seeded ClimateYear's anomalies and clock, and how severe events move the
 * air and sky. Every call is static or on a fresh ClimateYear. The exception is
 * SevereSettings.Severity, a shared static that the severity test puts back to 1.
 */
using AshWeather;

namespace AshWeather.Tests;

public class ClimateTests
{
    [Fact]
    public void TheMiddayMeanMeetsAtEachSeasonEdge()
    {
        // Day 30 starts The long green in the forest: the midpoint of 12 and 23 from both sides.
        Assert.Equal(17.5, Climate.MiddayMean(Biome.Forest, 30 * 86400.0), 9);
        // A millisecond before the edge gives the same 17.5, so the mean joins smoothly instead of
        // stepping.
        Assert.Equal(17.5, Climate.MiddayMean(Biome.Forest, 30 * 86400.0 - 1e-3), 3);
        Assert.Equal(12, Climate.MiddayMean(Biome.Forest, 15 * 86400.0), 9);
        // The year wraps: day 0 sits between The lean and Planting.
        Assert.Equal(4, Climate.MiddayMean(Biome.Forest, 0), 9);
    }

    [Fact]
    public void TheAirPeaksAtTwoAndCloudHalvesTheSwing()
    {
        double day = 15 * 86400.0;
        // Day 15 peaks at 14:00 at the midday mean of 12 and bottoms at 4 at 05:00, a swing of 4
        // either side of 8. Full cloud halves that to 2, for a peak of 10.
        Assert.Equal(12, Climate.Air(Biome.Forest, 0, day + 14 * 3600, 0, 0), 9);
        Assert.Equal(4, Climate.Air(Biome.Forest, 0, day + 5 * 3600, 0, 0), 9);
        Assert.Equal(10, Climate.Air(Biome.Forest, 0, day + 14 * 3600, 1, 0), 9);
        // The two offsets, -3 and -2, add straight onto the peak of 12.
        Assert.Equal(7, Climate.Air(Biome.Forest, -3, day + 14 * 3600, 0, -2), 9);
    }

    [Fact]
    public void ColdRunsAreMergedAcrossTheYearsEnd()
    {
        var runs = Climate.ColdRuns(Biome.Forest, 0, 0);
        Assert.Single(runs);
        Assert.True(runs[0].Start > runs[0].End);   // it wraps past day 119
        // With the third argument at 100, the whole year from day 0 to 119 is one run.
        Assert.Equal(new[] { (0, 119) }, Climate.ColdRuns(Biome.Forest, 0, 100));
        Assert.Empty(Climate.ColdRuns(Biome.Desert, 0, -40));
    }

    [Fact]
    public void AClimateYearIsSmoothAcrossItsSeasonEdges()
    {
        var y = new ClimateYear(ClimateYear.SeedFor(11));
        double edge = 30 * 86400.0;
        var a = y.At(edge - 1);
        var b = y.At(edge + 1);
        Assert.Equal(a.AnomalyC, b.AnomalyC, 3);
        Assert.Equal(a.Storm, b.Storm, 3);
        // The climate's clock runs forward and stays within the lead of the calendar.
        Assert.True(y.ClimateSec(edge + 60) > y.ClimateSec(edge));
        // The climate clock may lead or trail the calendar by up to four days.
        Assert.InRange(y.ClimateSec(edge) - edge, -4 * 86400.0, 4 * 86400.0);
        for (double t = 0; t < 240 * 86400.0; t += 86400)
        {
            var c = y.At(t);
            Assert.InRange(c.AnomalyC, -3, 3);
            Assert.InRange(c.Storm, Math.Exp(-0.5), Math.Exp(0.5));
            // Only a positive anomaly lowers the spell ceiling; a negative one leaves the full
            // DriftLimit.
            Assert.Equal(Climate.DriftLimit - Math.Max(0, c.AnomalyC), y.SpellCeiling(t), 9);
        }
    }

    [Fact]
    public void SevereEventsShiftAndCapTheAirBySeverity()
    {
        Assert.Equal(-2.5, SevereEvents.Air(5, SevereKind.ColdSnap, 0.5), 9);
        Assert.Equal(-12, SevereEvents.Air(5, SevereKind.Blizzard, 1), 9);
        Assert.Equal(5, SevereEvents.Air(5, SevereKind.None, 1));
        try
        {
            // A static shared by every test, so the finally resets it to 1.
            SevereSettings.Severity = 2;
            Assert.Equal(-16, SevereEvents.Air(5, SevereKind.ColdSnap, 1), 9);
            SevereSettings.Severity = 9;   // clamped to Harsh
            Assert.Equal(-16, SevereEvents.Air(5, SevereKind.ColdSnap, 1), 9);
        }
        finally { SevereSettings.Severity = 1; }
        // A temperature event leaves the sky alone.
        var c = new Conditions { Cloud = 0.2 };
        Assert.Equal(c, SevereEvents.Sky(c, SevereKind.HeatWave, 1));
        Assert.Equal(1, SevereEvents.Sky(c, SevereKind.DustStorm, 1).Dust);
    }
}
