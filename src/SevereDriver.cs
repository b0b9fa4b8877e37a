/*
 * Runs severe weather once each map step and lets other code read its state. StepMap empties the
 * sim's news queue and turns warnings, starts, ends and strikes into log lines, toasts and host
 * events. It then sends the hurt toasts gathered since the last flush and copies the active kind
 * from the sim. The per-pawn calls StepPawn and StepBodyHeat add storm strain, frostbite and acid
 * burns, and keep body-heat Blunt injuries matched to the model. Lightning picks a spot, damages
 * what stands there and unsheltered people close by, and adds a short light that Tick later frees.
 * The top-bar chip reads the shared static state: Active, the last sim and the felt temperatures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Ascent.UI;
using Dec;
using Godot;
using HarmonyLib;

namespace AshWeather
{
    // Active severe weather: acts on what the engine says, alerts us, and wraps up
    internal static class SevereDriver
    {
        /// <summary>
        /// Copied from the sim at the end of each StepMap, so during Handle it still holds the
        /// previous step's kind. Strain and the chip read it, and None means no storm.
        /// </summary>
        internal static SevereKind Active;
        /// <summary>
        /// Null until the first StepMap and again after Clear; while it is null, the chip text is
        /// empty and the tooltip reads just "Weather".
        /// </summary>
        static WeatherSim _sim;
        internal static WeatherSim Sim => _sim;

        // The body-heat statuses our effects put on the player
        static readonly HashSet<string> BodyHeatLabels = new HashSet<string> { BodyHeat.HypothermiaLabel, BodyHeat.HeatstrokeLabel };

        // What people last felt outside, for the top bar
        static readonly Dictionary<Human, double> Felt = new Dictionary<Human, double>();

        // Hurts gathered and sent as one toast per label: label -> who was hurt
        static readonly Dictionary<string, List<string>> Hurts =
            new Dictionary<string, List<string>>();

        /// <summary>
        /// Resets the active kind, the sim, the felt temperatures and the alerts; pending hurt
        /// names and live flashes are left as they are.
        /// </summary>
        public static void Clear()
        {
            Active = SevereKind.None;
            _sim = null;
            Felt.Clear();
            Alerts.Clear();
        }

        // Each map step, after the weather itself
        public static void StepMap(Map map, WeatherSim sim)
        {
            // Stored before any news is handled, so code reading Sim during handling sees this
            // map's sim.
            _sim = sim;
            // Runs over a copy of the queue. A failing item is logged and the rest still run.
            foreach (var n in sim.News.ToList())
            {
                try { Handle(map, sim, n); }
                catch (Exception e) { WeatherMod.Log($"could not act on {n.What} {n.Kind}: {e.Message}"); }
            }
            // Emptied once every copied item has been handled, so each item is acted on in a
            // single step.
            sim.News.Clear();
            // Sends one toast per label for hurts queued since the last flush, such as the
            // frostbite and burns StepPawn reports.
            FlushHurt();
            Active = sim.Active;
            Alerts.Update();
        }

        /// <summary>
        /// Kinds with no SevereEvents entry are dropped. The extra dictionary is the shared payload
        /// for every host event below, so all three events carry the same map, event, label and
        /// hours.
        /// </summary>
        static void Handle(Map map, WeatherSim sim, SevereNews n)
        {
            var d = SevereEvents.Of(n.Kind);
            if (d == null) return;
            var extra = new Dictionary<string, object>
            { ["Map"] = sim.Key, ["Event"] = n.Kind.ToString(), ["Label"] = d.Label, ["Hours"] = n.Hours };
            switch (n.What)
            {
                case NewsKind.Warning:
                    // A warning only reaches the log and the host; the player gets no toast for
                    // it.
                    WeatherMod.Log($"warning (unseen): {d.Label} in {n.Hours:0.0} h");
                    WeatherMod.Host?.Emit("SevereWarning", extra);
                    break;
                case NewsKind.Started:
                    Toast.Show(d.Title + "! " + d.Advice);
                    // The second air figure is SevereEvents.Air called with a last argument of 1,
                    // which the message calls full strength.
                    WeatherMod.Log($"severe: {d.Label} began, {n.Hours:0.0} h ({SevereSettings.SeverityNames[SevereSettings.Severity]}), " +
                                   $"air {sim.BaseAirC:0.0} -> {SevereEvents.Air(sim.BaseAirC, n.Kind, 1):0.0} °C at full strength");
                    WeatherMod.Host?.Emit("SevereStarted", extra);
                    break;
                case NewsKind.Ended:
                    Toast.Show("The " + d.Label + " has passed.");
                    WeatherMod.Log("severe: " + d.Label + " ended");
                    WeatherMod.Host?.Emit("SevereEnded", extra);
                    break;
                case NewsKind.Strike:
                    // News carries no position, so Lightning picks its own target using U and W.
                    Lightning(map, n.U, n.V, n.W, null);
                    break;
            }
        }

        // What someone was feeling while outside; read by the top-bar chip
        public static void NoteFelt(Human h, double feltC) { Felt[h] = feltC; }
        /// <summary>
        /// Drops every felt value, so the chip falls back to the air temperature until NoteFelt
        /// runs again.
        /// </summary>
        public static void ForgetFelt() { Felt.Clear(); }

        /// <summary>
        /// Strain runs first, whatever the injury settings. With injuries or effects off, the
        /// exposure hours go back to zero so they do not build up while disabled. Otherwise
        /// Harm.Step decides whether frostbite or an acid burn happens this step. Each wound goes
        /// through Hurt, starting at the part Turn picks, and Report logs it.
        /// </summary>
        public static void StepPawn(Human h, Meters m, MoodStatus mood, bool inAcid, double dtH, bool sheltered)
        {
            Strain(h, m, mood, sheltered, dtH);
            // injuries off: let the exposure counters go
            if (!(Tunables.Injuries && EffectsDriver.On)) { m.FreezeHours = m.HeatHours = m.AcidHours = 0; return; }
            var harm = Harm.Step(m, mood, inAcid, dtH);
            if (!harm.Any) return;
            int turn = Turn(h);
            // Frostbite may only land on Harm.FrostbiteParts, while an acid burn may land on any
            // part of the body.
            if (harm.Frostbite) Report(h, "frostbite", Hurt(h, Harm.FrostbiteParts, turn, Harm.Scaled(2), "frostbite"));
            if (harm.AcidBurn)  Report(h, "burn",       Hurt(h, AllParts(h), turn, Harm.Scaled(1), "burn"));
        }

        // Ours: body-heat pain, with no source and one of our body-heat labels
        public static bool IsBodyHeat(Ascent.Entities.Injury i)
            => i != null && i.Source == null && i.ReportLabel != null
               && BodyHeatLabels.Contains(i.ReportLabel);

        /// <summary>
        /// Returns at once for missing meters, for health that is not a ComplexHealthTracker, and
        /// for the dead. When disabled, both severities are zeroed and each label is synced to 0,
        /// which removes the injuries already placed. The check at the top of that branch keeps
        /// this from repeating every step once both are zero.
        /// </summary>
        public static void StepBodyHeat(Human h, Meters m, Situation s, double dtH)
        {
            if (m == null || !(h?.Health is ComplexHealthTracker ht) || ht.IsDead) return;
            if (!(Tunables.Injuries && EffectsDriver.On))
            {
                if (m.Hypothermia <= 0 && m.Heatstroke <= 0) return;
                m.Hypothermia = m.Heatstroke = 0;
                SyncBodyHeat(h, ht, BodyHeat.HypothermiaLabel, 0);
                SyncBodyHeat(h, ht, BodyHeat.HeatstrokeLabel, 0);
                return;
            }
            // The old values are kept so Worse can compare stages before and after the model step.
            double hyp0 = m.Hypothermia, heat0 = m.Heatstroke;
            BodyHeat.Step(m, s, dtH);
            // If hypothermia kills the pawn, heatstroke is not checked. After a death, no injuries
            // are synced.
            if (Worse(h, BodyHeatKind.Hypothermia, hyp0, m.Hypothermia) ||
                Worse(h, BodyHeatKind.Heatstroke, heat0, m.Heatstroke)) return;
            SyncBodyHeat(h, ht, BodyHeat.HypothermiaLabel, m.Hypothermia);
            SyncBodyHeat(h, ht, BodyHeat.HeatstrokeLabel, m.Heatstroke);
        }

        // Lethal severity kills; a stage change says so in the log, and, for the player's
        // people, shows the tutorial when the status first appears and a toast when it
        // goes deeper into a collapse or a serious stage.
        // Returns true when the pawn died.
        static bool Worse(Human h, BodyHeatKind kind, double was, double now)
        {
            bool cold = kind == BodyHeatKind.Hypothermia;
            bool mine = h.Faction == FactionDecOf.Player;
            string word = cold ? "hypothermia" : "heatstroke";
            if (BodyHeat.Lethal(now))
            {
                WeatherMod.Log(word + ": " + h.Name?.FullName + " died");
                h.Health.Kill();
                if (mine) Toast.Show(cold ? Who(h) + " froze to death." : Who(h) + " died of heatstroke.");
                return true;
            }
            // Stages are compared rather than raw severity, so small moves within a stage do
            // nothing beyond the lethal check above.
            int wasStage = BodyHeat.StageOf(was), stage = BodyHeat.StageOf(now);
            if (wasStage == stage) return false;
            WeatherMod.Log($"{word}: {h.Name?.FullName} {BodyHeat.StageLabel(now) ?? "gone"} ({now:0.000})");
            // The tutorial shows only on a rise into the stage labelled "minor". A drop back into
            // it shows nothing.
            if (mine && stage > wasStage && BodyHeat.StageLabel(now) == "minor")
                Tutorials.Show(Tutorials.Exposure);
            // The collapse toast wins over the "serious" toast when the new severity is at or past
            // DownedAt, so only one of them shows.
            if (mine && stage > wasStage && now >= BodyHeat.DownedAt)
                Toast.Show(cold ? Who(h) + " has collapsed from the cold." : Who(h) + " has collapsed from the heat.");
            else if (mine && stage > wasStage && BodyHeat.StageLabel(now) == "serious")
                Toast.Show(cold ? Who(h) + " is dangerously cold." : Who(h) + " is dangerously hot.");
            return false;
        }

        // Make the given body-heat status's Blunt pain exactly the model's, spread across
        // the body, torso first
        static void SyncBodyHeat(Human h, ComplexHealthTracker ht, string label, double severity)
        {
            // The mod value is pain per point of Blunt damage for this pawn, so dividing the
            // model's pain by it gives the damage needed. For example, a PainPerSeverity of 0.0125
            // with sensitivity 1 and health scale 1 makes 0.0125; a pain of 0.25 then needs 20
            // points spread over the body. A health scale under 0.01 is treated as 0.01.
            var blunt = Blunt;
            if (blunt == null) return;
            var mod = blunt.PainPerSeverity * h.Stats.GetValue(StatDecOf.PainSensitivity) / Math.Max(0.01f, ht.Props.HealthScale);
            double pain = mod > 0 ? BodyHeat.Pain(severity) / mod : 0;
            // With no pain wanted and no injury of this label on any part, there is nothing to add
            // or remove.
            if (pain <= 0 && !ht.AllInjuries.Any(i => IsBodyHeat(i) && i.ReportLabel == label)) return;
            // The third value for each part is its damage from everything except this label.
            // Spread therefore counts the room left without the injuries it is about to replace.
            var parts = new List<(string key, double max, double others)>();
            // OrderBy is stable, so Torso comes first and the other parts keep their body order.
            foreach (var kv in ht.Props.Body.AllParts.OrderBy(kv => kv.Key == "Torso" ? 0 : 1))
            {
                double damage = ht.Injuries.TryGetValue(kv.Key, out var l) ? l.Sum(i => i.Amount) : 0;
                parts.Add((kv.Key, ht.GetScaledMaxHealthFor(kv.Key), damage - BodyHeatOn(ht, kv.Key, label).Sum(i => i.Amount)));
            }
            foreach (var a in BodyHeat.Spread(pain, parts))
            {
                var mine = BodyHeatOn(ht, a.Key, label);
                // Parts already within 0.05 of the target are left alone, so tiny changes in the
                // model do not rewrite injuries each step.
                if (Math.Abs(mine.Sum(i => i.Amount) - a.Value) < 0.05) continue;
                var data = ht.Props.Body.AllParts[a.Key];
                ht.Injuries.TryGetValue(a.Key, out var list);
                // Targets under 0.1 remove this label's injuries from the part instead of keeping
                // a sliver.
                if (a.Value < 0.1)
                {
                    list?.RemoveAll(mine.Contains);
                }
                else if (mine.Count > 0)
                {
                    // The first existing injury is resized and any extras are removed, leaving one
                    // injury of this label per part. The list is non-null here because those
                    // injuries came from it.
                    mine[0].SetAmount((float)a.Value, data);   // max, and therefore pain, to match
                    for (int k = 1; k < mine.Count; k++) list.Remove(mine[k]);
                }
                else
                {
                    // A new injury carries the label as its ReportLabel, and it is sized the same
                    // way as a resized one.
                    var inj = new Ascent.Entities.Injury(new DamageData { Amount = (float)a.Value, Type = blunt,
                                                                          HitPart = a.Key, ReportLabel = label }, data);
                    inj.SetAmount((float)a.Value, data);
                    inj.Treat(0);
                    if (list == null) ht.Injuries[a.Key] = list = new List<Ascent.Entities.Injury>();
                    list.Add(inj);
                }
                // Capacities are refreshed for each part that changed. If Recalc was not found,
                // the refresh is skipped; a throw is logged, and the loop moves on.
                try { Recalc?.Invoke(ht, new object[] { data }); }
                catch (Exception e) { WeatherMod.Log("could not refresh capacities: " + e.Message); }
            }
        }

        /// <summary>
        /// Returns a fresh list, so callers can remove its items from the part's own list.
        /// </summary>
        static List<Ascent.Entities.Injury> BodyHeatOn(ComplexHealthTracker ht, string part, string label)
            => ht.Injuries.TryGetValue(part, out var l)
                ? l.Where(i => IsBodyHeat(i) && i.ReportLabel == label).ToList()
                : new List<Ascent.Entities.Injury>();

        // Strain from a storm caught out in, handed to Mental States to count with its
        // other sources: the taking here, and breaking, are that mod's.
        static void Strain(Human h, Meters m, MoodStatus mood, bool sheltered, double dtH)
        {
            // Without a storm the counter goes back to zero, so each storm starts counting strain
            // anew.
            bool active = Active != SevereKind.None;
            if (!active)
            {
                m.StormStrain = 0;   // no storm: reset the counter for the next one
                return;
            }
            // With strain or effects turned off during a storm, the counter is kept, not reset.
            if (!(Tunables.Strain && EffectsDriver.On)) return;
            // Behaviour gets the strain already taken this storm, so the amount can depend on it.
            double add = Behaviour.StormStrain(mood, sheltered, active, dtH, m.StormStrain);
            if (add <= 0) return;
            try
            {
                // Strain is handed over only when the shared "mental-state" entry (version 1)
                // exposes a matching AddStrain delegate. If it does not, nothing happens and the
                // counter does not grow. Errors are logged once under the key "strain".
                if (RenriMex.NativeKit.Shared.TryRead<Dictionary<string, object>>(
                        "renrimex.mind", "mental-state", 1, out var mind) &&
                    mind.TryGetValue("AddStrain", out var f) &&
                    f is Func<object, double, string, double> addStrain)
                {
                    double breakMeter = addStrain(h, add, "Weather: caught out in the " + SevereEvents.Of(Active).Label);
                    m.StormStrain += add;
                    WeatherMod.Log($"strain: {Who(h)} +{add:0.000} (this storm {m.StormStrain:0.00}), break meter {breakMeter:0.00}");
                }
            }
            catch (Exception e) { WeatherMod.LogOnce("strain", "could not hand strain to Mental States: " + e.Message); }
        }

        // Report a part that was hurt
        static void Report(Human h, string label, (string Part, int Amount) r)
        {
            // An amount of zero means Hurt placed no wound, so nothing is logged or queued.
            if (r.Amount <= 0) return;
            WeatherMod.Log($"{label}: {h.Name?.FullName} {r.Part} -{r.Amount}");
            if (h.Faction == FactionDecOf.Player)
                NoteHurt(label, Who(h) + " (" + PartLabel(h, r.Part) + ")");
        }

        // One toast per condition, no matter how many of the player's people it hit
        static void NoteHurt(string label, string who)
        {
            // Names build up under their label until FlushHurt empties them.
            if (!Hurts.TryGetValue(label, out var l)) Hurts[label] = l = new List<string>();
            l.Add(who);
        }

        public static void FlushHurt()
        {
            // Lists are cleared, not removed, so labels stay as keys and empty ones are skipped.
            // For example, five names A to E give "A, B and 3 others"; three give "A, B and C".
            foreach (var kv in Hurts)
            {
                var names = kv.Value;
                if (names.Count == 0) continue;
                string who = names.Count <= 3 ? Join(names)
                    : $"{string.Join(", ", names.Take(2))} and {names.Count - 2} others";
                Toast.Show(kv.Key.CapitalizeFirst() + ": " + who + ".");
                names.Clear();
            }
        }

        /// <summary>
        /// One name stands alone; two give "A and B".
        /// </summary>
        static string Join(List<string> n) => n.Count == 1 ? n[0]
            : string.Join(", ", n.Take(n.Count - 1)) + " and " + n[n.Count - 1];

        // Where to start choosing a part: a hash of the name, moved on by each
        // weather wound already taken
        static int Turn(Human h)
        {
            // A rolling hash of the full name. For example, "Al" gives 17*31+65 = 592, then
            // 592*31+108 = 18460. The mask clears the sign bit after overflow, and each frostbite
            // or burn already taken moves the start on by one.
            int t = 17;
            foreach (char c in h?.Name?.FullName ?? "") t = t * 31 + c;
            int injured = (h?.Health as ComplexHealthTracker)?.AllInjuries.Count(IsWeather) ?? 0;
            return (t & int.MaxValue) + injured;
        }

        // Ours: no source and one of our labels
        public static bool IsWeather(Ascent.Entities.Injury i)
            => i != null && i.Source == null && i.ReportLabel != null && OurLabels.Contains(i.ReportLabel);

        /// <summary>
        /// Lightning burns and acid burns share the "burn" label, so both count for IsWeather and
        /// Turn.
        /// </summary>
        static readonly HashSet<string> OurLabels = new HashSet<string>
        { "frostbite", "burn" };

        // The engine's own capacity refresh for a part, called after we change its injuries
        static readonly System.Reflection.MethodInfo Recalc =
            HarmonyLib.AccessTools.Method(typeof(ComplexHealthTracker), "RecalculateCapacitiesFor");

        static DamageTypeDec _blunt;
        /// <summary>
        /// Looked up once and cached; a null result is looked up again on the next use.
        /// </summary>
        static DamageTypeDec Blunt => _blunt ??= Dec.Database<DamageTypeDec>.Get("Blunt");
        /// <summary>
        /// Non-complex health gives an empty array, which Hurt treats as nothing to hurt.
        /// </summary>
        public static string[] AllParts(Human h)
        {
            var ht = h?.Health as ComplexHealthTracker;
            return ht == null ? new string[0] : ht.Props.Body.AllParts.Keys.ToArray();
        }
        /// <summary>
        /// Falls back to the full name when the short name is missing or empty.
        /// </summary>
        public static string Who(Human h) => string.IsNullOrEmpty(h?.Name?.ShortName) ? h?.Name?.FullName : h.Name.ShortName;
        public static string PartLabel(Human h, string part)
        {
            var ht = h?.Health as ComplexHealthTracker;
            return ht != null && ht.Props.Body.AllParts.TryGetValue(part, out var a) && !string.IsNullOrEmpty(a.Label) ? a.Label : part;
        }

        /// <summary>
        /// Places at most one wound per call. Parts are tried in turn from start, and the first one
        /// for which Harm.Allowed returns more than zero takes it. Harm.Allowed weighs the part's
        /// max health, its total damage, weather damage already there, current pain and pain per
        /// point. The dead, the downed and empty part lists get (null, 0).
        /// </summary>
        public static (string Part, int Amount) Hurt(Human h, string[] parts, int start, int amount, string label)
        {
            var ht = h?.Health as ComplexHealthTracker;
            if (ht == null || ht.IsDead || ht.IsDowned || parts == null || parts.Length == 0 || Blunt == null) return (null, 0);
            // Pain per point of Blunt damage for this pawn
            var painMod = Blunt.PainPerSeverity * h.Stats.GetValue(StatDecOf.PainSensitivity) / Math.Max(0.01f, ht.Props.HealthScale);
            for (int i = 0; i < parts.Length; i++)
            {
                // The double modulo keeps the index in range for any start. For example, start -5
                // with 4 parts gives -1, then 3; start 6 tries 2, 3, 0, 1.
                string part = parts[((start + i) % parts.Length + parts.Length) % parts.Length];
                if (!ht.Props.Body.AllParts.TryGetValue(part, out var data)) continue;
                double ours = ht.Injuries.TryGetValue(part, out var l) ? l.Where(IsWeather).Sum(x => x.Amount) : 0;
                int give = Harm.Allowed(amount,
                    ht.GetScaledMaxHealthFor(part),
                    ht.GetTotalDamageFor(part),
                    ours,
                    ht.Pain,
                    painMod);
                if (give <= 0) continue;
                var inj = new Ascent.Entities.Injury(new DamageData { Amount = give, Type = Blunt,
                                                        HitPart = part, ReportLabel = label }, data);
                inj.SetAmount(give, data);
                if (!ht.Injuries.TryGetValue(part, out var list)) ht.Injuries[part] = list = new List<Ascent.Entities.Injury>();
                list.Add(inj);
                try { Recalc?.Invoke(ht, new object[] { data }); }
                catch (Exception e) { WeatherMod.Log("could not refresh capacities: " + e.Message); }
                return (part, give);
            }
            return (null, 0);
        }

        // ---- Lightning ----

        // A lightning strike: at the given target, else at the given spot, else at something
        // standing in the open on the map; people close by who are not sheltered are hurt.
        public static void Lightning(Map map, double u, double v, double w,
                                              Vector3? at, StaticEntity target = null)
        {
            // The order is: an explicit target, then an explicit spot, then a search of the map.
            if (map == null || !EffectsDriver.On) return;
            Vector3 spot;
            var struck = target;
            if (struck != null) spot = struck.PositionWorld;
            else if (at != null) spot = at.Value;
            else
            {
                var all = map.GetSpawnedEntities<StaticEntity>().Where(e => e != null && !e.IsDestroyed).ToList();
                // Big means a wall or something at least 2 tall. An entity with no Dec counts as
                // height 1, so it is not big.
                var big = all.Where(e => e is Wall || (e.Dec?.Bounds.Y ?? 1) >= 2).ToList();
                // Mostly at height, detail now and then, and never indoors or shut away
                struck = w < 0.6 ? FirstInTheOpen(map, big, u) : null;
                struck = struck ?? FirstInTheOpen(map, all, u);
                if (struck == null) { WeatherMod.Log("lightning: nowhere in the open to strike"); return; }
                spot = struck.PositionWorld;
            }
            string what = "open ground";
            if (struck != null && !(struck is Plant) && struck.Health is SimpleHealthTracker sht && !sht.IsDead)
            {
                // For example, v = 0.4 gives 25 damage. With 10 health left it is capped at 9, and
                // at 1 health it is 0, so nothing is dealt. Plants are not damaged here.
                int dmg = (int)Math.Min(15 + 25 * v, sht.CurrentHealth - 1);   // leave a stump
                if (dmg > 0) sht.Damage(new DamageData { Amount = dmg, Type = null });
                what = $"{struck.Dec?.DecName} (-{Math.Max(0, dmg)}, {sht.CurrentHealth}/{sht.MaxHealth})";
            }
            else if (struck is Plant pl) what = pl.PlantDec?.DecName ?? "a plant";
            string hit = "";
            int nearby = 0;
            // People are checked only when lightning injuries and injuries are both on. They must
            // be within 1.5 up or down and 1.25 across the ground, and not on a sheltered tile.
            if (Tunables.LightningPeople && Tunables.Injuries)
            foreach (var h in map.GetSpawnedEntities<Human>().ToList())
            {
                if (h?.Health == null || h.Health.IsDead) continue;
                var d = h.PositionWorld - spot;
                double flat = new Vector2(d.X, d.Z).Length();
                if (Math.Abs(d.Y) > 1.5 || flat > 1.25) continue;
                if (Shelter.TryTileOf(map, h.PositionWorld, out var tile) && Shelter.Sheltered(map, tile)) continue;
                nearby++;
                if (flat <= 0.75 && h.Health is ComplexHealthTracker ht)
                    hit += ", " + DirectHit(h, ht, Harm.StrikeRoll((u + 0.6180339887 * v) % 1.0, nearby));
                else
                {
                    // Outside the direct radius, or for health that is not complex, the strike is
                    // a scaled burn placed through Hurt, starting from a part picked by v.
                    var r = Hurt(h, AllParts(h), (int)(v * 97), Harm.Scaled(6), "burn");
                    if (r.Amount > 0)
                    {
                        hit += $", {h.Name?.FullName} {r.Part} -{r.Amount}";
                        if (h.Faction == FactionDecOf.Player) NoteHurt("struck by lightning", Who(h));
                    }
                }
            }
            // Flushed here so strike toasts show now, along with anything else still queued.
            FlushHurt();
            Presentation.Strike(spot);
            WeatherMod.Log($"lightning: {what} at {spot}{hit}");
            WeatherMod.Host?.Emit("LightningStrike", new Dictionary<string, object>
            { ["X"] = (double)spot.X, ["Y"] = (double)spot.Y, ["Z"] = (double)spot.Z, ["HitPawn"] = hit.Length > 0 });
            // The flash is added after the log and the event, positioned from the same spot.
            Flash(spot);
        }

        // A direct hit: a roll may kill outright; otherwise Blunt pain up to the
        // knock-out threshold, spread over the body
        static string DirectHit(Human h, ComplexHealthTracker ht, double roll)
        {
            // On a non-lethal hit, room is the Blunt damage that brings pain up to 1.1. For
            // example, pain 0.3 with 0.02 per point gives 40 points. Spread shares it out, and its
            // empty-key entry and shares under 0.1 are not applied.
            bool mine = h.Faction == FactionDecOf.Player;
            if (Harm.LightningKills(roll))
            {
                h.Health.Kill();
                if (mine) Toast.Show(Who(h) + " was killed by lightning.");
                return $"{h.Name?.FullName} killed (roll {roll:0.00})";
            }
            // A pawn already downed takes no more damage from the hit.
            if (Blunt == null || ht.IsDowned) return h.Name?.FullName + " already down";
            var painMod = Blunt.PainPerSeverity * h.Stats.GetValue(StatDecOf.PainSensitivity) / Math.Max(0.01f, ht.Props.HealthScale);
            double room = painMod > 0 ? Math.Max(0, 1.1 - ht.Pain) / painMod : 0;
            var parts = new List<(string key, double max, double total)> { ("", 0, 0) };
            foreach (var kv in ht.Props.Body.AllParts)
                parts.Add((kv.Key, ht.GetScaledMaxHealthFor(kv.Key), ht.GetTotalDamageFor(kv.Key)));
            double given = 0;
            foreach (var a in BodyHeat.Spread(room, parts))
            {
                if (a.Key.Length == 0 || a.Value < 0.1) continue;
                var data = ht.Props.Body.AllParts[a.Key];
                var inj = new Ascent.Entities.Injury(new DamageData { Amount = (float)a.Value, Type = Blunt,
                                                        HitPart = a.Key, ReportLabel = "burn" }, data);
                inj.SetAmount((float)a.Value, data);
                if (!ht.Injuries.TryGetValue(a.Key, out var list)) ht.Injuries[a.Key] = list = new List<Ascent.Entities.Injury>();
                list.Add(inj);
                given += a.Value;
                try { Recalc?.Invoke(ht, new object[] { data }); }
                catch (Exception e) { WeatherMod.Log("could not refresh capacities: " + e.Message); }
            }
            if (mine) Toast.Show(Who(h) + " was struck by lightning.");
            return $"{h.Name?.FullName} struck down (-{given:0.#}, pain {ht.Pain:0.00}, roll {roll:0.00})";
        }

        // From a start picked by u, stepping through the pool, the first entity out in the open
        static StaticEntity FirstInTheOpen(Map map, List<StaticEntity> pool, double u)
        {
            // Start is u scaled to the pool, clamped so u = 1 stays in range. It then steps by
            // 7919 up to 32 times. For example, 10 entities from start 3 give 3, 2, 1 and so on.
            // Positions with no tile are passed over, and null comes back after 32 misses.
            if (pool.Count == 0) return null;
            int start = Math.Min(pool.Count - 1, (int)(u * pool.Count));
            for (int step = 0; step < 32; step++)
            {
                var e = pool[(int)((start + step * 7919L) % pool.Count)];
                if (Shelter.TryTileOf(map, e.PositionWorld, out var t) && !Shelter.Sheltered(map, t)) return e;
            }
            return null;
        }

        // The flash: a light held over the strike for a moment
        static readonly List<(OmniLight3D Light, ulong Ends)> Flashes = new List<(OmniLight3D, ulong)>();

        /// <summary>
        /// Nothing is lit without a main node. Each light is set to expire 180 ms from now, and
        /// only Tick frees it, so Tick must run often.
        /// </summary>
        static void Flash(Vector3 spot)
        {
            var root = GameRoot.MainNode;
            if (root == null) return;
            var l = new OmniLight3D { LightEnergy = 16f, OmniRange = 14f, LightColor = new Color(0.82f, 0.88f, 1.00f, 1f), ShadowEnabled = false };
            root.AddChild(l);
            l.GlobalPosition = spot + new Vector3(0, 4, 0);   // overhead, not at the feet
            Flashes.Add((l, Time.GetTicksMsec() + 180));
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not skip the next entry. The validity check covers
        /// lights freed elsewhere.
        /// </summary>
        public static void Tick()
        {
            if (Flashes.Count == 0) return;
            ulong now = Time.GetTicksMsec();
            for (int i = Flashes.Count - 1; i >= 0; i--)
                if (now >= Flashes[i].Ends)
                {
                    if (GodotObject.IsInstanceValid(Flashes[i].Light)) Flashes[i].Light.QueueFree();
                    Flashes.RemoveAt(i);
                }
        }

        // ---- Top bar chip ----

        public static string Temp(double c) => Tunables.Fahrenheit ? $"{c * 9 / 5 + 32:0} °F" : $"{c:0} °C";

        // A single selected person shows what they felt, so their clothes count; else the air
        static (double C, string Who) ChipTemperature()
        {
            // Uses the felt value only for exactly one selected human who has one recorded.
            // Otherwise it shows the sim's air, or 0 with no sim.
            if (Selection.Count == 1 && Selection.Entities.FirstOrDefault() is Human h && Felt.TryGetValue(h, out double f))
                return (f, Who(h));
            return (_sim?.AirC ?? 0, null);
        }

        public static string ChipText()
        {
            var s = _sim;
            // Empty before the sim has begun or the mod has started. An active severe event's
            // title replaces the dominant state's label.
            if (s == null || !s.Begun || !WeatherMod.Started) return "";
            var (c, _) = ChipTemperature();
            string w = Active != SevereKind.None ? SevereEvents.Of(Active).Title : WeatherStates.Of(s.Dominant).Label;
            return Temp(c) + " · " + w;
        }

        public static string ChipTooltip()
        {
            var s = _sim;
            // The day is 1-based within the season. For example, day 30 with 15-day seasons shows
            // day 1. The ground line appears only when some cover passes its threshold, and
            // TrimEnd drops the trailing space.
            if (s == null || !s.Begun) return "Weather";
            var (c, who) = ChipTemperature();
            var lines = new List<string>
            {
                Calendar.NameOf(s.Season) + $", day {Calendar.Day(s.LastStep + s.DevShiftSec) % Calendar.DaysPerSeason + 1} of {Calendar.DaysPerSeason}",
                "Air " + Temp(s.AirC) + (who != null ? " · " + who + " feels " + Temp(c) : ""),
                "Now: " + WeatherStates.Of(s.Dominant).Label,
            };
            if (Active != SevereKind.None)
            {
                var d = SevereEvents.Of(Active);
                lines.Add(d.Title + ". " + d.Advice);
            }
            if (s.SnowCover > 0.05 || s.Wetness > 0.3 || s.AshCover > 0.05)
                lines.Add(("Ground: " + (s.SnowCover > 0.05 ? $"snow {s.SnowCover:P0} " : "") +
                           (s.Wetness > 0.3 ? $"wet {s.Wetness:P0} " : "") +
                           (s.AshCover > 0.05 ? $"ash {s.AshCover:P0}" : "")).TrimEnd());
            return string.Join("\n", lines);
        }
    }
}
