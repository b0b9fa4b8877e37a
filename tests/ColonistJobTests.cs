/*
 * Each test spawns its own colonists on the home map of the one shared session. It drives the
 * weather with trigger, menu and setting commands, runs game hours, and reads the printed log,
 * toasts and health. The session and its weather live on across tests, so every finally destroys
 * the colonists and ends whatever event, forced air or setting the test began; anything left over
 * would change what later tests see.
 */
using System.Text.RegularExpressions;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Godot;

namespace AshWeather.Tests;

// What the weather does to colonists, run through the example host as the game joins it.
public class ColonistJobTests
{
    [Fact]
    public void LightningStrikesAColonistInTheOpen()
    {
        // Drafted, so she stays on her open tile for the strike.
        var lea = Play.Spawn("Lea Volt", 16, 13, drafted: true);
        try
        {
            // The "strike cam" command aims at the camera target, so moving the target onto Lea
            // brings the bolt down on her.
            CameraManager.Target.Position = lea.PositionWorld;
            var struck = Play.Do("trigger strike cam");
            // The strike's draws are all 0, and a roll of 0 kills.
            Assert.Contains("log: lightning: open ground at (16.5, 1, 13.5), Lea Volt killed (roll 0.00)", struck);
            Assert.Contains("HitPawn=True", struck);
            Assert.True(lea.Health.IsDead);
            // The bolt and its flash remain as children of the main node, one named AshWeatherBolt
            // and one an OmniLight3D.
            Assert.Contains(GameRoot.MainNode.GetChildren(), n => n.Name == "AshWeatherBolt");
            Assert.Contains(GameRoot.MainNode.GetChildren(), n => n is OmniLight3D);
        }
        finally { lea.Destroy(); }
    }

    [Fact]
    public void AColdColonistLeftOutFreezesThroughEveryStage()
    {
        var dee = Play.Spawn("Dee Frost", 17, 6, drafted: true);
        try
        {
            // Air forced to -40 °C for 14 game hours takes Dee through all four stage logs, then
            // collapse, frostbite and death.
            var night = Play.Do("trigger air -40", "run 14", "health Dee");
            foreach (var stage in new[] { "mild", "minor", "serious", "extreme" })
                Assert.Contains($"log: hypothermia: Dee Frost {stage}", night);
            // Checked in the whole log file, so it passes even if the tutorial appeared earlier in
            // the run.
            Assert.Contains("tutorial: showed AshWeather_Exposure", Play.Log);
            Assert.Contains("toast: Dee is dangerously cold.", night);
            Assert.Contains("toast: Dee has collapsed from the cold.", night);
            // The frostbite wound lands on one hand or foot and takes 2.
            Assert.Matches(@"log: frostbite: Dee Frost (Left|Right)(Hand|Foot) -2", night);
            Assert.Contains("toast: Dee froze to death.", night);
            Assert.Contains("Dee Frost: pain", night);
            Assert.Contains("Bruise (Hypothermia)", night);
            Assert.Contains("Bruise (Frostbite)", night);
        }
        finally { Play.Do("trigger air"); dee.Destroy(); }
    }

    [Fact]
    public void AcidRainBurnsThoseOutside()
    {
        var ivo = Play.Spawn("Ivo Rain", 17, 7, drafted: true);
        try
        {
            // The menu starts acid rain at once; three hours outside give at least one burn of 1
            // on some part.
            var burnt = Play.Do("menu Start now: acid rain", "run 3");
            Assert.Matches(@"log: burn: Ivo Rain \w+ -1", burnt);
            Assert.Matches(@"toast: Burn: .*Ivo \(", burnt);
        }
        finally { Play.Do("menu End the severe event"); ivo.Destroy(); }
    }

    [Fact]
    public void TheColdShowsInMoods()
    {
        var moe = Play.Spawn("Moe Cold", 17, 9, drafted: true);
        try
        {
            // Keeps only Moe's line of the colonist listing; Single fails if he appears twice or
            // not at all.
            var line = Play.Do("trigger air -10", "run 2", "colonists").Split('\n').Single(l => l.StartsWith("  Moe Cold at"));
            Assert.Contains("moods [freezing", line);
        }
        finally { Play.Do("trigger air"); moe.Destroy(); }
    }

    [Fact]
    public void SnowSlowsWalkingRainSpoilsSleepOutdoorsAndFogShortensSight()
    {
        var wes = Play.Spawn("Wes Walk", 17, 11, drafted: true);
        var sal = Play.Spawn("Sal Sleep", 12, 10, drafted: false);
        try
        {
            var walk = Play.Do("menu Start now: blizzard", "run 6", "trigger moods");
            // The walk factor follows "walk ×" in the moods line. It is parsed with the invariant
            // culture because it is printed with a dot.
            var slowed = double.Parse(Regex.Match(walk, @"Wes Walk: moods \[.*?\] · walk ×([\d.]+)").Groups[1].Value,
                System.Globalization.CultureInfo.InvariantCulture);
            // The blizzard must slow him, and the test accepts a factor from 0.4 to 0.95.
            Assert.InRange(slowed, 0.4, 0.95);
            // Ends the blizzard and sets heavy rain at once, inside a season preview that the
            // finally ends again.
            Play.Do("menu End the severe event", "menu Preview the next season", "trigger set HeavyRain now", "run 1");
            var spot = sal.Map.GetSpawnedEntities<Entity>().First(e => e.Dec?.DecName == "SleepingSpot");
            sal.PositionWorld = spot.PositionWorld;
            // Emptying the sleep need first gives a known starting point, so the hour's gain can
            // be read off the value.
            sal.Needs.AddValue(Ascent.Entities.NeedDecOf.Sleep, -1);
            // Sal is placed on the open spot and given the sleep task directly, not left to choose
            // it.
            sal.ActiveTask = new TaskSleep(sal, spot);
            Play.Do("run 1");
            // A dry hour in bed nets 0.075 of sleep (0.096 less the hour's tiredness); heavy rain on
            // an open spot halves the rest, for about 0.027.
            Assert.InRange(sal.Needs.GetValue(Ascent.Entities.NeedDecOf.Sleep), 0.015, 0.04);
            var fog = Play.Do("trigger set Fog now", "trigger sight");
            // Fog cuts sight to 0.45 of normal.
            Assert.Contains("sight ×0.45", fog);
        }
        finally { Play.Do("menu End the severe event", "menu End the season preview"); wes.Destroy(); sal.Destroy(); }
    }

    [Fact]
    public void InAStormColonistsShelterAndLeaveOutdoorWork()
    {
        var oli = Play.Spawn("Oli Out", 16, 10, drafted: false, "Felling");
        try
        {
            // stopOutdoorWork must be on for Oli to drop TaskChop; the finally turns it off again
            // for later tests.
            var storm = Play.Do("setting stopOutdoorWork on", "menu Start now: blizzard", "run 1", "trigger chop 3", "run 3");
            // Oli starts at (16, 1, 10) outdoors. The indoor tile he walks to can vary, so only
            // its shape is matched.
            Assert.Matches(@"log: shelter: Oli heads indoors from \(16, 1, 10\) to \(\d+, 1, \d+\) \(blizzard\)", storm);
            Assert.Contains("log: outdoor work: Oli leaves TaskChop for free time", storm);
        }
        finally { Play.Do("setting stopOutdoorWork off", "menu End the severe event"); oli.Destroy(); }
    }

    [Fact]
    public void TheColdSeekWarmthAndStormStrainGoesToMentalStates()
    {
        var pia = Play.Spawn("Pia Chill", 16, 12, drafted: false, "Felling");
        var rex = Play.Spawn("Rex Storm", 17, 12, drafted: true);
        try
        {
            // Forced -30 °C on top of the blizzard sends undrafted Pia looking for warmth, while
            // drafted Rex stays out and builds up storm strain.
            var cold = Play.Do("menu Start now: blizzard", "trigger air -30", "run 2");
            Assert.Matches(@"log: warmth: Pia is too cold \(felt -?[\d.]+ °C, [\d.]+, \w+\): looks for somewhere warm", cold);
            Assert.Matches(@"log: strain: Rex \+0\.\d+ \(this storm [\d.]+\), break meter [\d.]+", cold);
        }
        finally { Play.Do("trigger air", "menu End the severe event"); pia.Destroy(); rex.Destroy(); }
    }
}
