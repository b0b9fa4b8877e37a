using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Ascent.Engine;
using Ascent.Entities;
using Godot;

namespace AshWeather;

// Makes the climate devices show what they are doing: the brazier's flame
// glows and burns while it is lit, the heater's coils glow and the cooler's
// fan turns while they have power, each with its own looping sound.
internal static class ClimateVisuals
{
    // turn rates
    private const float FanTurnsPerSecond = 3;

    /// <summary>
    /// Time constants of the exponential eases, in seconds; after one constant about 63% of the gap
    /// to the target is closed.
    /// </summary>
    private const float FanEase = 0.8f, GlowEase = 0.6f;
    private const float FlameFlicker = 0.18f;

    // Turn a piece off slower than it turns on - a persistence filter
    // rather than a smoothing one. These are real-time seconds.
    private const double OnHold = 2, OffHold = 20;

    // scale both particle systems of the flame down
    private const float FireScale = 0.55f, SmokeScale = 0.45f;

    /// <summary>
    /// Suffix names both the mesh file next to the building's mesh and the child node, which takes
    /// the suffix without its leading underscore.
    /// </summary>
    private sealed class Piece
    {
        public string Suffix; // named node + MeshPath suffix
        public Vector3 Pivot; // offset of the piece from the building's origin
    }

    /// <summary>
    /// The state of one spawned piece, kept in Running and stepped every frame by Tick.
    /// </summary>
    private sealed class Live
    {
        public MeshInstance3D Node;
        public StaticEntity Owner;
        public StandardMaterial3D Glow; // brazier and heater only

        public double Level; // glow, smoothed 0..1
        public double Rate; // fan, smoothed turns per second, 0..3

        /// <summary>
        /// The time, on Clock, when the raw state last matched the applied one; the hold is
        /// measured from it.
        /// </summary>
        public double Since; // seconds since On last flipped
        public bool? Was; // last applied On, to log transitions
        public System.Collections.Generic.List<GpuParticles3D> Fire;

        public AudioStreamPlayer3D Hum;
    }

    private static readonly System.Collections.Generic.Dictionary<string, Piece> Pieces =
        new()
        {
            [ClimateDevices.BrazierName] =
                new Piece { Suffix = "_Flame", Pivot = new Vector3(-0.0015f, 0.6762f, 0.0005f) },
            [ClimateDevices.HeaterName] =
                new Piece { Suffix = "_Coils", Pivot = new Vector3(0.0200f, 0.3715f, -0.0925f) },
            [ClimateDevices.CoolerName] =
                new Piece { Suffix = "_Fan", Pivot = new Vector3(0.0698f, 0.9750f, 0.0117f) },
        };

    private static readonly Vector3 FireAt = new(0, 0.8f, 0);
    private static readonly Vector3 SmokeAt = new(0, 1.05f, 0);

    private static readonly System.Collections.Generic.List<Live> Running = new();
    private static readonly System.Collections.Generic.Dictionary<string, Mesh> Meshes = new();
    private static readonly System.Collections.Generic.Dictionary<string, string> SoundOf =
        new()
        {
            ["_Flame"] = "brazier_fire",
            ["_Coils"] = "heater_hum",
            ["_Fan"] = "cooler_fan",
        };
    private static readonly System.Collections.Generic.Dictionary<string, AudioStream> Streams =
        new();
    private static readonly Stopwatch Clock = Stopwatch.StartNew();

    /// <summary>
    /// Depth-first over every descendant, not just direct children, yielded lazily.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<GpuParticles3D> Particles(Node n)
    {
        foreach (var c in n.GetChildren(false))
        {
            if (c is GpuParticles3D p)
                yield return p;
            foreach (var d in Particles(c))
                yield return d;
        }
    }

    /// <summary>
    /// Writes only when a value differs, and a freed particle node is skipped.
    /// </summary>
    private static void Burn(GpuParticles3D p, bool on)
    {
        if (!GodotObject.IsInstanceValid(p))
            return;
        if (p.Emitting != on)
            p.Emitting = on;
        // visibility follows the Emitting state
        if (on)
        {
            if (!p.Visible)
                p.Visible = true;
        }
        else if (p.Visible && !p.Emitting)
            p.Visible = false;
    }

    /// <summary>
    /// A null result is cached too, so a missing or unreadable file is tried once and then stays
    /// silent.
    /// </summary>
    private static AudioStream StreamFor(string id)
    {
        if (Streams.TryGetValue(id, out var s))
            return s;
        try
        {
            var dir = System.IO.Path.GetDirectoryName(
                typeof(ClimateVisuals).Assembly.Location);
            // <assembly dir>/../Assets/Sounds/<id>.ogg
            var path = string.IsNullOrEmpty(dir) ? ""
                : System.IO.Path.GetFullPath(System.IO.Path.Combine(
                    dir, "..", "Assets", "Sounds", id + ".ogg"));
            // With no assembly directory the path is empty and File.Exists fails, so no stream is
            // made.
            var ogg = System.IO.File.Exists(path)
                ? AudioStreamOggVorbis.LoadFromFile(path) : null;
            if (ogg != null)
                ogg.Loop = true;
            s = ogg;
        }
        catch (System.Exception e)
        {
            WeatherMod.Log($"climate sound {id}: {e.Message}");
            s = null;
        }
        Streams[id] = s;
        return s;
    }

    /// <summary>
    /// Below 0.02 the player is stopped rather than left running inaudibly; above, volume is capped
    /// at linear 1 (0 dB), e.g. 0.5 gives about -6 dB.
    /// </summary>
    private static void Hum(Live l, double level)
    {
        var a = l.Hum;
        if (a == null || !GodotObject.IsInstanceValid(a))
            return;
        var v = Tunables.Sounds ? level * Tunables.SoundVolume : 0;
        if (v < 0.02)
        {
            if (a.Playing)
                a.Stop();
            return;
        }
        a.VolumeDb = Mathf.LinearToDb((float)System.Math.Min(1, v));
        if (!a.Playing)
            a.Play(0);
    }

    /// <summary>
    /// Only the list is cleared; the frame subscription stays, and later pieces are added to the
    /// same list.
    /// </summary>
    internal static void ReleaseWorld() { Running.Clear(); }

    /// <summary>
    /// Looks up the piece's own model, built from the building's MeshPath plus the suffix, e.g.
    /// "_Fan" adds "_Fan.glb".
    /// </summary>
    private static Mesh MeshFor(MeshRendererProps props, string suffix)
    {
        var path = props.MeshPath + suffix + ".glb";
        if (Meshes.TryGetValue(path, out var m))
            return m;
        m = null;
        try
        {
            if (ResourceLoader.Load<PackedScene>(path, cacheMode: ResourceLoader.CacheMode.Reuse)
                is { } scene)
                m = SceneUtility.GetMeshInstanceFrom(scene);
        }
        catch (System.Exception e)
        {
            WeatherMod.Log($"{path}: did not load: {e.Message}");
        }
        if (m == null)
            WeatherMod.Log($"no piece at {path}; the building shows without it");
        // cached either way, so a missing mesh is asked once
        Meshes[path] = m;
        return m;
    }

    private static bool On(StaticEntity e)
    {
        // the brazier holds fire through its own component, not power
        if (e.Dec.DecName == ClimateDevices.BrazierName)
            return ClimateDevices.Lit(e);
        return e.TryGetComponent<PoweredComp>(out var p) && p.HasPower;
    }

    /// <summary>
    /// Subscribes once. If the main loop is not a SceneTree yet, nothing is set and a later piece
    /// tries again. _last starts at now so the first dt is not the time since the clock started.
    /// </summary>
    private static void StartTicking()
    {
        if (_ticking || Engine.GetMainLoop() is not SceneTree t)
            return;
        t.ProcessFrame += Tick;
        _ticking = true;
        _last = Clock.Elapsed.TotalSeconds;
    }

    private static bool _ticking;
    private static double _last;

    private static void Tick()
    {
        var now = Clock.Elapsed.TotalSeconds;
        // Capped at 0.25 s so a stall does not jump the eases or spin the fan through a burst of
        // turns.
        var dt = System.Math.Min(now - _last, 0.25);
        _last = now;
        // Backwards, because entries are removed in place.
        for (var i = Running.Count - 1; i >= 0; i--)
        {
            var l = Running[i];
            // node or owner gone: drop it from the live set rather than
            // stepping a node the engine no longer owns
            if (!GodotObject.IsInstanceValid(l.Node) || l.Owner == null || l.Owner.IsDestroyed)
            {
                Running.RemoveAt(i);
                continue;
            }
            bool on;
            // A state that cannot be read counts as off.
            try { on = On(l.Owner); } catch { on = false; }
            // A raw change must persist before it is applied: 2 s to turn on, 20 s to turn off. A
            // 10-second power cut leaves a heater glowing. The brazier skips the hold.
            if (!l.Was.HasValue || l.Owner.Dec.DecName == ClimateDevices.BrazierName)
            {
                // first step, or the brazier: applied immediately
                l.Since = now;
            }
            else if (on == l.Was.Value)
                l.Since = now;
            else if (now - l.Since < (on ? OnHold : OffHold))
                on = l.Was.Value;
            else
                l.Since = now;
            // log when the applied state changes (on/off flips)
            if (l.Was != on && RenriMex.NativeKit.Shared.DevSession)
                WeatherMod.Log(
                    $"climate piece: {l.Owner.Dec.DecName} {l.Node.Name} {(on ? "on" : "off")}{PowerNote(l.Owner)}");
            l.Was = on;

            if (l.Glow != null)
            {
                // Eases Level toward 1 or 0; at 60 fps each frame closes about 2.7% of the gap.
                l.Level += ((on ? 1 : 0) - l.Level) * (1 - System.Math.Exp(-dt / GlowEase));
                var k = l.Level;
                if (l.Node.Name == "Flame")
                {
                    // Hidden once nearly out, so an unlit flame draws nothing.
                    l.Node.Visible = l.Level > 0.05;
                    // Two sines multiplied stay in [-1,1], so brightness wavers by up to ±18%; i
                    // shifts the phase so flames do not flicker in step.
                    k *= 1 + FlameFlicker * System.Math.Sin(now * 11 + i)
                           * System.Math.Sin(now * 4.3 + 2 * i);
                }
                // Full level gives an emission energy of 1.4, up to about 1.65 at the top of a
                // flicker.
                l.Glow.EmissionEnergyMultiplier = (float)(1.4 * k);
                // fire and smoke with the brazier itself, off when it goes out
                if (l.Fire != null)
                    foreach (var p in l.Fire)
                        Burn(p, l.Level > 0.35);
                Hum(l, l.Level);
            }
            else
            {
                l.Rate += ((on ? FanTurnsPerSecond : 0) - l.Rate)
                          * (1 - System.Math.Exp(-dt / FanEase));
                // Negative angle per frame; one turn is 2π radians, so rate 3 turns the fan three
                // times a second.
                if (l.Rate > 0.01)
                    l.Node.RotateY((float)(-dt * l.Rate * 2 * System.Math.PI));
                Hum(l, l.Rate / FanTurnsPerSecond);
            }
        }
    }

    // log the grid's totals with the state change, so an on-off flip is traceable
    // against what the grid itself reported
    private static string PowerNote(StaticEntity e)
    {
        try
        {
            var net = e.Map?.ElectricGrid;
            return net != null && e.TryGetComponent<PoweredComp>(out _)
                ? $" (grid {net.Production} W made, {net.Consumption} W wanted)"
                : "";
        }
        catch { return ""; }
    }

    [RenriMex.NativeKit.GamePatch(typeof(MeshRenderer), "GetRenderNode")]
    internal static class Patch_GetRenderNode
    {
        /// <summary>
        /// Runs after each GetRenderNode call and hangs the piece off the node returned. Any
        /// failure is logged and the building shows without the piece.
        /// </summary>
        internal static void Postfix(MeshInstance3D __result, Entity ___Owner)
        {
            try
            {
                if (__result == null || ___Owner?.Dec == null
                    || !Pieces.TryGetValue(___Owner.Dec.DecName, out var piece))
                    return;
                if (___Owner.Dec.Renderer is not MeshRendererProps props)
                    return;

                List<GpuParticles3D> fire = null;

                // the flame's particle systems are moved, scaled down and
                // start hidden until the brazier is lit
                if (piece.Suffix == "_Flame")
                {
                    // Kept as a list because the same systems are switched every frame.
                    fire = Particles(__result).ToList();
                    foreach (var p in fire)
                    {
                        var smoke = p.Name == "Smoke";
                        p.Position = smoke ? SmokeAt : FireAt;
                        p.Scale *= smoke ? SmokeScale : FireScale;
                        p.Emitting = false;
                        p.Visible = false;
                    }
                }

                // Without a mesh no Live entry is made, so the flame's particles stay hidden.
                if (MeshFor(props, piece.Suffix) is not { } mesh)
                    return;
                var pieceNode = new MeshInstance3D
                {
                    Name = piece.Suffix.TrimStart('_'),
                    Mesh = mesh,
                    MaterialOverride = __result.MaterialOverride,
                    Position = piece.Pivot,
                };
                __result.AddChild(pieceNode);

                // a build site or other non-static owner shows the piece
                // but never animates it; an unlit flame stays hidden
                if (___Owner is not StaticEntity owner || ___Owner is BuildSite)
                {
                    if (piece.Suffix == "_Flame")
                        pieceNode.Visible = false;
                    return;
                }
                var live = new Live { Node = pieceNode, Owner = owner, Fire = fire };

                if (ClimateVisuals.SoundOf.TryGetValue(piece.Suffix, out string soundId)
                    && ClimateVisuals.StreamFor(soundId) is { } hum)
                {
                    // Starts at -80 dB; Hum sets the real volume on the first tick.
                    live.Hum = new AudioStreamPlayer3D
                    {
                        Name = "Hum",
                        Stream = hum,
                        Bus = "SFX",
                        UnitSize = 3,
                        MaxDistance = 28,
                        VolumeDb = -80,
                    };
                    pieceNode.AddChild(live.Hum);
                }

                // the flame and the coils get their own glow material: the
                // building's texture, emitting in proportion to the level
                if (piece.Suffix != "_Fan")
                {
                    // Shares the building's albedo as its emission texture, so the glow takes the
                    // texture's colours and Multiply scales them by the energy.
                    if (__result.MaterialOverride is BaseMaterial3D src)
                    {
                        live.Glow = new StandardMaterial3D
                        {
                            AlbedoTexture = src.AlbedoTexture,
                            DiffuseMode = BaseMaterial3D.DiffuseModeEnum.Toon,
                            SpecularMode = BaseMaterial3D.SpecularModeEnum.Disabled,
                            Roughness = 1,
                            EmissionEnabled = true,
                            Emission = Colors.White,
                            EmissionTexture = src.AlbedoTexture,
                            EmissionOperator = BaseMaterial3D.EmissionOperatorEnum.Multiply,
                            EmissionEnergyMultiplier = 0,
                        };
                        pieceNode.MaterialOverride = live.Glow;
                    }
                }
                Running.Add(live);
                StartTicking();
            }
            catch (System.Exception e)
            {
                WeatherMod.Log($"climate pieces: {e.Message}");
            }
        }
    }
}
