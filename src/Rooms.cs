using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using RenriMex.NativeKit;
using Godot;
using HarmonyLib;

namespace AshWeather;

/// <summary>
/// One temperature per enclosed room.
///
/// Like every other model this one is session state: nothing is serialized, so
/// a reload starts the rooms wherever the outside air is.
///
/// The room's tiles and its wall list are fetched once per room, the heat
/// sources once per map per reading.
/// </summary>
internal static class Rooms
{
    private sealed class State
    {
        public double T = double.NaN;
        /// <summary>The room's tiles and the walls that make it — cached with the state.</summary>
        public Vector3I[] Tiles;
        public Wall[] Walls;
        /// <summary>The roofed fraction, and complete = roofed and no build order open (computed in StepMap).</summary>
        public double Roofed;
        public bool Complete;
        public int OpenOrders;
        /// <summary>The sources seen for this room this reading (for the probe).</summary>
        public int Sources;
        public string SourceNames = "";
        /// <summary>The floating readout over the room, and what it currently shows.</summary>
        public Label3D Label;
        public string Shown;
    }

    private static Map _map;
    /// <summary>
    /// Keyed weakly by Room, so a room object the game drops takes its state with it. Clear swaps
    /// in a new table instead of emptying this one.
    /// </summary>
    private static ConditionalWeakTable<Room, State> _states = new();
    private static readonly List<(Room room, State state)> Live = new();
    /// <summary>
    /// Caps the rooms tracked per reading. Both the level loop and the inner loop check it, so
    /// listing stops as soon as the cap is reached.
    /// </summary>
    private const int MaxRooms = 400;
    private static readonly FieldInfo WallsField = AccessTools.Field(typeof(Room), "walls");
    private static readonly FieldInfo CraftStation = AccessTools.Field(typeof(TaskCraft), "station");

    /// <summary>
    /// The live temperature of the room containing a tile, if there is one (for the
    /// probe and the event log, where the class|own-heat|room triple should be one
    /// state line).
    /// </summary>
    public static bool TryTemp(Map map, Vector3I tile, out double c)
    {
        c = double.NaN;
        var room = Shelter.RoomOf(map, tile);
        if (room == null || room.IsOutdoors
            || !_states.TryGetValue(room, out var s) || double.IsNaN(s.T)) return false;
        c = s.T;
        return true;
    }

    /// <summary>
    /// Rooms with a real temperature and a finished roof — the food-room census.
    /// </summary>
    public static IEnumerable<(Room room, double temp, Vector3I[] cells)> All()
        => Live.Where(x => !double.IsNaN(x.state.T) && x.state.Complete)
               .Select(x => (x.room, x.state.T, x.state.Tiles));

    /// <summary>
    /// Is this room indoors (enclosed AND roofed AND nothing half-built on top of
    /// it)? Off the render path.
    /// </summary>
    public static bool IsComplete(Room r)
        => r != null && _states.TryGetValue(r, out var s) && s.Complete;

    /// <summary>
    /// Open (unfinished) build orders per tile, counted from the site's position:
    /// a floor site is ON the roof it completes, so it counts at the tile beneath
    /// it; anything else counts at its own tile. Furniture sites and sites with no
    /// tile contribute nothing. Read once per reading, before the rooms render.
    /// </summary>
    private static Dictionary<Vector3I, int> OpenOrders(Map map)
    {
        var d = new Dictionary<Vector3I, int>();
        foreach (var s in map.GetSpawnedEntities<BuildSite>())
        {
            if (s == null || s is BuildSite_Furniture) continue; // doors/gates aren't walls
            if (!Shelter.TryTileOf(map, s.PositionWorld, out var tile)) continue;
            // A floor site is counted one tile lower, at the room tile whose roof it finishes.
            var t = s is BuildSite_Floor ? tile - new Vector3I(0, 1, 0) : tile;
            d[t] = d.TryGetValue(t, out var n) ? n + 1 : 1;
        }
        return d;
    }

    /// <summary>
    /// Orders standing in the room. 0 whether nobody is building or the scan
    /// failed — the caller marks that (a log line), because "zero" and "didn't
    /// look" print identically in the probe.
    /// </summary>
    private static int OrdersOn(State s, Dictionary<Vector3I, int> orders)
    {
        if (orders.Count == 0 || s.Tiles.Length == 0) return 0;
        var n = 0;
        foreach (var t in s.Tiles) if (orders.TryGetValue(t, out var k)) n += k;
        return n;
    }

    public static void StepMap(Map map, WeatherSim sim, double airC, double dtH)
    {
        if (map?.RoomManager == null) return;
        // A different map drops every state and label, so no temperature carries over between
        // maps.
        if (map != _map) { Clear(); _map = map; }

        // Gather this reading's rooms (cheap enumeration) and reconcile the cache
        // (fetch the walls once per new room; drop rooms gone since the last one).
        var cur = new List<(Room room, State state)>();
        try
        {
            for (int y = 0; y < map.Data.Bounds.Y && cur.Count < MaxRooms; y++)
                foreach (var r in map.RoomManager.Rooms(y))
                {
                    if (r == null || r.IsOutdoors) continue;
                    // GetValue creates the state the first time a room is seen. Null Tiles marks a
                    // state that has not yet been filled.
                    var s = _states.GetValue(r, _ => new State());
                    if (s.Tiles == null)
                    {
                        s.Tiles = r.Tiles().ToArray();
                        // If the reflected field is missing or is not a Wall[], the room gets no
                        // walls. It then exchanges no heat through walls.
                        s.Walls = WallsField?.GetValue(r) as Wall[] ?? System.Array.Empty<Wall>();
                    }
                    cur.Add((r, s));
                    if (cur.Count >= MaxRooms) break;
                }
        }
        catch (System.Exception e) { WeatherMod.LogOnce("roomlist", "rooms: could not list the rooms: " + e.Message); return; }

        // This runs only when listing succeeded. A failed listing returns early and leaves last
        // reading's rooms and labels in place. Rooms missing from this reading lose their label
        // here.
        foreach (var (r, s) in Live)
            if (!cur.Any(x => x.room == r)) FreeLabel(s);
        Live.Clear();
        Live.AddRange(cur);
        // Reset before the heat pass appends to them, so the probe lists only this reading's
        // sources.
        foreach (var (_, s) in Live) s.SourceNames = "";

        // The heat sources inside each room (once per map per reading).
        var heatIn = new Dictionary<Room, List<HeatSource>>();
        try
        {
            RenriMex.NativeKit.Shared.TryRead(Temperature.HeatOwner, Temperature.HeatName, Temperature.HeatVersion, out Dictionary<string, object> sources);
            var worked = Worked(map);
            foreach (var e in map.GetSpawnedEntities<Entity>())
            {
                var name = e?.Dec?.DecName;
                if (name == null || !Temperature.TryHeat(name, sources, out var src)) continue;
                if (!Shelter.TryTileOf(map, e.PositionWorld, out var tile)) continue;
                var room = Shelter.RoomOf(map, tile);
                if (room == null || room.IsOutdoors) continue;
                // Worked example: cap 12 °C with a passive floor of 15 °C gives 15 °C. With a
                // floor of 9 °C the cap of 12 °C stays.
                var on = On(e, src.when, worked);
                // A damp source holds the room at least at the passive floor for the
                // outside air and its wetness, where that is warmer than its own cap.
                var capC = src.when == HeatWhen.Damp
                    ? System.Math.Max(src.cap, Temperature.PassiveFloorC(airC, sim.Wetness, Temperature.EffectivenessOf(name))) : src.cap;
                // A thermostat overrides both the cap and the damp floor.
                if (Thermostat.Has(e)) capC = Thermostat.Target(e); // a set thermostat is a set temperature
                // Every source is named, including those that are off. Only sources that are on
                // reach heatIn.
                if (_states.TryGetValue(room, out var rs)) rs.SourceNames += name + (on ? "" : " (off)") + " ";
                if (!on) continue;
                if (!heatIn.TryGetValue(room, out var l)) heatIn[room] = l = new List<HeatSource>();
                l.Add(new HeatSource(src.gain, capC));
            }
        }
        catch (System.Exception e) { WeatherMod.LogOnce("roomheat", "rooms: could not find the heat sources: " + e.Message); }

        // The open (unfinished) build orders this reading (one scan per map per
        // reading, not per room).
        Dictionary<Vector3I, int> orders;
        // If the scan fails, the table is empty. Every room then counts zero orders and can be
        // complete on its roof alone.
        try { orders = OpenOrders(map); }
        catch (System.Exception e) { WeatherMod.LogOnce("roomorders", "rooms: could not list the build orders: " + e.Message); orders = new(); }
        // The neighbours' temperatures, taken for this reading's rooms before any
        // of them steps.
        var roomT = Live.ToDictionary(x => x.room, x => x.state.T);
        foreach (var (r, s) in Live)
        {
            try
            {
                // The roofed state, read fresh each reading.
                int roofed = 0;
                foreach (var t in s.Tiles) if (Shelter.Sheltered(map, t)) roofed++;
                // Example: 18 of 24 tiles sheltered gives 0.75.
                s.Roofed = s.Tiles.Length == 0 ? 0 : (double)roofed / s.Tiles.Length;
                s.OpenOrders = OrdersOn(s, orders);
                // A room with no tiles is never complete.
                s.Complete = s.Tiles.Length > 0 && roofed == s.Tiles.Length && s.OpenOrders == 0;
                var sides = Sides(map, r, s, airC, roomT);
                heatIn.TryGetValue(r, out var heat);
                s.Sources = heat?.Count ?? 0;
                if (double.IsNaN(s.T)) s.T = airC; // a fresh start: air temperature
                s.T = RoomHeat.Step(s.T, airC, s.Tiles.Length, s.Roofed, sides, heat, dtH);
                // Runs after the step, so the readout shows the new temperature.
                Label(map, s);
            }
            catch (System.Exception e) { WeatherMod.LogOnce("roomstep", "rooms: a room could not be stepped: " + e.Message); }
        }
    }

    public static void Clear()
    {
        foreach (var (_, s) in Live) FreeLabel(s);
        Live.Clear();
        _states = new ConditionalWeakTable<Room, State>();
        _map = null;
    }

    /// <summary>The stations someone is crafting at right now.</summary>
    static HashSet<Entity> Worked(Map map)
    {
        var set = new HashSet<Entity>();
        // Without the reflected field nothing counts as worked, so Worked sources always stay off.
        if (CraftStation == null) return set;
        foreach (var h in map.GetSpawnedEntities<Human>())
            if (h?.ActiveTask is TaskCraft task && CraftStation.GetValue(task) is Entity station) set.Add(station);
        return set;
    }

    static bool On(Entity e, HeatWhen when, HashSet<Entity> worked) => when switch
    {
        HeatWhen.Worked => worked.Contains(e),
        HeatWhen.Powered => !e.TryGetComponent<PoweredComp>(out var p) || p.HasPower,
        HeatWhen.Lit => ClimateDevices.Lit(e),
        _ => true,
    };

    /// <summary>
    /// The room's walls grouped by what is on their far side: another room with a
    /// known temperature, or the outside air.
    /// </summary>
    static List<WallSide> Sides(Map map, Room r, State s, double airC, Dictionary<Room, double> temps)
    {
        var outside = 0;
        var shared = new Dictionary<Room, int>();
        foreach (var w in s.Walls)
        {
            // Destroyed walls and walls without a tile count toward no side at all.
            if (w == null || w.IsDestroyed || !Shelter.TryTileOf(map, w.PositionWorld, out var tile)) continue;
            // A wall lies between its own tile and the one behind it, by orientation.
            var behind = w.Orientation == Wall.WallOrientation.Vertical
                ? tile + new Vector3I(-1, 0, 0) : tile + new Vector3I(0, 0, -1);
            // The far side is whichever of the two tiles is not in this room.
            var far = r.ContainsTile(tile) ? behind : tile;
            var other = Shelter.RoomOf(map, far);
            // Only another indoor room with a known temperature counts as shared. Walls to itself,
            // to outdoors, to unknown rooms or to nothing count as outside air.
            if (other != null && !other.IsOutdoors && other != r
                && temps.TryGetValue(other, out var t) && !double.IsNaN(t))
                shared[other] = shared.TryGetValue(other, out var n) ? n + 1 : 1;
            else
                outside++;
        }
        var sides = new List<WallSide>();
        // Example: 5 walls to the air and 3 to room B give two sides, (5, air) and (3, B's
        // temperature).
        if (outside > 0) sides.Add(new WallSide(outside, airC, true));
        foreach (var kv in shared) sides.Add(new WallSide(kv.Value, temps[kv.Key], false));
        return sides;
    }

    /// <summary>One readout per room at its tile nearest the interior centroid, in the
    /// world's own face (Label3D at GlobalPosition), tinted cold blue / neutral / warm amber
    /// so the eye finds a heated hold without reading the numbers. Created on demand, retinted
    /// and re-texted only when the value shown changes; freed when the labels are switched
    /// off or the room is gone.</summary>
    static void Label(Map map, State s)
    {
        // Turning off the labels or the effects removes any existing readout.
        if (!Tunables.RoomLabels || !EffectsDriver.On || s.Tiles.Length == 0) { FreeLabel(s); return; }
        // An unfinished room says so instead of a number.
        var shown = s.Complete ? SevereDriver.Temp(s.T) : "unfinished";
        // Text and tint refresh only when the shown string changes. An unfinished room keeps its
        // tint while its temperature moves.
        if (s.Label != null && GodotObject.IsInstanceValid(s.Label) && s.Shown == shown) return;
        if (s.Label == null || !GodotObject.IsInstanceValid(s.Label))
        {
            var main = GameRoot.MainNode;
            if (main == null) return; // renderer off or no main yet — retried next reading
            // Interior centroid → the tile nearest it (min squared distance).
            var mid = new Vector3(
                (float)s.Tiles.Average(t => t.X),
                (float)s.Tiles.Average(t => t.Y),
                (float)s.Tiles.Average(t => t.Z));
            // The centroid of an L-shaped room can fall outside it, hence the nearest real tile.
            // On ties the first tile in Tiles order wins.
            var tile = s.Tiles.OrderBy(t => new Vector3(t.X, t.Y, t.Z).DistanceSquaredTo(mid)).First();
            s.Label = new Label3D
            {
                Name = "AshWeatherRoomTemp",
                FontSize = 40,            // small at PixelSize → low fill cost on screen
                OutlineSize = 10,         // legible against the brightest floor
                PixelSize = 0.006f,
                Billboard = BaseMaterial3D.BillboardModeEnum.Enabled, // always faces the camera
                Modulate = new Color(1f, 1f, 1f, 0.85f),
                OutlineModulate = new Color(0, 0, 0, 0.7f),
                NoDepthTest = false,      // hide behind walls — the in-world truth
                Shaded = false,
            };
            main.AddChild(s.Label);
            // Set after AddChild, because GlobalPosition needs the node inside the scene tree.
            s.Label.GlobalPosition = tile.ToWorldSpace() + new Vector3(0, 0.12f, 0); // float just above the tile's top face
        }
        s.Label.Text = shown;
        s.Label.Modulate = Tint(s.T);
        s.Shown = shown;
    }

    static Color Tint(double c)
    {
        // Bands: below -2 is cold, -2 to under 10 is brisk, above 26 is warm. Exactly 10 or 26
        // stays neutral.
        if (c < -2) return new Color(0.55f, 0.75f, 1f, 0.9f);   // cold
        if (c < Temperature.ComfortMinC) return new Color(0.8f, 0.9f, 1f, 0.85f);    // brisk
        if (c > Temperature.ComfortMaxC) return new Color(1f, 0.75f, 0.45f, 0.9f);   // warm
        return new Color(1f, 1f, 1f, 0.85f);                    // neutral band (10–26°C)
    }

    static void FreeLabel(State s)
    {
        if (s?.Label != null && GodotObject.IsInstanceValid(s.Label)) s.Label.QueueFree();
        // References are cleared even when the node is already gone, so the next Label call builds
        // a new one.
        if (s != null) { s.Label = null; s.Shown = null; }
    }

    /// <summary>Per-room console lines for the probe.</summary>
    public static IEnumerable<string> Describe(double airC)
    {
        if (Live.Count == 0) { yield return "no walled rooms"; yield break; }
        foreach (var (r, s) in Live)
        {
            // A room with no tiles prints at the default tile.
            var tile = s.Tiles.Length > 0 ? s.Tiles[0] : default(Vector3I);
            yield return $"room at {tile}: {s.T:0.0} °C (air {airC:0.0}), {s.Tiles.Length} tiles, {s.Walls.Length} walls, roofed {s.Roofed:P0}, {(s.Complete ? "indoors" : s.OpenOrders > 0 ? $"NOT indoors ({s.OpenOrders} build order(s) open)" : "NOT indoors (roof unfinished)")}, heat sources {s.Sources} [{s.SourceNames.Trim()}]";
        }
    }
}
