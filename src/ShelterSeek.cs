using System.Collections.Generic;
using System.Linq;

using RenriMex.NativeKit;

using Ascent;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;

using Godot;

namespace AshWeather;

// The sheltered tiles of the finished indoor rooms of one map, rebuilt
// when the map or the weather step changes, and the spot an idle person
// walks to while a severe front is on.
internal static class ShelterSeek
{
    private static Map _builtFor;
    /// <summary>
    /// NaN equals nothing, so after Clear the step check always fails and the list is rebuilt.
    /// </summary>
    private static double _builtAt = double.NaN;

    internal static int InsideCount => _inside.Count;

    // A cap, so the shared tile list cannot grow without bound on a
    // colossal map; the list is rebuilt at most once a step.
    private const int MaxTiles = 4000;

    // Distances before reachability, so only the nearest few get a path.
    private const int Probes = 4;

    // Rotates the pick among the nearby cells, so a group does not
    // converge and sit on one tile.
    private static int _wander;

    private static List<Vector3I> _inside = new();

    /// <summary>
    /// Returns a cell of the same room on the same level, at most six tiles away on X and Z, or the
    /// current tile when none qualifies.
    /// </summary>
    private static Vector3I? StayIn(Map map, Vector3I here)
    {
        Room r = Shelter.RoomOf(map, here);
        if (r == null)
            return null;
        // sheltered cells of the same room on this level, within six tiles
        List<Vector3I> scatter =
            [
                .. _inside.Where(t => t.Y == here.Y
                    && System.Math.Abs(t.X - here.X) <= Behaviour.IndoorWander
                    && System.Math.Abs(t.Z - here.Z) <= Behaviour.IndoorWander
                    && Shelter.RoomOf(map, t) == r),
            ];
        if (scatter.Count == 0)
            return here;
        // The mask keeps the index non-negative after the counter overflows; with 5 cells and a
        // counter of 7 it picks cell 2.
        return scatter[(_wander++ & 0x7fffffff) % scatter.Count];
    }

    public static void Clear()
    {
        _inside = new();
        _builtFor = null;
        _builtAt = double.NaN;
        Chosen.Clear();
    }

    public static void StepMap(Map map, WeatherSim sim)
    {
        if (map?.RoomManager == null || sim.Active == SevereKind.None)
        {
            // nothing severe reads shelter; do not keep a dead tile list
            if (_inside.Count > 0)
                Clear();
            return;
        }
        // The list is rebuilt at most once per map and weather step.
        if (map == _builtFor && _builtAt == sim.LastStep)
            return;

        var fresh = new List<Vector3I>();
        try
        {
            for (var y = 0; y < map.Data.Bounds.Y && fresh.Count < MaxTiles; y++)
            {
                foreach (Room room in map.RoomManager.Rooms(y))
                {
                    if (room == null || room.IsOutdoors || !Rooms.IsComplete(room))
                        continue;
                    foreach (Vector3I t in room.Tiles())
                    {
                        if (fresh.Count < MaxTiles && Shelter.Sheltered(map, t))
                            fresh.Add(t);
                        if (fresh.Count >= MaxTiles)
                            break;
                    }
                }
            }
        }
        catch (System.Exception e)
        {
            // After a failure the partial list is still installed and stamped with this step, so
            // it is not retried until the step changes.
            WeatherMod.LogOnce("shelterlist", "shelter: could not list the rooms: " + e.Message);
        }
        _inside = fresh; // the ref swap is atomic; readers take one snapshot
        _builtFor = map;
        _builtAt = sim.LastStep;
        // Picks made from the old list are dropped.
        Chosen.Clear();
    }

    // The spot picked per person, with the step it was picked in.
    private static readonly Dictionary<Human, (double Step, Vector3I? Spot)> Chosen = new();

    // The tile an idle person walks to instead — or null to leave them be.
    public static Vector3I? SpotFor(Human h)
    {
        WeatherSim sim = WeatherMod.Current;
        Map map = h?.Map;
        // Only people on the active map are steered.
        if (sim == null || map == null || map != World.Active?.ActiveMap)
            return null;

        if (!Shelter.TryTileOf(map, h.PositionWorld, out Vector3I here))
            return null;

        // Sheltered means both a floor overhead and a finished indoor room.
        var sheltered = Shelter.Sheltered(map, here) && Shelter.Indoors(map, here);
        var drafted = h.Combat != null && h.Combat.IsDrafted;
        // gated on the tunable and on the effects being on
        var on = Tunables.Shelter && EffectsDriver.On;
        var player = h.Faction == FactionDecOf.Player;
        var strength = sim.SevereStrength(sim.LastStep);

        var stay = Behaviour.ShouldStayIn(
            on, sim.Active, strength,
            player, drafted, sheltered);
        // Staying is not cached; each call may pick a different nearby cell.
        if (stay)
            return StayIn(map, here);

        if (!Behaviour.ShouldSeekShelter(
                on, sim.Active, strength,
                player, drafted, sheltered))
            return null;

        // once per step: reachability can be a real path query
        if (Chosen.TryGetValue(h, out var pick) && pick.Step == sim.LastStep)
            return pick.Spot;

        Vector3I? spot = null;
        // Only the four nearest tiles by squared distance are tried in order; if none is reachable
        // the result is null even when farther tiles could be.
        foreach (Vector3I cell in _inside.OrderBy(t => (t - here).LengthSquared()).Take(Probes))
        {
            try
            {
                if (h.PathFinder.IsPathReachable(cell.ToWorldSpace(), Pathfinder.PathEndBehavior.Exact))
                {
                    spot = cell;
                    break;
                }
            }
            catch { /* a pathing fault for this cell — try the next */ }
        }
        Chosen[h] = (sim.LastStep, spot);
        // Advances the rotation so the next stay-in pick differs.
        ++_wander;
        if (spot is Vector3I s)
            WeatherMod.Log($"shelter: {SevereDriver.Who(h)} heads indoors from {here} to {s} "
                + $"({SevereEvents.Of(sim.Active).Label})");
        return spot;
    }
}

// Replace the walk of an idle person whose idle task has no target of its
// own with one towards shelter (ShelterSeek).
[GamePatch(typeof(DecisionNode_Idle), "TryGetTaskFor")]
internal static class ShelterIdlePatch
{
    private static void Postfix(Agent agent, ref Task task, ref bool __result)
    {
        // Only a successful idle decision for a Human whose TaskIdle has no target of its own is
        // replaced.
        if (!__result || agent is not Human h || task is not TaskIdle idle || idle.HasIdleTarget)
            return;
        try
        {
            var spot = ShelterSeek.SpotFor(h);
            // A null spot keeps the original idle task.
            if (spot != null)
                task = new TaskIdle(h, spot.Value);
        }
        catch (System.Exception e)
        {
            // Logged once, since this runs on every idle decision.
            WeatherMod.LogOnce("shelteridle", "shelter: idle patch failed: " + e.Message);
        }
    }
}
