// Stand-in for the RenriMex Mod Loader: it hands each mod a spec of plain delegates and keeps
// what the mods register through it: the settings page, save data by slot, game ticks, events,
// the dev menu, and the dev-session mark. Booting it loads its copy of Harmony (AshHarmony).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace AshLoader;

public sealed class Setting
{
    public string Mod, Id, Label, Kind, Description;
    public string[] Choices;
    public double Min, Max;
    public bool Whole;
    public object Value;
    public Action Changed;

    public override string ToString() => Kind switch
    {
        "choice" => $"{Id} = {Choices[(int)Value]} ({string.Join("/", Choices)})",
        _ => $"{Id} = {Convert.ToString(Value, CultureInfo.InvariantCulture)}",
    };
}

public static class Loader
{
    // The key the mods' kit reads the dev-session mark from.
    public const string DevSessionKey = "renrimex.nativekit.devSession";

    sealed class Mod
    {
        public string Id, Name;
        public readonly List<Action> Ticks = new();
        public readonly Dictionary<string, (int Version, Func<string> Save, Action<bool, int, string> Load)> Saves = new();
    }

    static readonly Dictionary<string, Mod> Mods = new();
    static readonly List<Setting> Page = new();
    static readonly Dictionary<string, List<Action<Dictionary<string, object>>>> Subscribers = new();
    static readonly List<(string Category, string Label, Action Run)> Menu = new();
    static readonly Dictionary<string, Dictionary<string, (int Version, string Data)>> Slots = new();

    /// <summary>The events the mods emitted, oldest first.</summary>
    public static readonly List<(string Event, Dictionary<string, object> Data)> Emitted = new();

    public static IEnumerable<Setting> Settings => Page.ToList();
    public static IEnumerable<(string Category, string Label)> DevCommands => Menu.Select(m => (m.Category, m.Label)).ToList();

    /// <summary>Loads the loader's copy of Harmony into the process, as the running loader has it.</summary>
    public static void Boot() => Assembly.Load("AshHarmony");

    public static void MarkDevSession() => AppDomain.CurrentDomain.SetData(DevSessionKey, true);

    /// <summary>Starts a mod on the loader route, handing it its spec.</summary>
    public static void StartMod(string modId, string displayName, Action<Dictionary<string, object>> start) =>
        start(SpecFor(modId, "loader route", displayName));

    /// <summary>A mod's spec for a route; the native route asks for it by name.</summary>
    public static Dictionary<string, object> SpecFor(string modId, string route, string displayName)
    {
        if (!Mods.TryGetValue(modId, out var mod)) Mods[modId] = mod = new Mod { Id = modId, Name = displayName };
        return new Dictionary<string, object>
        {
            ["Route"] = route,
            ["AddToggle"] = (Func<string, string, bool, string, Action, Func<bool>>)((id, label, def, desc, changed) =>
            {
                var s = Add(mod, id, label, "toggle", desc, def, changed);
                return () => (bool)s.Value;
            }),
            ["AddChoice"] = (Func<string, string, string[], int, string, Action, Func<int>>)((id, label, choices, def, desc, changed) =>
            {
                var s = Add(mod, id, label, "choice", desc, def, changed);
                s.Choices = choices;
                return () => (int)s.Value;
            }),
            ["AddSlider"] = (Func<string, string, double[], bool, string, Action, Func<double>>)((id, label, range, whole, desc, changed) =>
            {
                var s = Add(mod, id, label, "slider", desc, range[2], changed);
                (s.Min, s.Max, s.Whole) = (range[0], range[1], whole);
                return () => (double)s.Value;
            }),
            ["RegisterSaveData"] = (Action<string, int, Func<string>, Action<bool, int, string>>)((key, version, save, load) =>
                mod.Saves[key] = (version, save, load)),
            ["OnGameTick"] = (Action<Action>)(tick => mod.Ticks.Add(tick)),
            ["Subscribe"] = (Action<string, Action<Dictionary<string, object>>>)((ev, handler) =>
            {
                if (!Subscribers.TryGetValue(ev, out var l)) Subscribers[ev] = l = new();
                l.Add(handler);
            }),
            ["AddDevCommand"] = (Action<string, string, Action>)((category, label, run) => Menu.Add((category, label, run))),
            ["Emit"] = (Action<string, Dictionary<string, object>>)((ev, data) =>
            {
                Emitted.Add((ev, data));
                Raise(ev, data);
            }),
        };
    }

    // A setting keeps the value the page already holds for it; registering applies it once.
    static Setting Add(Mod mod, string id, string label, string kind, string desc, object def, Action changed)
    {
        var s = Page.FirstOrDefault(x => x.Mod == mod.Id && x.Id == id);
        if (s == null) Page.Add(s = new Setting { Mod = mod.Id, Id = id, Value = def });
        (s.Label, s.Kind, s.Description, s.Changed) = (label, kind, desc, changed);
        changed?.Invoke();
        return s;
    }

    /// <summary>The player changes a setting on the page: on/off, a choice by name or index, a number.</summary>
    public static bool SetSetting(string id, string value)
    {
        var s = Page.FirstOrDefault(x => x.Id == id);
        if (s == null) return false;
        object v = s.Kind switch
        {
            "toggle" => value is "on" or "true" ? true : value is "off" or "false" ? false : null,
            "choice" => Array.FindIndex(s.Choices, c => string.Equals(c, value, StringComparison.OrdinalIgnoreCase)) is var i and >= 0
                ? i : int.TryParse(value, out var n) && n >= 0 && n < s.Choices.Length ? n : null,
            _ => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
                ? Math.Max(s.Min, Math.Min(s.Max, s.Whole ? Math.Round(d) : d)) : null,
        };
        if (v == null) return false;
        s.Value = v;
        s.Changed?.Invoke();
        return true;
    }

    /// <summary>One game tick for every mod.</summary>
    public static void Tick()
    {
        foreach (var mod in Mods.Values)
            foreach (var t in mod.Ticks.ToList()) t();
    }

    public static void Raise(string ev, Dictionary<string, object> data = null)
    {
        if (Subscribers.TryGetValue(ev, out var l))
            foreach (var h in l.ToList()) h(data ?? new Dictionary<string, object>());
    }

    public static bool RunDevCommand(string label)
    {
        var c = Menu.FirstOrDefault(m => string.Equals(m.Label, label, StringComparison.OrdinalIgnoreCase));
        if (c.Run == null) return false;
        c.Run();
        return true;
    }

    /// <summary>Saves into a slot: SaveStarting first, then every mod's data by key.</summary>
    public static void Save(string slot)
    {
        Raise("SaveStarting");
        var data = new Dictionary<string, (int, string)>();
        foreach (var mod in Mods.Values)
            foreach (var (key, s) in mod.Saves) data[mod.Id + "/" + key] = (s.Version, s.Save());
        Slots[slot] = data;
    }

    /// <summary>Loads a slot: each mod's loader is told whether its key was there.</summary>
    public static bool Load(string slot)
    {
        if (!Slots.TryGetValue(slot, out var data)) return false;
        foreach (var mod in Mods.Values)
            foreach (var (key, s) in mod.Saves)
                if (data.TryGetValue(mod.Id + "/" + key, out var d)) s.Load(true, d.Version, d.Data);
                else s.Load(false, 0, null);
        return true;
    }

    /// <summary>The world closes, as when the player goes back to the menu.</summary>
    public static void CloseWorld() => Raise("WorldClosed");
}
