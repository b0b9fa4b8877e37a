/*
 * Drives one game run from text commands. Start boots the game and the other mods' shared data,
 * optionally boots the loader, starts the mod, steps five menu frames and opens the home world.
 * Run dispatches one command line to game, UI or loader calls, then Report prints the log lines,
 * tutorials, dialogs and loader events that appeared since the last report. It tracks what was
 * already printed with a byte offset and three counts. Frame steps the game and echoes the toast
 * whenever its text changes.
 */
using Ascent;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using Godot;

namespace AshWeather.Example;

/// <summary>
/// One run of the game with the mod: booted and started once, then driven by commands, one a
/// line. After each command it writes the mod's new log lines and what the game showed.
/// </summary>
public sealed class Session
{
    /// <summary>
    /// Set by Start, so it holds the most recently started session.
    /// </summary>
    public static Session Current { get; private set; }

    readonly TextWriter _out;
    readonly string _log;
    /// <summary>
    /// False only for the route "none"; it gates the loader commands and the event lines in Report.
    /// </summary>
    readonly bool _loader;
    /// <summary>
    /// _logAt is the byte offset in the log already printed; the three counts are how many
    /// tutorials, dialogs and loader events have been printed.
    /// </summary>
    long _logAt;
    int _tutorials, _dialogs, _events;
    // The game keeps its own clock in each save.
    readonly Dictionary<string, TimeSpan> _clocks = new();
    string _toast;
    /// <summary>
    /// The most recently opened readout; Press searches only this control.
    /// </summary>
    Control _readout;

    Session(TextWriter output, bool loader)
    {
        _out = output;
        _loader = loader;
        _log = System.Environment.GetEnvironmentVariable("ASHWEATHER_LOG");
        if (string.IsNullOrEmpty(_log))
            System.Environment.SetEnvironmentVariable("ASHWEATHER_LOG", _log = Path.GetTempFileName());
        // Starting at the file's current length keeps lines written before this session out of the
        // first report.
        _logAt = File.Exists(_log) ? new FileInfo(_log).Length : 0;
    }

    /// <summary>
    /// Boots the game with the mod's definitions, starts the mod by a route ("loader", "native",
    /// or "none": no loader at all), shows the main menu, then loads the home map.
    /// </summary>
    public static Session Start(string route, TextWriter output)
    {
        string folder = ModFolder();
        var s = Current = new Session(output, route != "none");
        Game.Boot(Path.Combine(folder, "Decs"));
        ResourceLoader.MapFolder("renrimex.weather", folder);
        OtherMods.Publish();
        // Any route but "none" boots the loader, yet only "loader" starts the mod through it.
        // "native", and any other string, applies the mod directly.
        if (route != "none") LoaderSide.Boot();
        if (route == "loader") LoaderSide.StartMod();
        else WeatherMod.ApplyAll("native route");
        // Five frames let the main menu run, and any toast it shows is printed before the world
        // opens.
        for (int i = 0; i < 5; i++) s.Frame();
        Game.StartWorld(Home.Build());
        s.Frame();
        s.Report();
        return s;
    }

    // The repository root: the folder above the binaries that holds Decs/.
    static string ModFolder()
    {
        // Climbs from the binaries' folder to the first ancestor holding both Decs and src, and
        // throws if the root is reached first.
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (Directory.Exists(Path.Combine(d.FullName, "Decs")) && Directory.Exists(Path.Combine(d.FullName, "src")))
                return d.FullName;
        throw new DirectoryNotFoundException("the mod's folder (with Decs/) was not found above " + AppContext.BaseDirectory);
    }

    void Frame()
    {
        Game.Frame();
        // The toast shows in a label on its own canvas layer.
        var toast = GameRootLabels().FirstOrDefault(l => l.Visible)?.Text;
        // A toast is printed once when its text first appears or changes. It is printed again only
        // after it disappears and returns.
        if (toast != null && toast != _toast) _out.WriteLine("toast: " + toast);
        _toast = toast;
    }

    static IEnumerable<Label> GameRootLabels() =>
        Ascent.Engine.GameRoot.MainNode.GetChildren().OfType<CanvasLayer>().SelectMany(c => c.GetChildren().OfType<Label>());

    public void Frames(int n)
    {
        for (int i = 0; i < n; i++) Frame();
    }

    /// <summary>Runs one command line; false for quit.</summary>
    public bool Run(string line)
    {
        var parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return true;
        // With the split limited to two parts, the argument keeps its inner spaces, which
        // "trigger" and "setting" rely on.
        string arg = parts.Length > 1 ? parts[1].Trim() : "";
        switch (parts[0])
        {
            case "quit": return false;
            case "run":
                // An unparseable hour count runs one hour; the invariant culture means "1.5"
                // always parses with a dot.
                double hours = double.TryParse(arg, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var h) ? h : 1;
                // Hours are converted to frames by game seconds per frame and rounded. At, say, 10
                // game seconds per frame, "run 1.5" steps 540 frames.
                Frames((int)Math.Round(hours * 3600 / Game.GameSecondsPerFrame));
                break;
            case "trigger":
                string file = Path.Combine(Path.GetTempPath(), "ashweather_dev.txt");
                File.WriteAllText(file, arg);
                // The mod polls it every 60th frame.
                for (int i = 0; i < 60 && File.Exists(file); i++) Frame();
                break;
            // These guarded cases must precede their unguarded twins, or a run without a loader
            // would reach LoaderSide.
            case "menu" when !_loader:
            case "settings" when !_loader:
            case "setting" when !_loader:
            case "save" when !_loader:
            case "load" when !_loader:
                _out.WriteLine("no loader is running");
                break;
            case "menu":
                if (arg == "") foreach (var c in LoaderSide.Menu()) _out.WriteLine("  " + c);
                else if (!LoaderSide.Run(arg)) _out.WriteLine("no dev command " + arg);
                Frame();
                break;
            case "settings":
                foreach (var s in LoaderSide.Settings()) _out.WriteLine("  " + s);
                break;
            case "setting":
                var kv = arg.Split(' ', 2);
                // The value is everything after the first space of the argument, so it may itself
                // contain spaces.
                _out.WriteLine(kv.Length == 2 && LoaderSide.Set(kv[0], kv[1]) ? $"set {kv[0]} to {kv[1]}" : "no such setting or value");
                break;
            case "save":
                LoaderSide.Save(arg);
                _clocks[arg] = World.Active.Time.CurrentTime;
                _out.WriteLine("saved to " + arg);
                break;
            // Placed before the plain "load" case so an unknown slot never closes the world.
            case "load" when !_clocks.ContainsKey(arg):
                // Only a slot this session saved is loaded; the world stays as it is.
                _out.WriteLine("no save " + arg);
                break;
            case "load":
                // A load goes back through the main menu and reopens the world from the save.
                var world = World.Active;
                Game.CloseWorld();
                LoaderSide.CloseWorld();
                Frame();
                world.Time.CurrentTime = _clocks[arg];
                _out.WriteLine(LoaderSide.Load(arg) ? "loaded " + arg : "no save " + arg);
                Game.StartWorld(world);
                Frame();
                break;
            case "hud": Hud(); break;
            case "readout": Readout(arg); break;
            case "press": Press(arg); break;
            case "health": Health(arg); break;
            case "select":
                var who = Colonist(arg);
                // An unknown name, "none" included unless a colonist bears it, clears the
                // selection.
                Selection.Set(who == null ? Array.Empty<Entity>() : new Entity[] { who });
                _out.WriteLine(who == null ? "selection cleared" : "selected " + who.Name.FullName);
                break;
            case "alerts":
                _out.WriteLine(Game.AlertsShown.Count == 0 ? "no alerts" : "alerts: " + string.Join(", ", Game.AlertsShown));
                break;
            case "colonists": Colonists(); break;
            default: _out.WriteLine("unknown command: " + parts[0]); break;
        }
        // Every command but quit ends with a report, unknown commands included.
        Report();
        return true;
    }

    Map Map => World.Active?.ActiveMap;

    /// <summary>
    /// The first spawned human whose short or full name matches, ignoring case; null when there is
    /// no map.
    /// </summary>
    Human Colonist(string name) => Map?.GetSpawnedEntities<Human>().FirstOrDefault(h =>
        string.Equals(h.Name.ShortName, name, StringComparison.OrdinalIgnoreCase)
        || string.Equals(h.Name.FullName, name, StringComparison.OrdinalIgnoreCase));

    void Hud()
    {
        // The widgets are refreshed first, so the chip and calendar texts are current.
        WidgetMaker.Refresh(GameUI.Instance);
        var bar = GameUI.Instance.GetNodeOrNull<BoxContainer>("Time and Date");
        // The calendar takes the chip in as its weather row.
        if (All(GameUI.Instance).OfType<Label>().FirstOrDefault(l => l.Name == "AshWeather Forecast") is not { } chip) { _out.WriteLine("no forecast chip"); return; }
        // Hovering first lets the chip's tooltip be read on the next lines.
        chip.Hover();
        _out.WriteLine("chip: " + chip.Text);
        _out.WriteLine("tooltip: " + chip.GetNodeOrNull<TooltipText>("Tooltip")?.Text.Replace("\n", " | "));
        var rows = bar.GetNodeOrNull("AshWeather Calendar/Rows");
        if (rows == null) { _out.WriteLine("no calendar"); return; }
        var date = rows.GetNodeOrNull<Label>("Date Row/Date");
        date?.Hover();
        var icon = rows.GetNodeOrNull<TextureRect>("Date Row/Season Icon");
        _out.WriteLine($"calendar: {date?.Text} (icon {icon?.Texture?.ResourcePath ?? "none"})");
        _out.WriteLine("calendar tooltip: " + date?.GetNodeOrNull<TooltipText>("Tooltip")?.Text.Replace("\n", " | "));
        foreach (var row in rows.GetChildren().OfType<Label>()) _out.WriteLine("row: " + row.Text);
        if (rows.GetNodeOrNull<LiveProgressBar>("Season Bar") is { } season)
            _out.WriteLine($"season bar: {season.Value:P0}, {season.GetNodeOrNull<Label>("Margin/Tooltip")?.Text}");
    }

    void Readout(string what)
    {
        // By dec name, the nth with "#n" after it.
        var name = what.Split('#')[0];
        // "Wood#2" picks the second Wood. A missing or non-numeric count means 1, and "#0" also
        // gives the first, since Skip of a negative count skips nothing.
        int nth = what.Contains('#') && int.TryParse(what.Split('#')[1], out var n) ? n : 1;
        // A colonist name wins over a dec name.
        var e = Colonist(name) as Entity ?? Map?.GetSpawnedEntities<Entity>()
            .Where(x => string.Equals(x.Dec?.DecName, name, StringComparison.OrdinalIgnoreCase)).Skip(nth - 1).FirstOrDefault();
        if (e == null) { _out.WriteLine("nothing called " + what); return; }
        // Each readout is a new control added under GameUI, and _readout points at the newest.
        _readout = new Control { Name = "Readout" };
        GameUI.Instance.AddChild(_readout);
        e.MakeInfoReadout(_readout);
        ShowReadout();
    }

    void ShowReadout()
    {
        WidgetMaker.Refresh(_readout);
        // Walks the readout depth first, printing non-empty labels and buttons in brackets, marked
        // when disabled.
        foreach (var c in All(_readout))
            if (c is Label l && l.Text != "") _out.WriteLine("  " + l.Text);
            else if (c is Ascent.UI.Button b) _out.WriteLine($"  [{b.Text}]{(b.Disabled ? " (disabled)" : "")}");
    }

    /// <summary>
    /// Pre-order: each child comes before its own descendants.
    /// </summary>
    static IEnumerable<Node> All(Node n) => n.GetChildren().SelectMany(c => new[] { c }.Concat(All(c)));

    void Press(string label)
    {
        // Matches the button text exactly and case-sensitively; with no readout open, nothing
        // matches.
        var b = _readout == null ? null : All(_readout).OfType<Ascent.UI.Button>().FirstOrDefault(x => x.Text == label);
        if (b == null) { _out.WriteLine("no button " + label); return; }
        b.Press();
        ShowReadout();
    }

    void Health(string name)
    {
        var h = Colonist(name);
        // Covers both an unknown name and a colonist whose tracker is not a ComplexHealthTracker.
        if (h?.Health is not ComplexHealthTracker ht) { _out.WriteLine("no colonist " + name); return; }
        var info = new HealthInfo(ht);
        info.GenerateStatusReadout();
        _out.WriteLine($"{h.Name.FullName}: pain {ht.Pain:0.00}{(ht.IsDowned ? ", downed" : "")}{(ht.IsDead ? ", dead" : "")}");
        foreach (var row in info.Rows) _out.WriteLine("  " + row);
    }

    void Colonists()
    {
        foreach (var h in Map?.GetSpawnedEntities<Human>() ?? Enumerable.Empty<Human>())
        {
            var tile = h.PositionWorld.ToMapSpace();
            // Roofed means the tile one level up is not empty.
            bool roofed = Map.GetTileAt(tile + new Vector3I(0, 1, 0)) is { IsEmpty: false };
            // Walled needs room data at the tile and a parent room that is not outdoors. A
            // colonist in room B's x = 10 column is therefore "in a room without a roof".
            bool walled = Map.RoomManager.TryGetRoomData(tile, out var room) && !room.parentRoom.IsOutdoors;
            string place = walled ? (roofed ? "in a room" : "in a room without a roof") : roofed ? "under a roof" : "outside";
            string health = h.Health.IsDead ? "dead" : h.Health.IsDowned ? "downed" : "well";
            var (clip, tool, hauled) = Game.Shown(h);
            string body = (clip != null ? $", clip {clip.DecName}" : "") + (tool != null ? $", holding {tool.DecName}" : "")
                + (hauled != null ? $", carrying {hauled.StackCount} {hauled.Dec.DecName}" : "");
            if (h.Health is ComplexHealthTracker ht) health += $", pain {ht.Pain:0.00}, {ht.AllInjuries.Count()} injuries";
            // The card says what the task is about when it says more than its kind.
            string card = h.ActiveTask?.InfoReadoutString;
            // The readout string is appended only when it differs from the task's type name.
            string task = (h.ActiveTask?.GetType().Name ?? "-") + (card != null && card != h.ActiveTask.GetType().Name ? $" ({card})" : "");
            _out.WriteLine($"  {h.Name.FullName} at {tile} {place}, task {task}{body}; " +
                $"moods [{string.Join(", ", h.Mood.ConditionalEffects.Select(m => m.Label))}]; " +
                $"needs [{string.Join(", ", h.Needs.All.Select(x => $"{x.Need.DecName} {x.Value:0.00}"))}]; {health}");
        }
    }

    // The mod's new log lines, then what the game showed since the last report.
    void Report()
    {
        if (File.Exists(_log))
        {
            // Shared read-write access lets the file be read while it may still be open for
            // writing elsewhere.
            using var f = new FileStream(_log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            f.Seek(_logAt, SeekOrigin.Begin);
            using var r = new StreamReader(f);
            string line;
            while ((line = r.ReadLine()) != null) _out.WriteLine("log: " + (line.Length > 10 ? line.Substring(10) : line));
            // The next report starts from the length the file has now.
            _logAt = f.Length;
        }
        // Only entries past the counts already printed are shown; the counts are then taken
        // afresh.
        foreach (var t in TutorialManager.UnlockedTutorials.Skip(_tutorials)) _out.WriteLine($"tutorial: {t.Title}");
        _tutorials = TutorialManager.UnlockedTutorials.Count();
        foreach (var d in DialogMaker.Shown.Skip(_dialogs)) _out.WriteLine($"dialog: {d.Title}: {d.Text.Replace("\n", " ")}");
        _dialogs = DialogMaker.Shown.Count;
        if (_loader)
        {
            foreach (var e in LoaderSide.EventsSince(_events)) _out.WriteLine("event: " + e);
            _events = LoaderSide.EventCount;
        }
        _out.Flush();
    }
}
