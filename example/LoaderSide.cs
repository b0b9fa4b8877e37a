using System.Globalization;
using AshLoader;

namespace AshWeather.Example;

/// <summary>
/// Everything the host asks of the loader. Kept apart so that a run without the loader never
/// touches, and so never loads, its assemblies.
/// </summary>
static class LoaderSide
{
    public static void Boot()
    {
        Loader.Boot();
        Ascent.Game.OnTick += Loader.Tick;
        Loader.MarkDevSession();
    }

    public static void StartMod() =>
        Loader.StartMod(WeatherMod.ModId, "Weather & Climate", WeatherMod.StartFromLoader);

    public static IEnumerable<string> Menu() => Loader.DevCommands.Select(c => $"{c.Category}: {c.Label}");
    public static bool Run(string label) => Loader.RunDevCommand(label);
    public static IEnumerable<string> Settings() => Loader.Settings.Select(s => s.ToString());
    public static bool Set(string id, string value) => Loader.SetSetting(id, value);
    public static void Save(string slot) => Loader.Save(slot);
    public static bool Load(string slot) => Loader.Load(slot);
    public static void CloseWorld() => Loader.CloseWorld();

    public static IEnumerable<string> EventsSince(int n) =>
        Loader.Emitted.Skip(n).Select(e => e.Event + " " + string.Join(", ", e.Data.Select(kv =>
            kv.Key + "=" + Convert.ToString(kv.Value, CultureInfo.InvariantCulture))));
    public static int EventCount => Loader.Emitted.Count;
}
