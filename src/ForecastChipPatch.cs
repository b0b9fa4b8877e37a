/*
 * After the game builds its time display, adds a forecast text chip as the first child of the
 * "Time and Date" bar and hands the bar and chip to CalendarHub. Any exception is logged and not
 * passed on into Create.
 */
using RenriMex.NativeKit;
using Ascent.UI;
using Godot;

namespace AshWeather;

// The forecast chip on the "Time and Date" bar, placed first, with a
// "Weather" tooltip.
[GamePatch(typeof(TimeDisplay), "Create")]
internal static class ForecastChipPatch
{
    private static void Postfix()
    {
        try
        {
            var bar = GameUI.Instance?.GetNodeOrNull<BoxContainer>("Time and Date");
            if (bar == null)
            {
                WeatherMod.Log("forecast: the clock was not found; no chip");
                return;
            }

            var chip = WidgetMaker.MakeText("AshWeather Forecast", SevereDriver.ChipText, bar);
            chip.ThemeTypeVariation = "LabelNoBackground";
            // Pass lets the chip get MouseEntered for its tooltip, while events it leaves
            // unhandled still reach its parent.
            chip.MouseFilter = Control.MouseFilterEnum.Pass;
            bar.MoveChild(chip, 0);

            TooltipText tip = new TooltipText { Name = "Tooltip", Text = "Weather" };
            chip.AddChild(tip);
            // The tooltip text is recomputed on every hover, so it follows the current weather.
            chip.MouseEntered += () => tip.Text = SevereDriver.ChipTooltip();
            CalendarHub.Install(bar, chip);
        }
        catch (System.Exception e)
        {
            WeatherMod.Log("forecast chip failed: " + e.Message);
        }
    }
}
