/*
 * Runs a per-map weather simulation and drives its effects on the colony from the game tick. Start
 * claims a process-wide key so only one loaded copy runs, then patches the game, declares the
 * settings, registers three save entries, the tick handler, world-close cleanup, a published
 * weather report and the dev commands. Each tick, Tick finds the active map, swaps in that map's
 * WeatherSim from the shared State when the map changes, and advances it once StepSec has passed.
 * Every ten game minutes or more, StepEffects steps rooms, colony effects, colonist exposure,
 * plants and snow clearing in a fixed order. _current, _lastMap and _lastExposure are shared by
 * Tick, Load, ReleaseWorld and the dev commands. Load and ReleaseWorld null them, so the next tick
 * re-resolves the sim from State.
 */
using System.Globalization;
using System.Reflection;
using RenriMex.NativeKit;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using Dec;
using HarmonyLib;

namespace AshWeather;

/// <summary>
/// Weather & Climate: a weather sim per map with climates, seasons and severe events,
/// the effects they have on the colony, and a capability other mods can read.
/// </summary>
public static class WeatherMod
{
    /// <summary>
    /// ModId prefixes the two process-wide keys below, names the Harmony instance and keys the main
    /// save entry.
    /// </summary>
    public const string ModId = "renrimex.weather";

    /// <summary>The owner the weather capability is published under.</summary>
    public const string CapabilityOwner = "renrimex.world";

    /// <summary>
    /// The published report is read under owner, name and version together.
    /// </summary>
    public const string CapabilityName = "weather";
    /// <summary>
    /// CapabilityVersion is also the main save entry's version, and Load accepts saved data only
    /// when its version is no greater than this.
    /// </summary>
    public const int CapabilityVersion = 1;

    /// <summary>
    /// Gate makes the applied-key check and the claim in Start one step, so two entry routes
    /// starting at the same moment can't both find the key unset.
    /// </summary>
    static readonly object Gate = new();

    /// <summary>
    /// These keys live in AppDomain data, which every copy of this assembly in the process shares.
    /// Static fields belong to one loaded copy only.
    /// </summary>
    private const string AppliedKey = ModId + ".applied";
    private const string StartedKey = ModId + ".started";

    /// <summary>
    /// Per-copy cache of the started flag. Started refreshes it from the AppDomain on each read.
    /// </summary>
    static bool _started;

    /// <summary>
    /// Whether this copy of the game started the mod (through <see cref="Start"/>).
    /// </summary>
    public static bool Started
    {
        get
        {
            // GetData returns null until some copy has set the key. In that case the cached value,
            // false by default, is returned. Once any copy has set it, every copy reports true.
            var v = AppDomain.CurrentDomain.GetData(StartedKey);
            if (v is bool b)
            {
                _started = b;
            }
            return _started;
        }
    }

    /// <summary>
    /// Forgets everything the previous world built: called when a world closes and when
    /// no world is active any more.
    /// </summary>
    private static void ReleaseWorld()
    {
        // Nulling _lastMap makes the next tick that has a map treat it as new and resolve its sim
        // again through SimFor.
        _lastMap = null;
        _current = null;
        EffectsDriver.Clear();
        LastSeen.Clear();
        SnowClearing.Clear();
        ClimateVisuals.ReleaseWorld();
        Thermostat.Release();
        ClimateDevices.Release();
    }

    /// <summary>
    /// Holds every map's sim, keyed "home" or "exp:&lt;seed&gt;", together with each colonist's
    /// exposure meters. It outlives map switches and is what Save and Load serialize.
    /// </summary>
    internal static readonly WeatherWorld State = new();

    // one-time log keys, and each colonist's last exposure line for the dev reports
    static readonly HashSet<string> Logged = new();
    /// <summary>
    /// The game time of the last exposure step. Tick sets it whenever a map becomes current, before
    /// the first hours computation reads it.
    /// </summary>
    static double _lastExposure = double.NaN;
    /// <summary>
    /// Keyed by PawnKey. ReportColonists prints it sorted, and Load and ReleaseWorld clear it.
    /// </summary>
    static readonly Dictionary<string, string> LastSeen = new();
    // the temperature at a world point, published with the report: a room's where there is one, else the air
    static readonly Func<double, double, double, double?> TempAt = (x, y, z) =>
    {
        // Gives null when no map or sim is live. A point off the tile grid gets the air
        // temperature, with the dev override taking precedence. Any exception inside also gives
        // null, so a reader's call never throws.
        try
        {
            var map = Ascent.Worlds.World.Active?.ActiveMap;
            if (map == null || _current == null)
            {
                return null;
            }
            // _devAirC takes precedence, so the published per-point value agrees with what the
            // exposure step uses under the "air" trigger.
            double t = _devAirC ?? _current.AirC;
            if (!Shelter.TryTileOf(map, new Godot.Vector3((float)x, (float)y, (float)z), out var c))
            {
                return t;
            }
            // A room's temperature counts only when the tile is both sheltered and indoors and
            // Rooms has a value for it. Otherwise the air temperature stands.
            return Shelter.Sheltered(map, c) && Shelter.Indoors(map, c) && Rooms.TryTemp(map, c, out double r) ? r : t;
        }
        catch { return null; }
    };

    /// <summary>
    /// Set at the top of Start, before any registration uses the host.
    /// </summary>
    internal static RenriMex.NativeKit.IModHost2? Host;

    static Ascent.Maps.Map? _lastMap;
    static WeatherSim? _current;
    /// <summary>
    /// Set by Load. It lets the next tick pass the step throttle once, so a "loaded" report is
    /// logged right after the first step on the loaded state.
    /// </summary>
    static bool _reportAfterLoad;

    /// <summary>The sim of the map the colonists are on (null before any map is live).</summary>
    internal static WeatherSim? Current => _current;

    /// <summary>
    /// Counts ticks only while a dev session is active, because the increment sits after the
    /// DevSession check in a short-circuit test.
    /// </summary>
    static int _frames;
    // dev override of the air temperature colonists feel (dev trigger "air")
    static double? _devAirC;
    // dev build order placed over a room (dev trigger "buildorder")
    static BuildSite? _devOrder;

    /// <summary>
    /// Direct entry: checks for the loader and starts through a native host.
    /// </summary>
    public static void ApplyAll(string route)
    {
        // When the loader check fails, the mod does not start by this route at all.
        if (!LoaderRequired.Check("Weather & Climate", Log)) return;
        // The route string passed here is what the applied key records, and what a later start by
        // another route is compared against.
        Start(new NativeHost(ModId, route, Log, "Weather & Climate"));
    }

    /// <summary>
    /// Loader-route entry: receives the host spec the loader builds and starts through it.
    /// </summary>
    public static void StartFromLoader(Dictionary<string, object> spec) =>
        Start(new DelegateHost(spec, Log));

    /// <summary>Starts through a host. First start wins and the starts are mutually exclusive.</summary>
    public static void Start(RenriMex.NativeKit.IModHost2 host)
    {
        // Checking and setting the applied key under one lock makes the first start win.
        lock (Gate)
        {
            // A key that is already set means some copy started earlier. A repeat from the same
            // route returns without logging. A different route logs that it stands down.
            if (AppDomain.CurrentDomain.GetData(AppliedKey) is string prev)
            {
                if (prev != host.Route)
                {
                    Log($"already started through the {prev}; the copy loaded through the {host.Route} stands down.");
                }
                return;
            }
            // The claim is made before the try, so a start that throws below still leaves the
            // route claimed and other copies stand down.
            AppDomain.CurrentDomain.SetData(AppliedKey, host.Route);
        }

        try
        {
            Host = host;
            // The patch count is only used in the startup log line.
            int n = GamePatches.Apply(new Harmony(ModId), Assembly.GetExecutingAssembly());
            HarmonyGuard.Check(Assembly.GetExecutingAssembly(), Log);
            // DeclareSettings ends by applying every setting once, so Tunables hold the player's
            // choices before the first tick runs.
            DeclareSettings(host);

            // Three independent save entries, each with its own key and version. The weather state
            // itself is versioned by CapabilityVersion.
            host.RegisterSaveData(ModId, CapabilityVersion, Save, Load);
            host.RegisterSaveData(ClimateDevices.SaveKey, ClimateDevices.SaveVersion, ClimateDevices.Save, ClimateDevices.Load);
            host.RegisterSaveData(Thermostat.SaveKey, Thermostat.SaveVersion, Thermostat.Save, Thermostat.Load);
            host.OnGameTick(Tick);
            // A report is written to the log every time the game starts a save.
            host.Subscribe("SaveStarting", _ => LogReport("saving"));
            // Closing a world drops every sim reference and clears the per-world helpers. State
            // keeps its entries until the next Load or Save prune.
            host.Subscribe("WorldClosed", _ => ReleaseWorld());

            // The factory runs on each read, so readers get whatever _current holds at that
            // moment, or null before any map is live. The TempAt delegate is added under "TempAtC"
            // so a reader can query the temperature at any world point.
            Shared.Publish(CapabilityOwner, CapabilityName, CapabilityVersion, () =>
            {
                var r = _current?.Report();
                if (r != null)
                {
                    r["TempAtC"] = TempAt;
                }
                return r;
            });
            host.AddDevCommand("Weather", "Report", () => LogReport("asked"));
            host.AddDevCommand("Weather", "Report colonists", ReportColonists);
            host.AddDevCommand("Weather", "List every building (dec names)", () =>
            {
                foreach (var d in Database<EntityDec>.List.OrderBy(d => d.DecName))
                {
                    // Entries with a heat value in Temperature get a HEAT tag, to help find dec
                    // names for the heat tables.
                    Log($"  dec {d.DecName} ({d.GetType().Name}){(Temperature.TryHeat(d.DecName, null, out _) ? " HEAT" : "")}");
                }
            });
            foreach (var def in WeatherStates.All)
            {
                // Copying the kind into a local gives each registered command its own value to
                // capture.
                var kind = def.Kind;
                host.AddDevCommand("Weather", "Set weather: " + def.Label, () => SetWeather(kind));
            }
            // Null entries in SevereEvents.All are skipped, so only real severe kinds get
            // commands.
            foreach (var def in SevereEvents.All.Where(x => x != null))
            {
                var kind = def.Kind;
                host.AddDevCommand("Weather", "Start now: " + def.Label, () => ForceSevere(kind));
                // The warning lead time comes from SevereEvents.WarningHours. The label's 12 h is
                // text only.
                host.AddDevCommand("Weather", "Warn of: " + def.Label + " (in 12 h)", () => WarnSevere(kind, SevereEvents.WarningHours));
            }
            host.AddDevCommand("Weather", "End the severe event", StopSevere);
            host.AddDevCommand("Weather", "Lightning strike near a colonist", () => DevStrike(true));
            host.AddDevCommand("Weather", "Report weather injuries", DevInjuries);
            // Shifts the preview forward by a full season. Repeated presses add up, and "End the
            // season preview" resets it to zero.
            host.AddDevCommand("Weather", "Preview the next season", () => ShiftSeason(Calendar.DaysPerSeason));
            host.AddDevCommand("Weather", "End the season preview", () => ShiftSeason(0));

            // Set only after every step above succeeds. A start that throws leaves Started false
            // even though the route was claimed.
            AppDomain.CurrentDomain.SetData(StartedKey, true);
            Log($"Weather started through the {host.Route}: {n} patches, " + $"surface {CapabilityOwner}/{CapabilityName}@{CapabilityVersion}.");
        }
        catch (Exception e)
        {
            // Any failure during startup is logged with its full exception, not rethrown into the
            // loader.
            Log("could not start: " + e);
        }
    }

    /// <summary>The player's choices (Mod Settings), applied when they change and once at start.</summary>
    static void DeclareSettings(RenriMex.NativeKit.IModHost host)
    {
        // All settings start as null locals because the apply closure captures them before they
        // are assigned. A callback that fires while some are still unassigned falls back to the
        // defaults in apply.
        ISetting? all = null, sight = null, moods = null, crops = null, die = null, solar = null, walk = null;
        ISetting? severe = null, frequency = null, severity = null, injuries = null, people = null;
        ISetting? fahrenheit = null, visuals = null, particles = null, sounds = null, volume = null;
        ISetting? shelter = null, strain = null, outdoor = null, panelSnow = null, roomLabels = null;

        // apply rewrites every tunable from every setting, so a change to any one setting
        // refreshes all of them. Each ?? default matches the default passed to that setting's Add
        // call.
        Action apply = () =>
        {
            Tunables.SnowClearing = panelSnow?.Bool ?? true;
            Tunables.Shelter = shelter?.Bool ?? true;
            Tunables.Strain = strain?.Bool ?? true;
            Tunables.StopOutdoorWork = outdoor?.Bool ?? false;
            Tunables.Visuals = visuals?.Bool ?? true;
            // Particles is the choice index: 0 Off, 1 Low, 2 High.
            Tunables.Particles = particles?.Index ?? 2;
            Tunables.Sounds = sounds?.Bool ?? true;
            Tunables.SoundVolume = volume?.Number ?? 0.7;
            SevereSettings.Enabled = severe?.Bool ?? true;
            // Index 1 is the middle entry of the frequency and severity name lists, matching the
            // defaults declared below.
            SevereSettings.Frequency = frequency?.Index ?? 1;
            SevereSettings.Severity = severity?.Index ?? 1;
            Tunables.Injuries = injuries?.Bool ?? true;
            Tunables.LightningPeople = people?.Bool ?? true;
            Tunables.Fahrenheit = fahrenheit?.Bool ?? false;
            Tunables.RoomLabels = roomLabels?.Bool ?? true;
            Tunables.Effects = all?.Bool ?? true;
            Tunables.Sight = sight?.Bool ?? true;
            Tunables.Moods = moods?.Bool ?? true;
            Tunables.Crops = crops?.Bool ?? true;
            Tunables.CropsDie = die?.Bool ?? true;
            Tunables.Solar = solar?.Bool ?? true;
            Tunables.Walk = walk?.Bool ?? true;
        };

        // The master switch written to Tunables.Effects. The weather still steps and stays
        // published when it is off.
        all = host.AddToggle("effects", "Weather affects the colony", true,
            "Off: the weather still changes and other mods can still read it, but nothing below happens.",
            apply);
        sight = host.AddToggle("sight", "Rain, fog, dust and ash shorten sight", true,
            "How far everyone can see and shoot, both sides alike.", apply);
        moods = host.AddToggle("moods", "Survivors feel the weather", true,
            "Moods for being cold, hot, soaked or choking on ash, and for warming up by a fire.", apply);
        crops = host.AddToggle("crops", "Seasons and temperature affect plants", true,
            "Crops grow by season and temperature; wild plants by temperature. " +
            "A crop indoors only feels the room.", apply);
        die = host.AddToggle("cropsDie", "Frost harms crops", true,
            "At -2 °C or colder a sown crop outdoors loses growth and its fruit; it dies only in a hard " +
            "freeze, -6 °C or colder for six hours. A crop in a finished room feels the room instead: a " +
            "heated greenhouse keeps it safe, an unheated one freezes below 0 °C.", apply);
        solar = host.AddToggle("solar", "Clouds, ash, dust and snow cut solar power", true,
            null,
            apply);
        panelSnow = host.AddToggle("panelSnow", "Colonists clear snow off solar panels", true,
            "Construction work: once the snow eases, a colonist sweeps a panel that has lost a third of its " +
            "power or more.", apply);
        walk = host.AddToggle("walk", "Snow and mud slow walking; rain spoils sleep outdoors", true,
            null, apply);
        severe = host.AddToggle("severe", "Severe weather", true,
            "Blizzards, cold snaps, heat waves, dust and ash storms, acid rain and thunderstorms. They come without warning.",
            apply);
        // AddChoice takes the option names and the default index, here 1.
        frequency = host.AddChoice("frequency", "How often severe weather comes",
            SevereSettings.FrequencyNames, 1,
            "Rare, normal or frequent. Nothing tells you when the next one is coming.", apply);
        severity = host.AddChoice("severity", "How hard it hits", SevereSettings.SeverityNames, 1,
            "How far storms move the temperature and how much the weather can hurt.", apply);
        injuries = host.AddToggle("injuries", "The weather can injure and kill", true,
            "Frostbite and acid burns are small. Hypothermia and heatstroke get worse the longer a colonist is left out in a hard freeze or fierce heat, until they collapse and die.",
            apply);
        people = host.AddToggle("lightningPeople", "Lightning can strike people", true,
            "Anyone standing in the open where a bolt lands. A direct hit can kill.", apply);
        roomLabels = host.AddToggle("roomLabels", "Show room temperatures", true,
            "A small temperature on the floor of every walled room (\"unfinished\" until it has a whole roof " +
            "and no building orders left). A room without heat drifts toward the outdoor air, a little warmer " +
            "from the ground.", apply);
        fahrenheit = host.AddToggle("fahrenheit", "Show temperatures in °F", false, null, apply);
        visuals = host.AddToggle("visuals", "Show the weather", true,
            "Light, colour and fog, plants moving in the wind, wet, snowy or ash-grey ground, and lightning.",
            apply);
        particles = host.AddChoice("particles", "Rain, snow, ash and dust in the air",
            new[] { "Off", "Low", "High" }, 2,
            "Falling and blowing particles around the camera. Low uses a third as many.", apply);
        sounds = host.AddToggle("sounds", "Weather sounds", true,
            "Rain, wind, ash and thunder, on the game's sound effects volume.", apply);
        // A 0 to 1 slider defaulting to 0.7, the same fallback apply uses.
        volume = host.AddSlider("soundVolume", "Weather sound volume", 0, 1, 0.7, false, null, apply);
        shelter = host.AddToggle("shelter", "Colonists take shelter from storms", true,
            "In severe weather, a colonist with nothing to do walks to the nearest finished room.", apply);
        outdoor = host.AddToggle("stopOutdoorWork", "Stop outdoor work during severe weather", false,
            "Colonists leave work under the open sky (fields, felling, hauling, building outside) until the " +
            "storm passes, and do their indoor work instead.", apply);
        strain = host.AddToggle("strain", "Storms wear on colonists' nerves", true,
            "With Mental States: a colonist suffering outdoors in severe weather moves closer to a break " +
            "(at most a lost fight's worth a storm).", apply);
        // One call at the end sets the tunables from the current values even if no change callback
        // ever fires.
        apply();
    }

    /// <summary>
    /// The game tick: polls the dev trigger, drives the presentation, and steps the current
    /// map's sim every 600 game seconds and its effects every ten game minutes or more.
    /// </summary>
    static void Tick()
    {
        try
        {
            // DevTrigger runs on every 60th tick of a dev session. For example, ticks 60, 120 and
            // 180 poll the trigger file.
            if (Shared.DevSession && ++_frames % 60 == 0)
            {
                DevTrigger();
            }
            // These three run every tick, even in the main menu, before any map check.
            // Presentation is handed _current, which may be null.
            Toast.Tick();
            SevereDriver.Tick();
            Presentation.Frame(_current);

            var world = Ascent.Worlds.World.Active;
            var map = world?.ActiveMap;

            // Release only when something is still held, so sitting in a menu doesn't clear the
            // helpers on every frame.
            if (world == null)
            {
                // Not in a world at all (main menu): forget the previous one.
                if (_lastMap != null || _current != null) ReleaseWorld();
            }
            // A null world also leaves map null, so this returns whenever there is no world, no
            // map or no map data.
            if (map?.Data == null)
            {
                return;
            }

            // All sim and exposure timing below is in game seconds.
            double now = world.Time.CurrentTime.TotalSeconds;

            // A new map reference marks a map change: the first map after start or load, a switch
            // between home and an expedition, or a reset by Load or ReleaseWorld.
            if (!ReferenceEquals(map, _lastMap))
            {
                _current = SimFor(world, map);
                // A sim that has already run resumes from its own clock. A new one is advanced to
                // the present.
                if (_current.Begun)
                {
                    // A state that already ran resumes from its own clock.
                    _current.Resume(now);
                }
                else
                {
                    _current.Advance(now);
                }
                _lastMap = map;
                // Resetting the exposure clock keeps time spent on the previous map from counting
                // toward this map's first exposure step.
                _lastExposure = now;
                // Helper caches from the previous map are cleared before the new map's first
                // effects pass.
                EffectsDriver.Clear();
                SevereDriver.StepMap(map, _current);
                // A zero-hour pass applies the new map's effects and states at once without
                // accumulating exposure.
                StepEffects(map, _current, 0);
                Log($"map {_current.Key}: {Describe(_current)}");
            }

            // Until StepSec game seconds have passed since the sim's last step, the tick ends
            // here, unless a post-load report is pending.
            if (now - _current.LastStep < WeatherSim.StepSec && !_reportAfterLoad)
            {
                return;
            }

            _current.Advance(now);
            SevereDriver.StepMap(map, _current);

            // Elapsed game hours since the last exposure step. 1/6 h is ten game minutes. The step
            // is capped at 2 hours, so a 5-hour gap counts as 2 hours of exposure.
            double hours = (now - _lastExposure) / Calendar.SecPerHour;
            if (hours >= 1.0 / 6)
            {
                StepEffects(map, _current, Math.Min(hours, 2));
                _lastExposure = now;
            }
            // The post-load report is logged once, after the first step on the loaded state, then
            // the flag is cleared.
            if (_reportAfterLoad)
            {
                _reportAfterLoad = false;
                LogReport("loaded");
            }
        }
        catch (Exception e)
        {
            // The handler runs on the game's main loop: never let a bug in the sim
            // surface as a crash.
            Log("tick failed: " + e.Message);
        }
    }

    /// <summary>One log line per key, ever (starts with the mod).</summary>
    internal static void LogOnce(string key, string m)
    {
        // HashSet.Add returns false for a key already present. Logged is never cleared, so each
        // key logs once per process.
        if (Logged.Add(key))
        {
            Log(m);
        }
    }

    static WeatherSim SimFor(World world, Map map)
    {
        // The home map always uses the key "home". Any other map uses "exp:" plus its seed, so two
        // maps with the same seed share one sim entry.
        string key = ReferenceEquals(map, world.HomeMap) ? "home" : "exp:" + map.Data.Seed;
        // State.Get receives the key, the map seed, the biome from its dec name and an offset from
        // the topography's name.
        return State.Get(key, map.Data.Seed,
            Climate.BiomeOf(map.Data.Biome?.DecName), Climate.TopographyOffset(map.Data.Topography.ToString()));
    }

    /// <summary>Player-facing effects and exposure, run when a map becomes current and again every ten game minutes or more.</summary>
    static void StepEffects(Map map, WeatherSim sim, double dtHours)
    {
        // Devices burn fuel first, and then rooms step with the current air, so the room
        // temperatures the exposure step reads are from this pass.
        ClimateDevices.Burn(map, dtHours);
        Rooms.StepMap(map, sim, _devAirC ?? sim.AirC, dtHours);
        EffectsDriver.StepMap(map, sim);
        ShelterSeek.StepMap(map, sim);

        // BeginPawns and EndPawns bracket the per-colonist pass, and the injuries it queues are
        // flushed right after it.
        EffectsDriver.BeginPawns();
        StepExposure(map, sim, dtHours);
        EffectsDriver.EndPawns();
        SevereDriver.FlushHurt();

        // Plants and panel snow step last, on the same elapsed hours. On a map switch that is
        // zero.
        EffectsDriver.StepPlants(map, sim, dtHours);
        SnowClearing.StepMap(map, sim, dtHours);
    }

    /// <summary>Each living colonist's weather state: step the meters, apply the effects, note a line for the reports.</summary>
    static void StepExposure(Map map, WeatherSim sim, double dtHours)
    {
        // One snapshot of the sim's current conditions, shared by every colonist this pass.
        var c = sim.Now();
        var sev = SevereEvents.Of(sim.Active);
        // Acid counts only during an acid event whose strength at the last step is above one half.
        // For example, 0.6 counts and 0.5 does not.
        bool inAcid = sev != null && sev.Acid && sim.SevereStrength(sim.LastStep) > 0.5;
        // The felt-temperature notes are cleared before the loop, so only colonists seen this pass
        // are noted.
        SevereDriver.ForgetFelt();
        // Heat sources are spawned entities whose dec name is exactly "Campfire", collected once
        // per pass as world positions.
        var fires = map.GetSpawnedEntities<Entity>()
            .Where(e => e?.Dec?.DecName == "Campfire").Select(e => e.PositionWorld).ToList();
        foreach (var pawn in map.GetSpawnedEntities<Human>()
            .Where(x => x.Faction == FactionDecOf.Player))
        {
            // A colonist with no health tracker is treated as alive.
            if (pawn.Health != null && pawn.Health.IsDead)
            {
                continue;
            }
            // A colonist off the tile grid is skipped entirely: no meters step and no report line.
            if (!Shelter.TryTileOf(map, pawn.PositionWorld, out var tile))
            {
                continue;
            }

            // Three tiers. Sheltered means under a roof. Inside also requires indoors. inRoom also
            // requires Rooms to have a temperature for the tile.
            bool sheltered = Shelter.Sheltered(map, tile);
            bool inside = sheltered && Shelter.Indoors(map, tile);
            var room = inside ? Shelter.RoomOf(map, tile) : null;

            double roomT = 0;
            // Only inRoom colonists feel the room's temperature. Everyone else feels the air,
            // adjusted for shelter and fire.
            bool inRoom = inside && Rooms.TryTemp(map, tile, out roomT);
            double fire = 0;
            // A colonist in a room with a known temperature ignores every fire, because the loop
            // runs over an empty sequence.
            foreach (var at in inRoom ? Enumerable.Empty<Godot.Vector3>() : fires)
            {
                // Fires more than 1.5 units above or below the colonist are ignored, so fires on
                // another level don't warm them.
                if (Math.Abs(at.Y - pawn.PositionWorld.Y) > 1.5f)
                {
                    continue;
                }
                // Distance is measured on the ground plane only. A fire 3 units away on X and 4 on
                // Z is 5 away.
                var flat = new Godot.Vector2(
                    at.X - pawn.PositionWorld.X, at.Z - pawn.PositionWorld.Z);
                double h = Temperature.FireHeat(flat.Length());
                // A fire in the same room as a colonist who is inside gives the full FireHeatC,
                // whatever its distance.
                if (room != null && Shelter.TryTileOf(map, at, out var spot)
                    && Shelter.RoomOf(map, spot) == room)
                {
                    h = Temperature.FireHeatC;
                }
                // Only the strongest fire counts, so two fires don't add their warmth.
                fire = Math.Max(fire, h);
            }
            // The comfort band comes from the dec names of the equipped apparel. Without an
            // inventory, Comfort receives null.
            var (comfMin, comfMax) = Temperature.Comfort(
                pawn.Inventory?.EquippedApparel?.Select(a => a?.ApparelDec?.DecName));
            // The dev air override replaces the sim's air here too, but not a room's temperature.
            double felt = inRoom ? roomT : Temperature.Felt(_devAirC ?? sim.AirC, sheltered, inside, fire);

            var situation = new Situation
            {
                FeltC = felt,
                ComfortMin = comfMin,
                ComfortMax = comfMax,
                Sheltered = sheltered,
                NearHeat = fire > 0,
                Enclosed = inside,
                Severe = sim.Active != SevereKind.None,
            };

            // Meters persist in State under this key across passes and map switches.
            string key = PawnKey(pawn);
            var meters = State.MetersFor(key);
            // The meters step on elapsed hours, then body heat moves hypothermia and heatstroke.
            Exposure.Step(meters, situation, c, dtHours);
            SevereDriver.StepBodyHeat(pawn, meters, situation, dtHours);
            // Health is checked again after the body-heat step. A colonist dead by now gets no
            // further effects, moods or report line.
            if (pawn.Health == null || !pawn.Health.IsDead)
            {
                Warmth.Step(pawn, meters, situation, sim.LastStep);
                EffectsDriver.Pawn(pawn, meters, situation, sim);
                SevereDriver.NoteFelt(pawn, felt);
                // Acid exposure applies only to a colonist who is not sheltered, while the acid
                // condition above holds.
                SevereDriver.StepPawn(pawn, meters, Effects.Moods(meters, situation, sim.AirC),
                    inAcid && !sheltered, dtHours, sheltered);
                // This line is what ReportColonists prints for this colonist.
                LastSeen[key] =
                    $"felt {felt:0.0} °C (comfort {comfMin:0}..{comfMax:0}), " +
                    $"{(inside ? "indoors" : sheltered ? "under a roof" : "outside")}" +
                    $"{(fire > 0 ? $", fire +{fire:0.0}" : "")} · " +
                    $"cold {meters.Cold:0.00} heat {meters.Heat:0.00} wet {meters.Wet:0.00} " +
                    $"ash {meters.Ash:0.00} · clocks frost {meters.FreezeHours:0.0} " +
                    $"acid {meters.AcidHours:0.0} h · hypothermia {meters.Hypothermia:0.000} " +
                    $"heatstroke {meters.Heatstroke:0.000}";
            }
        }
    }
    /// <summary>Stable per-pawn exposure key: full name, else the pawn's text.</summary>
    static string PawnKey(Human pawn)
    {
        // Two colonists with the same full name share one key. Without a name, the pawn's ToString
        // text is used.
        return pawn.Name?.FullName ?? pawn.ToString();
    }

    static string Save()
    {
        // Tidy first: keep only the home map's entry and the current expedition's, so the
        // entries of finished expeditions don't grow the save forever.
        try
        {
            var world = Ascent.Worlds.World.Active;
            if (world != null)
            {
                // Ordinal comparison, so the kept keys must match State's keys exactly.
                var keep = new HashSet<string>(StringComparer.Ordinal) { "home" };
                if (world.ActiveMap?.Data != null && !ReferenceEquals(world.ActiveMap, world.HomeMap))
                {
                    // On an expedition, its entry survives beside "home". For example, the keep
                    // set is {"home", "exp:42"}.
                    keep.Add("exp:" + world.ActiveMap.Data.Seed);
                }
                // Every entry not in the keep set is dropped before serializing.
                State.Prune(keep);
            }
        }
        catch (Exception e)
        {
            // A failed tidy is logged and the save still goes ahead, untrimmed.
            Log("could not tidy before saving: " + e.Message);
        }
        return State.Save();
    }

    static void Load(SaveLoad l)
    {
        try
        {
            // Data is passed only when the entry existed and its version is no newer than
            // CapabilityVersion. Otherwise State loads null, which starts fresh. n is the entry
            // count for the log.
            int n = State.Load(l != null && l.Existed && l.Version <= CapabilityVersion ? l.Data : null);
            Log(l != null && l.Existed
                ? $"loaded {n} entries from the save (v{l.Version})"
                : "no weather in this save: it starts fresh");
        }
        catch (Exception e)
        {
            // An unusable save must not break the colony: start fresh.
            State.Load(null);
            // The first Load attempt's exception is logged after State has been reset.
            Log("weather load failed, starting fresh: " + e.Message);
        }
        // The live sims belong to the previous game: the next tick re-resolves from the
        // right state (freshly loaded, or fresh where there is none).
        _lastMap = null;
        _current = null;
        _reportAfterLoad = true;
        LastSeen.Clear();
        EffectsDriver.Clear();
    }

    static string Describe(WeatherSim s)
    {
        var c = s.Now();
        // The date and season are read at LastStep plus DevShiftSec, so a season preview moves the
        // shown date.
        return $"{WeatherStates.Of(s.Dominant).Label} -> {WeatherStates.Of(s.To).Label} (blend {s.Blend:0.00}, {s.HoursToChange:0.0} h left), " +
               $"{s.AirC:0.0} °C, {Calendar.NameOf(Calendar.SeasonOf(s.LastStep + s.DevShiftSec))} day {Calendar.Day(s.LastStep + s.DevShiftSec)}, {s.Biome}; " +
               $"weather's season {Calendar.NameOf(s.ClimateSeason)}, character {Character(s)}, " +
               $"spell {Signed(s.Drift)} °C; " +
               $"cloud {c.Cloud:0.00} precip {c.Precip:0.00} wind {c.Wind:0.00} sight {c.Sight:0.00} light {c.Light:0.00} · " +
               $"ground wet {s.Wetness:0.00} snow {s.SnowCover:0.00} ash {s.AshCover:0.00} · " +
               $"next {(s.Upcoming >= 0 ? ((WeatherKind)s.Upcoming).ToString() : "?")} · " +
               $"severe {(s.Active != SevereKind.None ? $"{s.Active} {s.SevereHoursLeft:0.0} h left (strength {s.SevereStrength(s.LastStep):0.00}, air {s.BaseAirC:0.0} -> {s.AirC:0.0})" : "none")}, " +
               $"next {(s.Planned ? $"{s.NextKind} on day {s.NextAt / Calendar.SecPerDay:0.0}{(s.Warned ? " (warned)" : "")}" : "unplanned")} · " +
               $"rng {s.Rng.State}/{s.SevereRng?.State}";
    }

    static string Character(WeatherSim s)
    {
        // The year's character is read at the same preview-shifted time as the date in Describe.
        var sc = s.Year.At(s.LastStep + s.DevShiftSec);
        return $"{Signed(sc.AnomalyC)} °C wet {Signed(sc.Wet, 2)} storm ×{sc.Storm:0.00}";
    }

    static string Signed(double v, int places = 1)
    {
        // The value is rounded before the sign test, so 0.26 prints "+0.3" and -0.04 rounds to
        // zero and prints "0.0", not "-0.0". Any places other than 1 use two decimals.
        double r = Math.Round(v, places);
        string f = places == 1 ? "0.0" : "0.00";
        return r > 0 ? "+" + r.ToString(f, CultureInfo.InvariantCulture) : r == 0 ? (0.0).ToString(f, CultureInfo.InvariantCulture) : r.ToString(f, CultureInfo.InvariantCulture);
    }

    static void LogReport(string why)
    {
        // Without a live sim the report says so instead of describing one.
        if (_current == null)
        {
            Log("report (" + why + "): no active map");
            return;
        }
        Log($"report ({why}) {_current.Key}: {Describe(_current)}");
    }

    static void ReportColonists()
    {
        // LastSeen is empty until an exposure step has run, and again after Load or a world close.
        if (LastSeen.Count == 0)
        {
            Log("no colonist exposure yet");
            return;
        }
        foreach (var kv in LastSeen.OrderBy(k => k.Key))
        {
            Log("  " + kv.Key + ": " + kv.Value);
        }
    }

    static void SetWeather(WeatherKind k)
    {
        if (_current == null)
        {
            return;
        }
        // Dev commands act at the sim's last step time, not the live game time.
        _current.Set(k, _current.LastStep);
        Log("dev: weather set to " + WeatherStates.Of(k).Label + " -> " + Describe(_current));
    }

    static void ForceSevere(SevereKind k)
    {
        if (_current == null)
        {
            return;
        }
        _current.ForceSevere(k, _current.LastStep);
        Log("dev: " + SevereEvents.Of(k).Label + " forced -> " + Describe(_current));
    }

    static void WarnSevere(SevereKind k, double hours)
    {
        if (_current == null)
        {
            return;
        }
        _current.WarnSevere(k, _current.LastStep, hours);
        Log($"dev: {SevereEvents.Of(k).Label} planned in {hours:0.#} h -> {Describe(_current)}");
    }

    static void StopSevere()
    {
        if (_current == null)
        {
            return;
        }
        _current.StopSevere(_current.LastStep);
        Log("dev: severe event stopped -> " + Describe(_current));
    }

    /// <summary>A dev lightning bolt: on a living colonist, or at a random spot.</summary>
    static void DevStrike(bool onColonist)
    {
        var map = Ascent.Worlds.World.Active?.ActiveMap;
        if (map == null)
        {
            return;
        }
        // An unseeded Random. Its three draws go to Lightning along with the colonist's position,
        // or null when none is found or onColonist is false.
        var rng = new Random();
        var pawn = onColonist
            ? map.GetSpawnedEntities<Human>()
                .FirstOrDefault(x => x.Faction == FactionDecOf.Player && !(x.Health?.IsDead ?? true))
            : null;
        SevereDriver.Lightning(map, rng.NextDouble(), rng.NextDouble(), rng.NextDouble(), pawn?.PositionWorld);
    }

    /// <summary>Each colonist's pain and weather injuries.</summary>
    static void DevInjuries()
    {
        var map = Ascent.Worlds.World.Active?.ActiveMap;
        if (map == null)
        {
            return;
        }
        foreach (var pawn in map.GetSpawnedEntities<Human>().Where(x => x.Faction == FactionDecOf.Player))
        {
            // Only colonists with a ComplexHealthTracker have injury lists to report. Others are
            // skipped.
            if (pawn.Health is not ComplexHealthTracker health)
            {
                continue;
            }
            // Injuries are grouped by body part. Only those SevereDriver marks as weather or
            // body-heat injuries are kept, one text per injury.
            var injuries = health.Injuries
                .SelectMany(kv => kv.Value
                    .Where(i => SevereDriver.IsWeather(i) || SevereDriver.IsBodyHeat(i))
                    .Select(i => $"{kv.Key} {i.ReportLabel} -{i.Amount:0.#} ({i.Type?.InjuryLabel})"))
                .ToList();
            Log($"  {PawnKey(pawn)}: pain {health.Pain:0.00}{(health.IsDowned ? " DOWNED" : "")}{(health.IsDead ? " DEAD" : "")} · weather injuries [{string.Join(", ", injuries)}]");
        }
    }

    /// <summary>Moves the season preview the given days ahead (0 ends it).</summary>
    static void ShiftSeason(int days)
    {
        if (_current == null)
        {
            return;
        }
        // Days add up: two presses of DaysPerSeason preview two seasons ahead. Zero resets it.
        // Refresh then recomputes the sim at the shifted time.
        _current.DevShiftSec = days == 0 ? 0 : _current.DevShiftSec + days * Calendar.SecPerDay;
        _current.Refresh();
        Log($"dev: season preview {_current.DevShiftSec / Calendar.SecPerDay:0} days ahead -> {Describe(_current)}");
    }

    #region Dev trigger
    /// <summary>Reads and deletes a one-line command file; polled every 60 ticks in a dev session.</summary>
    static void DevTrigger()
    {
        // A one-line command file in the temp folder. It is read and then deleted, so each command
        // runs once.
        string trigger = Path.Combine(Path.GetTempPath(), "ashweather_dev.txt");
        if (!File.Exists(trigger))
        {
            return;
        }
        string cmd;
        try
        {
            cmd = File.ReadAllText(trigger).Trim();
            File.Delete(trigger);
        }
        catch
        {
            // A read or delete that throws leaves the file, so it is tried again on the next poll.
            return; // still being written: try next tick
        }
        // String.Split always yields at least one element, so parts[0] exists. An empty file gives
        // "" and falls to the unknown case.
        var parts = cmd.Split(' ');
        switch (parts[0])
        {
            case "report":
            {
                LogReport("trigger");
                break;
            }
            case "colonists":
            {
                ReportColonists();
                break;
            }
            case "set":
            {
                // Case-insensitive enum parse. "set rain now" also skips the blend.
                if (parts.Length > 1 && Enum.TryParse(parts[1], true, out WeatherKind k))
                {
                    SetWeather(k);
                    if (parts.Length > 2 && parts[2] == "now" && _current != null)
                    {
                        // A blend of 1 with From equal to To puts the new weather in place at
                        // once.
                        _current.Blend = 1;
                        _current.From = _current.To;
                        Log("dev: blended in at once");
                    }
                }

                break;
            }
            case "season+":
            {
                ShiftSeason(Calendar.DaysPerSeason);
                break;
            }
            case "season0":
            {
                ShiftSeason(0);
                break;
            }
            case "shelterscan":
            {
                ShelterScan();
                break;
            }
            case "moods":
            {
                DevMoods();
                break;
            }
            case "sight":
            {
                DevSight();
                break;
            }
            case "plants":
            {
                DevPlants();
                break;
            }
            case "growthsum":
            {
                var m = Ascent.Worlds.World.Active?.ActiveMap;
                if (m == null) break;
                var all = m.GetSpawnedEntities<Ascent.Entities.Plant>()
                    .Where(p => p.PlantDec != null && p.PlantDec.IsCrop).ToList();
                // Growth and fruit are summed over every crop plant, sown or not. A crop without a
                // fruit component adds 0 fruit.
                double g = all.Sum(p => p.Growth);
                double f = all.Sum(p => p.TryGetComponent<Ascent.Entities.FruitCarrierComp>(out var c)
                    ? c.FruitGrowth : 0.0);
                // Hour of day as total game hours modulo 24. Light is sampled at the first crop,
                // or at the origin when there is none.
                Log("dev: growthsum at " + (Ascent.Worlds.World.Active.Time.CurrentTime.TotalHours % 24.0).ToString("0.00") +
                    " h: " + all.Count + " crops, growth " + g.ToString("0.00000") + ", fruit " + f.ToString("0.00000") +
                    ", light " + m.Lighting.GetLightDataAt(
                        (all.FirstOrDefault()?.PositionWorld ?? Godot.Vector3.Zero).ToMapSpace()).ToString("0.000"));
                break;
            }
            case "buildorder":
            {
                if (Ascent.Worlds.World.Active?.ActiveMap == null)
                {
                    break;
                }
                if (parts.Length > 1 && parts[1] == "clear")
                {
                    _devOrder?.Cancel();
                    _devOrder = null;
                    Log("dev: build order cancelled");
                    break;
                }
                // The room with the most cells. With no rooms, FirstOrDefault yields the default
                // tuple, whose null room is caught below.
                var best = Rooms.All().OrderByDescending(r => r.cells.Length).FirstOrDefault();
                // A floor build dec whose name contains "Roof" is preferred, otherwise the first
                // floor dec.
                var floor = Database<BuildSiteDec_Floor>.List.FirstOrDefault(d => d.DecName.Contains("Roof"))
                    ?? Database<BuildSiteDec_Floor>.List.FirstOrDefault();
                if (best.room == null || floor == null)
                {
                    Log("dev: no fully built room or no floor build order");
                    break;
                }
                // The middle entry of the room's cell list, raised one tile, so the order sits
                // over the room.
                var at = best.cells[best.cells.Length / 2] + new Godot.Vector3I(0, 1, 0);
                _devOrder = (BuildSite)floor.MakeEntity();
                BuildSiteSpawner.Place(_devOrder, at.ToWorldSpace(), Godot.Vector3.Zero);
                Log($"dev: build order {floor.DecName} placed at {at}, over a room of " +
                    $"{best.cells.Length} tiles at {best.temp:0.0} °C (spawned {_devOrder.IsSpawned})");
                break;
            }
            case "solar":
            {
                DevSolar();
                break;
            }
            case "panelsnow":
            {
                // Invariant culture, so "0.5" parses the same on every locale. With no number, the
                // cover is left as it is and only described.
                if (parts.Length > 1
                    && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double cover))
                {
                    SnowClearing.SetAll(cover);
                }
                Log("dev: panels: " + SnowClearing.Describe());
                break;
            }
            case "effects":
            {
                // Any argument but "on", or none, turns effects off.
                Tunables.Effects = parts.Length > 1 && parts[1] == "on";
                Log("dev: effects " + (Tunables.Effects ? "on" : "off"));
                break;
            }
            case "force":
            {
                // None is not forceable, so "force none" does nothing.
                if (parts.Length > 1 && Enum.TryParse(parts[1], true, out SevereKind kind) && kind != SevereKind.None)
                {
                    ForceSevere(kind);
                }
                break;
            }
            case "warn":
            {
                if (parts.Length > 1 && Enum.TryParse(parts[1], true, out SevereKind kind) && kind != SevereKind.None)
                {
                    // The lead time in hours is optional. Without it, or when it fails to parse,
                    // SevereEvents.WarningHours is used.
                    WarnSevere(kind, parts.Length > 2 && double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double hours) ? hours : SevereEvents.WarningHours);
                }
                break;
            }
            case "stopsevere":
            {
                StopSevere();
                break;
            }
            case "look":
            {
                Log(Presentation.Describe());
                break;
            }
            case "shelter":
            {
                var map = Ascent.Worlds.World.Active?.ActiveMap;
                // With no sim, the severe kind prints as the enum's default value.
                Log($"shelter: {ShelterSeek.InsideCount} indoor tiles listed; severe {_current?.Active ?? default(SevereKind)}");
                if (map != null)
                {
                    foreach (var pawn in map.GetSpawnedEntities<Ascent.Entities.Human>()
                        .Where(x => x.Faction == Ascent.Worlds.FactionDecOf.Player))
                    {
                        if (Shelter.TryTileOf(map, pawn.PositionWorld, out var at))
                        {
                            Log($"  {PawnKey(pawn)} at {at}: {(Shelter.Sheltered(map, at) && Shelter.Indoors(map, at) ? "indoors" : "outside")}" +
                                $", task {pawn.ActiveTask?.GetType().Name ?? "-"}" +
                                $"{(pawn.ActiveTask is TaskIdle ti && ti.HasIdleTarget ? " (aimed)" : "")}" +
                                $"{(pawn.Mental?.InMentalState ?? false ? ", in a mental state" : "")}" +
                                $"{(pawn.Combat?.IsDrafted ?? false ? ", drafted" : "")}");
                        }
                    }
                }
                break;
            }
            case "holdbolt":
            {
                // A bad or missing number falls back to 160 ms, but the log line echoes the raw
                // argument.
                Presentation.HoldBolts(parts.Length > 1 && int.TryParse(parts[1], out int ms) ? ms : 160);
                Log("dev: bolts held " + (parts.Length > 1 ? parts[1] : "160") + " ms");
                break;
            }
            case "visuals":
            {
                Tunables.Visuals = parts.Length > 1 && parts[1] == "on";
                Log("dev: visuals " + (Tunables.Visuals ? "on" : "off"));
                break;
            }
            case "particles":
            {
                if (parts.Length > 1 && int.TryParse(parts[1], out int degree))
                {
                    // Clamped to 0..2, so 5 becomes 2 and -1 becomes 0.
                    Tunables.Particles = Math.Max(0, Math.Min(degree, 2));
                }
                Log("dev: particles " + Tunables.Particles);
                break;
            }
            case "outdoorwork":
            {
                Tunables.StopOutdoorWork = parts.Length > 1 && parts[1] == "on";
                Log("dev: stop outdoor work " + (Tunables.StopOutdoorWork ? "on" : "off"));
                break;
            }
            case "chop":
            {
                // Marks the trees nearest the first colonist for felling (20 by default).
                var map = Ascent.Worlds.World.Active?.ActiveMap;
                var pawn = map?.GetSpawnedEntities<Ascent.Entities.Human>()
                    .FirstOrDefault(x => x.Faction == Ascent.Worlds.FactionDecOf.Player);
                // A missing or unparsable count means 20.
                int want = parts.Length > 1 && int.TryParse(parts[1], out int wn) ? wn : 20;
                if (pawn == null)
                {
                    break;
                }
                // Only plants the chop order accepts as targets, nearest first by squared
                // distance, up to the wanted count.
                var near = map.GetSpawnedEntities<Ascent.Entities.Plant>()
                    .Where(p => Ascent.Entities.OrderDecOf.Chop.Worker.IsValidTarget(p))
                    .OrderBy(p => p.PositionWorld.DistanceSquaredTo(pawn.PositionWorld)).Take(want).ToList();
                foreach (var tree in near)
                {
                    map.OrderManager.SetOrder(tree, Ascent.Entities.OrderDecOf.Chop);
                }
                Log($"dev: {near.Count} trees marked for felling");
                break;
            }
            case "sounds":
            {
                Tunables.Sounds = parts.Length > 1 && parts[1] == "on";
                Log("dev: sounds " + (Tunables.Sounds ? "on" : "off"));
                break;
            }
            case "fps":
            {
                // The first argument is a label, "probe" by default. The second is a duration, 10
                // when absent or unparsable.
                Presentation.StartFps(parts.Length > 1 ? parts[1] : "probe",
                    parts.Length > 2 && double.TryParse(parts[2], out double s) ? s : 10);
                break;
            }
            case "strike":
            {
                // "cam" strikes at the camera's target, "me" near a colonist, anything else at a random spot.
                if (parts.Length > 1 && parts[1] == "cam" && Ascent.Maps.CameraManager.Target != null)
                {
                    // Zero draws with an explicit camera-target position.
                    SevereDriver.Lightning(Ascent.Worlds.World.Active?.ActiveMap, 0, 0, 0,
                        Ascent.Maps.CameraManager.Target.GlobalPosition);
                }
                else
                {
                    DevStrike(parts.Length > 1 && parts[1] == "me");
                }
                break;
            }
            case "strikewall":
            {
                var m = Ascent.Worlds.World.Active?.ActiveMap;
                // The first wall whose health is a SimpleHealthTracker, so its health can be
                // printed before and after.
                var w = m?.GetSpawnedEntities<Ascent.Entities.Wall>()
                    .FirstOrDefault(x => x.Health is Ascent.Entities.SimpleHealthTracker);
                if (w == null)
                {
                    Log("dev: no wall to strike");
                    break;
                }
                var h = (Ascent.Entities.SimpleHealthTracker)w.Health;
                Log($"dev: striking {w.Dec?.DecName} at {w.PositionWorld}, health {h.CurrentHealth}/{h.MaxHealth}");
                // "max" passes a draw near the top of its range, anything else the middle.
                SevereDriver.Lightning(m, 0, parts.Length > 1 && parts[1] == "max" ? 0.999 : 0.5, 0, null, target: w);
                break;
            }
            case "injuries":
            {
                DevInjuries();
                break;
            }
            case "fireinroom":
            {
                // Spawns a campfire (or the named building) inside a walled room, to test a fire's warmth indoors.
                var map = Ascent.Worlds.World.Active?.ActiveMap;
                var pawn = map?.GetSpawnedEntities<Ascent.Entities.Human>()
                    .FirstOrDefault(x => x.Faction == Ascent.Worlds.FactionDecOf.Player);
                if (pawn == null || !Shelter.TryTileOf(map, pawn.PositionWorld, out var at))
                {
                    break;
                }
                // Rooms of 12 to 400 tiles in a fixed order; the optional second number skips that many.
                int skip = parts.Length > 2 && int.TryParse(parts[2], out int sk) ? sk : 0;
                // The sort key for each room is its smallest X*1000+Z over its cells. For example,
                // a lowest cell at x 3, z 7 gives 3007.
                var pick = Rooms.All()
                    .Where(r => r.cells.Length >= 12 && r.cells.Length <= 400)
                    .OrderBy(r => r.cells.Min(x => x.X * 1000 + x.Z)).Skip(skip).FirstOrDefault();
                if (pick.room == null)
                {
                    Log("dev: no walled room for a fire");
                    break;
                }
                // The average of the room's cells. The spot is then the cell nearest that point,
                // which lies inside the room even if the room is not convex.
                var mid = new Godot.Vector3(
                    (float)pick.cells.Average(x => x.X), (float)pick.cells.Average(x => x.Y),
                    (float)pick.cells.Average(x => x.Z));
                // The tile nearest the middle of the room.
                var spot = pick.cells.OrderBy(x => new Godot.Vector3(x.X, x.Y, x.Z).DistanceSquaredTo(mid)).First();
                string which = parts.Length > 1 ? parts[1] : "Campfire";
                // The dec is looked up by name. An unknown name leaves fire null and logs instead.
                var fire = Database<Ascent.Entities.EntityDec>.Get(which)?.MakeEntity();
                if (fire == null)
                {
                    Log($"dev: no {which} dec");
                    break;
                }
                fire.Spawn(map, spot.ToWorldSpace(), true);
                Log($"dev: {which} at {spot} in a room of {pick.cells.Length} tiles ({pick.temp:0.0} °C), spawned {fire.IsSpawned}");
                break;
            }
            case "fuelbraziers":
            {
                // Dev: set every brazier's fuel to <n> logs of wood (10 by default;
                // 0 = empty them all) and print them.
                double logs = parts.Length > 1
                    && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double n) ? n : ClimateDevices.Capacity;
                // Every brazier on the active map gets the given fuel, then each climate device
                // prints a line.
                ClimateDevices.DevSetAll(Ascent.Worlds.World.Active?.ActiveMap, logs);
                foreach (var line in ClimateDevices.Describe())
                    Log("  " + line);
                break;
            }
            case "rooms":
            {
                // Dev: rooms, warmth and climate devices, then the power grid.
                double air = _devAirC ?? (_current?.AirC ?? 0);
                // Room temperatures are described against the dev air, else the sim's air, else 0
                // with no sim.
                foreach (var line in Rooms.Describe(air))
                    Log("  " + line);
                foreach (var line in Warmth.Describe())
                    Log("  " + line);
                foreach (var line in ClimateDevices.Describe())
                    Log("  " + line);
                var map = Ascent.Worlds.World.Active?.ActiveMap;
                if (map?.ElectricGrid is { } grid)
                {
                    Log($"  power grid: {grid.Consumption} W wanted, {grid.Production} W made");
                }
                break;
            }
            case "air":
            {
                // Dev: pin the air temperature colonists feel; "air" alone hands control back to the sim.
                _devAirC = parts.Length > 1
                    && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double a) ? a : null;
                // A missing or unparsable number clears the override, so "air" alone and "air
                // warm" both hand control back to the sim.
                Log("dev: colonists feel air of " + (_devAirC.HasValue ? _devAirC.Value.ToString("0.#") + " °C" : "the sim"));
                break;
            }
            case "bodyheat":
            {
                // Dev: set a living colonist's hypothermia ("hypothermia 0.4") or heatstroke
                // fraction; it only writes the exposure clock the sim keeps.
                var map = Ascent.Worlds.World.Active?.ActiveMap;
                // Needs a kind and a number, as in "bodyheat hypo 0.4". Anything shorter, or an
                // unparsable number, does nothing.
                if (map == null || parts.Length < 3 || !double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                {
                    break;
                }
                // "all" hits every living colonist; otherwise the first one.
                foreach (var pawn in map.GetSpawnedEntities<Ascent.Entities.Human>()
                    .Where(x => x.Faction == Ascent.Worlds.FactionDecOf.Player && !(x.Health?.IsDead ?? true))
                    .Take(parts.Length > 3 && parts[3] == "all" ? int.MaxValue : 1))
                {
                    // The meters written here are the same State entries that StepExposure reads.
                    var m = State.MetersFor(PawnKey(pawn));
                    // Any kind beginning with "hypo" sets hypothermia. Anything else sets
                    // heatstroke. The value is clamped to 0..1.
                    if (parts[1].StartsWith("hypo"))
                        m.Hypothermia = Climate.Clamp01(v);
                    else
                        m.Heatstroke = Climate.Clamp01(v);
                    Log($"dev: {PawnKey(pawn)} hypothermia {m.Hypothermia:0.00} heatstroke {m.Heatstroke:0.00}");
                }
                break;
            }
            case "harm":
            {
                // Dev: force one frostbite or burn hit so it can be seen without waiting for a storm.
                var map = Ascent.Worlds.World.Active?.ActiveMap;
                var pawn = map?.GetSpawnedEntities<Ascent.Entities.Human>()
                    .FirstOrDefault(x => x.Faction == Ascent.Worlds.FactionDecOf.Player);
                string kind = parts.Length > 1 ? parts[1] : "frostbite";
                // A burn spreads over all parts with a scaled 6. Anything else is frostbite on the
                // frostbite parts with a scaled 2. The returned part name is null when no part had
                // room.
                var (p, hit) = kind == "burn"
                    ? SevereDriver.Hurt(pawn, SevereDriver.AllParts(pawn), 0, Harm.Scaled(6), "burn")
                    : SevereDriver.Hurt(pawn, Harm.FrostbiteParts, 0, Harm.Scaled(2), "frostbite");
                Log($"dev: harm {kind} on {(pawn == null ? "nobody" : PawnKey(pawn))}: {p ?? "no part had room"} -{hit}");
                break;
            }
            case "chip":
            {
                // Dev: read back what the needs rail would show, without needing the page.
                Log($"chip: '{SevereDriver.ChipText()}' / tooltip: {SevereDriver.ChipTooltip().Replace("\n", " | ")}");
                break;
            }
            case "setting":
            {
                // Dev: set a player setting directly (the same statics the settings page writes).
                if (parts.Length > 2)
                {
                    switch (parts[1])
                    {
                        // These parse straight into the static fields. A failed int.TryParse
                        // writes 0, so "setting severity x" sets severity 0.
                        case "severity": int.TryParse(parts[2], out SevereSettings.Severity); break;
                        case "frequency": int.TryParse(parts[2], out SevereSettings.Frequency); break;
                        case "fahrenheit": Tunables.Fahrenheit = parts[2] == "on"; break;
                        case "injuries": Tunables.Injuries = parts[2] == "on"; break;
                    }
                    Log($"dev: setting {parts[1]} = {parts[2]}");
                }
                break;
            }
            case "surface":
            {
                // The surface other mods read, read the way a client reads it.
                bool ok = Shared.TryRead(CapabilityOwner, CapabilityName, CapabilityVersion,
                    out Dictionary<string, object>? report);
                Log($"surface read: {(ok && report != null ? string.Join(", ", report.Select(kv => kv.Key + "=" + kv.Value)) : "nothing")}");
                break;
            }
            default:
            {
                // The whole trimmed command is echoed, so a typo can be seen in the log.
                Log($"dev trigger: unknown '{cmd}'");
                break;
            }
        }
    }

    /// <summary>Each colonist's weather-effect moods and the state they add up to (dev trigger "moods").</summary>
    static void DevMoods()
    {
        var map = Ascent.Worlds.World.Active?.ActiveMap;
        if (map == null)
        {
            return;
        }
        foreach (var pawn in map.GetSpawnedEntities<Human>().Where(x => x.Faction == FactionDecOf.Player))
        {
            // Only mood effects whose dec names start with "AshWeather_" are listed. A colonist
            // without a mood tracker gets an empty list.
            var effects = pawn.Mood?.ConditionalEffects?.Where(e => e.DecName.StartsWith("AshWeather_")).Select(e => e.Label).ToList()
                          ?? new List<string>();
            // Move speed is printed against its base value, so the weather's walk factor can be
            // compared with the stat the game computes.
            float speed = pawn.Stats.GetValue(StatDecOf.MoveSpeed);
            float baseV = StatDecOf.MoveSpeed.GetBaseValueFor(pawn);
            Log($"  {PawnKey(pawn)}: moods [{string.Join(", ", effects)}] · walk ×{EffectsDriver.WalkOf(pawn):0.00} (MoveSpeed {speed:0.00} of {baseV:0.00}) · rest ×{EffectsDriver.RestOf(pawn):0.00} · mood {pawn.Mood?.CurrentMood:0.00}");
        }
    }
    /// <summary>Dev trigger "sight": the current sight factor and which tiles 4 to 12 away from a colonist are hidden at range 10.</summary>
    static void DevSight()
    {
        var map = Ascent.Worlds.World.Active?.ActiveMap;
        var pawn = map?.GetSpawnedEntities<Human>().FirstOrDefault(x => x.Faction == FactionDecOf.Player);
        if (pawn == null || !Shelter.TryTileOf(map, pawn.PositionWorld, out var at))
        {
            return;
        }
        var hidden = new List<int>();
        // Probes tiles 4 to 12 along +X from the colonist's tile and asks fog of war which are
        // hidden in darkness at range 10.
        for (int d = 4; d <= 12; d++)
        {
            if (map.FogOfWar.IsConcealedByDarkness(at + new Godot.Vector3I(d, 0, 0), at, 10f))
            {
                hidden.Add(d);
            }
        }
        Log($"sight ×{EffectsDriver.Sight:0.00} (effects {(Tunables.Effects ? "on" : "off")}), hour {Hour()}: at range 10 from {PawnKey(pawn)}, hidden at {(hidden.Count == 0 ? "none" : string.Join(",", hidden))}");
    }

    /// <summary>Dev trigger "plants": crop counts, fruit, frost and the growth notes of a few plants.</summary>
    private static void DevPlants()
    {
        var map = Ascent.Worlds.World.Active?.ActiveMap;
        if (map == null)
        {
            return;
        }
        var all = map.GetSpawnedEntities<Ascent.Entities.Plant>().ToList();
        var crops = all.Where(p => p.PlantDec != null && p.PlantDec.IsCrop).ToList();
        // Sown crops are those EffectsDriver.IsSown accepts. The remaining crop plants are printed
        // as wild.
        var sown = crops.Where(p => EffectsDriver.IsSown(map, p, out _)).ToList();
        Log($"plants {all.Count}: crop plants {crops.Count}, sown {sown.Count}; wild growth ×{EffectsDriver.WildFactor:0.00}; last pass {EffectsDriver.LastPlantsMs:0.0} ms");
        var (frozen, longFrozen) = EffectsDriver.FrostStats();
        int fruiting = sown.Count(p => p.TryGetComponent<Ascent.Entities.FruitCarrierComp>(out var f) && f.FruitGrowth > 0);
        int bearing = sown.Count(p => p.TryGetComponent<Ascent.Entities.FruitCarrierComp>(out _));
        // Roofed counts sown crops on a sheltered tile, whether or not the room is finished.
        int roofed = sown.Count(p => Shelter.TryTileOf(map, p.PositionWorld, out var t) && Shelter.Sheltered(map, t));
        Log($"  sown: {bearing} bear fruit ({fruiting} with fruit now), {roofed} under a roof; frost: {frozen} in it, {longFrozen} an hour or more");
        foreach (var p in sown.Take(4))
        {
            Log($"  sown {p.PlantDec.DecName} growth {p.Growth:P0}" +
                $"{(p.TryGetComponent<Ascent.Entities.FruitCarrierComp>(out var f) ? $" fruit {f.FruitGrowth:P0}" : "")}: {EffectsDriver.NoteOf(p) ?? "(no note)"}");
        }
        foreach (var p in crops.Where(c => !sown.Contains(c)).Take(2))
        {
            Log($"  wild {p.PlantDec.DecName} growth {p.Growth:P0}: {EffectsDriver.NoteOf(p) ?? "(no note)"}");
        }
    }

    static void DevSolar()
    {
        var map = Ascent.Worlds.World.Active?.ActiveMap;
        if (map == null)
        {
            return;
        }
        var panels = map.GetSpawnedEntities<SolarPowerGenerator>().ToList();
        // The sky factor, each panel's current output and the panel snow state, on one line.
        Log($"solar ×{EffectsDriver.SolarFactor:0.00} (sky): {panels.Count} panel(s), output {string.Join(", ", panels.Select(p => p.GetOutput()))}; {SnowClearing.Describe()}");
    }

    static void ShelterScan()
    {
        var map = Ascent.Worlds.World.Active?.ActiveMap;
        if (map?.Data == null)
        {
            return;
        }
        // A sorted set of the levels colonists stand on. Each level is scanned once, even when
        // several colonists share it.
        var levels = new SortedSet<int>();
        foreach (var pawn in map.GetSpawnedEntities<Human>().Where(x => x.Faction == FactionDecOf.Player))
        {
            if (Shelter.TryTileOf(map, pawn.PositionWorld, out var at))
            {
                levels.Add(at.Y);
            }
        }
        foreach (int y in levels)
        {
            int coveredCount = 0, walledCount = 0, bothCount = 0;
            int minX = int.MaxValue, minZ = int.MaxValue, maxX = int.MinValue, maxZ = int.MinValue;
            // Every tile in the level's X by Z bounds is tested, and a bounding box is kept of the
            // covered tiles.
            for (int x = 0; x < map.Data.Bounds.X; x++)
            {
                for (int z = 0; z < map.Data.Bounds.Z; z++)
                {
                    var t = new Godot.Vector3I(x, y, z);
                    bool cov = Shelter.Sheltered(map, t);
                    bool wall = Shelter.Walled(map, t);
                    if (cov)
                    {
                        coveredCount++;
                        minX = Math.Min(minX, x);
                        maxX = Math.Max(maxX, x);
                        minZ = Math.Min(minZ, z);
                        maxZ = Math.Max(maxZ, z);
                    }
                    if (wall)
                    {
                        walledCount++;
                    }
                    if (cov && wall)
                    {
                        bothCount++;
                    }
                }
            }
            Log($"shelter scan, layer {y} of {map.Data.Bounds.X}x{map.Data.Bounds.Z}: covered {coveredCount}, walled {walledCount}, both {bothCount}" + (coveredCount > 0 ? $", covered within x {minX}..{maxX} z {minZ}..{maxZ}" : ""));
        }
        foreach (var pawn in map.GetSpawnedEntities<Human>().Where(x => x.Faction == FactionDecOf.Player))
        {
            if (Shelter.TryTileOf(map, pawn.PositionWorld, out var at))
            {
                Log($"  {PawnKey(pawn)} at {at}: covered {Shelter.Sheltered(map, at)}, walled {Shelter.Walled(map, at)}");
            }
        }
    }

    internal static void Log(string m)
    {
        try
        {
            // The ASHWEATHER_LOG environment variable overrides the temp-folder log path.
            string path = Environment.GetEnvironmentVariable("ASHWEATHER_LOG")
                          ?? Path.Combine(Path.GetTempPath(), "ashweather.log");
            // Each line is appended with the local clock time. Any failure is swallowed, so
            // logging never throws into its caller.
            File.AppendAllText(path, DateTime.Now.ToString("HH:mm:ss") + "  " + m + Environment.NewLine);
        }
        catch
        {
        }
    }

    /// <summary>
    /// The game's hour of day at the current time, with one decimal.
    /// </summary>
    internal static string Hour() =>
        Calendar.HourOfDay(Ascent.Worlds.World.Active.Time.CurrentTime.TotalSeconds).ToString("0.0");
    #endregion

}
