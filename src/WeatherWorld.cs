/*
 * Keeps the weather state that persists: one WeatherSim per map key, one Meters per pawn key, and
 * each map's ash fraction per solar panel. Get, MetersFor and PanelsOf create entries on first
 * use, and Prune drops maps and panels whose key is not in the live set. Save writes a "v1" header
 * and then space-separated "map", "pawn" and "panel" lines in ordinal key order. Load clears
 * everything and rebuilds from those lines. Missing trailing fields from shorter lines get
 * defaults, and a line that fails to parse is dropped without stopping the rest.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace AshWeather;

/// <summary>Everything that persists: one <see cref="WeatherSim"/> per map, one <see cref="Meters"/> per pawn,
/// and the ash on each solar panel. Serialised to text, one line per entry.</summary>
public sealed class WeatherWorld
{
    public const string SaveKey = "renrimex.weather";
    public const int SaveVersion = 1;

    /// <summary>
    /// Keys are compared ordinally, so they are case-sensitive and the same on every culture.
    /// </summary>
    public readonly System.Collections.Generic.Dictionary<string, WeatherSim> Maps =
        new(StringComparer.Ordinal);
    public readonly System.Collections.Generic.Dictionary<string, Meters> Pawns =
        new(StringComparer.Ordinal);
    /// <summary>Ash on specific panels, as a 0–1 fraction, by <c>map key → panel id</c>.</summary>
    public readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, double>> Panels =
        new(StringComparer.Ordinal);

    /// <summary>The id of a panel: its dec name and its tile.</summary>
    public static string PanelId(string decName, int x, int y, int z) => $"{decName}@{x},{y},{z}";

    public System.Collections.Generic.Dictionary<string, double> PanelsOf(string mapKey)
    {
        // The returned dictionary is the stored one, so callers, including Load, write ash values
        // straight into it.
        if (!Panels.TryGetValue(mapKey, out var panels))
            Panels[mapKey] = panels = new System.Collections.Generic.Dictionary<string, double>(StringComparer.Ordinal);
        return panels;
    }

    public WeatherSim Get(string key, ulong mapSeed, Biome biome, double topo)
    {
        // A known map keeps its RNG and weather state, but biome and topo are overwritten with the
        // caller's current values; mapSeed only matters the first time a key is seen.
        if (Maps.TryGetValue(key, out var sim)) { sim.Biome = biome; sim.Topo = topo; return sim; }
        sim = WeatherSim.Create(key, WeatherSim.SeedFor(mapSeed, key), biome, topo);
        Maps[key] = sim;
        return sim;
    }

    public Meters MetersFor(string pawnKey)
    {
        if (!Pawns.TryGetValue(pawnKey, out var m)) Pawns[pawnKey] = m = new Meters();
        return m;
    }

    /// <summary>Drop maps and panels that no longer exist, so the save doesn't grow forever.</summary>
    public void Prune(System.Collections.Generic.ICollection<string> liveMapKeys)
    {
        // ToList snapshots the dead keys first, because removing from a dictionary while
        // enumerating its Keys throws. Pawns are not pruned here.
        foreach (var dead in Maps.Keys.Where(k => !liveMapKeys.Contains(k)).ToList()) Maps.Remove(dead);
        foreach (var dead in Panels.Keys.Where(k => !liveMapKeys.Contains(k)).ToList()) Panels.Remove(dead);
    }

    public string Save()
    {
        var sb = new StringBuilder("v1\n");
        // A map line has 30 fields, indices 0–29, in the order Load reads them. A null SevereRng
        // is written as a fresh Rng seeded from SevereSeed of the main RNG state, the same
        // fallback Load uses for older lines.
        foreach (var (key, s) in Maps.OrderBy(k => k.Key, StringComparer.Ordinal))
            sb.Append("map ").Append(Esc(key)).Append(' ').Append(s.Rng.State.ToString(CultureInfo.InvariantCulture))
              .Append(' ').Append(s.Begun ? '1' : '0').Append(' ').Append(D(s.LastStep))
              .Append(' ').Append((int)s.From).Append(' ').Append((int)s.To).Append(' ').Append(D(s.Blend))
              .Append(' ').Append(D(s.EndsAt)).Append(' ').Append(D(s.Drift)).Append(' ').Append(D(s.AirC))
              .Append(' ').Append(D(s.Wetness)).Append(' ').Append(D(s.SnowCover)).Append(' ').Append(D(s.AshCover))
              .Append(' ').Append((int)s.Biome).Append(' ').Append(D(s.Topo)).Append(' ').Append(D(s.DryHours))
              .Append(' ').Append(s.Upcoming)
              .Append(' ').Append((s.SevereRng ?? new Rng(WeatherSim.SevereSeed(s.Rng.State))).State
                  .ToString(CultureInfo.InvariantCulture))
              .Append(' ').Append(s.Planned ? '1' : '0')
              .Append(' ').Append((int)s.NextKind).Append(' ').Append(D(s.NextAt)).Append(' ').Append(D(s.NextEnds))
              .Append(' ').Append(s.Warned ? '1' : '0')
              .Append(' ').Append((int)s.Active).Append(' ').Append(D(s.ActiveFrom)).Append(' ').Append(D(s.ActiveTo))
              .Append(' ').Append((int)s.LastSevere).Append(' ').Append(D(s.NextStrike))
              .Append(' ').Append(s.Year.Seed.ToString(CultureInfo.InvariantCulture))
              .Append('\n');
        // Meters that report IsZero are left out, so a pawn line has exactly 12 fields.
        foreach (var (key, m) in Pawns.Where(p => !p.Value.IsZero).OrderBy(k => k.Key, StringComparer.Ordinal))
            sb.Append("pawn ").Append(Esc(key)).Append(' ').Append(D(m.Cold)).Append(' ').Append(D(m.Heat))
              .Append(' ').Append(D(m.Wet)).Append(' ').Append(D(m.Ash))
              .Append(' ').Append(D(m.FreezeHours)).Append(' ').Append(D(m.HeatHours)).Append(' ').Append(D(m.AcidHours))
              .Append(' ').Append(D(m.StormStrain)).Append(' ').Append(D(m.Hypothermia)).Append(' ').Append(D(m.Heatstroke))
              .Append('\n');
        // Only panels with ash above 0 are written, so a map with no ashed panels leaves no panel
        // lines.
        foreach (var (key, panels) in Panels.OrderBy(k => k.Key, StringComparer.Ordinal))
            foreach (var (id, ash) in panels.Where(p => p.Value > 0).OrderBy(p => p.Key, StringComparer.Ordinal))
                sb.Append("panel ").Append(Esc(key)).Append(' ').Append(Esc(id)).Append(' ').Append(D(ash)).Append('\n');
        return sb.ToString();
    }

    /// <summary>
    /// Returns how many lines were loaded. Null or empty data still clears all three dictionaries
    /// and returns 0.
    /// </summary>
    public int Load(string? data)
    {
        Maps.Clear();
        Pawns.Clear();
        Panels.Clear();
        if (string.IsNullOrEmpty(data)) return 0;
        int n = 0;
        foreach (var raw in data.Split('\n'))
        {
            // Trim also strips a trailing '\r', so text with CRLF line endings still parses.
            var line = raw.Trim();
            if (line.Length == 0 || line == "v1") continue;
            // Fields split on single spaces. This relies on Esc having escaped any spaces in keys
            // and ids.
            var f = line.Split(' ');
            try
            {
                // Sixteen fields, indices 0–15, are the least a map line needs. DryHours at index
                // 16 is optional.
                if (f[0] == "map" && f.Length >= 16)
                {
                    var sim = new WeatherSim
                    {
                        Key = Unesc(f[1]),
                        Rng = new Rng(ulong.Parse(f[2], CultureInfo.InvariantCulture)),
                        Begun = f[3] == "1", LastStep = P(f[4]),
                        From = (WeatherKind)int.Parse(f[5], CultureInfo.InvariantCulture),
                        To = (WeatherKind)int.Parse(f[6], CultureInfo.InvariantCulture),
                        Blend = P(f[7]), EndsAt = P(f[8]), Drift = P(f[9]), AirC = P(f[10]),
                        Wetness = P(f[11]), SnowCover = P(f[12]), AshCover = P(f[13]),
                        Biome = (Biome)int.Parse(f[14], CultureInfo.InvariantCulture), Topo = P(f[15]),
                        DryHours = f.Length > 16 ? P(f[16]) : 0,    // older saves had no drought tally
                    };
                    // An out-of-range From or To skips the line through continue, so it is not
                    // stored or counted.
                    if ((int)sim.From < 0 || (int)sim.From >= WeatherStates.Count
                        || (int)sim.To < 0 || (int)sim.To >= WeatherStates.Count) continue; // a def set changed
                    // Index 28 is the last planner field, so at least 29 fields are needed.
                    if (f.Length >= 29)                                // newer saves carry the severe planner
                    {
                        int up = int.Parse(f[17], CultureInfo.InvariantCulture);
                        // An Upcoming index outside the current WeatherStates range becomes -1
                        // instead of failing the line.
                        sim.Upcoming = up >= 0 && up < WeatherStates.Count ? up : -1;
                        sim.SevereRng = new Rng(ulong.Parse(f[18], CultureInfo.InvariantCulture));
                        sim.Planned = f[19] == "1";
                        sim.NextKind = Kind(f[20]);
                        sim.NextAt = P(f[21]);
                        sim.NextEnds = P(f[22]);
                        sim.Warned = f[23] == "1";
                        sim.Active = Kind(f[24]);
                        sim.ActiveFrom = P(f[25]);
                        sim.ActiveTo = P(f[26]);
                        sim.LastSevere = Kind(f[27]);
                        sim.NextStrike = P(f[28]);
                    }
                    else                                              // older saves: the planner re-seeds
                        sim.SevereRng = new Rng(WeatherSim.SevereSeed(sim.Rng.State));
                    // Index 29 is the year seed. Without it, the seed is derived from the main RNG
                    // state.
                    sim.ClimateSeed = f.Length >= 30 ? ulong.Parse(f[29], CultureInfo.InvariantCulture)
                        : ClimateYear.SeedFor(sim.Rng.State);          // saves before the annual cycle
                    // BaseAirC has no field of its own and starts equal to the loaded AirC.
                    sim.BaseAirC = sim.AirC;
                    // The map is stored under its unescaped key, the same form Save escaped.
                    Maps[sim.Key] = sim;
                    n++;
                }
                else if (f[0] == "pawn" && f.Length >= 6)
                {
                    // Exposure tallies need at least 9 fields, StormStrain at least 10, and
                    // Hypothermia and Heatstroke 12. These last two are clamped to 0–1.
                    Pawns[Unesc(f[1])] = new Meters
                    {
                        Cold = P(f[2]), Heat = P(f[3]), Wet = P(f[4]), Ash = P(f[5]),
                        FreezeHours = f.Length > 8 ? P(f[6]) : 0,     // older saves had no exposure tally
                        HeatHours = f.Length > 8 ? P(f[7]) : 0,
                        AcidHours = f.Length > 8 ? P(f[8]) : 0,
                        StormStrain = f.Length > 9 ? P(f[9]) : 0,
                        Hypothermia = f.Length > 11 ? Climate.Clamp01(P(f[10])) : 0,
                        Heatstroke = f.Length > 11 ? Climate.Clamp01(P(f[11])) : 0,
                    };
                    n++;
                }
                else if (f[0] == "panel" && f.Length >= 4)
                {
                    // PanelsOf creates the map's panel dictionary if this is its first panel line.
                    // The ash is clamped to 0–1.
                    PanelsOf(Unesc(f[1]))[Unesc(f[2])] = Climate.Clamp01(P(f[3]));
                    n++;
                }
            }
            catch (FormatException) { }       // a truncated line
            catch (OverflowException) { }
        }
        return n;
    }

    /// <summary>
    /// "R" with the invariant culture gives a '.' decimal point that P parses back to the same
    /// double.
    /// </summary>
    private static string D(double v) => v.ToString("R", CultureInfo.InvariantCulture);
    private static SevereKind Kind(string s)
    {
        int v = int.Parse(s, CultureInfo.InvariantCulture);
        // Zero and anything at or above SevereEvents.Count become None. For example, with a count
        // of 5, "7" loads as None.
        return v > 0 && v < SevereEvents.Count ? (SevereKind)v : SevereKind.None;  // a def set change is no crash
    }
    private static double P(string s) =>
        double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
    /// <summary>
    /// Null becomes an empty string. Percent-escaping turns a space into %20, so a key such as "a
    /// b" saves as "a%20b" and cannot split a field or a line.
    /// </summary>
    private static string Esc(string s) => Uri.EscapeDataString(s ?? "");
    private static string Unesc(string s) => Uri.UnescapeDataString(s);
}
