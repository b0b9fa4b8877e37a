using System;
using Ascent.AI;
using Ascent.Entities;
using RenriMex.NativeKit;

namespace AshWeather;

// While a survivor sleeps in a bed, the sleep he gains is scaled by how restful the
// weather lets the night be. The sleeper and the factor are marked for the span of
// `ToilSleepOnBed.DoWork` and applied where `NeedTracker.AddValue` records Sleep.

[GamePatch(typeof(ToilSleepOnBed), nameof(ToilSleepOnBed.DoWork))]
internal static class RestMarkPatch
{
    [ThreadStatic] internal static NeedTracker Sleeping;
    [ThreadStatic] internal static float Factor;

    private static void Prefix(Agent ___Agent)
    {
        // The mark is cleared before any early return, so one left by a call that never reached
        // its Postfix cannot scale another survivor's sleep.
        Sleeping = null;
        if (!Tunables.Walk || !EffectsDriver.On || ___Agent == null) return;
        var rest = EffectsDriver.RestOf(___Agent);
        if (rest >= 1f) return;          // a full night's rest: nothing to scale
        Sleeping = ___Agent.Needs;
        Factor = rest;
    }

    private static void Postfix() => Sleeping = null;
}

[GamePatch(typeof(NeedTracker), nameof(NeedTracker.AddValue))]
internal static class RestScalePatch
{
    private static void Prefix(NeedTracker __instance, NeedDec needDec, ref float value)
    {
        // Only gains to Sleep on the marked tracker are scaled. For example, a factor of 0.6 turns
        // a gain of 0.05 into 0.03.
        if (value > 0f && RestMarkPatch.Sleeping != null && __instance == RestMarkPatch.Sleeping && needDec == NeedDecOf.Sleep)
            value *= RestMarkPatch.Factor;
    }
}
