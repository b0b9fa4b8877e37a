using System;
using RenriMex.NativeKit;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Worlds;

namespace AshWeather;

// See Warmth: asked whenever the behaviour tree looks for a task; only player colonists are handled.
[GamePatch(typeof(BehaviorTreeDec), nameof(BehaviorTreeDec.TryGetTaskFor))]
internal static class WarmthTreePatch
{
    private static bool Prefix(Agent agent, ref Task task, ref bool __result)
    {
        // Anything that is not a player colonist goes to the game's own lookup.
        if (agent is not Human h || h.Faction != FactionDecOf.Player) return true;
        try
        {
            if (Warmth.TaskFor(h) is not { } t) return true;
            task = t;
            // Returning false skips the original lookup; task and the result carry the answer.
            __result = true;
            return false;
        }
        catch (Exception e)
        {
            // On error the original runs, so the colonist still gets a task.
            WeatherMod.LogOnce("warmthtree", "warmth: tree patch failed: " + e.Message);
            return true;
        }
    }
}
