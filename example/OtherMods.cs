using RenriMex.NativeKit;

namespace AshWeather.Example;

/// <summary>
/// What two other mods publish through Shared, as they would: Farming names its frost- and
/// ash-hardy crops and the heat of its smokehouse; Mental States takes storm strain into its break
/// meter.
/// </summary>
static class OtherMods
{
    // Each colonist's break meter, 0..1.
    static readonly Dictionary<object, double> Meters = new();

    public static void Publish()
    {
        var hardiness = new Dictionary<string, object> { ["Cotton"] = "frost, ash" };
        Shared.Publish("renrimex.farming", "crop-hardiness", 1, () => hardiness);
        // Heat, the room °C it drives toward, and when it is on (0: always).
        var heat = new Dictionary<string, object> { ["Smokehouse"] = new double[] { 150, 30, 0 } };
        Shared.Publish("renrimex.farming", "heat-sources", 1, () => heat);
        var addStrain = (Func<object, double, string, double>)((who, amount, why) =>
            Meters[who] = Math.Min(1, (Meters.TryGetValue(who, out var m) ? m : 0) + amount));
        Shared.Publish("renrimex.mind", "mental-state", 1, () => new Dictionary<string, object> { ["AddStrain"] = addStrain });
    }
}
