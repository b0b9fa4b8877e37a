using System;
using System.Collections.Generic;

namespace AshWeather;

// Comfort in degrees Celsius: the comfort band worn apparel sets, the
// heat sources and passive coolers, and the felt temperature under
// shelter and near a fire.
public static class Temperature
{
    // How far toward ShelterTargetC a roof alone, or a closed room,
    // pulls the air.
    public const double ShelterTargetC = 18;
    /// <summary>
    /// Shelter pulls air at -10 °C to -1.6 °C under a roof and to 8.2 °C in a room.
    /// </summary>
    public const double RoofPull = 0.3;
    public const double RoomPull = 0.65;

    // A fire's heat at its own tile, and the distance at which it
    // fades to nothing.
    public const double FireHeatC = 12;
    /// <summary>
    /// A fire gives 12 °C at 0 tiles and 6 °C at 2.5 tiles. Negative distances count as 0.
    /// </summary>
    public const double FireRadius = 5;   // tiles

    // The comfort band with no apparel.
    public const double ComfortMinC = 10;
    public const double ComfortMaxC = 26;

    // The identity under which the heat-source table is published.
    public const string HeatOwner = "renrimex.farming";
    public const string HeatName = "heat-sources";
    public const int HeatVersion = 1;

    // Worn warmth/cooling values, in °C, keyed by apparel defName.
    public static readonly Dictionary<string, (double warmth, double cooling)> Apparel =
        new Dictionary<string, (double warmth, double cooling)>
        {
            //                       warmth  cooling
            ["BasicClothes"]   = (     3.0,      0),
            ["WorkClothes"]    = (     4.0,      0),
            ["FineClothes"]    = (     3.0,      0),
            ["CostumeOutfit"]  = (     2.0,      0),
            ["MascotOutfit"]   = (    10.0,     -6),
            ["SummerHat"]      = (     0,       4),
            ["CarapaceHelm"]   = (     1.0,     -1),
            ["ImpactHelmet"]   = (     1.0,     -1),
            ["ScrapArmor"]       = (     3.0,     -3),
            ["CarapaceArmor"]    = (     4.0,     -4),
            ["BallisticVest"]    = (     2.0,     -2),
            ["Cloak"]            = (     9.0,      0),
            ["Daypack"]          = (     0,       0),
            ["HikingPack"]       = (     0,       0),
        };

    // The fallback for any worn-apparel defName not listed above.
    public static readonly (double warmth, double cooling) Unknown = (2.0, 0);

    // Heat sources by defName: {heat, the room °C it drives toward, when it is on}.
    public static readonly Dictionary<string, (double gain, double cap, HeatWhen when)> HeatSources =
        new Dictionary<string, (double, double, HeatWhen)>
        {
            //                       heat    cap °C when
            ["Campfire"]      = ( 125 * 7.0, 28, HeatWhen.Always),
            ["CookingStation"]= (  167,      35, HeatWhen.Worked ),
            ["SmithingBench"] = (  250,      35, HeatWhen.Worked ),
            ["RockCrusher"]   = (  50 * 2.5, 30, HeatWhen.Worked ),
            ["MachiningTable"]= (  83,       30, HeatWhen.Worked ),
            ["BatteryBank"]   = (  24 * 1.75,26, HeatWhen.Always ),
            ["FloorLamp"]     = (  12 * 3.5, 23, HeatWhen.Powered),
            // The mod's own heaters and coolers.
            ["AshWeather_Brazier"]       = (125 *  4.0, 26, HeatWhen.Lit  ),
            ["AshWeather_ElectricHeater"]= (125 *  7.0, 21, HeatWhen.Powered),
            ["AshWeather_ElectricCooler"]= (125 * -7.0, 21, HeatWhen.Powered),
            // Passive coolers: they work only while the air is damp.
            ["AshWeather_EvaporativeCooler"]= (-10 *  4.0, 10, HeatWhen.Damp),
            ["AshWeather_Windcatcher"]     = (-30 * 30.0, 10, HeatWhen.Damp),
        };

    // Passive coolers, with the fraction of their dry cooling power
    // each delivers.
    public static readonly Dictionary<string, double> PassiveEffectiveness =
        new Dictionary<string, double>
        {
            ["AshWeather_EvaporativeCooler"] = 0.7,
            ["AshWeather_Windcatcher"]       = 0.85,
        };

    // Wet-bulb depression: 45% of the air temperature above zero,
    // scaled by DampFactor, which is 1 at bone-dry air and 0.33 at
    // saturation: cooling power tracks dryness.
    public static double DampFactor(double wetness)
        => 1.0 - 0.67 * Math.Max(0.0, Math.Min(1.0, wetness));

    /// <summary>
    /// Air at or below 0 °C gives no depression. At 30 °C the depression is 13.5 in dry air and
    /// about 4.46 at saturation; with effectiveness 0.7 the dry floor is 20.55 °C.
    /// </summary>
    public static double WetBulbDepression(double airC, double wetness)
        => 0.45 * Math.Max(0.0, airC) * DampFactor(wetness);

    // The lowest temperature a passive cooler brings the air it sits in
    // down to.
    public static double PassiveFloorC(double airC, double wetness, double effectiveness = 0.7)
        => airC - effectiveness * WetBulbDepression(airC, wetness);

    // A passive cooler's effectiveness, 0.7 when not listed.
    public static double EffectivenessOf(string decName)
        => PassiveEffectiveness.TryGetValue(decName, out var e) ? e : 0.7;

    // One heat source's (heat, cap, When): the table first, then the
    // published values, which need at least three elements and a
    // positive heat.
    public static bool TryHeat(string decName,
                               IReadOnlyDictionary<string, object> published,
                               out (double gain, double cap, HeatWhen when) h)
    {
        // Table rows win over published values and succeed even with negative heat, as the coolers
        // have. A miss leaves h at its default.
        if (HeatSources.TryGetValue(decName, out h)) return true;
        // Only a double[] is accepted. Elements beyond the third are ignored.
        if (published != null && published.TryGetValue(decName, out var v)
            && v is double[] a && a.Length >= 3)
        {
            // The When value is truncated from its double.
            h = (a[0], a[1], (HeatWhen)(int)a[2]);
            // A non-positive published heat returns false, but h still holds the published values.
            return a[0] > 0;
        }
        return false;
    }

    /// <summary>
    /// Only the campfire counts as a fire; the brazier does not.
    /// </summary>
    public static bool IsFire(string decName) => decName == "Campfire";

    // Lets another mod set the warmth and cooling of any apparel defName.
    public static void Register(string apparelDecName, double warmth, double cooling)
    {
        // A null or empty name is ignored. An existing name, including a built-in one, is
        // overwritten.
        if (!string.IsNullOrEmpty(apparelDecName))
            Apparel[apparelDecName] = (warmth, cooling);
    }

    // The comfort band a worn set gives: the base band widened by the
    // summed warmth below and the summed cooling above.
    public static (double hypothermiaBelowC, double heatstrokeAboveC) Comfort(
        IEnumerable<string> apparelDecNames)
    {
        double warmth = 0, cooling = 0;
        // A null set gives the bare band of 10 to 26 °C.
        if (apparelDecNames != null)
            foreach (var name in apparelDecNames)
            {
                // Null and unlisted names count as Unknown and add 2 warmth, while a listed pack
                // adds nothing.
                var (w, c) = name != null && Apparel.TryGetValue(name, out var row)
                           ? row : Unknown;
                warmth  += w;
                cooling += c;
            }
        // Negative cooling narrows the band from above. A MascotOutfit alone gives 0 to 20 °C, and
        // BasicClothes with a Cloak gives -2 to 26 °C.
        return (ComfortMinC - warmth, ComfortMaxC + cooling);
    }

    // The fire's heat at a tile `distanceTiles` away, in °C: a linear
    // ramp from its peak to nothing at FireRadius.
    public static double FireHeat(double distanceTiles)
        => distanceTiles >= FireRadius ? 0
         : FireHeatC * (1 - Math.Max(0, distanceTiles) / FireRadius);

    // The felt temperature: sheltered air is pulled toward
    // ShelterTargetC, and any positive fire heat is added on top.
    public static double Felt(
        double airC, bool sheltered, bool enclosed, double heatC)
    {
        // A closed room takes precedence over a plain roof.
        double pull = enclosed ? RoomPull
                    : sheltered ? RoofPull : 0;
        // Negative heat is dropped, so coolers never lower the felt temperature here.
        return airC + (ShelterTargetC - airC) * pull + Math.Max(0.0, heatC);
    }
}
