using System;
using System.Collections.Generic;
using System.Linq;

namespace RenriMex.NativeKit;

/// <summary>One player setting as the host keeps it.</summary>
public interface ISetting
{
    bool Bool { get; }
    int Index { get; }
    double Number { get; }
}

/// <summary>What a save held for a mod: whether it had an entry, its version and its text.</summary>
public sealed class SaveLoad
{
    public bool Existed;
    public int Version;
    public string Data;
}

/// <summary>The host's settings page. Each setting calls changed when it is registered and
/// whenever the player changes it.</summary>
public interface IModHost
{
    ISetting AddToggle(string id, string label, bool defaultValue, string description, Action changed);
    ISetting AddChoice(string id, string label, string[] choices, int defaultIndex, string description, Action changed);
    ISetting AddSlider(string id, string label, double min, double max, double defaultValue, bool whole,
        string description, Action changed);
}

/// <summary>The rest of what a mod asks of its host.</summary>
public interface IModHost2 : IModHost
{
    /// <summary>Which route started the mod, e.g. "loader route".</summary>
    string Route { get; }
    void RegisterSaveData(string key, int version, Func<string> save, Action<SaveLoad> load);
    void OnGameTick(Action tick);
    void Subscribe(string eventName, Action<Dictionary<string, object>> handler);
    void AddDevCommand(string category, string label, Action run);
    void Emit(string eventName, Dictionary<string, object> data);
}

/// <summary>
/// A host served through the spec the loader hands in: a dictionary of plain delegates, one per
/// member, so it crosses between copies of this kit. A member the spec lacks is logged once and
/// does nothing; its settings keep their defaults.
/// </summary>
public class DelegateHost : IModHost2
{
    readonly Dictionary<string, object> _spec;
    readonly Action<string> _log;
    readonly HashSet<string> _told = new();

    public DelegateHost(Dictionary<string, object> spec, Action<string> log)
    {
        _spec = spec ?? new Dictionary<string, object>();
        _log = log;
    }

    public string Route => _spec.TryGetValue("Route", out var r) && r is string s ? s : "loader route";

    T Member<T>(string name) where T : Delegate
    {
        if (_spec.TryGetValue(name, out var d) && d is T t) return t;
        if (_told.Add(name)) _log?.Invoke($"the host has no {name}; it is left out");
        return null;
    }

    sealed class Setting : ISetting
    {
        readonly Func<object> _read;
        public Setting(Func<object> read) { _read = read; }
        public bool Bool => _read() is bool b && b;
        public int Index => _read() is int i ? i : 0;
        public double Number => Convert.ToDouble(_read());
    }

    public ISetting AddToggle(string id, string label, bool defaultValue, string description, Action changed)
    {
        var add = Member<Func<string, string, bool, string, Action, Func<bool>>>("AddToggle");
        var read = add?.Invoke(id, label, defaultValue, description, changed);
        return new Setting(() => read != null ? read() : defaultValue);
    }

    public ISetting AddChoice(string id, string label, string[] choices, int defaultIndex, string description, Action changed)
    {
        var add = Member<Func<string, string, string[], int, string, Action, Func<int>>>("AddChoice");
        var read = add?.Invoke(id, label, choices, defaultIndex, description, changed);
        return new Setting(() => read != null ? read() : defaultIndex);
    }

    public ISetting AddSlider(string id, string label, double min, double max, double defaultValue, bool whole,
        string description, Action changed)
    {
        var add = Member<Func<string, string, double[], bool, string, Action, Func<double>>>("AddSlider");
        var read = add?.Invoke(id, label, new[] { min, max, defaultValue }, whole, description, changed);
        return new Setting(() => read != null ? read() : defaultValue);
    }

    public void RegisterSaveData(string key, int version, Func<string> save, Action<SaveLoad> load) =>
        Member<Action<string, int, Func<string>, Action<bool, int, string>>>("RegisterSaveData")
            ?.Invoke(key, version, save, (existed, v, data) => load(new SaveLoad { Existed = existed, Version = v, Data = data }));

    public void OnGameTick(Action tick) => Member<Action<Action>>("OnGameTick")?.Invoke(tick);

    public void Subscribe(string eventName, Action<Dictionary<string, object>> handler) =>
        Member<Action<string, Action<Dictionary<string, object>>>>("Subscribe")?.Invoke(eventName, handler);

    public void AddDevCommand(string category, string label, Action run) =>
        Member<Action<string, string, Action>>("AddDevCommand")?.Invoke(category, label, run);

    public void Emit(string eventName, Dictionary<string, object> data) =>
        Member<Action<string, Dictionary<string, object>>>("Emit")?.Invoke(eventName, data);
}

/// <summary>
/// The host on the native route: the running loader (the AshLoader assembly, found by name) is
/// asked for this mod's spec, which is then served as on the loader route.
/// </summary>
public sealed class NativeHost : DelegateHost
{
    public NativeHost(string modId, string route, Action<string> log, string displayName)
        : base(Ask(modId, route, displayName, log), log) { }

    static Dictionary<string, object> Ask(string modId, string route, string displayName, Action<string> log)
    {
        try
        {
            var loader = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "AshLoader");
            var specFor = loader?.GetType("AshLoader.Loader", false)?.GetMethod("SpecFor", new[] { typeof(string), typeof(string), typeof(string) });
            if (specFor?.Invoke(null, new object[] { modId, route, displayName }) is Dictionary<string, object> spec)
                return spec;
            log?.Invoke("the loader gave no spec for " + modId);
        }
        catch (Exception e) { log?.Invoke("the loader could not be asked for a spec: " + e.Message); }
        return new Dictionary<string, object> { ["Route"] = route };
    }
}
