using System.Collections.Generic;
using Ascent.UI;
using Ascent.Worlds;
using Godot;

namespace AshWeather;

/// <summary>
///   The calendar hub: hides the HUD's own Date label and puts a panel in its place with the
///   date, the season icon, the weather row and a bar counting down to the next season.
/// </summary>
static class CalendarHub
{
	/// <summary>
	/// Indexed by (int)Season, so this order must match the enum.
	/// </summary>
	static readonly string[] IconNames = { "SeasonPlanting", "SeasonLongGreen", "SeasonHarvest", "SeasonLean" };
	static readonly Texture2D[] Icons = new Texture2D[Calendar.SeasonsPerYear];

	/// <summary>Shown world time in seconds, with the dev shift applied while the sim runs.</summary>
	static double Now()
	{
		var sim = SevereDriver.Sim;
		// While the sim runs, its clock plus the dev shift wins over world time. With no world,
		// the time is 0.
		if (sim != null && sim.Begun)
			return sim.LastStep + sim.DevShiftSec;
		return World.Active?.Time?.CurrentTime.TotalSeconds ?? 0;
	}

	/// <summary>
	/// Wraps the last season back to the first.
	/// </summary>
	static Season Next(Season s) => (Season)(((int)s + 1) % Calendar.SeasonsPerYear);
	static string Days(int n) => n == 1 ? "1 day" : $"{n} days";

	internal static string Tooltip()
	{
		double now = Now();
		Season season = Calendar.SeasonOf(now);
		int toNext = Calendar.DaysToNextSeason(now);
		// Worked example: at season index 0, (3 - 0 - 1 + 4) % 4 = 2, so Lean is toNext + 60 days.
		var lines = new List<string>
		{
			$"{Calendar.NameOf(season)}, day {(int)Calendar.DayOfSeason(now) + 1} of {Calendar.DaysPerSeason}",
			Calendar.NameOf(Next(season)) + " in " + Days(toNext),
		};
		// Lean is more than a season off: name it too.
		if (season != Season.Lean && Next(season) != Season.Lean)
			lines.Add(Calendar.NameOf(Season.Lean) + " in " + Days(toNext + Calendar.DaysPerSeason * (((int)Season.Lean - (int)season - 1 + Calendar.SeasonsPerYear) % Calendar.SeasonsPerYear)));
		return string.Join("\n", lines);
	}

	/// <summary>One season's icon, loaded once.</summary>
	static Texture2D IconOf(Season s)
	{
		int i = (int)s;
		// A texture that failed to load stays null, so it is tried again on the next call.
		if (Icons[i] == null)
		{
			string path = $"res://renrimex.weather/Icons/{IconNames[i]}.png";
			try { Icons[i] = ResourceLoader.Exists(path) ? ResourceLoader.Load<Texture2D>(path, null, ResourceLoader.CacheMode.Reuse) : null; }
			catch { }
			if (Icons[i] == null)
				WeatherMod.Log("calendar: no icon at " + path);
		}
		return Icons[i];
	}

	/// <summary>
	///   <paramref name="box"/> holds the HUD rows, <paramref name="weather"/> is the game's
	///   weather row, moved inside the hub.
	/// </summary>
	internal static void Install(BoxContainer box, Label weather)
	{
		var date = box.GetNodeOrNull<Label>("Date");
		if (date == null)
        {
			WeatherMod.Log("calendar: the game's date label was not found; it stays");
			return;
		}

		var root = WidgetMaker.MakePanelContainer("AshWeather Calendar", box);
		root.ThemeTypeVariation = "PanelContainerBottomRight";
		// Takes the date label's slot. The date label is hidden, not removed.
		box.MoveChild(root, date.GetIndex());
		date.Visible = false;

		// This override applies to every row in box, not only the hub.
		box.AddThemeConstantOverride("separation", -28);

		var rows = WidgetMaker.MakeBoxContainer("Rows", root);
        rows.SizeFlagsVertical = Godot.Control.SizeFlags.ExpandFill;
        rows.AddThemeConstantOverride("separation", 2);

		var dateRow = WidgetMaker.MakeBoxContainer("Date Row", rows, WidgetMaker.Orientation.Horizontal);
		dateRow.AddThemeConstantOverride("separation", 8);
		dateRow.Alignment = Godot.BoxContainer.AlignmentMode.Center;

		// The label callback captures shown and day, so the icon and tooltip are rebuilt only when
		// these change.
		Season shown = Calendar.SeasonOf(Now());
		int day = Calendar.Day(Now());
		var icon = new TextureRect
		{
			Name = "Season Icon",
			Texture = IconOf(shown),
			CustomMinimumSize = new Vector2(30f, 30f),
			ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
			StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
		};
		icon.MouseFilter = Godot.Control.MouseFilterEnum.Ignore;
		dateRow.AddChild(icon);

		var tip = new TooltipText { Name = "Tooltip", Text = Tooltip() };
		var dateLabel = WidgetMaker.MakeText("Date", () =>
		{
			double now = Now();
			Season season = Calendar.SeasonOf(now);
			// Guards against the icon being freed while the label callback is still running.
			if (season != shown && GodotObject.IsInstanceValid(icon))
			{
				shown = season;
				icon.Texture = IconOf(season);
			}
			int d = Calendar.Day(now);
			if (d != day && GodotObject.IsInstanceValid(tip))
			{
				day = d;
				tip.Text = Tooltip();
			}
			return Calendar.DateLabel(now);
		}, dateRow);
        dateLabel.ThemeTypeVariation = "LabelLarge";
		dateLabel.VerticalAlignment = VerticalAlignment.Center;
        dateLabel.MouseFilter = Godot.Control.MouseFilterEnum.Pass;
        dateLabel.AddChild(tip);
        // Refreshed on hover as well, since the day-change refresh alone can leave hour-based text
        // stale.
        dateLabel.MouseEntered += () =>
		{
			tip.Text = Tooltip();
			Tutorials.Show(Tutorials.Calendar);
		};

		if (weather != null)
		{
            // false: the weather row takes the layout of rows instead of keeping its old screen
            // position.
            weather.Reparent(rows, false);
            weather.ThemeTypeVariation = "LabelSmall";
			weather.HorizontalAlignment = HorizontalAlignment.Center;
		}

        // Fraction of a 30-day season. For example, day 15 gives 0.5.
        var bar = WidgetMaker.MakeProgressBar("Season Bar", rows, () =>
			Calendar.DayOfSeason(Now()) / Calendar.DaysPerSeason, () =>
		{
			double now = Now();
			return Calendar.NameOf(Next(Calendar.SeasonOf(now))) + " in " + Days(Calendar.DaysToNextSeason(now));
		});
		bar.SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill; // fill the row instead of centering in it
        // Stretch the bar's margin over the whole bar.
        if (bar.GetNodeOrNull<Godot.MarginContainer>("Margin") is { } barMargin)
            barMargin.SetAnchorsAndOffsetsPreset(Godot.Control.LayoutPreset.FullRect);
	}
}
