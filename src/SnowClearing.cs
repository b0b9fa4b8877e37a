/*
 * Settlers of the player faction are sent to sweep snow off solar panels, and the snow on each
 * panel is simulated, credited and drawn. StepMap runs once per map step: it advances every
 * panel's saved snow, subtracts what its claiming settler swept since the last step, rebuilds the
 * panel table and the list of panels worth clearing, and releases claims that no longer hold.
 * TryGetTaskFor, asked for a task for one settler, either continues that settler's job or claims
 * one of the three nearest free snowy panels, picks a stand beside it and hands out a move or idle
 * task through Next. While the settler idles on the stand, the patches add swept time and
 * animation time to the job and change the facing, the held tool, the shown load, the clip and the
 * card text. All of this shares the per-settler jobs, the panel-to-settler claims and the panel
 * table, and all of it is reset when StepMap sees a different map; PanelLook eases each panel's
 * drawn snow towards the simulated amount every frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Engine;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using RenriMex.NativeKit;
using Dec;
using Godot;
using HarmonyLib;

namespace AshWeather;

// Settlers sweep snow off the solar panels. Each panel gets a stand on a
// neighbouring tile, the settler walks there, faces the panel and sweeps; after
// a while at one spot they move on round the panel to the next stand. The
// swept time is credited to the panel's snow on the next map step.
//
// The patches give the settler the brush and the sweep clip, hide what they
// carry, aim them at the panel and describe the job. All of them are gated on
// the settler holding a panel job.
internal static class SnowClearing
{
    /// <summary>
    /// Per-settler state for one panel job, kept from the grant until Release.
    /// </summary>
    private sealed class Job
    {
        /// <summary>
        /// Key shared with Panel.Id and with the claims in _taken.
        /// </summary>
        public string PanelId;
        /// <summary>
        /// Tile the settler must stand on; AtWork compares it with the settler's current tile.
        /// </summary>
        public Vector3I Stand;
        /// <summary>
        /// PanelAt is the centre of the panel tiles at grant, StandAt the point move tasks walk to,
        /// and FaceAt the panel tile the settler faces, in world space.
        /// </summary>
        public Vector3 PanelAt, StandAt, FaceAt;
        /// <summary>
        /// Move tasks handed out since the last Place; from 2 upwards Next accepts the stand tile
        /// without the exact spot.
        /// </summary>
        public int Moves;
        /// <summary>
        /// Last task handed out, which Live matches against the settler's active task.
        /// </summary>
        public Task Task;
        /// <summary>
        /// Process frame of the last task handed out, used by Live's grace window.
        /// </summary>
        public ulong Given;
        /// <summary>
        /// Set once SweepClipPatch has written its one log line for this job.
        /// </summary>
        public bool Seen;
        /// <summary>
        /// Sweep amount waiting to be credited: SweepPatch adds deltaTime times 100, and StepMap
        /// turns it into hours with Calendar.SecPerHour and then zeroes it.
        /// </summary>
        public double Swept;
        // The sweep animation's own clock (seconds of timeline played) and how
        // many strokes have been played so far, for the broom.
        public double AnimTime;
        public int Strokes;
        // When the settler started sweeping from the current stand, on the animation clock.
        public double SpotFrom = -1;
    }
    /// <summary>
    /// Weak table, so a job goes away with its agent and does not keep the agent alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Agent, Job> Jobs = new();
    /// <summary>
    /// Panels each settler failed to reach, which the search skips until the next map step.
    /// </summary>
    private static readonly ConditionalWeakTable<Agent, Misses> Unreachable = new();
    /// <summary>
    /// Step records which map step the Panels set belongs to; MissesOf empties the set when the
    /// step has moved on.
    /// </summary>
    private sealed class Misses { public int Step; public readonly HashSet<string> Panels = new(StringComparer.Ordinal); }
    /// <summary>
    /// Counts StepMap calls and is never reset, so misses from an earlier map are dropped too.
    /// </summary>
    private static int _step;
    /// <summary>
    /// Claims, panel id to settler, at most one per panel; an entry is removed only by Release of
    /// the same agent.
    /// </summary>
    private static Dictionary<string, Agent> _taken = new(StringComparer.Ordinal);
    /// <summary>
    /// Whether current weather lets a running job continue: no severe event and SnowFall below 0.5.
    /// </summary>
    private static bool _worth;

    /// <summary>
    /// Per-step snapshot of one panel, rebuilt by StepMap each step.
    /// </summary>
    private sealed class Panel
    {
        public string Id;
        public SolarPowerGenerator Entity;
        public Vector3I[] Tiles;
        /// <summary>
        /// Snow is the simulated amount; SweptH is the hours credited in the last step, shown only
        /// by Describe.
        /// </summary>
        public double Snow, SweptH;
    }
    /// <summary>
    /// Keyed by entity, but most lookups go by id with a linear search over Values.
    /// </summary>
    private static Dictionary<SolarPowerGenerator, Panel> _panels = new();
    /// <summary>
    /// Panels that PanelSnow.Worth accepts, the only candidates for new jobs.
    /// </summary>
    private static List<Panel> _snowy = new();
    /// <summary>
    /// Map of the last StepMap; settlers on any other map get no task.
    /// </summary>
    private static Map _map;
    /// <summary>
    /// Frames after a grant during which Live counts the job as live before the task has been taken
    /// up.
    /// </summary>
    private const ulong GraceFrames = 120;

    // One stroke of the sweep clip, and how long a settler sweeps from one
    // stand before moving on round the panel.
    internal const double StrokeSeconds = 1.733;
    /// <summary>
    /// Next compares this against AnimTime minus SpotFrom, so the time counts only while SweepPatch
    /// ticks at work.
    /// </summary>
    internal const double SpotSeconds = 3.4;
    // How far from the stand, towards the panel, the settler stands to sweep.
    internal const float StandIn = 0.42f;
    /// <summary>
    /// Looked up in the ActionAnimType catalog; when absent, no brush is given and the clip falls
    /// back to InteractStanding.
    /// </summary>
    internal const string SweepAnimName = "AshWeather_SnowSweep";
    internal const string BrushToolName = "AshWeather_ToolSnowBrush";
    /// <summary>
    /// UpdateParams only receives the tree, so RememberTree records its settler here for
    /// SweepClipPatch.
    /// </summary>
    private static readonly ConditionalWeakTable<AgentAnimationTree, Agent> Trees = new();

    /// <summary>
    /// Gates the job search and all the settler patches; the panel readout and PanelLook test their
    /// own switches.
    /// </summary>
    public static bool On => Tunables.Solar && Tunables.SnowClearing && EffectsDriver.On;

    /// <summary>
    /// Jobs, Unreachable and _step are kept; a leftover job whose panel is not in the new table is
    /// released the next time TryGetTaskFor sees that settler.
    /// </summary>
    public static void Clear()
    {
        _taken = new();
        _panels = new();
        _snowy = new();
        _worth = false;
        _map = null;
    }

    // Snow on a panel, 0 when the panel is not known.
    public static double SnowOn(SolarPowerGenerator p) =>
        p != null && _panels.TryGetValue(p, out Panel x) ? x.Snow : 0;

    /// <summary>
    /// Advances the snow by dtH hours for every panel on the map, credits sweeping, then refreshes
    /// the candidate list and drops claims that no longer hold.
    /// </summary>
    public static void StepMap(Map map, WeatherSim sim, double dtH)
    {
        // A new map drops every claim and panel from the old one before anything is keyed.
        if (map != _map) { Clear(); _map = map; }
        // Bumping the step invalidates every settler's unreachable set.
        _step++;

        // The saved dictionary, id to snow, is edited in place, so what is written here persists.
        var saved = WeatherMod.State.PanelsOf(sim.Key);
        Conditions now = sim.Now();
        // Hour of day from the sim clock plus its dev shift, passed to the snow step.
        double hod = Calendar.HourOfDay(sim.LastStep + sim.DevShiftSec);
        bool severe = sim.Active != SevereKind.None;
        var fresh = new Dictionary<SolarPowerGenerator, Panel>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var p in map.GetSpawnedEntities<SolarPowerGenerator>())
        {
            var tiles = p.GetOccupiedTiles();
            // A panel with no tiles can neither be keyed nor reached, so it is skipped.
            if (tiles is not { Length: > 0 }) continue;
            // A panel is keyed by its def and its first tile.
            string id = WeatherWorld.PanelId(p.Dec?.DecName ?? "panel", tiles[0].X, tiles[0].Y, tiles[0].Z);
            // A second entity with the same def and first tile is skipped, so it gets no Panel and
            // SnowOn returns 0 for it.
            if (!seen.Add(id)) continue;
            // A panel with no saved value starts bare.
            double s = saved.TryGetValue(id, out double v) ? v : 0;
            // Weather and shelter are applied before the sweep is subtracted; shelter is tested on
            // the first tile only.
            s = PanelSnow.Step(s, now, sim.AirC, hod, Shelter.Sheltered(map, tiles[0]), dtH);
            double swept = 0;
            // Credit goes only to the holder of the claim, and only while that holder's job is
            // still for this panel.
            if (_taken.TryGetValue(id, out var sweeper)
                && Jobs.TryGetValue(sweeper, out var job) && job.PanelId == id)
            {
                // Converts the accumulated sweep amount into hours for PanelSnow.Swept.
                swept = job.Swept / Calendar.SecPerHour;
                s = PanelSnow.Swept(s, swept);
                job.Swept = 0;  // credited, not double counted next step
            }
            saved[id] = s;
            fresh[p] = new Panel { Id = id, Entity = p, Tiles = tiles, Snow = s, SweptH = swept };
            // Sets the drawing target only; PanelLook eases the shown amount towards it.
            PanelLook.Show(p, s);
        }

        // A dismantled panel must not leave its key behind, or the saved snow
        // would swing back when the next one is built on that tile.
        foreach (var k in saved.Keys.Where(k => !seen.Contains(k)).ToList()) saved.Remove(k);

        _panels = fresh;
        // Uses the same weather test as SetAll.
        _worth = !severe && now.SnowFall < 0.5;
        _snowy = fresh.Values.Where(p => PanelSnow.Worth(p.Snow, now, severe)).ToList();

        // ToList is needed because Release removes entries from _taken during the loop.
        foreach (var kv in _taken.ToList())
        {
            var pn = fresh.Values.FirstOrDefault(x => x.Id == kv.Key);
            // A claim ends when its panel has gone, its settler is no longer live or
            // PanelSnow.KeepGoing says stop.
            if (pn == null || !Live(kv.Value) || !PanelSnow.KeepGoing(pn.Snow, now, severe))
            {
                Release(kv.Value);
            }
        }
    }

    /// <summary>
    /// True while the settler still has a job, is alive, not downed, on the current map and not
    /// drafted, and is in the grace window, between tasks, or on a task equivalent to the last one
    /// given.
    /// </summary>
    private static bool Live(Agent a)
    {
        if (a == null || !Jobs.TryGetValue(a, out Job j)) return false;
        if (a.Health is null || a.Health.IsDead || a.Health.IsDowned || a.Map != _map) return false;
        if (a.Combat is { IsDrafted: true }) return false;

        // Right after a grant the task may not have been taken up yet.
        if (Engine.GetProcessFrames() - j.Given < GraceFrames) return true;
        // A settler with no active task keeps the claim, so a gap between tasks does not free the
        // panel.
        return a.ActiveTask == null || (j.Task is not null && j.Task.IsEquivalent(a.ActiveTask));
    }

    /// <summary>
    /// Drops the settler's job, and the claim only if it still points at this settler, so a claim
    /// already moved to someone else survives.
    /// </summary>
    private static void Release(Agent a)
    {
        if (a == null) return;
        if (Jobs.TryGetValue(a, out Job j))
        {
            if (_taken.TryGetValue(j.PanelId, out Agent who) && ReferenceEquals(who, a))
                _taken.Remove(j.PanelId);
            Jobs.Remove(a);
        }
    }

    /// <summary>
    /// Returns true with a task when the settler should be sweeping, continuing the current job
    /// when it can and otherwise claiming a new panel in the same call.
    /// </summary>
    public static bool TryGetTaskFor(Agent agent, out Task task)
    {
        task = null;
        // Only player-faction humans on the stepped map qualify.
        if (!On || agent is not Human h || h.Faction != FactionDecOf.Player || _map == null
            || h.Map != _map) return false;
        if (h.Combat is { IsDrafted: true }) return false;
        // A settler who is not on any tile gets no task.
        if (!Shelter.TryTileOf(_map, h.PositionWorld, out var at)) return false;

        // With no sim or during a severe event, any running job is dropped.
        if (WeatherMod.Current == null || WeatherMod.Current.Active != SevereKind.None)
        {
            Release(h);
            return false;
        }

        if (Jobs.TryGetValue(h, out Job job))
        {
            var p = _panels.Values.FirstOrDefault(x => x.Id == job.PanelId);
            // Continue only while the panel is known, the weather allows it and the snow is still
            // above PanelSnow.DoneBelow.
            if (p != null && _worth && p.Snow > PanelSnow.DoneBelow)
            {
                // Standing on the stand counts as reachable; otherwise a path ending next to the
                // stand is required.
                if (at == job.Stand || h.PathFinder is { } pf0
                    && pf0.IsPathReachable(job.Stand.ToWorldSpace(), Pathfinder.PathEndBehavior.Adjacent))
                    return Next(h, job, at, out task);
                // Marking the panel as missed keeps the search below from picking it again in this
                // call.
                MissesOf(h).Panels.Add(job.PanelId);
                WeatherMod.Log("snow clearing: " + SevereDriver.Who(h) + " can no longer reach " + job.PanelId);
            }
            // Reached when the job cannot continue; the code falls through to look for another
            // panel.
            Release(h);
        }

        if (_snowy.Count == 0) return false;
        var missed = MissesOf(h);
        // Skips panels missed this step and panels claimed by another live settler; a claim by a
        // settler who is not live is taken over. The rest are sorted by squared distance from
        // their first tile and at most three are tried.
        foreach (var best in _snowy.Where(p =>
                     !missed.Panels.Contains(p.Id)
                     && !(_taken.TryGetValue(p.Id, out Agent who) && !ReferenceEquals(who, h) && Live(who)))
                 .OrderBy(p => p.Tiles[0].DistanceSquaredTo(at))
                 .Take(3))
        {
            // Each panel without a reachable stand is marked missed, so later calls in this step
            // skip it.
            if (!TryStand(h, best, at, out Vector3I stand)) { missed.Panels.Add(best.Id); continue; }
            job = new Job { PanelId = best.Id, Stand = stand, PanelAt = Centre(best.Tiles), Given = Engine.GetProcessFrames() };
            Place(job, best, stand);
            // The filter guarantees that any previous holder is not live, so its job and claim are
            // dropped.
            if (_taken.TryGetValue(best.Id, out var was)) Release(was);
            Jobs.AddOrUpdate(h, job);
            _taken[best.Id] = h;
            WeatherMod.Log($"snow clearing: {SevereDriver.Who(h)} goes to clear {best.Id} (snow {best.Snow:0.00})");
            return Next(h, job, at, out task);
        }
        return false;
    }

    /// <summary>
    /// Created on first use; an empty set on a new step means unreachable panels are tried again
    /// after each StepMap.
    /// </summary>
    private static Misses MissesOf(Agent a)
    {
        var m = Unreachable.GetValue(a, _ => new Misses());
        if (m.Step != _step) { m.Step = _step; m.Panels.Clear(); }
        return m;
    }

    /// <summary>
    /// Moves and SpotFrom reset, so each new stand starts with a fresh approach count and spot
    /// clock.
    /// </summary>
    private static void Place(Job job, Panel p, Vector3I stand)
    {
        // The settler faces the panel tile nearest the stand.
        job.Stand = stand;
        job.Moves = 0;
        job.SpotFrom = -1;
        var standWorld = stand.ToWorldSpace();
        // Ties go to the first tile in Tiles order, since OrderBy is stable.
        job.FaceAt = p.Tiles.Select(t => t.ToWorldSpace()).OrderBy(t => t.DistanceSquaredTo(standWorld)).First();
        // The sweeping spot is the stand, moved StandIn towards that tile on the
        // horizontal plane; when the tile is straight above or below, the stand itself.
        var direction = job.FaceAt - standWorld;
        // Example: a stand at world (2,0,0) facing a tile at (3,0,0) gives direction (1,0,0) and a
        // sweeping spot at (2.42,0,0).
        direction.Y = 0;
        if (direction.LengthSquared() > 1e-6f)
            job.StandAt = standWorld + direction.Normalized() * StandIn;
        else job.StandAt = standWorld;
    }

    /// <summary>
    /// Moves the job to the next reachable stand round the panel, or leaves it where it is.
    /// </summary>
    private static void MoveOn(Human h, Job job)
    {
        var p = _panels.Values.FirstOrDefault(x => x.Id == job.PanelId);
        if (p == null || h.PathFinder == null) return;
        var set = new HashSet<Vector3I>(p.Tiles);
        var cand = new List<Vector3I>();
        foreach (var t in p.Tiles)
        {
            // Only orthogonal neighbours at the panel's height make the ring; diagonal stands come
            // only from TryStand.
            foreach (var d in new[] { new Vector3I(1, 0, 0), new Vector3I(-1, 0, 0), new Vector3I(0, 0, 1), new Vector3I(0, 0, -1) })
            {
                var n = t + d;
                if (set.Contains(n) || cand.Contains(n)) continue;
                // Positions with no map tile cannot be stood on.
                if (_map.GetTileAt(n) == null) continue;
                cand.Add(n);
            }
        }
        // With fewer than two positions there is no other side to move to.
        if (cand.Count < 2) return;
        var centre = Centre(p.Tiles);
        // Sorting by angle round the centre in the x–z plane puts positions that lie next to each
        // other round the panel next to each other in the list.
        cand = cand.OrderBy(n => Mathf.Atan2(n.ToWorldSpace().Z - centre.Z, n.ToWorldSpace().X - centre.X)).ToList();
        // IndexOf gives -1 when the current stand is a diagonal one from TryStand. The walk then
        // starts at the first candidate, because (-1 + 1 + Count) % Count is 0, and tries them all;
        // otherwise it ends back at the current stand.
        int i = cand.IndexOf(job.Stand);
        for (int k = 1; k <= cand.Count; k++)
        {
            // Example: with 6 positions and the stand at index 2, k from 1 to 6 visits 3, 4, 5, 0,
            // 1, 2.
            var n = cand[(i + k + cand.Count) % cand.Count];
            // When only the current stand is reachable, Place runs on it again and resets Moves
            // and the spot clock.
            if (h.PathFinder.IsPathReachable(n.ToWorldSpace(), Pathfinder.PathEndBehavior.Adjacent))
            {
                Place(job, p, n);
                return;
            }
        }
        // No other way round this panel: it gets cleared from here.
    }

    /// <summary>
    /// Hands out TaskIdle on the stand when the settler is there, otherwise TaskMove to the
    /// sweeping spot; it always returns true.
    /// </summary>
    private static bool Next(Human h, Job job, Vector3I at, out Task task)
    {
        // After SpotSeconds of sweep time at one stand, try the next stand round the panel.
        // Clearing at makes this call count as not there, so a move task is handed out instead of
        // another idle one. Where MoveOn keeps the stand, its spot clock starts again on arrival.
        if (job.SpotFrom >= 0 && job.AnimTime - job.SpotFrom >= SpotSeconds) { job.SpotFrom = -1; MoveOn(h, job); at = default; }
        // Only the horizontal distance from the sweeping spot counts.
        var drift = h.PositionWorld - job.StandAt;
        drift.Y = 0;
        // Example: on the stand tile with Moves at 2 and a drift of 0.3, the settler counts as
        // there, so a spot they cannot quite reach does not produce move tasks forever.
        bool there = at == job.Stand && (drift.Length() < 0.12f || job.Moves >= 2);
        // The spot clock starts at the first idle task on this stand.
        if (there && job.SpotFrom < 0) job.SpotFrom = job.AnimTime;
        if (!there) job.Moves++;
        // AtWork recognises exactly this TaskIdle aimed at the stand, which starts the sweeping.
        task = there ? new TaskIdle(h, job.Stand) : new TaskMove(h, job.StandAt, false);
        // Recorded for Live, which matches the active task and the grace window against them.
        job.Task = task;
        job.Given = Engine.GetProcessFrames();
        return true;
    }

    /// <summary>
    /// Collects the 8 neighbours at the same height of every panel tile that are not panel tiles
    /// and exist on the map, then returns the first acceptable one; false when there is none or no
    /// pathfinder.
    /// </summary>
    private static bool TryStand(Human h, Panel p, Vector3I from, out Vector3I stand)
    {
        stand = default;
        var set = new HashSet<Vector3I>(p.Tiles);
        var cand = new List<Vector3I>();
        foreach (var t in p.Tiles)
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                {
                    var n = new Vector3I(t.X + dx, t.Y, t.Z + dz);
                    if ((dx != 0 || dz != 0) && !set.Contains(n) && _map.GetTileAt(n) != null && !cand.Contains(n))
                        cand.Add(n);
                }
        if (h.PathFinder == null) return false;
        // Orthogonal neighbours of the panel first, then the nearest.
        IEnumerable<Vector3I> ordered = cand
            .OrderBy(n => p.Tiles.Any(t => (t - n).LengthSquared() == 1) ? 0 : 1)
            .ThenBy(n => n.DistanceSquaredTo(from));
        // Orthogonal neighbours come first, since a squared offset of 1 is one step along one axis
        // and a diagonal gives 2; ties go to the nearest to the settler.
        foreach (var n in ordered)
        {
            // The settler's own tile is accepted without a path check.
            if (n != from && !h.PathFinder.IsPathReachable(n.ToWorldSpace(), Pathfinder.PathEndBehavior.Adjacent)) continue;
            stand = n;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Mean of the tiles' world positions; StepMap records panels only when they have at least one
    /// tile.
    /// </summary>
    private static Vector3 Centre(Vector3I[] tiles)
    {
        var c = Vector3.Zero;
        foreach (var t in tiles) c += t.ToWorldSpace();
        return c / tiles.Length;
    }
    /// <summary>
    /// True only when the settler has a job, the active task is TaskIdle aimed at the stand and the
    /// settler is on that tile; this gates crediting and every visual patch, so walking to the
    /// stand credits nothing.
    /// </summary>
    private static bool AtWork(Agent a, out Job job)
    {
        job = null;
        return a != null && Jobs.TryGetValue(a, out job)
            && a.ActiveTask is TaskIdle ti && ti.TargetPosition == job.Stand
            && _map != null && Shelter.TryTileOf(_map, a.PositionWorld, out var t) && t == job.Stand;
    }

    /// <summary>
    /// Per-frame entry point for the snow easing and drawing.
    /// </summary>
    public static void LookFrame() => PanelLook.Frame();

    /// <summary>
    /// One summary line: the counts, then per panel its snow, output, last credit, whether it is
    /// roofed and who is sweeping it or on the way.
    /// </summary>
    public static string Describe() =>
        $"{_panels.Count} panel(s), {_snowy.Count} to clear, sweeping {_taken.Count}: "
        + string.Join(", ", _panels.Values.Select(p =>
        {
            string line = $"{p.Id} snow {p.Snow:0.00} out {p.Entity.GetOutput()}";
            string swept = p.SweptH > 0 ? $" swept {p.SweptH:0.00} h" : "";
            string roofed = _map != null && Shelter.Sheltered(_map, p.Tiles[0]) ? " (roofed)" : "";
            // Only human claim holders are named; "sweeping" uses the same AtWork test that
            // credits time.
            string who = _taken.TryGetValue(p.Id, out Agent a) && a is Human sw
                ? " [" + SevereDriver.Who(sw) + (AtWork(a, out _) ? " sweeping" : " on the way") + "]"
                : "";
            return line + swept + roofed + who;
        }));

    /// <summary>
    /// Sets every known panel to the clamped amount, saves it and shows it, then recomputes the
    /// weather flag and candidates as StepMap does; it does nothing without a sim or map.
    /// </summary>
    public static void SetAll(double snow)
    {
        var sim = WeatherMod.Current;
        if (sim == null || _map == null) return;
        var saved = WeatherMod.State.PanelsOf(sim.Key);
        foreach (var p in _panels.Values)
        {
            p.Snow = Climate.Clamp01(snow);
            saved[p.Id] = p.Snow;
            PanelLook.Show(p.Entity, p.Snow);
        }
        Conditions now = sim.Now();
        bool severe = sim.Active != SevereKind.None;
        _worth = !severe && now.SnowFall < 0.5;
        _snowy = _panels.Values.Where(p => PanelSnow.Worth(p.Snow, now, severe)).ToList();
    }

    /// <summary>
    /// Runs after every wait-toil work tick and does anything only for a settler at work.
    /// </summary>
    [GamePatch(typeof(ToilWait), nameof(ToilWait.DoWork))]
    internal static class SweepPatch
    {
        private static void Postfix(ToilWait __instance, Agent ___Agent, double deltaTime)
        {
            // The brush is set only while the toil holds no tool and the sweep clip is in the
            // catalog.
            if (!On || !AtWork(___Agent, out Job job)) return;
            // The brush is only handed over when the sweep clip is in the catalog.
            if (__instance.HeldTool == null
                && Database<ActionAnimType>.Get(SweepAnimName) != null)
                __instance.HeldTool = Database<DisplayToolDec>.Get(BrushToolName);
            // Credited later by StepMap, which divides by Calendar.SecPerHour.
            job.Swept += deltaTime * 100;
            job.AnimTime += deltaTime;     // the timeline the sweep clip plays on
            // Example: AnimTime 3.5 divided by 1.733 gives stroke 2; a sound plays each time the
            // index changes, at 1.733 and 3.466 seconds, and none at the start, because Strokes
            // begins at 0.
            int k = (int)(job.AnimTime / StrokeSeconds);
            if (k != job.Strokes) { job.Strokes = k; Broom.Play(___Agent.PositionWorld); }
        }
    }

    // One broom sound per stroke, played where the settler stands.
    private static class Broom
    {
        /// <summary>
        /// Loaded on first use from Assets/Sounds beside the assembly's parent folder; files that
        /// are missing or fail to load are dropped, and an empty array is kept, so later strokes
        /// stay silent.
        /// </summary>
        private static AudioStream[] _takes;
        /// <summary>
        /// Round-robin index over the loaded takes.
        /// </summary>
        private static int _next;
        internal static void Play(Vector3 at)
        {
            try
            {
                // Nothing plays with sounds switched off or without a main node to attach the
                // player to.
                if (!Tunables.Sounds || GameRoot.MainNode is not { } main) return;
                _takes ??=
                    new[] { "broom_1", "broom_2", "broom_3" }
                        .Select(id =>
                        {
                            // An empty folder gives an empty path, which File.Exists rejects.
                            string dir = Path.GetDirectoryName(typeof(Broom).Assembly.Location);
                            return string.IsNullOrEmpty(dir) ? ""
                                : Path.GetFullPath(Path.Combine(dir, "..", "Assets", "Sounds", id + ".ogg"));
                        })
                        .Where(File.Exists)
                        .Select(f => (AudioStream)AudioStreamOggVorbis.LoadFromFile(f))
                        .Where(s => s != null)
                        .ToArray();
                if (_takes.Length == 0) return;
                // One 3D player per stroke on the SFX bus; the volume is floored at 0.01 linear,
                // so LinearToDb gets at least -40 dB instead of negative infinity.
                var player = new AudioStreamPlayer3D
                {
                    Stream = _takes[_next++ % _takes.Length],
                    Bus = new StringName("SFX"),
                    UnitSize = 3.0f,
                    MaxDistance = 25.0f,
                    VolumeDb = Mathf.LinearToDb((float)Math.Max(0.01, Tunables.SoundVolume))
                };
                main.AddChild(player);
                player.GlobalPosition = at;
                // The player frees itself when its sound ends.
                player.Finished += player.QueueFree;
                player.Play();
            }
            catch (Exception e) { WeatherMod.Log("broom sound: " + e.Message); }
        }
    }

    // With a stand that is not the panel tile, the settler still faces the panel.
    [GamePatch(typeof(Toil), nameof(Toil.GetFacingAngle))]
    internal static class FacePanelPatch
    {
        private static void Postfix(Toil __instance, Agent ___Agent, ref float __result)
        {
            // Only wait toils of a settler at work get the new facing.
            if (__instance is not ToilWait || !On || !AtWork(___Agent, out Job job)) return;
            __result = MathUtility.CalculateFacingTo(___Agent.PositionWorld, job.FaceAt);
        }
    }

    // The card says where they are and what at.
    [GamePatch(typeof(TaskIdle), nameof(TaskIdle.InfoReadoutString), GamePatchKind.Getter)]
    internal static class CardPatch
    {
        /// <summary>
        /// Unlike AtWork, this needs only an idle task aimed at the stand, so the text shows even
        /// before the settler is on the tile.
        /// </summary>
        private static void Postfix(TaskIdle __instance, Agent ___Agent, ref string __result)
        {
            if (On && Jobs.TryGetValue(___Agent, out Job job) && __instance.TargetPosition == job.Stand)
                __result = "Clearing snow off a solar panel";
        }
    }

    // Remembers which settler each animation tree belongs to.
    [GamePatch(typeof(AgentAnimationTree), nameof(AgentAnimationTree.Initialize))]
    internal static class RememberTree
    {
        private static void Postfix(AgentAnimationTree __instance, Agent agent)
        {
            // Only humans are recorded, and only humans are ever handed jobs.
            if (agent is Human) Trees.AddOrUpdate(__instance, agent);
        }
    }

    // While sweeping, whatever the settler is carrying is not shown.
    [GamePatch(typeof(RigNode), nameof(RigNode.GetCurrentAttachments))]
    internal static class HandsFreePatch
    {
        private static void Postfix(RigNode __instance, ref AttachmentData __result)
        {
            // Cheap checks come first, so AtWork runs only when something is carried and any claim
            // exists.
            if (__result.HauledItem == null || !On || _taken.Count == 0) return;
            if (AtWork(__instance.TrackedAgent, out _)) __result.HauledItem = null;
        }
    }

    // The sweep clip, or InteractStanding when it is missing, played on the job's
    // own clock. A failure turns the override off for the session.
    [GamePatch(typeof(AgentAnimationTree), nameof(AgentAnimationTree.UpdateParams))]
    internal static class SweepClipPatch
    {
        /// <summary>
        /// Once set, the clip override stays off until the process ends.
        /// </summary>
        private static bool _failed;
        /// <summary>
        /// Runs before UpdateParams, so the rewritten state is what the tree applies.
        /// </summary>
        private static void Prefix(AgentAnimationTree __instance, ref AnimStateData state)
        {
            // Downed and dead poses are never replaced.
            if (_failed || state.IsDowned || state.IsDead || _taken.Count == 0) return;
            try
            {
                var anim = Database<ActionAnimType>.Get(SweepAnimName) ?? ActionAnimTypeOf.InteractStanding;
                if (!Trees.TryGetValue(__instance, out Agent agent) || !AtWork(agent, out Job job) || anim == null) return;
                state.ActionType = anim;
                // The clip follows the job's clock, which advances only while SweepPatch ticks, so
                // it carries on across frames and tasks at the same job.
                state.ActionTime = (float)job.AnimTime;
                // One line the first time her sweep has been playing for a few seconds.
                if (!job.Seen && job.AnimTime > 3 && agent is Human sw)
                {
                    job.Seen = true;
                    float want = MathUtility.CalculateFacingTo(agent.PositionWorld, job.FaceAt);
                    // Logs how far the settler's yaw is from the direction towards FaceAt, in
                    // degrees.
                    WeatherMod.Log($"snow clearing: {SevereDriver.Who(sw)} sweeps {job.PanelId} (clip {state.ActionType.DecName}, facing off by {Mathf.RadToDeg(Mathf.Abs(Mathf.AngleDifference(agent.Rotation.Y, want))):0}°)");
                }
            }
            catch (Exception e)
            {
                // Any exception switches the override off instead of failing every frame.
                _failed = true;
                WeatherMod.Log("snow clearing: animation disabled this session: " + e.Message);
            }
        }
    }

    // The panel's readout shows the snow on it.
    [GamePatch(typeof(SolarPowerGenerator), nameof(SolarPowerGenerator.MakeInfoReadout))]
    internal static class PanelReadoutPatch
    {
        /// <summary>
        /// Adds a text line whose getter reads the snow each time it is evaluated, so it follows
        /// the simulation while the readout is open.
        /// </summary>
        private static void Postfix(SolarPowerGenerator __instance, Control parent)
        {
            if (!Tunables.Solar || !EffectsDriver.On || parent == null) return;
            var panel = __instance;
            WidgetMaker.MakeText("AshWeatherPanelSnow", () =>
            {
                double snow = SnowOn(panel);
                // Below 0.01 the line is empty.
                if (snow < 0.01) return "";
                // Example: a snow value of 0.37 shows as 37 percent.
                string line = $"Snow: {snow:P0}";
                // The note appears from PanelSnow.WorthAt up, and only while clearing is switched
                // on.
                if (snow >= PanelSnow.WorthAt && On) line += " (to be cleared)";
                return line;
            }, parent, TextServer.OverrunBehavior.NoTrimming);
        }
    }

    // Snow on the solar panels: one shared overlay shader on the panel's mesh,
    // and a mound mesh built once per panel model from its upward faces. The
    // shown amount eases towards the simulated one.
    private static class PanelLook
    {
        /// <summary>
        /// Instance uniform shared by both shaders and set per mesh, so one material serves every
        /// panel.
        /// </summary>
        private const string Amount = "renrimex_panelsnow";

        // The overlay: noise-broken snow on the up-facing glass, lit by the ground light.
        private const string Code =
            "shader_type spatial;\n" +
            "render_mode blend_mix, depth_draw_never, cull_back, unshaded;\n" +
            "global uniform float renrimex_groundlight;\n" +
            "instance uniform float renrimex_panelsnow = 0.0;\n" +
            "varying vec3 wpos;\n" +
            "varying float upness;\n" +
            "float hash(vec2 p) { return fract(sin(dot(p, vec2(127.1, 311.7))) * 43758.5453); }\n" +
            "float vnoise(vec2 p) {\n" +
            "    vec2 i = floor(p); vec2 f = fract(p); f = f * f * (3.0 - 2.0 * f);\n" +
            "    return mix(mix(hash(i), hash(i + vec2(1.0, 0.0)), f.x), mix(hash(i + vec2(0.0, 1.0)), hash(i + vec2(1.0, 1.0)), f.x), f.y);\n" +
            "}\n" +
            "void vertex() {\n" +
            // Clear of the glass so the depth test never fights the panel.
            "    VERTEX += NORMAL * 0.006;\n" +
            "    wpos = (MODEL_MATRIX * vec4(VERTEX, 1.0)).xyz;\n" +
            "    upness = normalize((MODEL_MATRIX * vec4(NORMAL, 0.0)).xyz).y;\n" +
            "}\n" +
            "void fragment() {\n" +
            "    float n = vnoise(wpos.xz * 2.2) * 0.6 + vnoise(wpos.xz * 7.0) * 0.4;\n" +
            "    float up = smoothstep(0.35, 0.8, upness);\n" +
            "    float cover = clamp(renrimex_panelsnow * 1.35 - (1.0 - n) * 0.5, 0.0, 1.0) * up;\n" +
            "    if (cover < 0.02) { discard; }\n" +
            "    ALBEDO = vec3(0.92, 0.94, 0.97) * renrimex_groundlight;\n" +
            "    ALPHA = 0.95 * cover;\n" +
            "}\n";

        /// <summary>
        /// Built from Code on first use. In that shader the cover is clamp(snow × 1.35 − (1 −
        /// noise) × 0.5) times how far the face points up; for example snow 0.5 and noise 0.6 give
        /// 0.475 on flat glass, and cover below 0.02 is discarded.
        /// </summary>
        private static ShaderMaterial _material;
        /// <summary>
        /// Set by the first exception in Draw; after that nothing is drawn.
        /// </summary>
        private static bool _failed;
        /// <summary>
        /// Lets Frame redraw settled panels when the visuals switch flips.
        /// </summary>
        private static bool _wasOn;

        // The mound: the cap mesh lifted by its depth (vertex colour red) as the snow grows.
        private const string CapCode =
            "shader_type spatial;\n" +
            "render_mode cull_disabled, unshaded;\n" +
            "global uniform float renrimex_groundlight;\n" +
            "instance uniform float renrimex_panelsnow = 0.0;\n" +
            "varying vec3 wpos;\n" +
            "varying vec3 wn;\n" +
            "float hash(vec2 p) { return fract(sin(dot(p, vec2(127.1, 311.7))) * 43758.5453); }\n" +
            "float vnoise(vec2 p) {\n" +
            "    vec2 i = floor(p); vec2 f = fract(p); f = f * f * (3.0 - 2.0 * f);\n" +
            "    return mix(mix(hash(i), hash(i + vec2(1.0, 0.0)), f.x), mix(hash(i + vec2(0.0, 1.0)), hash(i + vec2(1.0, 1.0)), f.x), f.y);\n" +
            "}\n" +
            "void vertex() {\n" +
            "    VERTEX.y += 0.004 + COLOR.r * 0.10 * clamp(renrimex_panelsnow, 0.0, 1.0);\n" +
            "    wpos = (MODEL_MATRIX * vec4(VERTEX, 1.0)).xyz;\n" +
            "    wn = (MODEL_MATRIX * vec4(NORMAL, 0.0)).xyz;\n" +
            "}\n" +
            "void fragment() {\n" +
            "    float n = vnoise(wpos.xz * 2.2) * 0.6 + vnoise(wpos.xz * 7.0) * 0.4;\n" +
            "    float cover = clamp(renrimex_panelsnow * 1.35 - (1.0 - n) * 0.5, 0.0, 1.0);\n" +
            "    if (cover < 0.22) { discard; }\n" +
            "    float l = clamp(dot(normalize(wn), normalize(vec3(0.35, 0.85, 0.4))), 0.0, 1.0);\n" +
            "    float grain = vnoise(wpos.xz * 31.0) * 0.03;\n" +
            "    vec3 c = mix(vec3(0.74, 0.81, 0.92), vec3(0.97, 0.98, 1.0), smoothstep(0.80, 0.97, l)) - grain;\n" +
            "    ALBEDO = c * renrimex_groundlight;\n" +
            "}\n";

        private const string CapName = "AshWeatherSnowCap";
        /// <summary>
        /// Cells per side of the mound lattice, which has Grid + 1 points per side.
        /// </summary>
        private const int Grid = 26;
        /// <summary>
        /// Shared by every mound. CapCode lifts each vertex by 0.004 plus depth × 0.10 × snow and
        /// discards cover below 0.22, so with snow 0.3 and noise 0.5 (cover 0.155) only the overlay
        /// shows.
        /// </summary>
        private static ShaderMaterial _capMaterial;
        private static double _lastFrame;
        /// <summary>
        /// Time constant of the exponential easing in Frame.
        /// </summary>
        private const double EaseSeconds = 1.6;

        /// <summary>
        /// One mound per source mesh; a null result is cached too, so a failed build is not
        /// retried.
        /// </summary>
        private static readonly Dictionary<Godot.Mesh, ArrayMesh> Caps = new();
        /// <summary>
        /// Per-panel target and shown amount, dropped with the entity.
        /// </summary>
        private static readonly ConditionalWeakTable<SolarPowerGenerator, Seen> Drawn = new();
        private static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
        /// <summary>
        /// Read by reflection; when the field is not found, Draw does nothing.
        /// </summary>
        private static readonly FieldInfo RenderNodeField = typeof(MeshRenderer).GetField("RenderNode", BindingFlags.Instance | BindingFlags.NonPublic);

        private sealed class Seen
        {
            public double Target;
            /// <summary>
            /// NaN marks a panel never drawn; Show then snaps straight to the target.
            /// </summary>
            public double Shown = double.NaN;
        }

        /// <summary>
        /// Builds a height-field mound over the model's top faces, or null when it has none.
        /// </summary>
        private static ArrayMesh CapFor(Godot.Mesh src)
        {
            if (Caps.TryGetValue(src, out ArrayMesh cached)) return cached;
            ArrayMesh mound = null;
            try
            {
                // The panel's upward-facing triangles.
                var faces = new List<Vector3[]>();
                for (int s = 0; s < src.GetSurfaceCount(); s++)
                {
                    Godot.Collections.Array arrs = src.SurfaceGetArrays(s);
                    Vector3[] pos = arrs[(int)ArrayMesh.ArrayType.Vertex].AsVector3Array();
                    int[] ind = arrs[(int)ArrayMesh.ArrayType.Index].VariantType != Variant.Type.Nil
                        ? arrs[(int)ArrayMesh.ArrayType.Index].AsInt32Array() : null;
                    int count = ind != null ? ind.Length : pos.Length;
                    for (int t = 0; t + 2 < count; t += 3)
                    {
                        Vector3 a = pos[ind != null ? ind[t] : t], b = pos[ind != null ? ind[t + 1] : t + 1], c = pos[ind != null ? ind[t + 2] : t + 2];
                        Vector3 n = (b - a).Cross(c - a);
                        // Keeps triangles whose normal is within about 53 degrees of vertical,
                        // whichever way they wind.
                        if (n.Length() > 1e-9f && Mathf.Abs(n.Y) / n.Length() > 0.6f) faces.Add(new[] { a, b, c });
                    }
                }
                Godot.Aabb box = src.GetAabb();
                float y1 = box.Position.Y + box.Size.Y;
                // Lattice points whose highest face lies more than 45 percent of the model's
                // height below its top get no snow.
                float floor = y1 - (0.45f * box.Size.Y);

                // The highest upward face over each lattice point; points whose top
                // is not in the upper part of the model carry no snow.
                int g = Grid + 1;
                var h = new float[g, g];
                var has = new bool[g, g];
                for (int i = 0; i < g; i++)
                    for (int j = 0; j < g; j++)
                    {
                        float x = box.Position.X + box.Size.X * i / Grid;
                        float z = box.Position.Z + box.Size.Z * j / Grid;
                        float best = float.NegativeInfinity;
                        foreach (var f in faces)
                        {
                            // Barycentric test in the x–z plane; d is zero when the triangle is
                            // flat in that projection, and the 0.001 slack keeps points on shared
                            // edges inside.
                            float d = ((f[1].Z - f[2].Z) * (f[0].X - f[2].X)) + ((f[2].X - f[1].X) * (f[0].Z - f[2].Z));
                            if (Mathf.Abs(d) < 1e-9f) continue;
                            float u = (((f[1].Z - f[2].Z) * (x - f[2].X)) + ((f[2].X - f[1].X) * (z - f[2].Z))) / d;
                            float v = (((f[2].Z - f[0].Z) * (x - f[2].X)) + ((f[0].X - f[2].X) * (z - f[2].Z))) / d;
                            if (u < -0.001f || v < -0.001f || u + v > 1.001f) continue;
                            float y = (u * f[0].Y) + (v * f[1].Y) + ((1f - u - v) * f[2].Y);
                            if (y > best) best = y;
                        }
                        // With no face over the point, best stays negative infinity and the point
                        // is uncovered.
                        has[i, j] = best >= floor;
                        h[i, j] = best;
                    }

                // The depth thins towards the edge of the covered area, with a gentle ripple.
                var depth = new float[g, g];
                for (int i = 0; i < g; i++)
                    for (int j = 0; j < g; j++)
                    {
                        if (!has[i, j]) continue;
                        // Ring distance to the nearest uncovered or off-grid point, capped at 4;
                        // the break leaves only the inner loop, and the edge == 4 tests stop the
                        // outer ones.
                        int edge = 4;
                        for (int r = 1; r < 4 && edge == 4; r++)
                            for (int di = -r; di <= r && edge == 4; di++)
                                for (int dj = -r; dj <= r; dj++)
                                {
                                    int a = i + di, b = j + dj;
                                    if (a < 0 || b < 0 || a >= g || b >= g || !has[a, b]) { edge = r; break; }
                                }
                        // The ripple stays between 0.46 and 1.18.
                        float ripple = 0.82f + (0.36f * Mathf.Sin(i * 0.9f + 1.3f) * Mathf.Sin(j * 0.7f + 0.4f));
                        // Example: a point beside the boundary (edge 1) gets 0.12 times the
                        // ripple, a point four or more rings in gets the full ripple.
                        depth[i, j] = new[] { 0f, 0.12f, 0.55f, 0.85f, 1f }[edge] * ripple;
                    }

                var pts = new List<Vector3>();
                var nrm = new List<Vector3>();
                var dep = new List<Color>();
                var tri = new List<int>();
                var idx = new int[g, g];
                float cellX = box.Size.X / Grid, cellZ = box.Size.Z / Grid;
                for (int i = 0; i < g; i++)
                    for (int j = 0; j < g; j++)
                    {
                        idx[i, j] = -1;
                        if (!has[i, j]) continue;
                        // Off the covered area a neighbour reads as this point's own height.
                        float Top(int a, int b) =>
                            a < 0 || b < 0 || a >= g || b >= g || !has[a, b] ? h[i, j] : h[a, b] + (depth[a, b] * 0.1f);
                        // Central differences of the face heights plus the depth lift at full snow
                        // give the normal.
                        var normal = new Vector3((Top(i - 1, j) - Top(i + 1, j)) / (2f * cellX), 1f,
                            (Top(i, j - 1) - Top(i, j + 1)) / (2f * cellZ)).Normalized();
                        idx[i, j] = pts.Count;
                        pts.Add(new Vector3(box.Position.X + (cellX * i), h[i, j], box.Position.Z + (cellZ * j)));
                        nrm.Add(normal);
                        // Depth travels in the red channel, which CapCode reads as COLOR.r.
                        dep.Add(new Color(depth[i, j], 0, 0, 1));
                    }
                for (int i = 0; i < Grid; i++)
                    for (int j = 0; j < Grid; j++)
                    {
                        int a = idx[i, j], b = idx[i + 1, j], c = idx[i + 1, j + 1], d = idx[i, j + 1];
                        // A cell becomes two triangles only when all four corners are covered.
                        if (a >= 0 && b >= 0 && c >= 0 && d >= 0) tri.AddRange(new[] { a, b, c, a, c, d });
                    }
                // Without triangles the mound stays null and is cached as such.
                if (tri.Count > 0)
                {
                    Godot.Collections.Array arr = new();
                    arr.Resize((int)ArrayMesh.ArrayType.Max);
                    arr[(int)ArrayMesh.ArrayType.Vertex] = pts.ToArray();
                    arr[(int)ArrayMesh.ArrayType.Normal] = nrm.ToArray();
                    arr[(int)ArrayMesh.ArrayType.Color] = dep.ToArray();
                    arr[(int)ArrayMesh.ArrayType.Index] = tri.ToArray();
                    mound = new ArrayMesh();
                    mound.AddSurfaceFromArrays(Godot.Mesh.PrimitiveType.Triangles, arr);
                }
                WeatherMod.Log($"snow clearing: snow mound for a panel model {box.Size.X:0.00} x {box.Size.Y:0.00} x {box.Size.Z:0.00} m (top at {y1:0.00}): {faces.Count} upward faces, {pts.Count} points, {tri.Count / 3} triangles");
            }
            catch (Exception e) { WeatherMod.Log("snow clearing: no snow mound for this panel model: " + e.Message); }
            Caps[src] = mound;
            return mound;
        }

        private static void Mound(MeshInstance3D mesh, bool on, double snow)
        {
            // The mound is a named child of the panel's mesh node, so it is found again on later
            // draws.
            var cap = mesh.GetNodeOrNull<MeshInstance3D>(CapName);
            if (!on)
            {
                // The mound is hidden, not removed, so turning it back on costs no rebuild.
                if (cap != null) cap.Visible = false;
                return;
            }
            if (cap == null)
            {
                ArrayMesh built = mesh.Mesh == null ? null : CapFor(mesh.Mesh);
                // A model without a mound still gets the overlay in Draw.
                if (built == null) return;
                _capMaterial ??= new ShaderMaterial { Shader = new Shader { Code = CapCode } };
                cap = new MeshInstance3D
                {
                    Name = CapName,
                    Mesh = built,
                    MaterialOverride = _capMaterial,
                    CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
                };
                mesh.AddChild(cap);
            }
            cap.Visible = true;
            cap.SetInstanceShaderParameter(Amount, (float)snow);
        }

        /// <summary>
        /// dt is capped at 0.25 s, so a long pause does not jump; ease is 1 − exp(−dt/1.6), so at
        /// 60 frames per second about 1 percent of the gap closes each frame.
        /// </summary>
        public static void Frame()
        {
            bool on = Tunables.Visuals && EffectsDriver.On;
            double now = Clock.Elapsed.TotalSeconds;
            double dt = Math.Min(now - _lastFrame, 0.25);
            _lastFrame = now;
            // On a switch, settled panels are redrawn too, so the overlay and mound turn on or
            // off.
            bool switched = on != _wasOn;
            _wasOn = on;
            double ease = 1 - Math.Exp(-dt / EaseSeconds);
            foreach (var p in _panels.Values)
            {
                if (p.Entity == null) continue;
                var seen = Drawn.GetOrCreateValue(p.Entity);
                double gap = seen.Target - seen.Shown;
                if (Math.Abs(gap) < 0.0001)
                {
                    if (switched) Draw(p.Entity, seen.Shown);
                }
                else
                {
                    // A gap under 0.01 snaps to the target, ending the slow exponential tail.
                    seen.Shown = Math.Abs(gap) < 0.01 ? seen.Target : seen.Shown + gap * ease;
                    Draw(p.Entity, seen.Shown);
                }
            }
        }

        /// <summary>
        /// Sets the target; only the first call for a panel draws at once, and later changes are
        /// eased by Frame.
        /// </summary>
        public static void Show(SolarPowerGenerator panel, double snow)
        {
            if (panel == null) return;
            var seen = Drawn.GetOrCreateValue(panel);
            seen.Target = snow;
            if (double.IsNaN(seen.Shown))
            {
                seen.Shown = snow;
                Draw(panel, snow);
            }
        }

        private static void Draw(SolarPowerGenerator panel, double snow)
        {
            // Nothing is drawn before the ground is ready.
            if (_failed || RenderNodeField == null || !Presentation.GroundReady) return;
            try
            {
                if (panel?.Renderer is not MeshRenderer renderer
                    || RenderNodeField.GetValue(renderer) is not MeshInstance3D mesh
                    || !GodotObject.IsInstanceValid(mesh)) return;
                // Below 0.01 both the overlay and the mound are taken off.
                bool on = Tunables.Visuals && EffectsDriver.On && snow > 0.01;
                Mound(mesh, on, snow);
                if (!on)
                {
                    // Only this overlay is removed; someone else's is left on the mesh.
                    if (_material != null && mesh.MaterialOverlay == _material) mesh.MaterialOverlay = null;
                    return;
                }
                _material ??= new ShaderMaterial { Shader = new Shader { Code = Code } };
                if (mesh.MaterialOverlay != _material)
                {
                    // Another overlay is already on this mesh: leave it alone.
                    if (mesh.MaterialOverlay != null) return;
                    mesh.MaterialOverlay = _material;
                }
                // Per-instance amount, so the shared material shows each panel's own snow.
                mesh.SetInstanceShaderParameter(Amount, (float)snow);
            }
            catch (Exception e)
            {
                // The first exception stops all overlay drawing for the rest of the session.
                _failed = true;
                WeatherMod.Log("snow clearing: panel snow overlay disabled this session: " + e.Message);
            }
        }
    }

}
