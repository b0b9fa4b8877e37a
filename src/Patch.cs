using System;
using System.Linq;
using RenriMex.NativeKit;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;

namespace AshWeather;

/// <summary>Toggles the player can flip.</summary>
internal static class Tunables
{
    public static bool Effects = true;
    public static bool Sight = true;
    public static bool Moods = true;
    public static bool Crops = true;
    public static bool CropsDie = true;
    public static bool Solar = true;
    public static bool Walk = true;
    public static bool Injuries = true;
    public static bool LightningPeople = true;
    public static bool Fahrenheit = false;   // °C is the default
    public static bool RoomLabels = true;
    public static bool Visuals = true;
    public static bool Sounds = true;
    public static bool Shelter = true;
    public static bool Strain = true;
    public static bool StopOutdoorWork = false;  // opt-in
    public static bool SnowClearing = true;
    public static int Particles = 2;       // 0 off, 1 few, 2 full
    public static double SoundVolume = 0.7;  // 0–1
}

/// <summary>Carries the weather into moods, walking, rest, crops and solar output.</summary>
internal static class EffectsDriver
{
    /// <summary>The other mod's owner+name on the shared blackboard. We only read it.</summary>
    internal const string HardinessOwner = "renrimex.farming";
    internal const string HardinessName = "crop-hardiness";
    internal const int HardinessVersion = 1;

    /// <summary>True once the frost toast has been shown this spell — one toast, not one per tick.</summary>
    private static bool _frostTold;
    private static bool _fruitTold;

    /// <summary>
    /// Effects need both the player's toggle and a started mod. Every patch checks this.
    /// </summary>
    public static bool On => Tunables.Effects && WeatherMod.Started;
    public static void Clear()
    {
        // Resets every per-map cache and sets the read-side factors back to 1, so the patches
        // change nothing until the next step.
        _moods = new(); _walk = new(); _rest = new(); _growth = new(); _note = new(); _frost.Clear(); _hard.Clear();
        _frostTold = _fruitTold = false;
        _nextMoods = null; _nextWalk = null; _nextRest = null;
        ActiveMap = null;
        Sight = WildFactor = SolarFactor = 1f;
        SevereDriver.Clear();
        ShelterSeek.Clear();
        OutdoorWork.Clear();
        Rooms.Clear();
        Warmth.Clear();
        SnowClearing.Clear();
    }

    public static bool TryMood(Human h, out MoodStatus s) => _moods.TryGetValue(h, out s);

    /// <summary>(crops frosted, of those the ones frosted an hour or more) — for a diagnostic read.</summary>
    public static (int, int) FrostStats() => (_frost.Count, _frost.Values.Count(v => v >= 1));

    /// <summary>How fast this pawn walks, as a fraction. 1 unless snow or wet ground has slowed them.</summary>
    public static float WalkOf(Human h) => _walk.TryGetValue(h, out var f) ? f : 1f;

    /// <summary>A pawn's rest fraction, or 1 if none is recorded.</summary>
    public static float RestOf(Agent a) => a is Human h && _rest.TryGetValue(h, out var f) ? f : 1f;

    /// <summary>A plant's growth fraction (1 = unaffected). Plants that are not sown crops grow at the wild rate
    /// on the weather's map, and unaffected elsewhere.</summary>
    public static float GrowthOf(Entity e) => e is Plant p && _growth.TryGetValue(p, out var f) ? f : e?.Map == ActiveMap ? WildFactor : 1f;

    /// <summary>
    /// A crop visited in the last pass has its own note. Other plants on the weather's map get the
    /// wild note, and plants elsewhere get none.
    /// </summary>
    public static string? NoteOf(Plant p)
    {
        if (_note.TryGetValue(p, out var n)) return n;
        return ActiveMap != null && p?.Map == ActiveMap ? $"Weather: growth ×{WildFactor:0.00} ({_airC:0} °C)" : null;
    }

    /// <summary>
    /// Sown means a crop dec on a tile inside a grow zone. Wild plants and crops outside zones
    /// return false.
    /// </summary>
    public static bool IsSown(Map map, Plant p, out Godot.Vector3I tile)
    {
        tile = default;
        if (p?.PlantDec == null || !p.PlantDec.IsCrop) return false;          // only what is eaten
        if (!Shelter.TryTileOf(map, p.PositionWorld, out tile)) return false;
        var t = map.GetTileAt(tile);
        return t?.Zones != null && System.Linq.Enumerable.Any(t.Zones, z => z is Ascent.Maps.GrowZone);
    }

    // ---------------- frost news ----------------

    /// <summary>Tells the player once when frost starts setting back crops or spoiling fruit; once it lifts,
    /// the next spell is told again.</summary>
    private static void FrostNews(WeatherSim sim, int outdoors, int setBack, int fruitLost)
    {
        if (!On || !Tunables.Crops || !Tunables.CropsDie) return;
        if (setBack + fruitLost == 0) { _frostTold = _fruitTold = false; return; }   // it lifted: warn again next time
        if (!_frostTold && setBack > 0)
        {
            _frostTold = true;
            Toast.Show(setBack == 1 ? "Frost is setting back a crop." : $"Frost is setting back {setBack} crops.");
            WeatherMod.Log($"frost: {setBack} crop(s) set back at {sim.AirC:0.0} °C");
            Tutorials.Show(Tutorials.Frost);
        }
        if (!_fruitTold && fruitLost > 0)
        {
            _fruitTold = true;
            Toast.Show(fruitLost == 1 ? "Frost spoiled the fruit on a crop." : $"Frost spoiled the fruit on {fruitLost} crops.");
            WeatherMod.Log($"frost: {fruitLost} crop(s) lost their fruit at {sim.AirC:0.0} °C");
        }
    }

    /// <summary>
    /// Only one map is the weather's map at a time. The sight and solar patches compare against
    /// ActiveMap.
    /// </summary>
    public static void StepMap(Map map, WeatherSim sim)
    {
        ActiveMap = map;
        var c = sim.Now();
        Sight = (float)c.Sight;
        SolarFactor = (float)Effects.SolarSky(c);
    }

    public static void BeginPawns()
    {
        // Starts fresh sets for this pass. Pawns not visited by Pawn before EndPawns drop out and
        // read as unaffected.
        _nextMoods = new(); _nextWalk = new(); _nextRest = new();
    }

    /// <summary>One pawn's weather-driven numbers, computed once per consider tick rather than on every UI read.</summary>
    public static void Pawn(Human h, Meters m, Situation s, WeatherSim sim)
    {
        var c = sim.Now();
        // Requires BeginPawns first, because the next-sets are null until then.
        _nextMoods[h] = Effects.Moods(m, s, sim.AirC);
        _nextWalk[h] = (float)Effects.Walk(s.Sheltered, sim.SnowCover, sim.Wetness);
        _nextRest[h] = (float)Effects.Rest(s.Sheltered, c);
    }

    public static void EndPawns()
    {
        // Whole sets are swapped, so readers see the last finished pass, never a half-built one.
        // With no pass begun, the old set stays.
        _moods = _nextMoods ?? _moods;
        _walk = _nextWalk ?? _walk;
        _rest = _nextRest ?? _rest;
    }

    private static System.Collections.Generic.Dictionary<Human, MoodStatus> _moods = new();
    private static System.Collections.Generic.Dictionary<Human, float> _walk = new();
    private static System.Collections.Generic.Dictionary<Human, float> _rest = new();
    private static System.Collections.Generic.Dictionary<Plant, float> _growth = new();
    private static System.Collections.Generic.Dictionary<Plant, string> _note = new();
    private static System.Collections.Generic.Dictionary<Human, MoodStatus>? _nextMoods;
    private static System.Collections.Generic.Dictionary<Human, float>? _nextWalk;
    private static System.Collections.Generic.Dictionary<Human, float>? _nextRest;

    /// <summary>The map the weather was last stepped on. Cleared in <see cref="Clear"/>: it holds a live scene node.</summary>
    internal static Ascent.Maps.Map? ActiveMap;

    /// <summary>Hours each sown crop has spent freezing. Dropped the moment the air recovers.</summary>
    private static readonly System.Collections.Generic.Dictionary<Plant, double> _frost = new();

    /// <summary>Hours each sown crop has spent in a hard freeze, which kills. Dropped the moment it lifts.</summary>
    private static readonly System.Collections.Generic.Dictionary<Plant, double> _hard = new();

    private static double _airC;

    /// <summary>This frame's sight radius, as a fraction. 1 unless there is weather to see through.</summary>
    internal static float Sight = 1f;
    /// <summary>The sky's share of solar output. 1 with clear sky.</summary>
    internal static float SolarFactor = 1f;
    /// <summary>The last air temperature's growth fraction (1 = normal), for plants that are not sown crops.</summary>
    internal static float WildFactor = 1f;

    public static void StepPlants(Map map, WeatherSim sim, double dtH)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        _airC = sim.AirC;
        var haz = SevereEvents.Of(sim.Active);
        // Acid effects count only above half strength. PlantsStop zeros the wild growth fraction,
        // and Acid rots exposed crops.
        bool plantsStop = haz != null && haz.PlantsStop && sim.SevereStrength(sim.LastStep) > 0.5;
        bool acid = haz != null && haz.Acid && sim.SevereStrength(sim.LastStep) > 0.5;
        WildFactor = plantsStop ? 0f : (float)Effects.TemperatureGrowth(sim.AirC);
        var growth = new System.Collections.Generic.Dictionary<Plant, float>();
        var note = new System.Collections.Generic.Dictionary<Plant, string>();
        var cold = new System.Collections.Generic.List<Plant>();
        int outdoors = 0, setBack = 0, fruitLost = 0;
        var season = sim.Season;   // read once for every plot
        // The other mod's blackboard, read once.
        Shared.TryRead(HardinessOwner, HardinessName, HardinessVersion, out System.Collections.Generic.Dictionary<string, object>? hardiness);
        foreach (var p in map.GetSpawnedEntities<Plant>())
        {
            if (!IsSown(map, p, out var tile)) continue;                 // only sown crops are tracked
            // Traits come from the other mod's value for this dec as a substring match. A missing
            // blackboard, entry or non-string value gives no traits. "frost" exempts a crop from
            // frost setback and kill, and "ash" from acid stopping growth.
            string traits = hardiness != null && hardiness.TryGetValue(p.PlantDec.DecName, out var rv) ? rv as string ?? "" : "";
            bool frostHardy = traits.Contains("frost");
            bool ashHardy = traits.Contains("ash");
            bool buried = plantsStop && !ashHardy;
            bool sheltered = Shelter.Sheltered(map, tile);
            bool indoors = sheltered && Shelter.Indoors(map, tile);
            double felt;
            // Indoors uses the room's temperature when one is known. Otherwise shelter softens the
            // air, and open ground takes it as is.
            if (indoors && Rooms.TryTemp(map, tile, out double roomAir)) felt = roomAir;
            else felt = sheltered ? Temperature.Felt(sim.AirC, true, indoors, 0) : sim.AirC;
            double g = Effects.Growth(true, indoors, season, felt, sim.DryHours, buried);
            growth[p] = (float)g;

            string detail = indoors ? $"indoors, {felt:0} °C" : $"{Calendar.NameOf(season).ToLowerInvariant()}, {felt:0} °C";
            if (!indoors && season == Season.LongGreen && sim.DryHours >= Effects.DroughtHours) detail += ", drought";
            if (!indoors && buried) detail += ", buried in ash";
            if (frostHardy && Effects.Freezing(true, indoors, felt)) detail += ", hardy: frost doesn't set it back";
            if (acid && !sheltered)
            {
                detail += ", acid rain";
                // Rot is 0.1 growth per hour, floored at 0, so 0.5 after 2 hours is 0.3. It writes
                // Growth downward, which the growth patch passes through unscaled.
                if (On && Tunables.Crops && dtH > 0 && p.Growth > 0)
                    p.Growth = (float)Math.Max(0, p.Growth - 0.1 * dtH);   // rots it outright, not a growth rate
            }
            if (!indoors) outdoors++;

            // Frost hours build up even with effects off, and only the damage below is gated on
            // On. Fruit is lost once a crop has frozen for an hour or more.
            if (!frostHardy && Tunables.CropsDie && Effects.Freezing(true, indoors, felt))
            {
                double t = (_frost.TryGetValue(p, out var fs) ? fs : 0) + dtH;
                _frost[p] = t;
                detail += ", frost: growth setting back";
                if (On && Tunables.Crops && dtH > 0)
                {
                    if (p.Growth > 0) { p.Growth = (float)Effects.Frosted(p.Growth, dtH); setBack++; }
                    if (t >= 1 && p.TryGetComponent<FruitCarrierComp>(out var fc) && fc.FruitGrowth > 0)
                    {
                        fc.ResetGrowth();        // the fruit is lost outright
                        fruitLost++;
                    }
                }
            }
            else _frost.Remove(p);

            // Six hours of hard freeze marks a crop for killing. The kill runs after the pass, and
            // only with effects and crops on.
            if (!frostHardy && Tunables.CropsDie && Effects.HardFreezing(true, indoors, felt))
            {
                double t = (_hard.TryGetValue(p, out var hf) ? hf : 0) + dtH;
                _hard[p] = t;
                if (t >= 6) cold.Add(p);
                else detail += ", hard freeze: dying";
            }
            else _hard.Remove(p);

            note[p] = $"Weather: growth ×{g:0.00} ({detail})";
        }
        // Drop a plot's memory once its plant is gone.
        foreach (var k in System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(_frost.Keys, k => !growth.ContainsKey(k)))) _frost.Remove(k);
        // A plant that is no longer spawned or sown is absent from growth. Keys are copied first,
        // because removing while enumerating would throw.
        foreach (var k in System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(_hard.Keys, k => !growth.ContainsKey(k)))) _hard.Remove(k);
        FrostNews(sim, outdoors, setBack, fruitLost);
        // New sets replace the old ones whole, so readers never see a partly filled set.
        _growth = growth;
        _note = note;
        // Timed before the kills, so destroy time is not counted.
        LastPlantsMs = sw.Elapsed.TotalMilliseconds;
        if (cold.Count > 0 && On && Tunables.Crops)
        {
            int killed = 0;
            // Each destroy has its own try, so one failure does not stop the rest. Its frost
            // memory is dropped first.
            foreach (var p in cold) try { _frost.Remove(p); _hard.Remove(p); p.Destroy(); killed++; }
                catch (Exception ex) { WeatherMod.Log("could not remove a frozen crop: " + ex.Message); }
            if (killed > 0)
            {
                Toast.Show(killed == 1 ? "A hard freeze killed a crop." : $"A hard freeze killed {killed} crops.");
                WeatherMod.Log($"hard freeze killed {killed} crop(s) at {sim.AirC:0.0} °C");
            }
        }
    }

    /// <summary>How long the last plant pass took, in milliseconds.</summary>
    internal static double LastPlantsMs;
}

/// <summary>Weather shortens how far pawns see in the dark on the weather's map.</summary>
[GamePatch(typeof(FogOfWar), nameof(FogOfWar.IsConcealedByDarkness))]
internal static class SightPatch
{
    private static void Prefix(Ascent.Maps.Map ___map, ref float visionRange)
    {
        // This only shortens vision, and only on the weather's map.
        if (EffectsDriver.Sight < 1f && Tunables.Sight && EffectsDriver.On && ___map == EffectsDriver.ActiveMap)
            visionRange *= EffectsDriver.Sight;
    }
}

/// <summary>Scales each small growth step of a crop by its weather growth fraction.</summary>
[GamePatch(typeof(Plant), nameof(Plant.Growth), GamePatchKind.Setter)]
internal static class PlantGrowthPatch
{
    private static void Prefix(Plant __instance, float ___growth, ref float value)
    {
        float delta = value - ___growth;
        // Only small forward steps are scaled. Frost setback, acid rot, resets and large sets pass
        // unchanged. For example, a step from 0.400 to 0.405 at factor 0.5 becomes 0.4025.
        if (delta <= 0 || delta > 0.01f || !Tunables.Crops || !EffectsDriver.On) return;   // regressing, a reset, or a jump
        float f = EffectsDriver.GrowthOf(__instance);
        // A factor of 0 holds growth still.
        if (f != 1) value = ___growth + delta * f;
    }
}

/// <summary>Fruit grows by the same fraction as its plant — same delta-scale as <see cref="PlantGrowthPatch"/>.</summary>
[GamePatch(typeof(FruitCarrierComp), nameof(FruitCarrierComp.FruitGrowth), GamePatchKind.Setter)]
internal static class FruitGrowthPatch
{
    private static void Prefix(Entity ___Entity, float ___fruitGrowth, ref float value)
    {
        float delta = value - ___fruitGrowth;
        if (delta <= 0 || delta > 0.01f || !Tunables.Crops || !EffectsDriver.On) return;   // regressing, a reset, or a jump
        // If the carrier's entity is not a Plant, GrowthOf returns the wild factor on the weather's map.
        float f = EffectsDriver.GrowthOf(___Entity);
        if (f != 1) value = ___fruitGrowth + delta * f;
    }
}

/// <summary>Growth slows, or stops, so say so on its own readout, next to the growth percentage.</summary>
[GamePatch(typeof(Plant), nameof(Plant.MakeInfoReadout))]
internal static class PlantReadoutPatch
{
    private static void Postfix(Plant __instance, Godot.Control parent)
    {
        if (!Tunables.Crops || !EffectsDriver.On || parent == null) return;
        var p = __instance;
        // The text is read through a callback, so the note follows later passes. No note shows as
        // empty text.
        WidgetMaker.MakeText("AshWeatherGrowth", () => EffectsDriver.NoteOf(p) ?? "", parent);
    }
}

/// <summary>Solar output, cut by the sky and by snow on the panel.</summary>
[GamePatch(typeof(SolarPowerGenerator), nameof(SolarPowerGenerator.GetOutput))]
internal static class SolarPatch
{
    private static void Postfix(SolarPowerGenerator __instance, ref int __result)
    {
        // Zero output stays as is, and the factors only ever lower it.
        if (__result <= 0 || !Tunables.Solar || !EffectsDriver.On) return;
        if (__instance.Map != EffectsDriver.ActiveMap) return;             // only the weather's map
        double f = EffectsDriver.SolarFactor * Effects.PanelFactor(SnowClearing.SnowOn(__instance));
        // For example, sky 0.5 times panel 0.9 gives 0.45, and 120 becomes 54.
        if (f < 1) __result = Godot.Mathf.RoundToInt((float)(__result * f));
    }
}

/// <summary>Movement speed, scaled where a pawn's move speed stat is read.</summary>
[GamePatch(typeof(StatRecord), nameof(StatRecord.GetValue))]
internal static class WalkPatch
{
    private static void Postfix(Entity ___owner, StatDec stat, ref float __result)
    {
        // This runs on every stat read, so the cheap stat and type checks come first. Only move
        // speed on humans is scaled.
        if (stat != StatDecOf.MoveSpeed || ___owner is not Human h) return;
        if (!Tunables.Walk || !EffectsDriver.On) return;
        float f = EffectsDriver.WalkOf(h);
        // Walking is only ever slowed, never sped up.
        if (f < 1f) __result *= f;
    }
}
