// Stand-in for the game's entities (Ascent.Entities): things on a map, colonists, plants,
// items, health, stats, needs and moods. Plain state, and the game's own rules where the mod's
// patches act on them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using Godot;

namespace Ascent.Entities;

public class EntityDec : Dec.Dec
{
    public Vector3I Bounds { get; set; } = new(1, 1, 1);
    public RendererProps Renderer { get; set; }
    // The entity type made from this definition, the power it draws and its hit points.
    public Type EntityType { get; set; } = typeof(StaticEntity);
    public int PowerUse { get; set; }
    public int HitPoints { get; set; }

    public Entity MakeEntity()
    {
        var e = (Entity)Activator.CreateInstance(EntityType);
        e.Dec = this;
        if (PowerUse > 0) e.AddComponent(new PoweredComp { Consumption = PowerUse });
        if (this is PlantDec { BearsFruit: true }) e.AddComponent(new FruitCarrierComp());
        if (HitPoints > 0) e.Health = new SimpleHealthTracker { MaxHealth = HitPoints, CurrentHealth = HitPoints };
        return e;
    }
}

public class ItemDec : EntityDec
{
    public ItemDec() { EntityType = typeof(Item); }
}

public class ApparelDec : ItemDec
{
    public ApparelDec() { EntityType = typeof(Apparel); }
}

public class PlantDec : EntityDec
{
    public PlantDec() { EntityType = typeof(Plant); }

    public bool IsCrop { get; set; }
    // Growth a day in full conditions, and whether it bears fruit.
    public float GrowthPerDay { get; set; } = 0.1f;
    public bool BearsFruit { get; set; }
}

public class BuildSiteDec_Floor : EntityDec { }

public class Component
{
    public Entity Entity;
}

public class Entity
{
    readonly List<Component> _components = new();

    public EntityDec Dec { get; set; }
    public Map Map { get; private set; }
    public Vector3 PositionWorld { get; set; }
    public Vector3 Rotation { get; set; }
    public bool IsSpawned => Map != null && !IsDestroyed;
    public bool IsDestroyed { get; private set; }
    public HealthTracker Health { get; set; }
    public MeshRenderer Renderer { get; set; }
    // The game's own temperature where it stands: the map's.
    public double TemperatureWorld => Map?.AmbientTemperature ?? 0;

    public T AddComponent<T>(T c) where T : Component
    {
        c.Entity = this;
        _components.Add(c);
        return c;
    }

    public bool TryGetComponent<T>(out T c) where T : class
    {
        c = _components.OfType<T>().FirstOrDefault();
        return c != null;
    }

    public void Spawn(Map map, Vector3 at, bool respawn = false)
    {
        Map = map;
        PositionWorld = at;
        IsDestroyed = false;
        map.Add(this);
        if (Dec?.Renderer is MeshRendererProps) Renderer = new MeshRenderer(this);
    }

    public virtual void Destroy()
    {
        if (IsDestroyed) return;
        IsDestroyed = true;
        Map?.Remove(this);
    }

    // The tiles it covers, from its tile and its definition's bounds.
    public Vector3I[] GetOccupiedTiles()
    {
        var at = PositionWorld.ToMapSpace();
        var b = Dec?.Bounds ?? new Vector3I(1, 1, 1);
        var tiles = new List<Vector3I>();
        for (int x = 0; x < Math.Max(1, b.X); x++)
            for (int z = 0; z < Math.Max(1, b.Z); z++)
                tiles.Add(at + new Vector3I(x, 0, z));
        return tiles.ToArray();
    }

    /// <summary>The info panel's readout: its name.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void MakeInfoReadout(Control parent)
    {
        WidgetMaker.MakeText("Name", () => Dec?.DecName ?? GetType().Name, parent);
    }

    public override string ToString() => $"{Dec?.DecName ?? GetType().Name} at {PositionWorld.ToMapSpace()}";
}

public class StaticEntity : Entity { }

public class Wall : StaticEntity
{
    public enum WallOrientation { Horizontal, Vertical }

    public WallOrientation Orientation { get; set; }
}

public class BuildSite : StaticEntity
{
    public void Cancel() => Destroy();
}

public class BuildSite_Floor : BuildSite { }

public class BuildSite_Furniture : BuildSite { }

public class PoweredComp : Component
{
    public int Consumption { get; set; }
    public bool HasPower { get; set; }
}

public class SolarPowerGenerator : StaticEntity
{
    public int MaxOutput { get; set; } = 300;

    /// <summary>The output now: the full output by day, scaled by the sun's height, none at night.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetOutput()
    {
        double hour = (World.Active?.Time.CurrentTime.TotalHours ?? 12) % 24;
        double sun = Math.Max(0, Math.Sin(Math.PI * (hour - 6) / 12));
        return (int)Math.Round(MaxOutput * sun);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void MakeInfoReadout(Control parent)
    {
        base.MakeInfoReadout(parent);
        WidgetMaker.MakeText("Output", () => $"Output: {GetOutput()} W", parent);
    }
}

public class Plant : StaticEntity
{
    float growth;

    public PlantDec PlantDec => Dec as PlantDec;

    public float Growth
    {
        get => growth;
        [MethodImpl(MethodImplOptions.NoInlining)]
        set => growth = Math.Clamp(value, 0f, 1f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void MakeInfoReadout(Control parent)
    {
        base.MakeInfoReadout(parent);
        WidgetMaker.MakeText("Growth", () => $"Growth: {Growth:P0}", parent);
    }
}

public class FruitCarrierComp : Component
{
    float fruitGrowth;

    public float FruitGrowth
    {
        get => fruitGrowth;
        [MethodImpl(MethodImplOptions.NoInlining)]
        set => fruitGrowth = Math.Clamp(value, 0f, 1f);
    }

    public void ResetGrowth() => fruitGrowth = 0;
}

public class Item : Entity
{
    public ItemDec ItemDec => Dec as ItemDec;
    public int StackCount { get; set; } = 1;
    // Who carries it, when it is in an inventory.
    public Inventory Holder { get; internal set; }

    public override void Destroy()
    {
        Holder?.Remove(this);
        base.Destroy();
    }
}

public class Apparel : Item
{
    public ApparelDec ApparelDec => Dec as ApparelDec;
}

public class Inventory
{
    readonly List<Item> _stored = new();
    public int Capacity { get; set; } = 30;
    public Human Owner { get; internal set; }

    public IEnumerable<Item> StoredItems => _stored.ToList();
    public List<Apparel> EquippedApparel { get; } = new();

    public int GetStoredQuantity(ItemDec dec) => _stored.Where(i => i.ItemDec == dec).Sum(i => i.StackCount);
    public int GetStorableQuantity(ItemDec dec) => Math.Max(0, Capacity - _stored.Sum(i => i.StackCount));

    public void Store(Item item)
    {
        item.Map?.Remove(item);
        item.Holder = this;
        _stored.Add(item);
    }

    internal void Remove(Item item)
    {
        _stored.Remove(item);
        item.Holder = null;
    }

    // Drops count of the item at the owner's feet; dropped is the stack that lands.
    public bool TryDropItem(Item item, int count, ref Item dropped, bool merge, bool spawn)
    {
        if (!_stored.Contains(item) || count <= 0 || Owner?.Map == null) return false;
        if (count >= item.StackCount) { Remove(item); dropped = item; }
        else
        {
            item.StackCount -= count;
            dropped = (Item)item.Dec.MakeEntity();
            dropped.StackCount = count;
        }
        if (spawn) dropped.Spawn(Owner.Map, Owner.PositionWorld);
        return true;
    }

    public void RecalculateValues() { }
}

public class Loadout
{
    readonly Dictionary<ItemDec, int> _counts = new();
    public void UpdateItemCount(ItemDec dec, int count) => _counts[dec] = count;
}

public sealed class Name
{
    public string FullName { get; set; }
    public string ShortName { get; set; }
}

public class CombatTracker
{
    public bool IsDrafted { get; set; }
}

public class MentalTracker
{
    public bool InMentalState { get; set; }
}

public class AttackTracker
{
    public bool IsAttacking { get; set; }
}

public class Agent : Entity
{
    public Task ActiveTask { get; set; }
    public Pathfinder PathFinder { get; set; }
    public NeedTracker Needs { get; set; }
    public StatRecord Stats { get; set; }
    public CombatTracker Combat { get; set; } = new();
    public MentalTracker Mental { get; set; } = new();
    public FactionDec Faction { get; set; }

    public Agent()
    {
        PathFinder = new Pathfinder(this);
        Needs = new NeedTracker(this);
        Stats = new StatRecord(this);
    }
}

public class Human : Agent
{
    public Name Name { get; set; } = new();
    public string ShortNameOrLabel => string.IsNullOrEmpty(Name?.ShortName) ? Name?.FullName ?? "someone" : Name.ShortName;
    public Inventory Inventory { get; }
    public Loadout Loadout { get; } = new();
    public WorkPriorities Priorities { get; } = new();
    public MoodTracker Mood { get; }
    public AttackTracker Attack { get; set; } = new();

    public Human()
    {
        Inventory = new Inventory { Owner = this };
        Mood = new MoodTracker(this);
    }

    // Drops what it is doing, so the behaviour tree picks again.
    public void RefreshActiveTask() => ActiveTask = null;

    public override string ToString() => Name?.FullName ?? base.ToString();
}

// ---- health ----

public class HealthTracker
{
    public bool IsDead { get; protected set; }
    public virtual bool IsDowned => false;
    public void Kill() => IsDead = true;
}

public class SimpleHealthTracker : HealthTracker
{
    public int MaxHealth { get; set; } = 100;
    public int CurrentHealth { get; set; } = 100;

    public void Damage(DamageData d)
    {
        CurrentHealth = Math.Max(0, CurrentHealth - (int)Math.Round(d.Amount));
        if (CurrentHealth <= 0) Kill();
    }
}

public class BodyPartData
{
    public string Label { get; set; }
    public float MaxHealth { get; set; } = 10;
}

public class BodyDec : Dec.Dec
{
    public Dictionary<string, BodyPartData> AllParts { get; set; } = new();
}

public class HealthProps
{
    public float HealthScale { get; set; } = 1;
    public BodyDec Body { get; set; }
}

public class DamageTypeDec : Dec.Dec
{
    public string InjuryLabel { get; set; }
    public float PainPerSeverity { get; set; } = 0.0125f;
}

public class DamageData
{
    public float Amount;
    public DamageTypeDec Type;
    public string HitPart;
    public string ReportLabel;
    public Entity Source;
}

public class Injury
{
    public Entity Source { get; }
    public string ReportLabel { get; }
    public DamageTypeDec Type { get; }
    public float Amount { get; private set; }
    public bool Treated { get; private set; }

    public Injury(DamageData d, BodyPartData part)
    {
        Source = d.Source;
        ReportLabel = d.ReportLabel;
        Type = d.Type;
        Amount = Math.Min(d.Amount, part?.MaxHealth ?? d.Amount);
    }

    public void SetAmount(float amount, BodyPartData part) => Amount = Math.Max(0, Math.Min(amount, part?.MaxHealth ?? amount));
    public void Treat(float quality) => Treated = true;
    public float Pain => Amount * (Type?.PainPerSeverity ?? 0);
}

public class ComplexHealthTracker : HealthTracker
{
    // Pain at or above this downs the body.
    public const float DownedAtPain = 0.8f;

    public HealthProps Props { get; set; }
    public Dictionary<string, List<Injury>> Injuries { get; } = new();
    public StatRecord Stats { get; set; }

    public IEnumerable<Injury> AllInjuries => Injuries.Values.SelectMany(l => l).ToList();

    /// <summary>Pain from every injury, by the body's pain sensitivity and health scale.</summary>
    public float Pain => (Stats?.GetValue(StatDecOf.PainSensitivity) ?? 1f)
        * Injuries.Values.SelectMany(l => l).Sum(i => i.Pain) / Math.Max(0.01f, Props?.HealthScale ?? 1f);

    public override bool IsDowned => !IsDead && Pain >= DownedAtPain;

    public float GetScaledMaxHealthFor(string part) =>
        Props?.Body != null && Props.Body.AllParts.TryGetValue(part, out var p) ? p.MaxHealth * Props.HealthScale : 0;

    public float GetTotalDamageFor(string part) => Injuries.TryGetValue(part, out var l) ? l.Sum(i => i.Amount) : 0;

    // The capacities a part gives; a part with no health left is destroyed, and losing the
    // torso kills.
    void RecalculateCapacitiesFor(BodyPartData part)
    {
        foreach (var kv in Props.Body.AllParts)
            if (kv.Key == "Torso" && GetTotalDamageFor(kv.Key) >= GetScaledMaxHealthFor(kv.Key)) Kill();
    }
}

// ---- stats, needs, moods ----

public class StatDec : Dec.Dec
{
    public float BaseValue { get; set; } = 1;
    public float GetBaseValueFor(Entity e) => BaseValue;
}

public static class StatDecOf
{
    public static StatDec MoveSpeed => Dec.Database<StatDec>.Get("MoveSpeed");
    public static StatDec PainSensitivity => Dec.Database<StatDec>.Get("PainSensitivity");
}

public class StatRecord
{
    readonly Entity owner;

    public StatRecord(Entity owner) { this.owner = owner; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetValue(StatDec stat) => stat?.GetBaseValueFor(owner) ?? 1f;
}

public class NeedDec : Dec.Dec { }

public static class NeedDecOf
{
    public static NeedDec Sleep => Dec.Database<NeedDec>.Get("Sleep");
}

public class NeedTracker
{
    readonly Agent _agent;
    readonly Dictionary<NeedDec, float> _values = new();

    public NeedTracker(Agent agent) { _agent = agent; }

    public float GetValue(NeedDec need) => need != null && _values.TryGetValue(need, out var v) ? v : 1f;
    public IEnumerable<(NeedDec Need, float Value)> All => _values.Select(kv => (kv.Key, kv.Value)).ToList();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddValue(NeedDec needDec, float value)
    {
        if (needDec == null) return;
        _values[needDec] = Math.Clamp(GetValue(needDec) + value, 0f, 1f);
    }
}

public class MoodEffectDec : Dec.Dec
{
    public string Label { get; set; }
    public float Mood { get; set; }
}

public class MoodConditionDec : Dec.Dec
{
    public MoodConditionWorker Worker { get; set; }
}

public class MoodConditionWorker
{
    public MoodConditionDec Dec;

    // The base asks only that the survivor is alive.
    public virtual bool ShouldApplyTo(Human survivor, out MoodEffectDec moodEffect)
    {
        moodEffect = null;
        return survivor?.Health == null || !survivor.Health.IsDead;
    }
}

public class MoodTracker
{
    readonly Human _human;

    public MoodTracker(Human human) { _human = human; }

    public List<MoodEffectDec> ConditionalEffects { get; } = new();
    public float BaseMood { get; set; } = 0.5f;
    public float CurrentMood => Math.Clamp(BaseMood + ConditionalEffects.Sum(e => e.Mood), 0f, 1f);

    // Asks every mood condition's worker which effect holds now.
    public void Update()
    {
        ConditionalEffects.Clear();
        foreach (var c in Dec.Database<MoodConditionDec>.List)
            if (c.Worker != null && c.Worker.ShouldApplyTo(_human, out var effect) && effect != null)
                ConditionalEffects.Add(effect);
    }
}

// ---- orders ----

public class OrderWorker
{
    public virtual bool IsValidTarget(Entity e) => e is Plant p && p.PlantDec != null && !p.PlantDec.IsCrop
        && p.Dec.Bounds.Y >= 2 && !p.IsDestroyed;
}

public class OrderDec : Dec.Dec
{
    public OrderWorker Worker { get; set; } = new();
}

public static class OrderDecOf
{
    public static OrderDec Chop => Dec.Database<OrderDec>.Get("Chop");
}
