/*
 * Tracks how many logs each brazier holds and burns them down by elapsed game hours. It saves them
 * as JSON keyed by tile, and holds loaded values aside until each brazier is first looked up. A
 * hauling task worker, which Ensure registers in the Hauling category, sends settlers of a faction
 * to pick up wood for braziers that have dropped to the refuel threshold. The settler then walks
 * to a reachable tile beside one and loads the wood, either directly or through a hand-load job
 * whose completion calls RefuelWorker.Load. The Refilling set, the Fetching set of humans given a
 * pickup and a one-second brazier cache are shared by all of these paths. Load(SaveLoad) has to
 * run before braziers are first queried, or the staged values are never picked up.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using RenriMex.NativeKit;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Engine;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using Godot;
using HarmonyLib;

namespace AshWeather;

// Machines that want fuel, and the firewood to run them on. A brazier carries a
// log store that burns down over the hours it is lit; when the store runs out it
// is just a dead brazier. Haulers carry wood over to refill it.
internal static class ClimateDevices
{
    internal const string BrazierName = "AshWeather_Brazier";
    internal const string HeaterName = "AshWeather_ElectricHeater";
    internal const string CoolerName = "AshWeather_ElectricCooler";
    internal const string EvaporativeName = "AshWeather_EvaporativeCooler";
    internal const string WindcatcherName = "AshWeather_Windcatcher";

    /// <summary>
    /// Item dec name of the fuel; the worker looks it up in the database and HandJob compares item
    /// dec names against it.
    /// </summary>
    internal const string Fuel = "Wood";
    internal const string TaskName = "AshWeather_RefuelBrazier";

    /// <summary>
    /// Logs are clamped to 0..Capacity, RefuelAt is where NeedsWood starts chasing a brazier, and
    /// at one log per five hours a full store of 10 lasts 50 game hours.
    /// </summary>
    internal const double Capacity = 10;
    internal const double RefuelAt = 4;
    internal const double HoursPerLog = 5;

    internal const string SaveKey = "brazier-fuel";
    internal const int SaveVersion = 1;

    /// <summary>
    /// Weak table, so an entry goes away with its entity; Load swaps in a fresh table rather than
    /// clearing it.
    /// </summary>
    private static ConditionalWeakTable<Entity, Box> _fuel = new ConditionalWeakTable<Entity, Box>();
    /// <summary>
    /// Fuel read from a save, keyed by tile string, waiting for Logs to hand it to the brazier
    /// found on that tile.
    /// </summary>
    private static Dictionary<string, double> _staged = new Dictionary<string, double>();

    /// <summary>
    /// Braziers currently being chased for wood, guarded by Gate; NeedsWood keeps it with
    /// hysteresis.
    /// </summary>
    private static readonly HashSet<Entity> Refilling = new HashSet<Entity>();
    /// <summary>
    /// Humans this worker sent to pick up wood; only they deliver or drop wood, so a settler
    /// carrying wood for some other job is left alone. It is not guarded by Gate.
    /// </summary>
    private static readonly HashSet<Human> Fetching = new HashSet<Human>();

    private static List<StaticEntity> _braziers = new List<StaticEntity>();
    private static Map _brazierMap;
    private static ulong _brazierAt;
    /// <summary>
    /// Guards _fuel, _staged and Refilling.
    /// </summary>
    private static readonly object Gate = new object();

    /// <summary>
    /// The task and category Ensure last set up, compared on each call to skip rebuilding.
    /// </summary>
    private static TaskDec _task;
    private static WorkCategoryDec _category;

    /// <summary>
    /// Private fields of TaskPickUp read by PickingUp; if either is not found, PickingUp counts
    /// nothing.
    /// </summary>
    private static readonly FieldInfo PickUpItem = typeof(TaskPickUp).GetField("item", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly FieldInfo PickUpCount = typeof(TaskPickUp).GetField("count", BindingFlags.Instance | BindingFlags.NonPublic);

    // The braziers of a map, looked up again at most once a second.
    private static List<StaticEntity> Braziers(Map map)
    {
        ulong now = Time.GetTicksMsec();
        // A change of map also forces a rebuild, so a cached list never belongs to another map.
        if (map != _brazierMap || now - _brazierAt > 1000)
        {
            _braziers = map.GetSpawnedEntities<StaticEntity>().Where(IsBrazier).ToList();
            _brazierMap = map;
            _brazierAt = now;
        }
        return _braziers;
    }

    /// <summary>
    /// Clears the chase and fetch state and the cache, but keeps the fuel table and staged values.
    /// </summary>
    internal static void Release()
    {
        lock (Gate)
        {
            Refilling.Clear();
        }
        Fetching.Clear();
        _brazierMap = null;
        _braziers = new List<StaticEntity>();
    }

    internal static bool IsBrazier(Entity e)
        => e != null && e.Dec?.DecName == BrazierName;

    /// <summary>
    /// Keys by tile rather than by entity, so saved fuel can find the brazier again after a load;
    /// for example a brazier on tile (3,0,7) is stored as "3,0,7".
    /// </summary>
    private static string Key(Entity e)
    {
        Godot.Vector3I v = e.PositionWorld.ToMapSpace();
        return $"{v.X},{v.Y},{v.Z}";
    }

    /// <summary>
    /// The first lookup of a brazier creates its box and takes any staged value for its tile,
    /// clamped to the capacity (a staged 12.4 becomes 10). The staged entry is then removed so it
    /// applies only once; with no staged value the brazier starts at 0.
    /// </summary>
    internal static double Logs(Entity b)
    {
        lock (Gate)
        {
            if (!_fuel.TryGetValue(b, out Box box))
            {
                box = new Box();
                string key = Key(b);
                if (_staged.TryGetValue(key, out double staged))
                {
                    box.Logs = Math.Max(0, Math.Min(Capacity, staged));
                    _staged.Remove(key);
                }
                _fuel.Add(b, box);
            }
            return box.Logs;
        }
    }

    /// <summary>
    /// Calls Logs first so the box exists and any staged value is used before it is overwritten;
    /// the new value is clamped, so 0.1 minus 0.3 becomes 0.
    /// </summary>
    private static void Set(Entity b, double logs)
    {
        Logs(b);
        lock (Gate)
        {
            if (_fuel.TryGetValue(b, out Box box))
            {
                box.Logs = Math.Max(0, Math.Min(Capacity, logs));
            }
        }
    }

    /// <summary>
    /// The small threshold treats floating-point residue left after burning as empty.
    /// </summary>
    internal static bool Lit(Entity b)
        => Logs(b) > 1e-6;

    /// <summary>
    /// Burns down the log store of every brazier on the map by the elapsed hours.
    /// </summary>
    internal static void Burn(Map map, double dtHours)
    {
        if (map == null || dtHours <= 0)
        {
            return;
        }

        // Re-registers the refuel task if the database or the Hauling category lost it.
        Ensure();

        foreach (StaticEntity b in map.GetSpawnedEntities<StaticEntity>().Where(IsBrazier))
        {
            double logs = Logs(b);
            if (logs <= 0)
            {
                continue;
            }
            // Burns dtHours / 5 logs, so half an hour costs 0.1 log.
            Set(b, logs - dtHours / HoursPerLog);
            // The burnt-out message is logged once, since later burns skip braziers already at 0.
            if (Logs(b) <= 0)
            {
                WeatherMod.Log("brazier at " + Key(b) + " has burnt out");
            }
        }
    }

    /// <summary>
    /// Only braziers of the active map are saved, with values rounded to three decimals. If
    /// enumeration fails, whatever was gathered so far is serialized, possibly an empty object.
    /// </summary>
    internal static string Save()
    {
        Dictionary<string, double> all = new Dictionary<string, double>();
        try
        {
            Map map = World.Active?.ActiveMap;
            foreach (StaticEntity b in (map?.GetSpawnedEntities<StaticEntity>() ?? Enumerable.Empty<StaticEntity>()).Where(IsBrazier))
            {
                all[Key(b)] = Math.Round(Logs(b), 3);
            }
        }
        catch (Exception e)
        {
            WeatherMod.Log("brazier: save failed: " + e.Message);
        }
        return JsonSerializer.Serialize(all);
    }

    /// <summary>
    /// Resets all fuel and chase state before reading, so braziers start empty unless a staged
    /// value exists for their tile; unreadable data leaves the staged set empty.
    /// </summary>
    internal static void Load(SaveLoad info)
    {
        lock (Gate)
        {
            _fuel = new ConditionalWeakTable<Entity, Box>();
            Refilling.Clear();
            _staged = new Dictionary<string, double>();
            if (info?.Existed != true || string.IsNullOrEmpty(info.Data))
            {
                return;
            }
            try
            {
                _staged = JsonSerializer.Deserialize<Dictionary<string, double>>(info.Data) ?? new Dictionary<string, double>();
            }
            catch (Exception e)
            {
                WeatherMod.Log("brazier: the saved wood could not be read, braziers start empty: " + e.Message);
            }
        }
    }

    internal const string RefuelAnimName = "AshWeather_Brazier_Refuel";
    internal const string LogToolName = "AshWeather_ToolLog";
    internal const float RefuelSeconds = 3.333f;
    internal const float LogFrom = 0.18f;
    internal const float LogDrops = 0.53f;

    /// <summary>
    /// Works in two branches: a human already carrying wood is steered to deliver it, and an
    /// empty-handed one is sent to pick some up.
    /// </summary>
    internal sealed class RefuelWorker : TaskWorker
    {
        public override bool TryGetTaskFor(Agent agent, out Task task)
        {
            task = null;
            try
            {
                if (!(agent is Human human) || human.Map == null)
                {
                    return false;
                }
                ItemDec wood = Dec.Database<ItemDec>.Get(Fuel);
                if (wood == null)
                {
                    return false;
                }

                List<StaticEntity> braziers = Braziers(human.Map);
                if (braziers.Count == 0)
                {
                    return false;
                }

                if (human.Inventory.GetStoredQuantity(wood) > 0)
                {
                    // Carrying wood: walk it to the nearest brazier that still has room.
                    Vector3 spot = default;
                    // 9.5 rather than Capacity keeps nearly full braziers from being chosen. spot
                    // is written by each candidate Spot tests, so it is worked out again below for
                    // the chosen brazier.
                    StaticEntity nearest = braziers
                        .Where(x => Logs(x) < 9.5
                            && !ReservationManager.IsReservedBySomeoneElse(x, agent)
                            && Spot(agent, x, out spot))
                        .OrderBy(x => x.PositionWorld.DistanceSquaredTo(agent.PositionWorld))
                        .FirstOrDefault();
                    if (nearest == null)
                    {
                        // No brazier wants the wood any more, so a hauler that was
                        // fetching for one drops what they carry.
                        if (!Fetching.Remove(human))
                        {
                            // A settler who is carrying wood but was not fetching for a brazier
                            // keeps the wood.
                            return false;
                        }
                        Item dropped = null;
                        foreach (Item stack in human.Inventory.StoredItems.Where(i => i.ItemDec == wood).ToList())
                        {
                            human.Inventory.TryDropItem(stack, stack.StackCount, ref dropped, true, true);
                        }
                        return false;
                    }
                    // Wood carried for other reasons is never delivered to a brazier.
                    if (!Fetching.Contains(human))
                    {
                        return false;
                    }
                    Spot(agent, nearest, out spot);
                    if (HandLoad.Busy(human, spot, 0.5f))
                    {
                        return false;
                    }
                    // Beside the brazier the load goes down through a hand when the
                    // refuel animation is there, else the wood goes straight in.
                    if (Flat(agent.PositionWorld).DistanceTo(Flat(spot)) < 0.75f)
                    {
                        Item held = human.Inventory.StoredItems.FirstOrDefault(i => i.ItemDec == wood);
                        // Within 0.3 and with the animation present, a drop task is returned;
                        // HandJob uses the same 0.3 tolerance when it builds the hand load.
                        if (held != null && RefuelAnim() != null && Flat(agent.PositionWorld).DistanceTo(Flat(spot)) < 0.3f)
                        {
                            task = new TaskDropInventoryItem(agent, held, held.StackCount, true);
                            return true;
                        }
                        // Between 0.3 and 0.75, or with no animation, the wood goes in at once,
                        // the fetch ends and no task is given.
                        Load(human, nearest, wood);
                        Fetching.Remove(human);
                        return false;
                    }
                    // Still further away, so walk to the side tile first.
                    task = new TaskMove(agent, spot);
                    return true;
                }

                // Nothing in hand, so go and get some for whichever refuel needs it
                // most, and not collect more than those refuels can hold. Electric
                // heaters draw no wood, so they never appear in Braziers.
                // What the other haulers are already fetching towards a brazier.
                int inFlight = human.Map.GetSpawnedEntities<Human>()
                    .Where(h => h.Faction == human.Faction && h != human)
                    .Sum(h => (h.Inventory?.GetStoredQuantity(wood) ?? 0) + PickingUp(h, wood));

                // NeedsWood updates Refilling as it filters, and the emptiest brazier is tried
                // first.
                foreach (StaticEntity b in braziers.Where(x => NeedsWood(x)
                    && !ReservationManager.IsReservedBySomeoneElse(x, agent)
                    && Spot(agent, x, out _))
                    .OrderBy(Logs))
                {
                    // For example, 3.2 logs and 2 in flight give floor(6.8) - 2 = 4.
                    int room = (int)Math.Floor(Capacity - Logs(b)) - inFlight;
                    if (room <= 0)
                    {
                        continue;
                    }

                    Item item = EntitySelector.Closest(
                        EntitySelector.GetSpawnedOrStoredItems(
                            i => i.ItemDec == wood && !ReservationManager.IsReservedBySomeoneElse(i, agent)),
                        agent.PositionWorld,
                        float.MaxValue,
                        i => agent.PathFinder.IsPathReachable(i.PositionWorld));
                    // The wood search does not depend on the brazier, so if nothing is found the
                    // other braziers are not tried.
                    if (item == null)
                    {
                        return false;
                    }
                    // Limited by the room, what the inventory can store and the stack size.
                    int take = Math.Min(room, Math.Min(human.Inventory.GetStorableQuantity(wood), item.StackCount));
                    if (take > 0)
                    {
                        task = new TaskPickUp(agent, item, take, true);
                        Fetching.Add(human);
                        WeatherMod.Log($"brazier: {human?.ShortNameOrLabel} fetches {take} wood for the brazier at {Key(b)} ({Logs(b):0.#}/{Capacity:0} logs)");
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                WeatherMod.Log("brazier: refuel worker failed: " + e.Message);
            }

            task = null;
            return false;
        }

        internal static void Load(Human human, Entity b, ItemDec wood)
        {
            // The 1e-6 keeps tiny float excess from costing a whole log: 3.0000001 logs still
            // gives room 7.
            int room = (int)Math.Floor(Capacity - Logs(b) + 1e-6);
            int loaded = 0;
            foreach (Item item in human.Inventory.StoredItems.Where(i => i.ItemDec == wood).ToList())
            {
                // Once room is used up, take is 0 or less and the remaining stacks stay in the
                // inventory.
                int take = Math.Min(room - loaded, item.StackCount);
                if (take <= 0)
                {
                    continue;
                }
                if (take >= item.StackCount)
                {
                    item.Destroy();
                }
                else
                {
                    item.StackCount -= take;
                    human.Inventory.RecalculateValues();
                }
                loaded += take;
            }
            // Keeps the loadout count in line with the wood actually left.
            human.Loadout?.UpdateItemCount(wood, human.Inventory.GetStoredQuantity(wood));

            if (loaded <= 0)
            {
                return;
            }
            Set(b, Logs(b) + loaded);
            lock (Gate)
            {
                // Reaching 9.5 ends the chase, matching the upper bound in NeedsWood.
                if (Logs(b) >= 9.5)
                {
                    Refilling.Remove(b);
                }
            }
            WeatherMod.Log($"brazier: {human?.ShortNameOrLabel} loaded {loaded} logs into the brazier at {Key(b)}, now {Logs(b):0.#}/{Capacity:0}");
        }
    }

    /// <summary>
    /// Puts the refuel task at the front of the Hauling work category, and builds
    /// it again whenever the database or the category no longer holds it.
    /// </summary>
    internal static void Ensure()
    {
        try
        {
            WorkCategoryDec work = Dec.Database<WorkCategoryDec>.Get("Hauling");
            if (work == null)
            {
                return;
            }
            // Nothing to do while the same task dec is still in the database and still listed in
            // the same category.
            if (_task != null && _category == work && Dec.Database<TaskDec>.Get(TaskName) == _task
                && work.Tasks != null && work.Tasks.Contains(_task))
            {
                return;
            }

            // Reuses a dec of that name if one exists, so repeated calls do not create duplicates.
            TaskDec t = Dec.Database<TaskDec>.Get(TaskName) ?? Dec.Database.Create<TaskDec>(TaskName);
            if (t == null)
            {
                WeatherMod.Log("brazier: could not create the refuel task");
                return;
            }
            if (!(t.TaskWorker is RefuelWorker))
            {
                t.TaskWorker = new RefuelWorker();
            }
            t.TaskWorker.TaskDec = t;
            t.Category = work;
            t.PriorityOrder = 50;
            t.AllowDrafted = false;
            work.Tasks ??= new List<TaskDec>();
            if (!work.Tasks.Contains(t))
            {
                // Inserted at the front so settlers consider it before the other hauling tasks.
                work.Tasks.Insert(0, t);
            }
            _task = t;
            _category = work;
            WeatherMod.Log("brazier: refuel task in the Hauling work");
        }
        catch (Exception e)
        {
            WeatherMod.Log("brazier: Ensure failed: " + e.Message);
        }
    }

    // Hysteresis: a brazier is only refilled when it is about to be dead, and is
    // not chased again once it is close to full.
    private static bool NeedsWood(Entity b)
    {
        // Between 4 and 9.5 a brazier keeps its previous state. One whose refill began at 3.8 is
        // still chased at 5 logs, while one burning down from 10 is not chased until it reaches 4.
        // The set is changed here, so the readout patch updates it too.
        double logs = Logs(b);
        lock (Gate)
        {
            if (logs <= RefuelAt)
            {
                Refilling.Add(b);
            }
            else if (logs >= 9.5)
            {
                Refilling.Remove(b);
            }
            return Refilling.Contains(b);
        }
    }

    // The reachable tile beside the brazier that is nearest to the agent.
    private static bool Spot(Agent agent, Entity b, out Vector3 spot)
    {
        spot = default;
        Map map = b.Map;
        if (map == null)
        {
            return false;
        }
        Godot.Vector3I tile = b.PositionWorld.ToMapSpace();
        // Tries the four side neighbours, nearest to the agent first. The first that has a tile
        // and can be reached is taken, and one whose checks throw is skipped.
        foreach (Godot.Vector3I d in new[] { new Godot.Vector3I(0, 0, -1), new Godot.Vector3I(1, 0, 0), new Godot.Vector3I(-1, 0, 0), new Godot.Vector3I(0, 0, 1) }
            .OrderBy(d => (tile + d).ToWorldSpace().DistanceSquaredTo(agent.PositionWorld)))
        {
            Vector3 s = (tile + d).ToWorldSpace();
            try
            {
                if (map.GetTileAt(tile + d) != null && agent.PathFinder.IsPathReachable(s, Pathfinder.PathEndBehavior.Adjacent))
                {
                    spot = s;
                    return true;
                }
            }
            catch
            {
            }
        }
        return false;
    }

    // How much wood a hauler is in the middle of picking up.
    private static int PickingUp(Agent agent, ItemDec wood)
    {
        if (!(agent.ActiveTask is TaskPickUp pickUp) || PickUpItem == null || PickUpCount == null)
        {
            return 0;
        }
        if (!(PickUpItem.GetValue(pickUp) is Item item) || item.ItemDec != wood)
        {
            return 0;
        }
        // The count of a wood pickup, read from the task's private field.
        return (int)PickUpCount.GetValue(pickUp);
    }

    private static Vector3 Flat(Vector3 v)
        => new Vector3(v.X, 0, v.Z);

    internal static ActionAnimType RefuelAnim()
        => Dec.Database<ActionAnimType>.Get(RefuelAnimName);

    /// <summary>
    /// The hand load of a settler fetching wood who stands beside a brazier with
    /// room for it, or null when there is none.
    /// </summary>
    internal static HandLoad.Job HandJob(Agent agent, Item item)
    {
        // Returns null unless the item is wood, the agent is a human on a map who was sent
        // fetching, and the refuel animation exists.
        if (item.ItemDec?.DecName != Fuel || !(agent is Human human) || human.Map == null || !Fetching.Contains(human))
        {
            return null;
        }
        ActionAnimType clip = RefuelAnim();
        if (clip == null)
        {
            return null;
        }
        ItemDec wood = item.ItemDec;
        // Takes the first brazier in cache order that matches, not the nearest.
        StaticEntity b = Braziers(human.Map).FirstOrDefault(x =>
        {
            if (Logs(x) >= 9.5)
            {
                return false;
            }
            // The settler counts as beside the brazier when their flat offset from
            // it is close to one tile along its dominant axis.
            Vector3 d = Flat(agent.PositionWorld - x.PositionWorld);
            // For example an offset of (0.9, 0, 0.2) gives a wall of (1, 0, 0) and a distance of
            // about 0.22, which counts as beside.
            Vector3 wall = Math.Abs(d.X) >= Math.Abs(d.Z)
                ? new Vector3(Math.Sign(d.X), 0, 0)
                : new Vector3(0, 0, Math.Sign(d.Z));
            return d.DistanceTo(wall) < 0.3f;
        });
        if (b == null)
        {
            return null;
        }
        return new HandLoad.Job
        {
            Station = b,
            Anim = clip,
            Seconds = RefuelSeconds,
            At = LogDrops,
            Tool = Dec.Database<DisplayToolDec>.Get(LogToolName),
            ToolFrom = LogFrom,
            ToolUntil = LogDrops,
            Done = h => { RefuelWorker.Load(h, b, wood); Fetching.Remove(h); },
        };
    }

    /// <summary>
    /// Sets every brazier on the map to <paramref name="logs"/>, capped at the capacity.
    /// </summary>
    internal static void DevSetAll(Map map, double logs)
    {
        foreach (StaticEntity b in (map?.GetSpawnedEntities<StaticEntity>() ?? Enumerable.Empty<StaticEntity>()).Where(IsBrazier))
        {
            // Set clamps, so a negative value empties every brazier and anything over 10 fills
            // them.
            Set(b, logs);
        }
    }

    internal static IEnumerable<string> Describe()
    {
        // Only the table reference is taken under the lock; the lazy enumeration runs later
        // without it.
        ConditionalWeakTable<Entity, Box> table;
        lock (Gate)
        {
            table = _fuel;
        }
        // The known count covers every brazier looked up whose entity is still alive, not only
        // those on the active map.
        yield return $"braziers, {table.Count()} known:";
        Map map = World.Active?.ActiveMap;
        foreach (StaticEntity b in (map?.GetSpawnedEntities<StaticEntity>() ?? Enumerable.Empty<StaticEntity>()).Where(IsBrazier))
        {
            yield return $"  at {Key(b)} temperature {b.TemperatureWorld:0.#} fuel {Logs(b):0.##}";
        }
    }

    [GamePatch(typeof(Entity), "MakeInfoReadout", new Type[] { typeof(Control) })]
    internal static class Patch_Readout
    {
        // Postfix to Entity.MakeInfoReadout that adds a fuel line to the brazier's info panel.
        private static void Postfix(Entity __instance, Control parent)
        {
            if (!IsBrazier(__instance))
            {
                return;
            }
            Ensure();
            // The text comes from a callback, so it reads the fuel each time it is built rather
            // than once.
            WidgetMaker.MakeText("Fuel Readout", () =>
            {
                double logs = Logs(__instance);
                return $"Wood: {logs:0.#}/{Capacity:0} logs"
                    + (logs <= 0 ? " (out: a hauler will bring wood)" : NeedsWood(__instance) ? " (being refuelled)" : "");
            }, parent, TextServer.OverrunBehavior.NoTrimming);
        }
    }

    /// <summary>
    /// A reference holder, so a brazier's log count can be changed in place inside the weak table.
    /// </summary>
    private sealed class Box
    {
        public double Logs;
    }
}
