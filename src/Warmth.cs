using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Godot;

namespace AshWeather;

// Getting warm and cooling off: a colonist who is too cold or too hot is given an idle task at a spot
// that suits them better. The tasks handed out are remembered, so the rest are left alone.
internal static class Warmth
{
    // At most this many tiles are asked of the pathfinder per search.
    private const int Probes = 4;
    /// <summary>
    /// Time of the current step. A spot cached in Chosen counts only when its stamp equals this.
    /// </summary>
    private static double _stepAt;

    private static readonly Dictionary<Human, BodyHeatKind> Seeking = new Dictionary<Human, BodyHeatKind>();
    /// <summary>
    /// The spot for each colonist, stamped with the step it was worked out in, so WantsToGo and
    /// TaskFor in the same step share one search.
    /// </summary>
    private static readonly Dictionary<Human, (double At, Vector3I? Tile, bool Suits)> Chosen = new Dictionary<Human, (double At, Vector3I? Tile, bool Suits)>();
    private static readonly Dictionary<Human, double> Severity = new Dictionary<Human, double>();
    private static readonly HashSet<Human> Working = new HashSet<Human>();
    private static readonly Dictionary<Human, (double Here, double Min, double Max)> Felt = new Dictionary<Human, (double Here, double Min, double Max)>();
    private static readonly HashSet<Human> Stuck = new HashSet<Human>();
    /// <summary>
    /// Marks the tasks handed out by TaskFor without keeping them alive once the game drops them.
    /// </summary>
    private static readonly ConditionalWeakTable<Task, object> Ours = new ConditionalWeakTable<Task, object>();
    private static readonly HashSet<string> ExemptTasks = new HashSet<string> { "TaskPatient", "TaskTendInjuries" };

    public static void Clear()
    {
        Seeking.Clear();
        Chosen.Clear();
        Felt.Clear();
        Stuck.Clear();
        Severity.Clear();
        Working.Clear();
    }

    // -- deciding -------------------------------------------------------------

    // Everyone, every step. Only the two self-regulation conditions are read: hypothermia and heatstroke.
    public static void Step(Human h, Meters m, Situation s, double stepAt)
    {
        _stepAt = stepAt;
        Felt[h] = (s.FeltC, s.ComfortMin, s.ComfortMax);

        // TryGetValue leaves wasKind at its default when the colonist is absent, so it is only
        // read together with wasSeeking.
        Seeking.TryGetValue(h, out var wasKind);
        var wasSeeking = Seeking.ContainsKey(h);
        var cold = Behaviour.ShouldSeekWarmth(wasSeeking && wasKind == BodyHeatKind.Hypothermia, m.Hypothermia);
        // Heat is only checked when they are not cold, so cold takes precedence when both would
        // apply.
        var hot = !cold && Behaviour.ShouldSeekWarmth(wasSeeking && wasKind == BodyHeatKind.Heatstroke, m.Heatstroke);

        if (!cold && !hot)
        {
            // Gone back to normal; whatever they are doing is not theirs any more (done or taken away).
            Stuck.Remove(h);
            Working.Remove(h);
            Severity.Remove(h);
            if (Seeking.Remove(h))
                WeatherMod.Log($"warmth: {SevereDriver.Who(h)} is {(wasKind == BodyHeatKind.Hypothermia ? "warm" : "cool")} again, back to normal");
            return;
        }

        var kind = cold ? BodyHeatKind.Hypothermia : BodyHeatKind.Heatstroke;
        if (!wasSeeking || wasKind != kind)
            WeatherMod.Log($"warmth: {SevereDriver.Who(h)} is too {(cold ? "cold" : "hot")} (felt {s.FeltC:0.0} °C, {(cold ? m.Hypothermia : m.Heatstroke):0.00}, {h.ActiveTask?.GetType().Name ?? "no task"}): looks for somewhere {(cold ? "warm" : "cool")}");
        Seeking[h] = kind;
        // Kept for WakesSleeper and Goes. It is dropped as soon as neither condition holds.
        Severity[h] = cold ? m.Hypothermia : m.Heatstroke;

        // Taken off whatever they are doing when the spot is worth it; a sleeper only when it is bad enough.
        if (h.Health == null || h.Health.IsDowned || Exempt(h)) return;
        if (h.ActiveTask != null && Ours.TryGetValue(h.ActiveTask, out _)) return;   // already walking there
        if (h.ActiveTask is TaskSleep && !Behaviour.WakesSleeper(Severity[h])) return; // not worth being woken for

        if (!WantsToGo(h, kind, log: true)) return;
        try { h.RefreshActiveTask(); }
        catch (Exception e) { WeatherMod.LogOnce("warmthrefresh", "warmth: could not redirect a colonist: " + e.Message); }
    }

    // What they cannot be taken off: drafted, in a mental state, attacking, or being treated.
    internal static bool Exempt(Human h)
        => h.Combat?.IsDrafted == true || h.Mental?.InMentalState == true || h.Attack?.IsAttacking == true
           || (h.ActiveTask != null && ExemptTasks.Contains(h.ActiveTask.GetType().Name));

    // -- where ----------------------------------------------------------------

    // One colonist's next task: standing at the chosen spot. The task is remembered as ours.
    internal static Task TaskFor(Human? h)
    {
        if (h == null || !Seeking.TryGetValue(h, out var kind) || !Tunables.Injuries || !EffectsDriver.On || Exempt(h)) return null;
        if (!WantsToGo(h, kind)) return null;
        var spot = SpotFor(h, kind, out _);
        if (spot == null) return null;
        var idle = new TaskIdle(h, spot.Value, 0);
        // The value is unused. Being a key is what marks the task as ours for Step and Describe.
        Ours.AddOrUpdate(idle, null);
        return idle;
    }

    // Whether the spot is worth going to, from whether it suits, how severe it is and how far out of
    // comfort they are where they stand; logs the decision when asked.
    private static bool WantsToGo(Human h, BodyHeatKind kind, bool log = false)
    {
        var spot = SpotFor(h, kind, out var suits);
        if (spot == null) return false;
        var severity = Severity.TryGetValue(h, out var v) ? v : 0.0;
        // This means more than 12 °C out of comfort where they stand. With Min 16, felt 3 counts
        // (3 < 4) but felt 5 does not.
        var worseHere = Felt.TryGetValue(h, out var f)
            && (kind == BodyHeatKind.Hypothermia ? f.Here < f.Min - BodyHeat.DangerBeyondC : f.Here > f.Max + BodyHeat.DangerBeyondC);
        var goes = Behaviour.Goes(suits, severity, worseHere);
        // Working holds those last told to carry on, so that line is logged once per stretch.
        // Going clears it, so it can be logged again later.
        if (goes)
        {
            Working.Remove(h);
            if (log
                && Shelter.TryTileOf(h.Map!, h.PositionWorld, out var here) && spot.Value != here
                && Shelter.RoomOf(h.Map!, spot.Value) != Shelter.RoomOf(h.Map!, here))
                WeatherMod.Log($"warmth: {SevereDriver.Who(h)} heads from {here} to {spot.Value}{(suits ? "" : " (the best there is)")}");
        }
        else if (log && Working.Add(h))
            WeatherMod.Log($"warmth: {SevereDriver.Who(h)} finds nowhere {(kind == BodyHeatKind.Hypothermia ? "warm" : "cool")} enough to recover; " + (severity >= Behaviour.AnywhereAt ? $"not getting worse where they are, carries on ({severity:0.00})" : $"keeps working until it is serious ({severity:0.00})"));
        return goes;
    }

    // Where to go, worked out once per step and kept. In order: the room they are in when it suits; the
    // nearest rooms that suit; the rooms clearly warmer (or cooler) than here; their own room when nowhere
    // is much better; and, for the cold only, beside a fire outdoors.
    private static Vector3I? SpotFor(Human h, BodyHeatKind kind, out bool suits)
    {
        suits = false;
        var map = h.Map;
        // Only colonists on the active map get a spot.
        if (map == null || !ReferenceEquals(map, World.Active?.ActiveMap) || !Shelter.TryTileOf(map, h.PositionWorld, out var here))
            return null;
        // A matching stamp means this step has already searched. The stored result is reused, even
        // when it is null.
        if (Chosen.TryGetValue(h, out var c) && c.At == _stepAt)
        {
            suits = c.Suits;
            return c.Tile;
        }
        Felt.TryGetValue(h, out var f);
        var cold = kind == BodyHeatKind.Hypothermia;
        // For the cold a room suits at or above the comfort minimum; for the hot, at or below the
        // maximum.
        bool Suits(double t) => cold ? t >= f.Min : t <= f.Max;

        Vector3I? chosen = null;
        var hereRoom = Shelter.RoomOf(map, here);
        List<(Room Room, double Temp, Vector3I[] Tiles)> rooms = Rooms.All().ToList();
        var mine = rooms.FirstOrDefault(r => ReferenceEquals(r.Room, hereRoom));
        if (mine.Room != null && Suits(mine.Temp))
            chosen = Near(mine.Tiles, here, 6).Cast<Vector3I?>().FirstOrDefault();
        if (chosen != null) suits = true;
        if (chosen == null)
        {
            // The two nearest suiting rooms give two inner tiles each, so up to four candidates,
            // the same as Probes.
            var best = rooms.Where(r => Suits(r.Temp)).OrderBy(r => Dist(r.Tiles, here))
                            .Take(2).SelectMany(r => Inner(r.Tiles));
            chosen = Reachable(h, best);
            if (chosen != null) suits = true;
            if (chosen == null)
            {
                // Rooms clearly better than both where they stand and the room they are in.
                var from = mine.Room != null ? mine.Temp : f.Here;
                // A room must beat the better of felt and room temperature by 3 °C. For example,
                // cold, felt 5 and room 8 means the room needs above 11.
                var warmer = rooms.Where(r => cold ? r.Temp > Math.Max(f.Here, from) + 3.0 : r.Temp < Math.Min(f.Here, from) - 3.0)
                                  .OrderBy(r => cold ? -r.Temp : r.Temp)
                                  .Take(2).SelectMany(r => Inner(r.Tiles));
                chosen = Reachable(h, warmer);
                // No room is much better than their own, so they stay in it.
                if (chosen == null && mine.Room != null && !rooms.Any(r => cold ? r.Temp > mine.Temp + 3.0 : r.Temp < mine.Temp - 3.0))
                    chosen = Near(mine.Tiles, here, 6).Cast<Vector3I?>().FirstOrDefault();
                // Only the cold are sent to a fire outdoors.
                if (chosen == null && cold)
                    chosen = Reachable(h, OpenFireTiles(map, here));
            }
        }
        Chosen[h] = (_stepAt, chosen, suits);
        // Stuck.Add is true only on the first step without a spot, so the line is logged once.
        // When a spot is found, Remove runs for its effect and "&& false" keeps it quiet.
        if (chosen == null ? Stuck.Add(h) : Stuck.Remove(h) && false)
            WeatherMod.Log($"warmth: {SevereDriver.Who(h)} finds nowhere {(cold ? "warmer" : "cooler")} to reach ({rooms.Count(r => Suits(r.Temp))} room(s) would suit)");
        return chosen;
    }

    // Two of a room's tiles: the third and the seventh nearest to its middle.
    private static IEnumerable<Vector3I> Inner(Vector3I[] tiles)
    {
        if (tiles.Length == 0) return Enumerable.Empty<Vector3I>();
        var mid = new Vector3(
            (float)tiles.Average(t => t.X), (float)tiles.Average(t => t.Y), (float)tiles.Average(t => t.Z));
        var byMid = tiles.OrderBy(t => new Vector3(t.X, t.Y, t.Z).DistanceSquaredTo(mid)).ToList();
        // A room with fewer than three tiles gives none; one with fewer than seven gives one.
        return new[] { 2, 6 }.Where(i => i < byMid.Count).Select(i => byMid[i]);
    }

    // Squared distance to a room's nearest tile.
    private static double Dist(Vector3I[] tiles, Vector3I here)
        => tiles.Length == 0 ? double.MaxValue : tiles.Min(t => (t - here).LengthSquared());

    /// <summary>
    /// Keeps tiles on the same level inside ±within on X and Z (13 by 13 at 6), nearest first. A
    /// value of int.MaxValue lifts both limits.
    /// </summary>
    private static IEnumerable<Vector3I> Near(Vector3I[] tiles, Vector3I here, int within)
        => tiles.Where(t => t.Y == here.Y || within == int.MaxValue)
                .Where(t => within == int.MaxValue || (Math.Abs(t.X - here.X) <= within && Math.Abs(t.Z - here.Z) <= within))
                .OrderBy(t => (t - here).LengthSquared());

    // Tiles beside every fire outdoors, nearest fire to the colonist first.
    private static IEnumerable<Vector3I> OpenFireTiles(Map map, Vector3I here)
    {
        var fires = new List<Vector3I>();
        foreach (var e in map.GetSpawnedEntities<Entity>())
        {
            if (e == null || e.Dec?.DecName == null || !Temperature.IsFire(e.Dec.DecName)) continue;
            // Fires indoors are skipped; the room search already covers indoors.
            if (!Shelter.TryTileOf(map, e.PositionWorld, out var t) || Shelter.Indoors(map, t)) continue;
            fires.Add(t);
        }
        // There are four sides per fire, and with Probes at 4 only the nearest fire's sides are
        // ever tried.
        foreach (var f in fires.OrderBy(t => (t - here).LengthSquared()))
            foreach (var d in new[]
            {
                new Vector3I(1, 0, 0), new Vector3I(-1, 0, 0),
                new Vector3I(0, 0, 1), new Vector3I(0, 0, -1),
            })
                yield return f + d;
    }

    // The first of at most a few candidates the colonist can walk to.
    private static Vector3I? Reachable(Human h, IEnumerable<Vector3I> candidates)
    {
        int tried = 0;
        foreach (var tile in candidates)
        {
            // Every candidate counts, including missing tiles and failed checks, so the cap bounds
            // the pathfinding work.
            if (tried++ >= Probes) break;
            try
            {
                if (h.Map!.GetTileAt(tile) == null) continue;
                // A throw from this check is swallowed, which leaves the tile treated as
                // unreachable.
                if (h.PathFinder.IsPathReachable(tile.ToWorldSpace(), Ascent.Maps.Pathfinder.PathEndBehavior.Normal)) return tile;
            }
            catch { }
        }
        return null;
    }

    // What is being done, for the status output.
    public static IEnumerable<string> Describe()
    {
        if (Seeking.Count == 0) { yield return "nobody is seeking warmth or cool"; yield break; }
        foreach (var k in Seeking)
            yield return $"{SevereDriver.Who(k.Key)}: {(k.Value == BodyHeatKind.Hypothermia ? "getting warm" : "cooling down")}, task {k.Key.ActiveTask?.GetType().Name ?? "-"}"
                         + (k.Key.ActiveTask != null && Ours.TryGetValue(k.Key.ActiveTask, out _) ? " (ours)" : "");
    }
}
