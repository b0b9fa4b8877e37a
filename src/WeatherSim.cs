using System;
using System.Collections.Generic;

namespace AshWeather;

/// <summary>
/// One map's weather clock. Deterministic and pure (no Godot, no game
/// reach) so it is unit-tested in CI.
/// </summary>
public sealed class WeatherSim
    {
    /// <summary>
    /// One fixed step. Advance moves the clock only in whole steps.
    /// </summary>
    public const double StepSec = 600;       // 10 in-game minutes
    /// <summary>
    /// Also the seconds-per-hour factor for every hour value in this class, so a fade takes six
    /// steps.
    /// </summary>
    public const double BlendSec = 3600;     // 1 in-game hour
    public const double FreezeGapSec = 172800; // 2 days: assume noclip/teleport
    public string Key;
    public Biome Biome;
    public double Topo;
    public int Upcoming = -1;          // the state decided next, or -1
    public Rng Rng;
    public bool Begun;
    public double LastStep;
    public WeatherKind From, To;
    public double Blend;
    public double EndsAt;
    // Slow drift of the air temperature.
    public double Drift;
    public double AirC;
    // Accumulated ground state.
    public double Wetness, SnowCover, AshCover, DryHours;
    // Climate and severe events. They share this clock: one seed per map, one
    // advance, one identical answer on every client.
    private ClimateYear _year;
public ulong ClimateSeed { get => _year?.Seed ?? 0; set => _year = new ClimateYear(value); }
/// <summary>
/// When ClimateSeed was never set, the year is seeded from the weather stream's state at its first
/// read, so whatever was drawn before that read decides it.
/// </summary>
public ClimateYear Year => _year ??= new ClimateYear(ClimateYear.SeedFor(Rng.State));
    public ISevereScheduler Scheduler = SevereScheduler.Default;
    public Rng SevereRng;
    // Whether the next event has been planned.
    public bool Planned;
    public SevereKind NextKind = SevereKind.None;
    public double NextAt, NextEnds;
    public bool Warned;
    public SevereKind Active = SevereKind.None;
    public double ActiveFrom, ActiveTo;
    public SevereKind LastSevere = SevereKind.None;
    public double NextStrike;
    public double BaseAirC;

    /// <summary>Severe-event news, newest last, for the UI.</summary>
    public readonly List<SevereNews> News = new();
    const int NewsCap = 256;

    public double DevShiftSec;

    public Action<WeatherKind, double> OnPick;

    const double SpellPull = 0.0015432098765432098;
    /// <summary>
    /// Each step the drift loses SpellPull of itself and gains scaled noise. This noise size keeps
    /// its long-run spread near the same 2.8 scale that Begin seeds it with.
    /// </summary>
    static readonly double SpellNoise = Climate.SpellSd * Math.Sqrt(2 * SpellPull);

    public static WeatherSim Create(string key, ulong seed, Biome biome,
        double topo) =>
        new WeatherSim { Key = key, Biome = biome, Topo = topo,
                         Rng = new Rng(seed),
         SevereRng = new Rng(SevereSeed(seed)),
         ClimateSeed = ClimateYear.SeedFor(seed) };

    /// <summary>
    /// The seed of the severe-event stream, kept apart from the weather's.
    /// </summary>
    public static ulong SevereSeed(ulong seed) => seed ^ 0x5E7E2E5EED5EEDUL;

    /// <summary>
    /// One sim per map, derived from the campaign seed and the map's own key
    /// so leaving and coming back resumes the weather.
    /// </summary>
    public static ulong SeedFor(ulong mapSeed, string key)
    {
        // 64-bit FNV-1a over UTF-16 code units. A null key hashes like an empty one.
        ulong h = 1469598103934665603UL;     // FNV-1a over the key
        string k = key ?? "";
        for (int i = 0; i < k.Length; i++) { h ^= k[i]; h *= 1099511628211UL; }
        return mapSeed ^ h ^ 0xA5F1A11ACE5EEDUL;
    }

    /// <summary>
    /// Where we are in the year: by the calendar, or by the map's climate year.
    /// </summary>
    public Season Season => Calendar.SeasonOf(LastStep + DevShiftSec);
    public Season ClimateSeason => Year.SeasonAt(LastStep + DevShiftSec);

    /// <summary>Advance the clock to an instant, in fixed steps.</summary>
    public void Advance(double now)
    {
        if (!Begun) { Begin(now); return; }
        // Only the clock moves back. Weather, ground and events keep their state, and steps resume
        // from the earlier time.
        if (now < LastStep) { LastStep = now; return; }            // clock changed
        if (now - LastStep > FreezeGapSec) { Resume(now); return; }
        // Time left over under one step is kept for the next call: with LastStep 0 and now 1000,
        // one step runs to 600.
        while (LastStep + StepSec <= now)
        {
            LastStep += StepSec;
            StepOnce(LastStep);
        }
    }

    /// <summary>
    /// A gap too long to have been played: instead of replaying it, every
    /// pending time is slid forward by the gap as a block.
    /// </summary>
    public void Resume(double now)
    {
        if (!Begun) { Begin(now); return; }
        // Every pending instant moves by the same amount, so remaining durations, warnings and
        // ramps are unchanged. Drift, blend and ground are not advanced.
        double shift = now - LastStep;
        LastStep = now;
        EndsAt += shift;
        NextAt += shift;
        NextEnds += shift;
        if (Active != SevereKind.None) { ActiveFrom += shift; ActiveTo += shift; }
        // Zero means no strike is pending.
        if (NextStrike > 0) NextStrike += shift;
        ComputeAir(now);
    }

    void Begin(double now)
    {
        Begun = true;
        LastStep = now;
        // Clamped to -6 below and to the climate's ceiling above. A ceiling under -6 yields -6.
        Drift = Math.Max(-Climate.DriftLimit,
            Math.Min(Year.SpellCeiling(now + DevShiftSec), Rng.Gauss() * Climate.SpellSd));
        int pick = Rng.Pick(WeatherStates.StartWeights(
          Biome, Year.SeasonAt(now + DevShiftSec),
          Year.At(now + DevShiftSec).Wet));
   // A negative pick falls back to the first kind. From and To must be set before ComputeAir,
   // which reads their cloud.
   From = To = (WeatherKind)(pick < 0 ? 0 : pick);
   OnPick?.Invoke(To, now);
        // A fresh map starts fully in its state, with no fade.
        Blend = 1;
        ComputeAir(now);
        // Converted only once the air is known, and the duration is then drawn for the converted
        // state.
        From = To = WeatherStates.ByTemperature(To, AirC);
        EndsAt = now + Duration(To);
        // Must follow EndsAt, which the roll reads.
        RollUpcoming();              // the next state we will move to, shown ahead
    }

    void StepOnce(double t)
    {
        Drift += Rng.Gauss() * SpellNoise - Drift * SpellPull;
        Drift = Math.Max(-Climate.DriftLimit, Math.Min(Year.SpellCeiling(t + DevShiftSec), Drift));
        // 600/3600 adds one sixth per step.
        Blend = Math.Min(1.0, Blend + (StepSec / BlendSec));
        // Events step before the air, so a start or end this step shows in AirC, and the state
        // change and ground use that air.
        StepSevere(t);
        ComputeAir(t);
        From = WeatherStates.ByTemperature(From, AirC);
        To = WeatherStates.ByTemperature(To, AirC);
        if (t >= EndsAt) Next(t);
        Ground(StepSec / BlendSec, t);
    }

  /// <summary>
  /// at is already shifted by DevShiftSec; callers add it.
  /// </summary>
  double[] NextWeightsAt(double at, WeatherKind current) =>
      WeatherStates.NextWeights(Biome, Year.SeasonAt(at), current,
    Calendar.HourOfDay(at), Year.At(at).Wet);

    void Next(double t)
    {
    // A held Upcoming is used as is. OnPick fires here only for a fresh roll, since RollUpcoming
    // already reported the held one.
    int picked = Upcoming;
    if (picked < 0)
    {
        picked = Rng.Pick(NextWeightsAt(t + DevShiftSec, To));
        OnPick?.Invoke((WeatherKind)(picked < 0 ? 0 : picked), t);
    }
        From = To;
        // Conversion happens on arrival, so a held Rain can arrive as Snow.
        To = WeatherStates.ByTemperature((WeatherKind)(picked < 0 ? 0 : picked),
        AirC);
        // The fade restarts from the previous To.
        Blend = 0;
        EndsAt = t + Duration(To);
        RollUpcoming();
    }

    // Choose the state that follows this one now and hold it, so the forecast
    // names what will arrive. The roll reads the hour at the end of the
    // current state.
    void RollUpcoming()
    {
    double shifted = EndsAt + DevShiftSec;
    int pick = Rng.Pick(NextWeightsAt(shifted, To));
    // Once rolled, Upcoming is never -1 again.
    Upcoming = pick < 0 ? 0 : pick;
    OnPick?.Invoke((WeatherKind)Upcoming, EndsAt);
    }

    double Duration(WeatherKind k)
    {
        var d = WeatherStates.Of(k);
        // Hours to seconds: Fog's 2..6 gives between 7200 and 21600 s.
        return Rng.Range(d.MinHours, d.MaxHours) * BlendSec;
    }

    void ComputeAir(double t)
    {
        // BaseAirC leaves the event out, and cloud comes from the ambient sky, not the event's.
        BaseAirC = Climate.Air(Biome, Topo, t + DevShiftSec, AmbientNow().Cloud,
            Drift, Year);
        AirC = SevereEvents.Air(BaseAirC, Active,
            SevereStrength(t));
    }

    /// <summary>
    /// Recompute the temperature now from the shared clock, so every client
    /// agrees once it has recomputed.
    /// </summary>
    public void Refresh()
    {
        if (Begun) ComputeAir(LastStep);
    }

    /// <summary>Debug override. Starts now, not at the next hour boundary.</summary>
    public void Set(WeatherKind k, double now)
    {
        // Begin and the rolls below draw from Rng, so every client must make the same call to stay
        // in step.
        if (!Begun) Begin(now);
        From = To;
        To = WeatherStates.ByTemperature(k, AirC);
        Blend = 0;
        EndsAt = now + Duration(To);
        RollUpcoming();
    }

    /// <summary>How strong the active event is at this instant, 0..1. It builds over
    /// the first hour and winds down over the last.</summary>
    public double SevereStrength(double t)
    {
        if (Active == SevereKind.None) return 0;
        // A 6 h event at 30 min in gives lo 0.5 and hi 5.5, so strength 0.5. An event shorter than
        // two hours never reaches 1, and before ActiveFrom strength is 0.
        double lo = (t - ActiveFrom) / BlendSec, hi = (ActiveTo - t) / BlendSec;
        return Math.Max(0.0, Math.Min(1.0, Math.Min(lo, hi)));
    }

    /// <summary>
    /// The coldest air over the next few hours, counting the active event and
    /// one that is only planned.
    /// </summary>
    public double LowestAirAhead(double hours)
    {
        double worst = double.MaxValue;
        double cloud = AmbientNow().Cloud;
        // Hourly samples from now, with both ends included and cloud and drift held at their
        // current values. A negative span returns double.MaxValue.
        for (double h = 0; h <= hours; h++)
        {
            double t = LastStep + h * BlendSec;
            double a = Climate.Air(Biome, Topo, t + DevShiftSec, cloud, Drift, Year);
            // The active event only winds down here; its build-up is not counted. A planned one
            // counts at full strength.
            if (Active != SevereKind.None && t < ActiveTo)
                a = SevereEvents.Air(a, Active,
                    Math.Min(1.0, (ActiveTo - t) / BlendSec));
            else if (Planned && NextKind != SevereKind.None &&
                t >= NextAt && t < NextEnds)
                a = SevereEvents.Air(a, NextKind, 1.0);
            worst = Math.Min(worst, a);
        }
        return worst;
    }

    /// <summary>
    /// Hours the active event has left, or 0 when none is active.
    /// </summary>
    public double SevereHoursLeft =>
      Active != SevereKind.None ? Math.Max(0.0, (ActiveTo - LastStep) / BlendSec)
    : 0;

    /// <summary>How far away the next severe has been told, for the UI. -1 when
    /// nothing is announced.</summary>
    public double SevereWarningHours =>
        Warned && NextKind != SevereKind.None
        ? Math.Max(0.0, (NextAt - LastStep) / BlendSec)
        : -1;

    void StepSevere(double t)
    {
        // Built lazily from the weather stream's state when the sim has none.
        if (SevereRng == null) SevereRng = new Rng(SevereSeed(Rng.State));

        if (!SevereSettings.Enabled)
        {
            if (Active != SevereKind.None) EndSevere(t);
            Planned = false; Warned = false; NextKind = SevereKind.None;
            return;
        }

        if (Active != SevereKind.None)
        {
            // Lightning strikes come at random gaps while the event lasts.
            if (SevereEvents.Of(Active).Lightning)
                while (NextStrike > 0 && NextStrike <= t && NextStrike < ActiveTo)
                {
                    // Each strike draws three values in a fixed order and is stamped at its own
                    // instant, not the step's. The loop can emit several if one step spans them.
                    Tell(NewsKind.Strike, Active, NextStrike, 0,
                        SevereRng.NextDouble(), SevereRng.NextDouble(),
                        SevereRng.NextDouble());
                    // 20 to 60 minutes, in seconds.
                    NextStrike += StrikeGap();
                }

            // No planning or warning happens while an event runs. The next plan is made at the
            // step that ends it.
            if (t < ActiveTo) return;
            // Ends at the step time, at or after ActiveTo.
            EndSevere(t);
        }

        if (!Planned)
        {
            var ev = Scheduler.Plan(new SevereContext {
                Biome = Biome, Now = t, SeasonShiftSec = DevShiftSec,
                Last = LastSevere, Rng = SevereRng, Year = Year });
            NextKind = ev.Kind; NextAt = ev.StartsAt;
        // An end before the start is raised to the start.
        NextEnds = Math.Max(ev.EndsAt, ev.StartsAt);
            Planned = true; Warned = false;
        }

        // If the plan lands within the warning time, the warning goes out on the same step.
        if (NextKind != SevereKind.None && !Warned &&
            t >= NextAt - SevereEvents.WarningHours * Calendar.SecPerHour)
        {
            Warned = true;
            Tell(NewsKind.Warning, NextKind, t, Math.Max(0.0, (NextAt - t) / BlendSec));
        }

        if (t >= NextAt)
        {
            // A None plan still clears Planned, so it only waits until NextAt and then a fresh
            // plan is made.
            Planned = false;
            // A late start still counts from NextAt, so part of the ramp may already be spent.
            if (NextKind != SevereKind.None) StartSevere(NextKind, NextAt, NextEnds, t);
        }
    }

    void StartSevere(SevereKind k, double from, double to, double t)
    {
        // At least one step past now, so even a zero-length event lasts a step and gets its Ended
        // news.
        Active = k; ActiveFrom = from; ActiveTo = Math.Max(to, t + StepSec);
        // Clearing NextKind makes SevereWarningHours -1 while the event runs.
        LastSevere = k; NextKind = SevereKind.None; Warned = false;
        NextStrike = SevereEvents.Of(k).Lightning ? t + StrikeGap() : 0;
        Tell(NewsKind.Started, k, t, (ActiveTo - t) / BlendSec);
    }

    void EndSevere(double t)
    {
        Tell(NewsKind.Ended, Active, t, 0);
        Active = SevereKind.None;
        NextStrike = 0;
    }

    double StrikeGap() => SevereRng.Range(SevereEvents.StrikeMinMinutes, SevereEvents.StrikeMaxMinutes) * 60;

    void Tell(NewsKind what, SevereKind k, double at, double hours,
        double u = 0, double v = 0, double w = 0)
    {
        // The oldest entry is dropped first once there are 256.
        if (News.Count >= NewsCap) News.RemoveAt(0);
        News.Add(new SevereNews { What = what, Kind = k, At = at, Hours = hours,
            U = u, V = v, W = w });
    }

    /// <summary>
    /// Bring an event on now, at its own length.
    /// </summary>
    public void ForceSevere(SevereKind k, double now)
    {
        var d = SevereEvents.Of(k);
        // An unknown kind does nothing.
        if (d == null) return;
        if (!Begun) Begin(now);
        if (SevereRng == null) SevereRng = new Rng(SevereSeed(Rng.State));
        if (Active != SevereKind.None) EndSevere(now);
        // So the next step plans afresh. The new event starts at strength 0 and builds over its
        // first hour.
        Planned = false;
        StartSevere(k, now,
            now + SevereRng.Range(d.MinHours, d.MaxHours) * BlendSec, now);
        ComputeAir(now);
    }

    /// <summary>
    /// Plan a severe event to arrive the given hours from now; the next step
    /// announces it like one the scheduler planned.
    /// </summary>
    public void WarnSevere(SevereKind k, double now, double hours)
    {
        var d = SevereEvents.Of(k);
        if (d == null) return;
        if (SevereRng == null) SevereRng = new Rng(SevereSeed(Rng.State));
        // Replaces any plan. Warned false makes the next step announce it, and start it too if it
        // is already due. While an event is active the plan waits for it to end.
        Planned = true; Warned = false;
        NextKind = k;
        NextAt = now + hours * BlendSec;
        NextEnds = NextAt + SevereRng.Range(d.MinHours, d.MaxHours) * BlendSec;
    }

    /// <summary>
    /// Take the active event off now. StepSevere plans a new one on its next
    /// step.
    /// </summary>
    public void StopSevere(double now)
    {
        if (Active == SevereKind.None) return;
        EndSevere(now);
        // So AirC drops the event now, not at the next step.
        ComputeAir(now);
    }

    /// <summary>
    /// dtH is in hours; one step passes 1/6.
    /// </summary>
    void Ground(double dtH, double t)
    {
        var a = Now();
        double h = Calendar.HourOfDay(t + DevShiftSec);
        // Sun counts from 06:00 to before 18:00 on the shifted clock.
        double sun = h >= 6 && h < 18 ? 1 : 0;
        // Drying is daytime work, and cloud slows it.
        double dry = sun * (1 - a.Cloud);
        // Snow melts above one degree.
        double melt = AirC > 1 ? (AirC - 1) * 0.015 * dtH : 0;
        // Freezing air keeps a fifth of the evaporation.
        double evap = (0.03 + 0.08 * dry + 0.04 * a.Wind) *
            (AirC > 0 ? 1 : 0.2) * dtH;
        double sn = SnowCover + a.SnowFall * 0.12 * dtH;
        // Melt is capped at the snow present, this step's fall included. At 5 °C it is 0.06 per
        // hour, 0.01 per step.
        melt = Math.Min(melt, sn);
        SnowCover = sn - melt;
        // Half the melt goes into wetness.
        Wetness += a.Water * 0.25 * dtH + melt * 0.5 - evap;
        AshCover += a.AshFall * 0.15 * dtH - (0.010 + a.Water * 0.15 + a.Wind * 0.02) * dtH;
        // Clamped only after all three updates, so sums within a step may pass 0..1.
        SnowCover = Climate.Clamp01(SnowCover);
        Wetness = Climate.Clamp01(Wetness);
        AshCover = Climate.Clamp01(AshCover);
        // Drought counts hours without rain; a heatwave counts them double.
        DryHours = a.Water > 0.05 ? 0
            : DryHours + dtH * (Active == SevereKind.HeatWave ? 2 : 1);
    }

    /// <summary>Live conditions right now.</summary>
    public Conditions Now() => SevereEvents.Sky(AmbientNow(), Active,
        SevereStrength(LastStep));

    /// <summary>The ordinary weather, with the event taken off it.</summary>
    public Conditions AmbientNow()
    {
        var f = WeatherStates.Of(From);
        var t = WeatherStates.Of(To);
        // Blend stays in 0..1, so the Lerps never overshoot. Falling puts a state's precipitation
        // only in its own fall channel: Rain gives Water 0.5 and SnowFall 0.
        double b = Blend;
        return new Conditions
        {
            Cloud = Lerp(f.Cloud, t.Cloud, b),
            Precip = Lerp(f.Precip, t.Precip, b),
            Wind = Lerp(f.Wind, t.Wind, b),
            Sight = Lerp(f.Sight, t.Sight, b),
            Light = Lerp(f.Light, t.Light, b),
            Ash = Lerp(f.Ash, t.Ash, b),
            Water = Lerp(Falling(f, Fall.Water), Falling(t, Fall.Water), b),
            SnowFall = Lerp(Falling(f, Fall.Snow), Falling(t, Fall.Snow), b),
            AshFall = Lerp(Falling(f, Fall.Ash), Falling(t, Fall.Ash), b),
            Dust = Lerp(f.Fall == Fall.Dust ? 1 : 0,
                        t.Fall == Fall.Dust ? 1 : 0, b),
        };
    }

    /// <summary>
    /// From half the fade on, the arriving state dominates.
    /// </summary>
    public WeatherKind Dominant => Blend < 0.5 ? From : To;

    public double HoursToChange =>
        Math.Max(0.0, (EndsAt - LastStep) / BlendSec);

    public Dictionary<string, object> Report()
    {
        var c = Now();
        double shifted = LastStep + DevShiftSec;
        var season = Calendar.SeasonOf(shifted);
        // "Next" is To, which after the fade is the current state. "Upcoming" names the held roll
        // before temperature conversion.
        return new Dictionary<string, object>
        {
            ["ContractVersion"] = 1,
            ["Map"] = Key,
            ["State"] = WeatherStates.Of(Dominant).Kind.ToString(),
            ["StateLabel"] = WeatherStates.Of(Dominant).Label,
            ["Next"] = WeatherStates.Of(To).Kind.ToString(),
            // The state that follows this one, held since it began; empty
            // when none is held.
            ["Upcoming"] = Upcoming >= 0 ? ((WeatherKind)Upcoming).ToString() : "",
            ["Blend"] = Blend,
            ["HoursToChange"] = HoursToChange,
            ["AirC"] = AirC,
            ["Cloud"] = c.Cloud,
            ["Precip"] = c.Precip,
            ["Wind"] = c.Wind,
            ["Sight"] = c.Sight,
            ["Light"] = c.Light,
            ["Ash"] = c.Ash,
            ["Wetness"] = Wetness,
            ["SnowCover"] = SnowCover,
            ["AshCover"] = AshCover,
            ["DryHours"] = DryHours,
            ["Severe"] = Active == SevereKind.None ? "" : Active.ToString(),
            ["SevereLabel"] = Active == SevereKind.None
                ? "" : SevereEvents.Of(Active).Label,
            ["SevereStrength"] = SevereStrength(LastStep),
            ["SevereHoursLeft"] = SevereHoursLeft,
            ["SevereWarningHours"] = SevereWarningHours,
            ["SevereNext"] = SevereWarningHours >= 0 ? NextKind.ToString() : "",
            ["Season"] = (int)season,
            ["SeasonName"] = Calendar.NameOf(season),
            ["Day"] = Calendar.Day(shifted),
            ["Year"] = Calendar.Year(shifted),
            ["Biome"] = Biome.ToString(),
        };
    }

    static double Falling(StateDef d, Fall f) => d.Fall == f ? d.Precip : 0;
    static double Lerp(double a, double b, double t) => a + (b - a) * t;
}
