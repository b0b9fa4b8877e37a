using System.Globalization;
using System.Text.RegularExpressions;
using Ascent.Engine;
using Ascent.Entities;
using Godot;

namespace AshWeather.Tests;

// What the weather does to crops, power, rooms and devices, and how it looks and sounds, run
// through the example host as the game joins them.
public class WorldJobTests
{
    static double Number(string text, string pattern) =>
        double.Parse(Regex.Match(text, pattern).Groups[1].Value, CultureInfo.InvariantCulture);

    static IEnumerable<Node> Tree(Node n) => n.GetChildren().SelectMany(c => new[] { c }.Concat(Tree(c)));

    // What an entity's readout shows, as the info panel builds it.
    static string Readout(Entity e)
    {
        var panel = new Control();
        e.MakeInfoReadout(panel);
        Ascent.UI.WidgetMaker.Refresh(panel);
        return string.Join("\n", Tree(panel).OfType<Label>().Select(l => l.Text));
    }

    [Fact]
    public void AColdSnapKillsCropsButNotTheHardyOnes()
    {
        var potato = Play.Sow("Potato", 7, 13, 0.6f);
        var cotton = Play.Sow("Cotton", 8, 13, 0.6f);
        try
        {
            var snap = Play.Do("menu End the severe event", "menu Start now: cold snap", "run 9") + Readout(cotton);
            Assert.Matches(@"log: frost: \d+ crop\(s\) set back at -\d", snap);
            Assert.Matches(@"log: hard freeze killed \d+ crop\(s\)", snap);
            Assert.True(potato.IsDestroyed);
            Assert.False(cotton.IsDestroyed);
            Assert.Equal(0.6f, cotton.Growth, 3);
            Assert.Contains("hardy: frost doesn't set it back", snap);
        }
        finally { Play.Do("menu End the severe event"); potato.Destroy(); cotton.Destroy(); }
    }

    [Fact]
    public void AshHoldsAndAcidRotsCropsButNotTheAshHardy()
    {
        var potato = Play.Sow("Potato", 7, 12, 0.5f);
        var cotton = Play.Sow("Cotton", 8, 12, 0.5f);
        try
        {
            // Once the storm is past half strength, ash holds the potato's growth still.
            Play.Do("menu End the severe event", "menu Preview the next season", "menu Start now: ash storm", "run 1");
            float held = potato.Growth, grown = cotton.Growth;
            Play.Do("run 2");
            Assert.Contains("buried in ash", Readout(potato));
            Assert.DoesNotContain("buried in ash", Readout(cotton));
            Assert.Equal(held, potato.Growth);
            Assert.True(cotton.Growth > grown);
            // A plant on another map grows as it would, whatever the weather here.
            var away = (Plant)Dec.Database<EntityDec>.Get("Grass").MakeEntity();
            away.Spawn(new Ascent.Maps.Map(), Vector3.Zero);
            away.Growth = 0.5f;
            away.Growth = 0.505f;
            Assert.Equal(0.505f, away.Growth);
            Play.Do("menu End the severe event", "menu Start now: acid rain", "run 3");
            Assert.True(potato.Growth < 0.4f);
        }
        finally { Play.Do("menu End the severe event", "menu End the season preview"); potato.Destroy(); cotton.Destroy(); }
    }

    [Fact]
    public void SnowCutsSolarPowerUntilColonistsSweepItOff()
    {
        Human kai = null;
        try { Sweep(() => kai = Play.Spawn("Kai Sweep", 15, 10, drafted: false, "Construction")); }
        finally { kai?.Destroy(); }
    }

    static void Sweep(Action comeOut)
    {
        Play.Do("menu End the severe event", "menu Set weather: Overcast");
        Play.RunTo(9);
        double clear = Number(Play.Do("readout SolarPanel"), @"Output: (\d+) W");
        var snowed = Play.Do("trigger panelsnow 0.6", "readout SolarPanel");
        Assert.Contains("Snow: 60 % (to be cleared)", snowed);
        // 0.6 of snow takes half the output.
        Assert.InRange(Number(snowed, @"Output: (\d+) W"), 0.3 * clear, 0.75 * clear);
        // Kai comes out once the snow is down, so his first ask for work finds it.
        comeOut();
        var swept = Play.Do("run 3", "trigger panelsnow");
        Assert.Matches(@"log: snow clearing: Kai goes to clear SolarPanel@1[46],1,8", swept);
        Assert.Matches(@"log: snow clearing: Kai sweeps SolarPanel@1[46],1,8 \(clip AshWeather_SnowSweep", swept);
        var left = Regex.Matches(swept, @"SolarPanel@\d+,1,8 snow ([\d.]+)").Select(m => double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture));
        Assert.Contains(left, s => s < 0.4);
    }

    [Fact]
    public void RoomsTakeTheirTemperatureAndShowIt()
    {
        var rooms = Play.Do("menu End the severe event", "trigger air", "run 1", "trigger rooms");
        Assert.Matches(@"room at \(2, 1, 2\): -?[\d.]+ °C \(air -?[\d.]+\), 20 tiles, 18 walls, roofed 100 %, indoors", rooms);
        // Next door the roof is unfinished, and the other mod's smokehouse heats it.
        Assert.Matches(@"room at \(7, 1, 2\): .* NOT indoors \(roof unfinished\), heat sources \d \[.*Smokehouse\]", rooms);
        var labels = Tree(GameRoot.MainNode).OfType<Label3D>().Where(l => l.Name == "AshWeatherRoomTemp").Select(l => l.Text).ToList();
        Assert.Contains("unfinished", labels);
        Assert.Contains(labels, t => Regex.IsMatch(t, @"^-?\d+ °C$"));
    }

    [Fact]
    public void TheBrazierBurnsItsWoodAndIsRefuelledByHand()
    {
        var hal = Play.Spawn("Hal Haul", 8, 7, drafted: false, "Hauling");
        var wood = (Item)Dec.Database<EntityDec>.Get("Wood").MakeEntity();
        wood.StackCount = 10;
        wood.Spawn(hal.Map, hal.PositionWorld + new Vector3(0, 0, 1));
        // The others are drafted for the second round, so Hal hauls alone.
        var others = hal.Map.GetSpawnedEntities<Human>().Where(h => h != hal && !h.Combat.IsDrafted).ToList();
        try { Refuel(hal, others); }
        finally { others.ForEach(h => h.Combat.IsDrafted = false); hal.Destroy(); wood.Destroy(); }
    }

    static void Refuel(Human hal, List<Human> others)
    {
        var burnt = Play.Do("trigger fuelbraziers 10", "readout AshWeather_Brazier", "run 5", "readout AshWeather_Brazier");
        Assert.Contains("Wood: 9/10 logs", burnt);
        var flame = Tree(GameRoot.MainNode).OfType<MeshInstance3D>().First(n => n.Name == "Flame");
        Assert.True(flame.Visible);
        Assert.True(((StandardMaterial3D)flame.MaterialOverride).EmissionEnergyMultiplier > 0);
        Assert.True(flame.GetNodeOrNull<AudioStreamPlayer3D>("Hum").Playing);
        Play.Do("trigger fuelbraziers 0", "readout AshWeather_Brazier");
        string seen = "";
        for (int i = 0; i < 200 && !seen.Contains("clip AshWeather_Brazier_Refuel, holding AshWeather_ToolLog"); i++)
            seen = Play.Do("run 0.05", "colonists");
        Assert.Contains("clip AshWeather_Brazier_Refuel, holding AshWeather_ToolLog", seen);
        Assert.Matches(@"log: brazier: \w+ loaded \d+ logs into the brazier at 3,1,4", seen + Play.Do("run 1"));
        // Filled while the wood is on its way, the brazier takes none and the stack stays in hand;
        // once out of hand it is missed, and fetched again it goes in by hand once more.
        others.ForEach(h => h.Combat.IsDrafted = true);
        seen = Play.Do("trigger fuelbraziers 0");
        for (int i = 0; i < 200 && !seen.Contains("Hal fetches"); i++) seen = Play.Do("run 0.05");
        Play.Do("trigger fuelbraziers 9.4");
        for (int i = 0; i < 200 && hal.ActiveTask is not Ascent.AI.TaskDropInventoryItem; i++) Play.Do("run 0.05");
        Play.Do("run 1");
        var rest = hal.Inventory.StoredItems.Single();
        Item dropped = null;
        Assert.True(hal.Inventory.TryDropItem(rest, rest.StackCount, ref dropped, true, true));
        Assert.True(new Ascent.AI.FailOnMissingInventoryItem(hal, rest).Evaluate());
        seen = Play.Do("trigger fuelbraziers 0");
        for (int i = 0; i < 200 && !rest.IsDestroyed; i++) seen += Play.Do("run 0.05");
        Assert.Matches(@"log: brazier: Hal loaded \d+ logs into the brazier at 3,1,4", seen + Play.Do("trigger fuelbraziers 10"));
    }

    [Fact]
    public void TheCoolersFanTurnsOnPowerAndItsThermostatStopsAtItsEnds()
    {
        Play.Do("menu End the severe event", "trigger panelsnow 0", "trigger set Clear now");
        Play.RunTo(12);
        var fan = Tree(GameRoot.MainNode).OfType<MeshInstance3D>().First(n => n.Name == "Fan");
        float before = fan.Rotation.Y;
        // The piece holds a change of power for two seconds of real time before it shows it.
        Play.Do("run 0.01");
        System.Threading.Thread.Sleep(2100);
        Play.Do("run 0.1");
        Assert.NotEqual(before, fan.Rotation.Y);
        Assert.True(fan.GetNodeOrNull<AudioStreamPlayer3D>("Hum").Playing);
        var readout = Play.Do("readout AshWeather_ElectricCooler", "press − 1 °C", "press − 1 °C", "press − 1 °C",
            "press − 1 °C", "press − 1 °C", "press − 1 °C", "press − 1 °C", "press − 1 °C", "press − 1 °C", "press − 1 °C", "press − 1 °C");
        Assert.Contains("Thermostat: cools to 10 °C", readout);
        Assert.Contains("[− 1 °C] (disabled)", readout);
    }

    [Fact]
    public void RainShowsAndSoundsAndTheMenuTakesItBack()
    {
        try
        {
            var rain = Play.Do("menu End the severe event", "menu Preview the next season", "trigger set HeavyRain now", "run 0.5", "trigger look");
            Assert.Contains("wind on ground on", rain);
            Assert.True(Number(rain, @"look now: .* rain ([\d.]+)") > 0.3);
            Assert.True(Number(rain, @"emitters (\d+)") >= 1);
            Assert.True(Number(rain, @"sound rain ([\d.]+)") > 0.3);
            Assert.True((float)RenderingServer.GlobalShaderParameterGet("renrimex_wetness") > 0);
            // The light patch tints the sun after the game has lit it, and fog goes on the environment.
            Assert.True(Tree(GameRoot.MainNode).OfType<DirectionalLight3D>().First(l => l.Name == "Sun").LightColor.R < 1);
            Assert.True(Tree(GameRoot.MainNode).OfType<WorldEnvironment>().First().Environment.FogEnabled);
            // Under the menu the player's own light comes back and the weather falls silent.
            var menu = Play.Do("save rainy", "load rainy");
            Assert.Matches(@"log: menu: no map, \d+ weather sound\(s\) stopped, light grid handed back \(1\.00\)", menu);
        }
        finally { Play.Do("menu End the season preview"); }
    }
}
