/*
 * Keeps a target temperature, clamped to 10–30 °C in whole degrees with a default of 21, for each
 * entity whose dec name marks it as the heater or the cooler. Live targets sit in a weak table
 * keyed by entity. Saved targets wait in a staging map keyed by tile and move into the table the
 * first time Target reads an entity on that tile. Save merges staged and live values into JSON,
 * and Load resets both stores before staging that JSON. A readout patch shows the target and adds
 * two buttons that call Nudge.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using RenriMex.NativeKit;
using Dec;
using Godot;

namespace AshWeather
{
    /// <summary>Thermostats: every electric heater and cooler the player builds has one.</summary>
    static class Thermostat
    {
        internal const string SaveKey = "thermostat";
        internal const int SaveVersion = 1;
        const string HeaterId = "AshWeather_ElectricHeater";
        const string CoolerId = "AshWeather_ElectricCooler";
        internal const double Min = 10.0, Max = 30.0, Step = 1.0;

        /// <summary>
        /// A weak table lets an entity's entry be dropped once the entity itself is collected, so
        /// removed buildings leave nothing behind here.
        /// </summary>
        static ConditionalWeakTable<Entity, Box> _set = new ConditionalWeakTable<Entity, Box>();
        static Dictionary<string, double> _staged = new Dictionary<string, double>();
        static readonly object Gate = new object();
        sealed class Box { public double C; }

        internal static bool Has(Entity e)
        {
            var d = e?.Dec?.DecName;
            return d == HeaterId || d == CoolerId;
        }

        /// <summary>
        /// Builds an "x,y,z" key from the map-space position, so any entity on the same tile picks
        /// up that tile's staged value.
        /// </summary>
        static string Key(Entity e) { var p = e.PositionWorld.ToMapSpace(); return p.X + "," + p.Y + "," + p.Z; }
        /// <summary>
        /// Rounds first and then clamps: 30.6 becomes 31 and then 30, while 9.4 becomes 9 and then
        /// 10.
        /// </summary>
        static double Clamp(double c) => Math.Max(Min, Math.Min(Max, Math.Round(c)));

        internal static double Target(Entity e)
        {
            lock (Gate)
            {
                if (!_set.TryGetValue(e, out var b))
                {
                    b = new Box { C = 21 };
                    var k = Key(e);
                    // The staged value is removed once it is applied, so a later entity on that
                    // tile starts at 21.
                    if (_staged.TryGetValue(k, out var s)) { b.C = Clamp(s); _staged.Remove(k); } // saved on this tile
                    _set.Add(e, b);
                }
                return b.C;
            }
        }

        internal static void Nudge(Entity e, double by)
        {
            // Calling Target first makes sure a box exists before the locked update. For example,
            // 21 with a step of -1 gives 20.
            var current = Target(e);
            lock (Gate) { if (_set.TryGetValue(e, out var b)) b.C = Clamp(current + by); }
            WeatherMod.Log($"thermostat: {e.Dec?.DecName} at {Key(e)} set to {Target(e):0} °C");
        }

        internal static string Save()
        {
            var data = new Dictionary<string, double>();
            try
            {
                // Staged entries are copied first, so entities that are not spawned on these maps
                // keep their saved value. Live entities below overwrite them.
                lock (Gate) foreach (var kv in _staged) data[kv.Key] = kv.Value; // off-map ones stay put
                foreach (var map in new[] { World.Active?.HomeMap, World.Active?.ActiveMap }.Where(m => m != null).Distinct())
                    foreach (var e in map.GetSpawnedEntities<StaticEntity>().Where(Has))
                    {
                        var c = Target(e);
                        // A target at the default is left out, and removing it also drops any
                        // stale staged value for that tile.
                        if (Math.Abs(c - 21) > 1e-6) data[Key(e)] = c; else data.Remove(Key(e));
                    }
            }
            catch (Exception ex) { WeatherMod.Log("thermostat: save failed: " + ex.Message); }
            // If the loop throws, whatever was gathered up to that point is still serialized.
            return System.Text.Json.JsonSerializer.Serialize(data);
        }

        internal static void Load(SaveLoad info)
        {
            lock (Gate)
            {
                _set = new ConditionalWeakTable<Entity, Box>();
                _staged = new Dictionary<string, double>();
                // Both stores are already reset at this point, so missing or empty data leaves
                // every target at 21.
                if (info == null || !info.Existed || string.IsNullOrEmpty(info.Data)) return;
                try
                {
                    _staged = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, double>>(info.Data)
                              ?? new Dictionary<string, double>();
                }
                catch (Exception e) { WeatherMod.Log("thermostat: the saved settings could not be read, all at 21 °C: " + e.Message); }
            }
        }

        internal static void Release()
        {
            lock (Gate) { _set = new ConditionalWeakTable<Entity, Box>(); _staged = new Dictionary<string, double>(); }
        }

        // ---- the readout: target as a number and two nudge buttons ----

        [GamePatch(typeof(Entity), nameof(Entity.MakeInfoReadout), new System.Type[] { typeof(Godot.Control) })]
        internal static class Patch_Readout
        {
            static void Postfix(Entity __instance, Godot.Control parent)
            {
                if (!Has(__instance) || parent == null) return;
                var e = __instance;
                bool heater = e.Dec?.DecName == HeaterId;
                // The text comes from a delegate that reads Target, so it shows the current value
                // each time it is evaluated.
                WidgetMaker.MakeText("Thermostat", () => (heater ? "Thermostat: heats to " : "Thermostat: cools to ") + Target(e).ToString("0") + " °C",
                    parent);
                var row = WidgetMaker.MakeBoxContainer("Thermostat Buttons", parent, WidgetMaker.Orientation.Horizontal);
                row.SizeFlagsHorizontal = Godot.Control.SizeFlags.ShrinkBegin;
                row.AddThemeConstantOverride("separation", 6);
                // The second delegate is true once the target reaches Min; for the up button it is
                // true at Max.
                var dn = WidgetMaker.MakeButton("Thermostat Down", "− 1 °C", row, () => Nudge(e, -Step), () => Target(e) <= Min);
                var up = WidgetMaker.MakeButton("Thermostat Up", "+ 1 °C", row, () => Nudge(e, +Step), () => Target(e) >= Max);
                foreach (var btn in new[] { dn, up })
                    if (btn != null) btn.SizeFlagsHorizontal = Godot.Control.SizeFlags.ShrinkBegin;
            }
        }
    }
}
