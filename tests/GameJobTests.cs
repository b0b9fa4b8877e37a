/*
 * Drives the whole mod through the shared loader session, and through separate host processes for
 * the start routes. It covers start-up routing, weather blending, severe-event warnings, the HUD,
 * saving and loading, the capability other mods read, settings, dev commands and tutorials. Each
 * Play.Do call returns only what its own commands printed. State carries over between tests, so
 * most tests first set the weather or end the event they depend on.
 */
using System.Text.RegularExpressions;
using RenriMex.NativeKit;

namespace AshWeather.Tests;

// The jobs the mod does from the start, run through the example host as the game joins them.
public class GameJobTests
{
    /// <summary>
    /// The weather surface printed as Name=value pairs, which several tests read.
    /// </summary>
    static string Surface() => Play.Do("trigger surface");

    [Fact]
    public void OneStartWinsAndWithoutTheLoaderTheModStaysOff()
    {
        Play.Do("alerts");
        // A second start in the same process, by the native route, while the loader route already
        // runs; the alert must say it stands down.
        WeatherMod.ApplyAll("native route");
        Assert.Contains("already started through the loader route; the copy loaded through the native route stands down.",
            Play.Do("alerts"));
        // In a fresh process with no loader start before it, the native route does start the mod.
        var native = Play.Host("native");
        Assert.Contains("Weather started through the native route", native);
        // With no route, the mod shows the loader-required dialog, does not start and puts no
        // forecast chip on the HUD.
        var none = Play.Host("none", "hud");
        Assert.Contains("dialog: RenriMex Mod Loader required: Weather & Climate needs the RenriMex Mod Loader", none);
        Assert.DoesNotContain("Weather started", none);
        Assert.Contains("no forecast chip", none);
    }

    [Fact]
    public void TheWeatherFadesIntoAChosenStateWithItsForecast()
    {
        Play.Do("menu End the severe event", "menu Set weather: Fog");
        // Setting the weather starts a blend from 0. The character class accepts either decimal
        // separator the host's culture may print.
        Assert.Matches("Blend=0[,.]", Surface());
        // An hour later the blend reaches 1 and Fog is the current state.
        var after = Play.Do("run 1") + Surface();
        Assert.Contains("State=Fog,", after);
        Assert.Contains("Blend=1,", after);
        Assert.Matches("Upcoming=[A-Za-z]+,", after);
        Assert.Matches(@"AirC=-?\d", after);
    }

    [Fact]
    public void ASevereEventIsWarnedStartedShownAndEnded()
    {
        Play.Do("menu End the severe event");
        // The warning is 12 hours ahead, and running 13 passes its start, so one output holds both
        // the warning and the start.
        var warned = Play.Do("menu Warn of: thunderstorm (in 12 h)", "run 13", "alerts");
        Assert.Contains("event: SevereWarning Map=home, Event=Thunderstorm", warned);
        Assert.Contains("toast: Thunderstorm! Heavy rain and lightning.", warned);
        Assert.Contains("event: SevereStarted Map=home, Event=Thunderstorm", warned);
        Assert.Contains("alerts: Thunderstorm", warned);
        // Ending the event shows after the next hour as a toast, an ended event and an empty alert
        // list.
        var ended = Play.Do("menu End the severe event", "run 1", "alerts");
        Assert.Contains("toast: The thunderstorm has passed.", ended);
        Assert.Contains("event: SevereEnded Map=home, Event=Thunderstorm", ended);
        Assert.Contains("no alerts", ended);
    }

    [Fact]
    public void TheHudShowsTheChipItsTooltipAndTheCalendar()
    {
        var hud = Play.Do("menu End the severe event", "menu Set weather: Windy", "run 1", "hud");
        Assert.Matches(@"chip: -?\d+ °C · Windy", hud);
        // The tooltip shows the season, the day out of 30, the air and the current weather.
        Assert.Matches(@"tooltip: \w[\w ]*, day \d+ of 30 \| Air -?\d+ °C \| Now: Windy", hud);
        Assert.Matches(@"calendar: \w[\w ]* \d+ · Year 1 \(icon res://renrimex.weather/Icons/Season\w+.png\)", hud);
        Assert.Matches(@"season bar: \d+ ?%, [\w ]+ in \d+ days?", hud);
    }

    // The thermostat's setting as the readout last showed it.
    static string Target(string readout) => Regex.Matches(readout, @"heats to (\d+) °C").Last().Groups[1].Value;

    [Fact]
    public void SavingKeepsTheWeatherTheBraziersWoodAndTheThermostats()
    {
        // The brazier is filled to 10 and then set to 6, the amount the save must keep.
        Play.Do("trigger fuelbraziers 10", "readout AshWeather_Brazier", "trigger fuelbraziers 6");
        // One step down on the thermostat, read back as the value the load must restore.
        string set = Target(Play.Do("readout AshWeather_ElectricHeater", "press − 1 °C"));
        var saved = Play.Do("save slot1");
        // Everything changed after saving, namely the wood, the thermostat, the weather and two
        // hours of time, must be undone by loading.
        Play.Do("trigger fuelbraziers 9", "readout AshWeather_ElectricHeater", "press + 1 °C", "menu Set weather: Ashfall", "run 2");
        var loaded = Play.Do("load slot1", "readout AshWeather_Brazier", "readout AshWeather_ElectricHeater");
        Assert.Contains("log: loaded ", loaded);
        Assert.Contains("Wood: 6/10 logs", loaded);
        Assert.Equal(set, Target(loaded));
        // A slot never saved loads nothing and leaves the thermostat as it is.
        Assert.Equal(set, Target(Play.Do("load nosuch", "readout AshWeather_ElectricHeater")));
        // The weather goes on from the saved state: the same states and random streams.
        string Weather(string text, string why) =>
            Regex.Match(text, $@"report \({why}\) home: (\S+ -> \S+) .* (rng \d+/\d+)").Result("$1 $2");
        // The states ("from -> to") and rng counters in the report written at save time must match
        // the report written after loading. This shows the weather resumes its random streams
        // instead of starting new ones.
        Assert.Equal(Weather(saved, "saving"), Weather(loaded, "loaded"));
    }

    [Fact]
    public void OtherModsReadTheWeatherAndTheEventsItEmits()
    {
        Play.Do("run 1");
        // Reads the capability by owner, name and version through the loader's shared registry, as
        // another mod would.
        Assert.True(Shared.TryRead(WeatherMod.CapabilityOwner, WeatherMod.CapabilityName, WeatherMod.CapabilityVersion, out var report));
        // The temperature reader takes a world position and may return null.
        var tempAt = Assert.IsType<Func<double, double, double, double?>>(report["TempAtC"]);
        // On an open tile the reader gives the map's air.
        Assert.Equal((double)report["AirC"], tempAt(15.5, 1, 10.5));
        // Inside the finished room the room's own temperature is read.
        Assert.NotEqual((double)report["AirC"], tempAt(4.5, 1, 3.5));
        // A strike where the camera looks, on open ground away from everyone.
        Ascent.Maps.CameraManager.Target.Position = new Godot.Vector3(18.5f, 1, 2.5f);
        // The target is empty ground, so HitPawn is False, but the event still reports the
        // position.
        Assert.Contains("event: LightningStrike X=18.5, Y=1, Z=2.5, HitPawn=False", Play.Do("trigger strike cam"));
    }

    [Fact]
    public void SettingsApplyToTheMod()
    {
        try
        {
            Assert.Matches(@"chip: -?\d+ °F", Play.Do("setting fahrenheit on", "hud"));
            Play.Do("menu Start now: heat wave", "run 1");
            // Turning severe events off ends the running heat wave at once, with its ended event,
            // and leaves no alerts.
            var off = Play.Do("setting severe off", "run 1", "alerts");
            Assert.Contains("event: SevereEnded Map=home, Event=HeatWave", off);
            Assert.Contains("no alerts", off);
        }
        finally { Play.Do("setting fahrenheit off", "setting severe on"); }
    }

    [Fact]
    public void DevCommandsRunFromTheMenuAndTheTriggerFile()
    {
        Assert.Contains("log: dev: weather set to Windy", Play.Do("menu Set weather: Windy"));
        Assert.Contains("log: dev: blended in at once", Play.Do("trigger set Fog now"));
        Assert.Contains("log: report (trigger) home: Fog", Play.Do("trigger report"));
        // An unknown trigger is logged rather than throwing.
        Assert.Contains("log: dev trigger: unknown 'bogus'", Play.Do("trigger bogus"));
    }

    [Fact]
    public void ATutorialIsShownOnce()
    {
        var seen = Play.Do("hud", "hud", "run 1", "hud");
        // The calendar tutorial may show once or not at all over repeated HUD views, but not
        // twice.
        Assert.True(Regex.Matches(seen, "tutorial: The calendar").Count <= 1);
        // The calendar tutorial appears exactly once among the unlocked tutorials.
        Assert.Single(Ascent.UI.TutorialManager.UnlockedTutorials, t => t.DecName == "AshWeather_Calendar");
    }
}
