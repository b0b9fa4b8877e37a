using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Engine;
using Ascent.Maps;
using Ascent.Worlds;
using RenriMex.NativeKit;
using Godot;

namespace AshWeather;

// A survivor dropping a load at a station can hand it over with a timed animation,
// facing the station, instead of the game's instant drop.

/// <summary>A drop made by hand at a station that offers one.</summary>
/// <remarks>
/// FailOnMissingInventoryItem would fail the drop the moment the item leaves the agent's
/// inventory, so once the hand has given it, the item is marked spent and that check no
/// longer fails on it while the clip plays out.
/// </remarks>
internal static class HandLoad
{
    /// <summary>Where the hand opens, expressed as progress through the timed work.</summary>
    internal const float AtSpot = 0.3f;

    static Vector3 Flat(Vector3 v) => new(v.X, 0, v.Z);

    /// <summary>
    /// Distance is measured on the ground plane, and the survivor asking is never counted.
    /// </summary>
    internal static bool Busy(Human me, Vector3 spot, float within = 1f) =>
        me.Map.GetSpawnedEntities<Human>().Any(h => h != me && h.ActiveTask is TaskDropInventoryItem
            && Flat(h.PositionWorld).DistanceTo(Flat(spot)) < within);

    /// <summary>Hand-load offers, tried whenever Ascent opens a drop. Each in turn; the first that
    /// names one is followed.</summary>
    static readonly Func<Agent, Item, Job>[] Stations = { ClimateDevices.HandJob };

    /// <summary>
    /// Both tables hold their keys weakly, so entries go with the toil or item; a spent item leaves
    /// its table when the clip ends.
    /// </summary>
    static readonly ConditionalWeakTable<ToilDropItem, Job> Jobs = new();
    static readonly ConditionalWeakTable<Item, Job> Spent = new();

    internal sealed class Job
    {
        public Entity Station;
        public Vector3? Toward;
        public ActionAnimType Anim;        // null: the job is declined, and the game carries on as it would
        public float Seconds;
        public float At = 1f;              // progress at which the hand acts
        public DisplayToolDec Tool;        // what is in the hand meanwhile; null, for none
        public float ToolFrom, ToolUntil;  // the span of the animation it is held through
        public Action<Human> Done;         // what landing means here

        internal bool Given;
        internal Item Item;
    }

    /// <summary>Opens the drop that can be in the hand, where a station offers one.</summary>
    [GamePatch(typeof(ToilDropItem), null,
        [typeof(Agent), typeof(Vector3), typeof(Item), typeof(int), typeof(bool)], GamePatchKind.Constructor)]
    internal static class Patch_ByHand
    {
        internal static void Postfix(ToilDropItem __instance, Agent agent, Item item)
        {
            if (item == null || agent == null) return;
            // In order; the first that names a station with an animation answers.
            foreach (var offer in Stations)
            {
                Job job;
                // An offer that throws is logged and skipped. Later offers still get their turn.
                try { job = offer(agent, item); } catch (Exception e) { WeatherMod.Log("hand load: " + e.Message); continue; }
                // A declined job, or one without a station, leaves the game's own drop untouched.
                if (job?.Anim == null || job.Station == null) continue;
                job.Item = item;
                Jobs.Add(__instance, job);
                __instance.AnimType = job.Anim;
                __instance.RequiredPosture = PostureTypeOf.Standing;
                break;
            }
        }
    }

    /// <summary>Once the hand has given the item, its absence from the inventory is no longer
    /// reported as a failure.</summary>
    [GamePatch(typeof(FailOnMissingInventoryItem), nameof(FailOnMissingInventoryItem.Evaluate))]
    internal static class Patch_TheClipPlaysOut
    {
        private static void Postfix(Item ___item, ref bool __result)
        {
            // Only a failing result is changed, and only for an item already handed over.
            if (__result && ___item != null && Spent.TryGetValue(___item, out _)) __result = false;
        }
    }

    /// <summary>Faces the station (or the job's own target), snapped to the larger axis.</summary>
    [GamePatch(typeof(ToilDropItem), nameof(ToilDropItem.GetFacingAngle))]
    internal static class Patch_FacesTheStation
    {
        private static void Postfix(ToilDropItem __instance, Agent ___Agent, ref float __result)
        {
            if (!Jobs.TryGetValue(__instance, out var job)) return;
            Vector3 d = Flat((job.Toward ?? job.Station.PositionWorld) - ___Agent.PositionWorld);
            // For example, an offset of (3, 0, -1) becomes (3, 0, 0), facing along X.
            if (Math.Abs(d.X) >= Math.Abs(d.Z)) d.Z = 0; else d.X = 0;   // snapped to the larger axis
            // With no offset, as when standing on the target, the game's own angle is kept.
            if (d.LengthSquared() > 1e-6f)
                __result = MathUtility.CalculateFacingTo(___Agent.PositionWorld, ___Agent.PositionWorld + d);
        }
    }

    /// <summary>A hand load takes its time: progress only runs while the agent faces the station,
    /// the tool is held through its span, and the hand acts once at the job's point.</summary>
    [GamePatch(typeof(ToilDropItem), nameof(ToilDropItem.DoWork))]
    internal static class Patch_TakesItsTime
    {
        private static bool Prefix(ToilDropItem __instance, Agent ___Agent, double deltaTime, ref bool __result)
        {
            if (!Jobs.TryGetValue(__instance, out var job)) return true;
            __result = false;
            // Progress does not accumulate while the agent is still turning.
            if (!__instance.IsFacingAligned) return false;

            // For example, with Seconds at 2 and a step of 0.5, progress gains 0.25.
            __instance.Progress += (float)(deltaTime / job.Seconds);
            float p = __instance.Progress;
            // The tool is held only while progress lies in [ToolFrom, ToolUntil).
            __instance.HeldTool = job.Tool != null && p >= job.ToolFrom && p < job.ToolUntil ? job.Tool : null;

            // Given makes the handover happen once. The item is marked spent before Done runs.
            if (!job.Given && p >= job.At)
            {
                job.Given = true;
                Spent.AddOrUpdate(job.Item, job);                // FailOnMissingInventoryItem no longer fails on it
                // A destroyed station skips Done, but the item still counts as spent.
                if (___Agent is Human h && !job.Station.IsDestroyed)
                    job.Done?.Invoke(h);
            }
            // The original DoWork never runs for a hand load. The toil reports done only once
            // progress reaches 1, and the item's absence counts as a failure again after it.
            if (p < 1f) return false;
            Spent.Remove(job.Item);
            __result = true;
            return false;
        }
    }
}
