using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using RenriMex.NativeKit;
using Godot;

namespace AshWeather;

internal static class OutdoorWork
{
    /// <summary>Every work task's inputs, found once by reflection: the entity and cell fields a
    /// task will take the man to.</summary>
    static readonly Dictionary<Type, FieldInfo[]> Targets = new();

    /// <summary>Tasks never judged as outdoor work: tending injuries and being a patient.</summary>
    static readonly HashSet<Type> Exempt = new() { typeof(TaskTendInjuries), typeof(TaskPatient) };

    /// <summary>
    /// Survivors already logged during the current spell of bad weather. The set empties once the
    /// weather turns Fair.
    /// </summary>
    static readonly HashSet<Human> Told = new();

    public static void Clear() => Told.Clear();

    internal static bool FirstTime(Human h) => Told.Add(h);   // true only the once

    public static bool Holding(Human h)
    {
        WeatherSim w = WeatherMod.Current;
        // Only survivors on the map currently shown are held.
        if (w == null || h?.Map == null || h.Map != World.Active?.ActiveMap) return false;
        if (w.Active == SevereKind.None) // calm weather: nothing is held
        {
            if (Told.Count > 0) Told.Clear();
            return false;
        }
        // A survivor in a mental state is left to it.
        if (h.Mental?.InMentalState == true) return false;
        bool drafted = h.Combat != null && h.Combat.IsDrafted;
        return Behaviour.ShouldHoldOutdoorWork(Tunables.StopOutdoorWork && EffectsDriver.On, w.Active, w.SevereStrength(w.LastStep), h.Faction == FactionDecOf.Player, drafted);
    }

    public static bool Outdoors(Map map, Task task)
    {
        if (task == null || Exempt.Contains(task.GetType())) return false;
        foreach (var field in TargetsOf(task.GetType()))
        {
            object value;
            try { value = field.GetValue(task); } catch { continue; }
            Vector3I target;
            switch (value)
            {
                // Case order matters here. An entity on another map is dropped before any tile
                // lookup is tried on this map.
                case Entity e when e.Map is { } m && m != map:
                    continue;                                    // an entity on another map is not judged
                case Entity e when Shelter.TryTileOf(map, e.PositionWorld, out target):
                // Assigning target inside the pattern always matches. A cell counts only if this
                // map has a tile there.
                case Vector3I c when map.GetTileAt(c) is { } && (target = c) is var _:
                    break;
                default:
                    continue;
            }
            if (!Shelter.Sheltered(map, target)) return true;   // any one input out of the weather makes it outdoor work
        }
        return false;
    }

    static FieldInfo[] TargetsOf(Type type)
    {
        if (Targets.TryGetValue(type, out var found)) return found;
        var fields = new List<FieldInfo>();
        // The walk stops before Task itself. DeclaredOnly lists each level's fields once, and the
        // result is cached per type.
        for (var t = type; t != null && t != typeof(Task); t = t.BaseType)
            fields.AddRange(t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                .Where(f => typeof(Entity).IsAssignableFrom(f.FieldType) || f.FieldType == typeof(Vector3I)));
        return Targets[type] = fields.ToArray();
    }

    /// <summary>The best work this man can do without stepping outside, by his own priorities.</summary>
    public static Task IndoorJob(Human h)
    {
        // The first task in priority order that stays under shelter is chosen. If none does, the
        // result is null.
        foreach (TaskDec t in h.Priorities.SortedPriorities.SelectMany(c => c.Tasks))
            if (t.TaskWorker.TryGetTaskFor(h, out Task task) && task != null && !Outdoors(h.Map, task))
                return task;
        return null;
    }
}

/// <summary>Keeps a survivor from outdoor work while the weather holds it, and puts him to the
/// best work his own priorities offer without stepping outside.</summary>
[GamePatch(typeof(DecisionNode_WorkByPriority), nameof(DecisionNode_WorkByPriority.TryGetTaskFor))]
internal static class OutdoorWorkPatch
{
    private static void Postfix(Agent agent, ref Task task, ref bool __result)
    {
        // Only a task the game actually found is judged.
        if (!__result || task == null || !Tunables.StopOutdoorWork || agent is not Human h) return;
        try
        {
            if (!OutdoorWork.Holding(h) || !OutdoorWork.Outdoors(h.Map, task)) return;
            string gone = task.GetType().Name;
            task = OutdoorWork.IndoorJob(h);
            // With no indoor task the node reports no work, and the survivor is left to free time.
            __result = task != null;
            // The swap is logged once per survivor until the weather clears.
            if (OutdoorWork.FirstTime(h))
                WeatherMod.Log($"outdoor work: {SevereDriver.Who(h)} leaves {gone} for {(task == null ? "free time" : task.GetType().Name)}");
        }
        catch (Exception e) { WeatherMod.LogOnce("outdoorwork", "outdoor work: patch failed: " + e.Message); }
    }
}
