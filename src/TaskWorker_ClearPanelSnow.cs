using System;
using Ascent.AI;
using Ascent.Entities;

namespace AshWeather
{
    public class TaskWorker_ClearPanelSnow : TaskWorker
    {
        public override bool TryGetTaskFor(Agent agent, out Task task)
        {
            try { return SnowClearing.TryGetTaskFor(agent, out task); }
            catch (Exception e)
            {
                // Never let a clearing failure take the colonist's whole search
                // down; he just falls through to the next kind.
                WeatherMod.LogOnce("snowclear", "snow clearing: worker failed: " + e.Message);
                task = null;
                return false;
            }
        }
    }
}
