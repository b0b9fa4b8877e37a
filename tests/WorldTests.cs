/*
 * Tests saving and loading the weather world. A save must load back to the same text and the same
 * future weather, old or broken lines must keep whatever parses, and Get and Prune must reuse and
 * drop maps by id.
 */
using AshWeather;

namespace AshWeather.Tests;

public class WorldTests
{
    [Fact]
    public void SaveAndLoadGiveTheSameWorld()
    {
        var w = new WeatherWorld();
        var sim = w.Get("home", 99, Biome.Arid, -1);
        sim.Advance(0);
        sim.WarnSevere(SevereKind.DustStorm, 0, 20);
        sim.Advance(10 * 86400);
        var m = w.MetersFor("Ada Stone");
        m.Cold = 0.25; m.Hypothermia = 0.4; m.StormStrain = 0.1;
        // A pawn whose meters are all zero is left out of the save.
        w.MetersFor("Idle");   // all zero: left out
        w.PanelsOf("home")[WeatherWorld.PanelId("Solar", 1, 0, 2)] = 0.5;
        string text = w.Save();

        var back = new WeatherWorld();
        // Three entries load: the map, Ada's meters and the one panel.
        Assert.Equal(3, back.Load(text));
        Assert.Equal(text, back.Save());
        var b = back.Maps["home"];
        Assert.Equal(sim.Year.Seed, b.Year.Seed);
        // The loaded sim goes on exactly as the saved one.
        sim.Advance(12 * 86400);
        b.Advance(12 * 86400);
        Assert.Equal(sim.Report()["State"], b.Report()["State"]);
        Assert.Equal(sim.AirC, b.AirC);
        Assert.False(back.Pawns.ContainsKey("Idle"));
    }

    [Fact]
    public void OldAndBrokenLinesLoadWhatTheyCan()
    {
        var w = new WeatherWorld();
        // The map line "bad" differs from "home" only by 99 in one field, the pawn line for Cy has
        // x where a number goes, and "junk" has no known form.
        string text = "v1\n" +
            "map home 5 1 600 0 1 1 4000 0.5 10 0 0 0 1 0\n" +
            "map bad 5 1 600 0 99 1 4000 0.5 10 0 0 0 1 0\n" +
            "pawn Bo 0.5 0 0 0\n" +
            "pawn Cy x 0 0 0\n" +
            "panel home p 2\n" +
            "junk\n";
        // Only home, Bo and the panel load; the bad map, Cy and junk are skipped without stopping
        // the load.
        Assert.Equal(3, w.Load(text));
        // The climate seed and the severe-event RNG are both derived from the map seed 5.
        Assert.Equal(ClimateYear.SeedFor(5), w.Maps["home"].Year.Seed);
        Assert.Equal(new Rng(WeatherSim.SevereSeed(5)).State, w.Maps["home"].SevereRng.State);
        Assert.False(w.Maps.ContainsKey("bad"));
        Assert.Equal(0.5, w.Pawns["Bo"].Cold);
        Assert.Equal(1, w.Panels["home"]["p"]);
        // Loading null gives 0 entries and leaves no maps.
        Assert.Equal(0, w.Load(null));
        Assert.Empty(w.Maps);
    }

    [Fact]
    public void AnExistingMapKeepsItsStateAndPruneDropsGoneMaps()
    {
        var w = new WeatherWorld();
        var a = w.Get("home", 1, Biome.Forest, 0);
        a.Advance(0);
        // A second Get for the same id returns the same sim and updates its biome.
        Assert.Same(a, w.Get("home", 2, Biome.Desert, -3));
        Assert.Equal(Biome.Desert, a.Biome);
        w.Get("exp:9", 9, Biome.Forest, 0);
        w.PanelsOf("exp:9");
        // Prune keeps only the listed ids, so exp:9 goes along with its panel table.
        w.Prune(new List<string> { "home" });
        Assert.Equal(new[] { "home" }, w.Maps.Keys);
        Assert.Empty(w.Panels);
    }
}
