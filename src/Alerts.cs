/*
 * Keeps a single severe-weather alert's label and description in step with the active severe
 * event, and decides when that alert is shown. Update rewrites the text once per change of kind.
 * When one shown kind gives way to another, it sets HideSevere, which SevereAlertWorker spends to
 * hide the alert briefly before it reappears with the new text.
 */
using Ascent;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;

using Dec;

using Godot;

namespace AshWeather;

// A severe front fills an AlertDec with the event's title and advice,
// refreshed as the kind changes.
internal static class Alerts
{
    private const string SevereName = "AshWeather_Severe";

    internal static int HideSevere;

    private static SevereKind _severeShown = SevereKind.None;

    public static void Update()
    {
        var alert = Database<AlertDec>.Get(SevereName);
        var ev = SevereEvents.Of(SevereDriver.Active);
        // Leaves early if the dec or the event is missing, or if this kind is already shown, so
        // the text is written only on a change.
        if (alert == null || ev == null || _severeShown == ev.Kind)
            return;
        if (_severeShown != SevereKind.None)
            HideSevere = 2;

        _severeShown = ev.Kind;
        alert.Label = ev.Title;
        alert.Description = ev.Advice;
    }

    /// <summary>
    /// Forgets the shown kind, so the next Update rewrites the text even if the kind is unchanged,
    /// and does so without the hide countdown.
    /// </summary>
    public static void Clear() => _severeShown = SevereKind.None;
}

public class SevereAlertWorker : AlertWorker
{
    public override bool ShouldDisplay()
    {
        if (!WeatherMod.Started || !EffectsDriver.On || SevereDriver.Active == SevereKind.None)
            return false;
        // Each display check spends one unit and hides the alert, so a HideSevere of 2 hides it
        // for two checks and then shows it.
        if (Alerts.HideSevere > 0)
        {
            Alerts.HideSevere--;
            return false;
        }
        return true;
    }
}
