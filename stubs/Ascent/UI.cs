// Stand-in for the game's user interface (Ascent.UI): the widget maker, the HUD's clock bar,
// the info and health readouts, alerts, tutorials and dialogs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Ascent.Engine;
using Ascent.Entities;
using Godot;

namespace Ascent.UI;

// A label whose text is read from a callback each time the UI refreshes.
public class LiveLabel : Label
{
    public Func<string> Source;
    public void Refresh() { if (Source != null) Text = Source(); }
}

public class TooltipText : Control
{
    public string Text { get; set; } = "";
}

public class LiveProgressBar : ProgressBar
{
    public Func<double> Source;
    public void Refresh() { if (Source != null) Value = Source(); }
}

public static class WidgetMaker
{
    public enum Orientation { Vertical, Horizontal }

    public static Label MakeText(string name, Func<string> text, Control parent,
        TextServer.OverrunBehavior overrun = TextServer.OverrunBehavior.TrimEllipsis)
    {
        var l = new LiveLabel { Name = name, Source = text };
        l.Refresh();
        parent.AddChild(l);
        return l;
    }

    public static BoxContainer MakeBoxContainer(string name, Control parent, Orientation orientation = Orientation.Vertical)
    {
        var b = new BoxContainer { Name = name, Vertical = orientation == Orientation.Vertical };
        parent.AddChild(b);
        return b;
    }

    public static PanelContainer MakePanelContainer(string name, Control parent)
    {
        var p = new PanelContainer { Name = name };
        parent.AddChild(p);
        return p;
    }

    public static Button MakeButton(string name, string text, Control parent, Action pressed, Func<bool> disabled = null)
    {
        var b = new Button { Name = name, Text = text, DisabledWhen = disabled };
        b.Pressed += pressed;
        parent.AddChild(b);
        return b;
    }

    public static Control MakeProgressBar(string name, Control parent, Func<double> value, Func<string> tooltip)
    {
        var bar = new LiveProgressBar { Name = name, Source = value };
        bar.Refresh();
        var margin = new MarginContainer { Name = "Margin" };
        bar.AddChild(margin);
        var tip = new LiveLabel { Name = "Tooltip", Source = tooltip };
        tip.Refresh();
        margin.AddChild(tip);
        parent.AddChild(bar);
        return bar;
    }

    // Refreshes every live text and bar under a control, as the game does each UI tick.
    public static void Refresh(Node root)
    {
        if (root is LiveLabel l) l.Refresh();
        if (root is LiveProgressBar p) p.Refresh();
        if (root is Button b) b.Refresh();
        foreach (var c in root.GetChildren()) Refresh(c);
    }
}

public class Button : Control
{
    public string Text { get; set; } = "";
    public Func<bool> DisabledWhen;
    public bool Disabled { get; private set; }

    public event Action Pressed;

    public void Refresh() => Disabled = DisabledWhen?.Invoke() ?? false;

    // A click: nothing while disabled.
    public void Press()
    {
        Refresh();
        if (!Disabled) Pressed?.Invoke();
        Refresh();
    }
}

public class GameUI : Control
{
    public static GameUI Instance { get; set; }
}

public static class TimeDisplay
{
    /// <summary>Builds the HUD's "Time and Date" bar: the date label and the weather row.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Create()
    {
        var ui = GameUI.Instance;
        if (ui == null) return;
        var bar = new BoxContainer { Name = "Time and Date" };
        ui.AddChild(bar);
        WidgetMaker.MakeText("Date", () => $"Day {(int)((Worlds.World.Active?.Time.CurrentTime.TotalDays ?? 0) + 1)}", bar);
    }
}

public class HealthInfo : Control
{
    readonly ComplexHealthTracker health;
    readonly Control injuryContainer;

    public HealthInfo(ComplexHealthTracker health)
    {
        this.health = health;
        injuryContainer = new Control { Name = "Injuries" };
        AddChild(injuryContainer);
    }

    /// <summary>The readout: pain, and a row per injury named by its label and hash, with its damage.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateStatusReadout()
    {
        foreach (var c in injuryContainer.GetChildren()) injuryContainer.RemoveChild(c);
        foreach (var i in health.AllInjuries)
        {
            var row = new Control { Name = (i.Type?.InjuryLabel ?? "injury").CapitalizeFirst() + i.GetHashCode() };
            row.AddChild(new Label { Name = "Label", Text = (i.Type?.InjuryLabel ?? "injury").CapitalizeFirst() });
            row.AddChild(new Label { Name = "Damage", Text = $"(-{i.Amount:0.#})" });
            injuryContainer.AddChild(row);
        }
    }

    public IEnumerable<string> Rows => injuryContainer.GetChildren()
        .Select(r => string.Join(" ", r.GetChildren().OfType<Label>().Select(l => l.Text)));
}

public class AlertWorker
{
    public virtual bool ShouldDisplay() => false;
}

public class AlertDec : Dec.Dec
{
    public string Label { get; set; }
    public string Description { get; set; }
    public AlertWorker Worker { get; set; }
}

public class TutorialDec : Dec.Dec
{
    public string Title { get; set; }
    public string Text { get; set; }
}

public static class TutorialManager
{
    static readonly List<TutorialDec> Unlocked = new();

    public static IEnumerable<TutorialDec> UnlockedTutorials => Unlocked.ToList();

    public static void UnlockTutorial(TutorialDec t) { if (!Unlocked.Contains(t)) Unlocked.Add(t); }
}

public static class MainMenu
{
    public static bool IsOpen { get; set; }
}

public static class DialogMaker
{
    public static readonly List<(string Title, string Text)> Shown = new();

    public static void MakeTextBoxWithConfirm(string title, string text, Action confirmed) => Shown.Add((title, text));
}

// What the player has selected.
public static class Selection
{
    static readonly List<Entity> Selected = new();

    public static IEnumerable<Entity> Entities => Selected.ToList();
    public static int Count => Selected.Count;

    public static void Set(params Entity[] entities)
    {
        Selected.Clear();
        Selected.AddRange(entities);
    }
}
