using RenriMex.NativeKit;

namespace AshWeather.Example;

/// <summary>
/// What two other mods publish through Shared, as they would: Mental States takes storm strain
/// into its break meter.
/// </summary>
static class OtherMods
{
    // Each colonist's break meter, 0..1.
    static readonly Dictionary<object, double> Meters = new();

    public static void Publish()
    {
        var addStrain = (Func<object, double, string, double>)((who, amount, why) =>
            Meters[who] = Math.Min(1, (Meters.TryGetValue(who, out var m) ? m : 0) + amount));
        Shared.Publish("renrimex.mind", "mental-state", 1, () => new Dictionary<string, object> { ["AddStrain"] = addStrain });
    }
}
