// Stand-in for the game's AI (Ascent.AI): tasks made of toils, task workers in work categories,
// and the behaviour tree that asks work by priority, then idle.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Godot;

namespace Ascent.AI;

public class Toil
{
    public Agent Agent;
    public ActionAnimType AnimType;
    public DisplayToolDec HeldTool;
    public PostureType RequiredPosture;
    public float Progress;

    public Toil(Agent agent) { Agent = agent; }

    // Turned to face where the toil wants; the stand-in turns at once.
    public bool IsFacingAligned => true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual float GetFacingAngle() => Agent.Rotation.Y;

    // One step of work; true when the toil is done.
    public virtual bool DoWork(double deltaTime) => true;
}

public class ToilMove : Toil
{
    readonly Vector3 _to;
    public ToilMove(Agent agent, Vector3 to) : base(agent) { _to = to; }

    // Walks at the MoveSpeed stat, in tiles a second, straight to the spot.
    public override bool DoWork(double deltaTime)
    {
        var d = _to - Agent.PositionWorld;
        float step = (float)(Agent.Stats.GetValue(StatDecOf.MoveSpeed) * deltaTime);
        if (d.Length() <= step) { Agent.PositionWorld = _to; return true; }
        Agent.PositionWorld += d.Normalized() * step;
        return false;
    }
}

public class ToilWait : Toil
{
    public double Seconds = double.PositiveInfinity;
    public ToilWait(Agent agent, double seconds = double.PositiveInfinity) : base(agent) { Seconds = seconds; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool DoWork(double deltaTime)
    {
        Seconds -= deltaTime;
        return Seconds <= 0;
    }
}

public class ToilDropItem : Toil
{
    readonly Vector3 _at;
    readonly Item _item;
    readonly int _count;
    readonly bool _spawn;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ToilDropItem(Agent agent, Vector3 at, Item item, int count, bool spawn) : base(agent)
    {
        _at = at; _item = item; _count = count; _spawn = spawn;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override float GetFacingAngle() => MathUtility.CalculateFacingTo(Agent.PositionWorld, _at);

    // The game's own drop: at once.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool DoWork(double deltaTime)
    {
        Item dropped = null;
        (Agent as Human)?.Inventory.TryDropItem(_item, _count, ref dropped, true, _spawn);
        return true;
    }
}

public class ToilSleepOnBed : Toil
{
    public const float SleepPerSecond = 0.016f;
    public ToilSleepOnBed(Agent agent) : base(agent) { }

    // Sleep comes back while they lie in bed; they wake rested.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool DoWork(double deltaTime)
    {
        Agent.Needs.AddValue(NeedDecOf.Sleep, (float)(SleepPerSecond * deltaTime));
        return Agent.Needs.GetValue(NeedDecOf.Sleep) >= 1f;
    }
}

// A condition a task checks every step; true fails the task.
public class FailOnMissingInventoryItem
{
    readonly Agent agent;
    readonly Item item;

    public FailOnMissingInventoryItem(Agent agent, Item item) { this.agent = agent; this.item = item; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Evaluate() => !((agent as Human)?.Inventory.StoredItems.Contains(item) ?? false);
}

public class Task
{
    public Agent Agent;
    protected readonly List<Toil> Toils = new();
    protected readonly List<FailOnMissingInventoryItem> FailConditions = new();
    int _at;

    public Task(Agent agent) { Agent = agent; }

    public Toil CurrentToil => _at < Toils.Count ? Toils[_at] : null;
    public bool IsDone => _at >= Toils.Count;
    public virtual string InfoReadoutString => GetType().Name;

    // The same kind of task for the same agent: the game's test for a task handed out again.
    public bool IsEquivalent(Task other) => other != null && other.GetType() == GetType() && other.Agent == Agent;

    // One step: a failed condition ends the task, else the agent turns to the current toil's
    // facing and the toil works.
    public bool Step(double deltaTime)
    {
        if (FailConditions.Any(c => c.Evaluate())) { _at = Toils.Count; return true; }
        if (CurrentToil is { } t)
        {
            Agent.Rotation = new Vector3(Agent.Rotation.X, t.GetFacingAngle(), Agent.Rotation.Z);
            if (t.DoWork(deltaTime)) _at++;
        }
        return IsDone;
    }
}

public class TaskIdle : Task
{
    public Vector3I TargetPosition;
    public bool HasIdleTarget;

    public TaskIdle(Agent agent, Vector3I target) : this(agent, target, 10) { HasIdleTarget = true; }

    public TaskIdle(Agent agent, Vector3I target, int seconds) : base(agent)
    {
        TargetPosition = target;
        HasIdleTarget = true;
        Toils.Add(new ToilMove(agent, target.ToWorldSpace()));
        Toils.Add(new ToilWait(agent, seconds > 0 ? seconds : double.PositiveInfinity));
    }

    // Idling where it stands, with no aim of its own.
    public TaskIdle(Agent agent) : base(agent)
    {
        TargetPosition = agent.PositionWorld.ToMapSpace();
        Toils.Add(new ToilWait(agent, 10));
    }

    public override string InfoReadoutString
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => "Idling";
    }
}

public class TaskMove : Task
{
    public TaskMove(Agent agent, Vector3 to, bool run = true) : base(agent) { Toils.Add(new ToilMove(agent, to)); }
}

public class TaskSleep : Task
{
    public Entity Bed;

    public TaskSleep(Agent agent, Entity bed) : base(agent)
    {
        Bed = bed;
        Toils.Add(new ToilMove(agent, bed.PositionWorld));
        Toils.Add(new ToilSleepOnBed(agent));
    }
}

public class TaskCraft : Task
{
    readonly Entity station;
    public Entity Station => station;

    public TaskCraft(Agent agent, Entity station) : base(agent)
    {
        this.station = station;
        Toils.Add(new ToilMove(agent, station.PositionWorld));
        Toils.Add(new ToilWait(agent, 60));
    }
}

public class TaskPickUp : Task
{
    readonly Item item;
    readonly int count;

    public TaskPickUp(Agent agent, Item item, int count, bool reserve) : base(agent)
    {
        this.item = item;
        this.count = count;
        Toils.Add(new ToilMove(agent, item.PositionWorld));
        Toils.Add(new ToilTake(agent, item, count));
    }

    sealed class ToilTake : Toil
    {
        readonly Item _item; readonly int _count;
        public ToilTake(Agent agent, Item item, int count) : base(agent) { _item = item; _count = count; }

        public override bool DoWork(double deltaTime)
        {
            if (Agent is not Human h || _item.IsDestroyed) return true;
            if (_count >= _item.StackCount) h.Inventory.Store(_item);
            else
            {
                _item.StackCount -= _count;
                var part = (Item)_item.Dec.MakeEntity();
                part.StackCount = _count;
                h.Inventory.Store(part);
            }
            return true;
        }
    }
}

public class TaskDropInventoryItem : Task
{
    public TaskDropInventoryItem(Agent agent, Item item, int count, bool spawn) : base(agent)
    {
        FailConditions.Add(new FailOnMissingInventoryItem(agent, item));
        Toils.Add(new ToilDropItem(agent, agent.PositionWorld, item, count, spawn));
    }
}

// Working at something for a while where it stands: felling a tree, harvesting a crop.
public class TaskWorkAt : Task
{
    protected readonly Entity target;

    public TaskWorkAt(Agent agent, Entity target, double seconds, Action done) : base(agent)
    {
        this.target = target;
        Toils.Add(new ToilMove(agent, target.PositionWorld + new Vector3(0.6f, 0, 0)));
        Toils.Add(new ToilWait(agent, seconds));
        Toils.Add(new ToilDo(agent, done));
        ReservationManager.Reserve(target, agent);
    }

    sealed class ToilDo : Toil
    {
        readonly Action _done;
        public ToilDo(Agent agent, Action done) : base(agent) { _done = done; }
        public override bool DoWork(double deltaTime) { _done(); return true; }
    }
}

public class TaskChop : TaskWorkAt
{
    public TaskChop(Agent agent, Plant tree) : base(agent, tree, 8, () =>
    {
        if (tree.IsDestroyed) return;
        var at = tree.PositionWorld;
        var map = tree.Map;
        tree.Destroy();
        var wood = (Item)Dec.Database<EntityDec>.Get("Wood").MakeEntity();
        wood.StackCount = 10;
        wood.Spawn(map, at);
    }) { }
}

public class TaskHarvest : TaskWorkAt
{
    public TaskHarvest(Agent agent, Plant crop) : base(agent, crop, 4, () =>
    {
        crop.Growth = 0;
        ReservationManager.Release(crop);
    }) { }
}

public class TaskPatient : Task { public TaskPatient(Agent agent) : base(agent) { } }

public class TaskTendInjuries : Task { public TaskTendInjuries(Agent agent) : base(agent) { } }

public class TaskWorker
{
    public TaskDec TaskDec;

    public virtual bool TryGetTaskFor(Agent agent, out Task task)
    {
        task = null;
        return false;
    }
}

// Fells the nearest tree ordered for chopping.
public class TaskWorker_Chop : TaskWorker
{
    public override bool TryGetTaskFor(Agent agent, out Task task)
    {
        task = null;
        var tree = agent.Map?.OrderManager.Ordered(OrderDecOf.Chop).OfType<Plant>()
            .Where(p => !p.IsDestroyed && !ReservationManager.IsReservedBySomeoneElse(p, agent))
            .OrderBy(p => p.PositionWorld.DistanceSquaredTo(agent.PositionWorld)).FirstOrDefault();
        if (tree != null) task = new TaskChop(agent, tree);
        return task != null;
    }
}

// Harvests the nearest fully grown crop.
public class TaskWorker_Harvest : TaskWorker
{
    public override bool TryGetTaskFor(Agent agent, out Task task)
    {
        task = null;
        var crop = agent.Map?.GetSpawnedEntities<Plant>()
            .Where(p => p.PlantDec is { IsCrop: true } && p.Growth >= 1f && !ReservationManager.IsReservedBySomeoneElse(p, agent))
            .OrderBy(p => p.PositionWorld.DistanceSquaredTo(agent.PositionWorld)).FirstOrDefault();
        if (crop != null) task = new TaskHarvest(agent, crop);
        return task != null;
    }
}

// Works a free station of the definition named in its task.
public class TaskWorker_Craft : TaskWorker
{
    public string Station = "CookingStation";

    public override bool TryGetTaskFor(Agent agent, out Task task)
    {
        task = null;
        var station = agent.Map?.GetSpawnedEntities<Entity>()
            .FirstOrDefault(e => e.Dec?.DecName == Station && !ReservationManager.IsReservedBySomeoneElse(e, agent)
                && !agent.Map.GetSpawnedEntities<Agent>().Any(a => a != agent && a.ActiveTask is TaskCraft c && c.Station == e));
        if (station != null) task = new TaskCraft(agent, station);
        return task != null;
    }
}

public class TaskDec : Dec.Dec
{
    public TaskWorker TaskWorker { get; set; }
    public WorkCategoryDec Category { get; set; }
    public int PriorityOrder { get; set; }
    public bool AllowDrafted { get; set; }
}

public class WorkCategoryDec : Dec.Dec
{
    public List<TaskDec> Tasks { get; set; } = new();
}

public class PostureType { public string Name; }

public static class PostureTypeOf
{
    public static readonly PostureType Standing = new() { Name = "Standing" };
}

// The work a colonist does, most wanted first.
public class WorkPriorities
{
    public List<WorkCategoryDec> Order { get; } = new();
    public IEnumerable<WorkCategoryDec> SortedPriorities => Order.ToList();
}

public class DecisionNode
{
    public virtual bool TryGetTaskFor(Agent agent, out Task task)
    {
        task = null;
        return false;
    }
}

// Tired colonists, and everyone at night, sleep in the nearest free bed or sleeping spot.
public class DecisionNode_Sleep : DecisionNode
{
    public static readonly string[] Beds = { "Bed", "SleepingSpot" };

    public override bool TryGetTaskFor(Agent agent, out Task task)
    {
        task = null;
        double hour = (Worlds.World.Active?.Time.CurrentTime.TotalHours ?? 12) % 24;
        float sleep = agent.Needs.GetValue(NeedDecOf.Sleep);
        if (agent.Combat.IsDrafted || !(sleep < 0.25f || ((hour >= 22 || hour < 6) && sleep < 0.9f))) return false;
        var bed = agent.Map?.GetSpawnedEntities<Entity>()
            .Where(e => Beds.Contains(e.Dec?.DecName) && !agent.Map.GetSpawnedEntities<Agent>().Any(a => a != agent && a.ActiveTask is TaskSleep s && s.Bed == e))
            .OrderBy(e => e.PositionWorld.DistanceSquaredTo(agent.PositionWorld)).FirstOrDefault();
        if (bed != null) task = new TaskSleep(agent, bed);
        return task != null;
    }
}

public class DecisionNode_WorkByPriority : DecisionNode
{
    // The first task the colonist's priorities offer.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool TryGetTaskFor(Agent agent, out Task task)
    {
        task = null;
        if (agent is not Human h) return false;
        foreach (var t in h.Priorities.SortedPriorities.SelectMany(c => c.Tasks))
            if ((!h.Combat.IsDrafted || t.AllowDrafted) && t.TaskWorker != null && t.TaskWorker.TryGetTaskFor(h, out task) && task != null)
                return true;
        task = null;
        return false;
    }
}

public class DecisionNode_Idle : DecisionNode
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool TryGetTaskFor(Agent agent, out Task task)
    {
        task = new TaskIdle(agent);
        return true;
    }
}

public class BehaviorTreeDec : Dec.Dec
{
    public List<DecisionNode> Nodes { get; set; } = new() { new DecisionNode_Sleep(), new DecisionNode_WorkByPriority(), new DecisionNode_Idle() };

    // Asks each node in turn.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryGetTaskFor(Agent agent, out Task task)
    {
        foreach (var n in Nodes)
            if (n.TryGetTaskFor(agent, out task)) return true;
        task = null;
        return false;
    }
}

public static class ReservationManager
{
    static readonly Dictionary<Entity, Agent> Held = new();

    public static void Reserve(Entity e, Agent a) => Held[e] = a;
    public static void Release(Entity e) => Held.Remove(e);

    public static bool IsReservedBySomeoneElse(Entity e, Agent a) =>
        e != null && Held.TryGetValue(e, out var by) && by != a && !by.IsDestroyed;
}

public static class EntitySelector
{
    // Items lying on the active map.
    public static IEnumerable<Item> GetSpawnedOrStoredItems(Func<Item, bool> where) =>
        (Worlds.World.Active?.ActiveMap?.GetSpawnedEntities<Item>() ?? Enumerable.Empty<Item>()).Where(where);

    public static Item Closest(IEnumerable<Item> items, Vector3 from, float within, Func<Item, bool> ok) =>
        items.Where(i => i.PositionWorld.DistanceTo(from) <= within && ok(i))
             .OrderBy(i => i.PositionWorld.DistanceSquaredTo(from)).FirstOrDefault();
}
