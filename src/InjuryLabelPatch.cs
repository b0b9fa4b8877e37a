/*
 * After the health readout is generated, replaces the damage text of each weather or body-heat
 * injury row with that injury's report label in parentheses. Other injuries and rows that cannot
 * be found are left alone, and any exception is logged.
 */
using RenriMex.NativeKit;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.UI;
using Godot;

namespace AshWeather;

// The weather's own injuries show their report label in the health
// readout's damage text.
[GamePatch(typeof(HealthInfo), "GenerateStatusReadout")]
internal static class InjuryLabelPatch
{
    private static void Postfix(ComplexHealthTracker ___health, Control ___injuryContainer)
    {
        try
        {
            if (___health == null || ___injuryContainer == null)
                return;
            foreach (Injury injury in ___health.AllInjuries)
            {
                if (!SevereDriver.IsWeather(injury) && !SevereDriver.IsBodyHeat(injury))
                    continue;
                // Without an injury label no row name can be built, so the injury is skipped.
                if (injury.Type?.InjuryLabel == null)
                    continue;
                // The row is found by its label passed through CapitalizeFirst, with the injury's
                // hash code appended. A row named any other way gets no match and keeps its text.
                var row = injury.Type.InjuryLabel.CapitalizeFirst() + injury.GetHashCode().ToString();
                if (___injuryContainer.GetNodeOrNull(row)?.GetNodeOrNull("Damage") is Label damage)
                    damage.Text = "(" + injury.ReportLabel.CapitalizeFirst() + ")";
            }
        }
        catch (System.Exception e)
        {
            WeatherMod.Log("injury label: " + e.Message);
        }
    }
}
