using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Godot;
using AscentGame = Ascent.Engine.GameRoot;
using Ascent.Maps;
using Ascent.VFX;
using Ascent.Worlds;

namespace AshWeather
{
    // Everything you can see or hear of the weather. This file turns the current Look into Godot:
    // fog on the Environment, the celestial intensity, wind and the ground overlay through global
    // shader parameters, GPU particles around the camera, looping sounds, and script lightning
    // with its thunder after the distance's delay.
    internal static class Presentation
    {
        // What is installed once per process. AppDomain data outlives a mod reload that builds a
        // new assembly around the old tree, where installing again would patch twice.
        const string WindKey = "renrimex.weather.wind";
        const string GroundKey = "renrimex.weather.ground";
        const string FoliageKey = "renrimex.weather.foliage";

        // Seconds the screen look takes to follow the forecast look.
        const double SmoothSec = 2.5;

        internal static Look Now = Looks.Vanilla;
        internal static Look Target = Looks.Vanilla;
        internal static bool Active;
        internal static bool GroundReady { get { return _groundOk; } }
        internal static double LightNow { get { return Now.Light; } }
        internal static double Flash { get { return _flash; } }

        // The sun and moon's share of full daylight, for the fog and the ground overlay.
        internal static double Daylight = 1;

        static float _playerCelestial = float.NaN;
        static float _lastCelestial = float.NaN;
        static ulong _lastMs;
        static double _flash;
        static bool _windOk, _groundOk, _triedWind, _triedGround;
        static bool _menuHook;
        static Map _lastMap;   // the loaded map, for the clean hand-back when it goes

        // Once a frame, after the simulation has stepped.
        public static void Frame(WeatherSim sim)
        {
            ulong ms = Time.GetTicksMsec();
            // The first frame has no previous tick, so its step is 0. Later steps are capped at
            // 0.25 s, so a stall of several seconds moves the glide by at most a quarter second
            // instead of jumping it.
            double dt = _lastMs == 0 ? 0 : Math.Min(0.25, (ms - _lastMs) / 1000.0);
            _lastMs = ms;

            Map map = World.Active?.ActiveMap;   // the world's map, not the last load's

            // Hooked once: when the map goes (title, shutdown), Menu hands the player's light
            // setting back and silences the weather.
            if (!_menuHook && Engine.GetMainLoop() is SceneTree tree)
            {
                tree.ProcessFrame += Menu;
                _menuHook = true;
            }

            Active = Tunables.Visuals && EffectsDriver.On && sim != null && sim.Begun && map != null;
            Target = Active ? Looks.Of(sim.Now(), sim.Wetness, sim.SnowCover, sim.AshCover,
                sim.Active, sim.SevereStrength(sim.LastStep)) : Looks.Vanilla;
            // A map change is a change of place: no glide across it, whoever ran between.
            Now = ReferenceEquals(map, _lastMap) ? Looks.Approach(Now, Target, dt, SmoothSec) : Target;
            _lastMap = map;
            // The flash falls linearly from 1 to 0 in 0.16 s. At 60 fps that is about ten frames.
            _flash = Math.Max(0, _flash - dt / 0.16);

            // Any throw logs once and skips the rest of this frame's steps; the next frame tries
            // again.
            try
            {
                // The shader installs wait for a map, and are tried once each.
                if (map != null)
                {
                    if (!_triedWind) { _triedWind = true; _windOk = Wind.Install(); }
                    // Plant coats only go on after the ground overlay installs, so plants are
                    // never coated over a bare ground.
                    if (!_triedGround) { _triedGround = true; _groundOk = Ground.Install(); if (_groundOk) Foliage.Install(); }
                }

                if (_windOk)
                {
                    // Gusts pulse the sway only while the weather is active.
                    float w = (float)(Active ? Looks.Gust(Now.Wind, ms / 1000.0) : Now.Wind);
                    RenderingServer.GlobalShaderParameterSet(Wind.Global, w);
                }
                if (_groundOk) Ground.Set(Now);

                Celestial();
                Fog.Apply(Now);
                SnowClearing.LookFrame();
                Particles.Frame(Now, map != null && Tunables.Particles > 0);
                Sound.Frame(Now, map != null && Tunables.Sounds, ms);
                Bolts.Frame(ms);
                FpsFrame(ms);
            }
            catch (Exception e)
            {
                WeatherMod.LogOnce("presentation", "presentation frame failed: " + e);
            }
        }

        // Under the game's menu or the loader: back to the player's own light setting, and any
        // weather sound left over stopped.
        static void Menu()
        {
            try
            {
                // Menu runs on every process frame and does nothing while a map is loaded.
                if (World.Active?.ActiveMap != null) return;
                int left = Sound.Silence();
                if (left > 0)
                    WeatherMod.Log($"menu: no map, {left} weather sound(s) stopped, " +
                        $"light grid handed back ({_playerCelestial:0.00})");
                // Written back only when it differs, so a player's change made under the menu is
                // kept.
                if (!float.IsNaN(_playerCelestial)
                    && Lighting.Setting_CelestialIntensity != _playerCelestial)
                {
                    Lighting.Setting_CelestialIntensity = _playerCelestial;
                    _lastCelestial = _playerCelestial;
                }
                // Clearing this makes the next map's first frame take its look whole instead of
                // gliding from the old one.
                _lastMap = null;
            }
            catch (Exception e)
            {
                WeatherMod.LogOnce("menu", "menu frame failed: " + e.Message);
            }
        }

        // Intensity = the player's own setting × the look's light × the storm flash. A setting
        // changed from outside since our last write is read back as the player's.
        static void Celestial()
        {
            float cur = Lighting.Setting_CelestialIntensity;
            // The first read is taken as the player's. After that, a value that differs from our
            // own last write by more than 1e-5 must have come from elsewhere, so it becomes the
            // new player setting.
            if (float.IsNaN(_playerCelestial)
                || (!float.IsNaN(_lastCelestial) && Math.Abs(cur - _lastCelestial) > 0.00001f))
                _playerCelestial = cur;

            // With a flash of 1 the factor is 2.5 times the look's light. Example: a player
            // setting of 1.0, light 0.6 and a full flash give an intensity of 1.0 × 0.6 × 2.5 =
            // 1.5.
            double factor = Now.Light * (1 + _flash * 1.5);
            float v = (float)(_playerCelestial * factor);
            // Clear day on a frame or two of smoothing's rounding: hand the setting back whole.
            if (!Active && Math.Abs(Now.Light - 1) < 0.002 && _flash <= 0) v = _playerCelestial;
            Lighting.Setting_CelestialIntensity = v;
            _lastCelestial = v;
        }

        // A scripted strike: the flash, the drawn bolt, and its thunder after the sound's delay,
        // quieter with distance (30 m when there is no camera).
        public static void Strike(Vector3 spot)
        {
            if (!Tunables.Visuals || !EffectsDriver.On) return;
            _flash = 1;
            Bolts.Add(spot);
            Camera3D cam = CameraManager.Main;
            double dist = cam != null && GodotObject.IsInstanceValid(cam)
                ? cam.GlobalPosition.DistanceTo(spot) : 30;
            // The volume falls off linearly and is floored at 0.35. Example: 110 m gives 0.5; 143
            // m and beyond stay at 0.35.
            Sound.Bolt(dist, Looks.ThunderDelay(dist), Math.Max(0.35, 1.0 - dist / 220.0));
        }

        /// <summary>
        /// Held for at least 50 ms.
        /// </summary>
        public static void HoldBolts(int ms) { Bolts.HoldMs = System.Math.Max(50, ms); }

        static string _fpsLabel;   // the running probe's label, set by StartFps
        static double _fpsUntil, _fpsSum; static int _fpsN;
        /// <summary>
        /// The window's end is kept in engine milliseconds, the same clock FpsFrame is given.
        /// </summary>
        public static void StartFps(string label, double seconds) { _fpsLabel = label; _fpsUntil = Time.GetTicksMsec() + seconds * 1000; _fpsSum = 0; _fpsN = 0; }
        static void FpsFrame(ulong ms)
        {
            if (_fpsLabel == null) return;
            _fpsSum += Engine.GetFramesPerSecond(); _fpsN++;
            // The average is logged once the window ends, and the probe then stops until StartFps
            // is called again.
            if (ms < _fpsUntil) return;
            WeatherMod.Log($"fps {_fpsLabel}: {(_fpsN > 0 ? _fpsSum / _fpsN : 0):0.0} average over {_fpsN} frames " +
                $"(visuals {(Active ? "on" : "off")}, particles {Tunables.Particles})");
            _fpsLabel = null;
        }

        public static string Describe()
        {
            return $"look now: light {Now.Light:0.00} tint {Now.Tint}×{Now.TintAmount:0.00} fog {Now.Fog:0.0000} " +
                $"wind {Now.Wind:0.00} rain {Now.Rain:0.00} snow {Now.Snow:0.00} ash {Now.AshFlakes:0.00} dust {Now.Dust:0.00} " +
                $"ground wet {Now.GroundWet:0.00} snow {Now.GroundSnow:0.00} ash {Now.GroundAsh:0.00} · " +
                $"sound rain {Now.RainVol:0.00} wind {Now.WindVol:0.00} ash {Now.AshVol:0.00} · " +
                $"target light {Target.Light:0.00} fog {Target.Fog:0.0000} · " +
                $"celestial {Lighting.Setting_CelestialIntensity:0.00} (player {_playerCelestial:0.00}) · " +
                $"wind {(_windOk ? "on" : "off")} ground {(_groundOk ? "on" : "off")} · emitters {Particles.Alive} · {Sound.State()}";
        }

        // A float global shader parameter, declared for every shader.
        internal static void AddGlobal(string name, float value)
        {
            RenderingServer.GlobalShaderParameterAdd(name, RenderingServer.GlobalShaderParameterType.Float, value);
        }

        internal static Color ToColor(Rgb c)
        {
            return new Color((float)c.R, (float)c.G, (float)c.B, 1f);
        }

        // The light of the sun and moon that are up, with a floor for night, for the fog and the
        // ground overlay.
        internal static void GroundLight(DirectionalLight3D sun, DirectionalLight3D moon)
        {
            float energy = (sun != null && sun.Visible ? sun.LightEnergy : 0f)
                + (moon != null && moon.Visible ? moon.LightEnergy : 0f);
            // The light is 0.14 at night and full at 3.5 combined energy. Example: energy 1.75
            // gives 0.14 + 0.86 × 0.5 = 0.57.
            float day = 0.14f + 0.86f * Mathf.Clamp(energy / 3.5f, 0f, 1f);
            Daylight = day;
            if (_groundOk)
                RenderingServer.GlobalShaderParameterSet(Ground.Lit, (float)(day * Now.Light));
        }

        static class Wind
        {
            public const string Global = "renrimex_wind";   // scalar uniform, 0..1

            // Scales the foliage sway by a global: the sway lines multiply COLOR.r by
            // sway_strength_x and _z, and those get multiplied by the wind. Where the grass
            // material's shader holds no sway lines, its includes are tried.
            public static bool Install()
            {
                // The stored result, success or failure, is returned on every later call in the
                // process, so a failed install is never tried again.
                object once = AppDomain.CurrentDomain.GetData(WindKey);
                if (once is bool) return (bool)once;
                bool ok = false;
                try
                {
                    // The global is registered before any shader that declares "global uniform
                    // float renrimex_wind" is rewritten.
                    AddGlobal(Global, 1f);

                    var grass = ResourceLoader.Load(
                        "res://Textures/Plants/GrassMat.tres") as ShaderMaterial;
                    var shader = grass?.Shader;
                    if (shader == null) { WeatherMod.Log("wind: no sway shader found; wind stays off"); }
                    else if (Rewrite(shader)) { ok = true; WeatherMod.Log("wind: sway shader rewritten"); }
                    else
                    {
                        // The shader is an include wrapper: rewrite its includes.
                        foreach (string line in shader.Code.Split('\n').Where(l => l.Contains("#include")))
                        {
                            // The path is the first quoted text on the include line.
                            var part = line.Split('"'); if (part.Length < 2) continue;
                            if (ResourceLoader.Load(part[1]) is ShaderInclude inc && Rewrite(inc))
                            {
                                // The wrapper's code is set again, with only a comment appended,
                                // so it is rebuilt with the rewritten include.
                                shader.Code += "\n// renrimex wind\n";
                                ok = true;
                                WeatherMod.Log($"wind: sway include rewritten ({inc.ResourcePath})");
                            }
                        }
                        if (!ok) WeatherMod.Log("wind: the sway lines were not found (a game update?); wind stays off");
                    }
                }
                catch (Exception e) { WeatherMod.Log($"wind: install failed, wind stays off: {e.Message}"); }
                AppDomain.CurrentDomain.SetData(WindKey, ok);
                return ok;
            }

            static bool Rewrite(Godot.Resource r)
            {
                string code = (r as Shader)?.Code ?? (r as ShaderInclude)?.Code;
                // A shader that already holds renrimex_wind counts as done and is not rewritten a
                // second time.
                if (code == null || !code.Contains("sway_strength_x") || code.Contains(Global)) return false;
                string next = code
                    .Replace("(COLOR.r * sway_strength_x)", "(COLOR.r * sway_strength_x * renrimex_wind)")
                    .Replace("(COLOR.r * sway_strength_z)", "(COLOR.r * sway_strength_z * renrimex_wind)")
                    .Replace("global uniform float game_time;", "global uniform float game_time;\nglobal uniform float renrimex_wind;");
                // Both checks are needed. Without the game_time line the multipliers would name an
                // undeclared uniform, and the shader would fail to compile.
                if (next == code || !next.Contains("global uniform float renrimex_wind;")) return false;
                if (r is Shader sh) sh.Code = next; else ((ShaderInclude)r).Code = next;
                return true;
            }
        }

        static class Ground
        {
            const string Wet = "renrimex_wetness", Snow = "renrimex_snow", Ash = "renrimex_ash";
            internal const string Lit = "renrimex_groundlight";

            // The overlay shader, a second pass on the shared terrain material: dark for wet, cool
            // near white for snow, warm grey for ash, the covers by noise bands, on upward-facing
            // surfaces only.
            const string Code = @"shader_type spatial;
render_mode blend_mix, depth_draw_never, cull_back, unshaded;
global uniform float renrimex_groundlight;
global uniform float renrimex_wetness;
global uniform float renrimex_snow;
global uniform float renrimex_ash;
varying vec3 wpos;
varying float upness;
float hash(vec2 p) { return fract(sin(dot(p, vec2(127.1, 311.7))) * 43758.5453); }
float vnoise(vec2 p) {
    vec2 i = floor(p); vec2 f = fract(p); f = f * f * (3.0 - 2.0 * f);
    return mix(mix(hash(i), hash(i + vec2(1.0, 0.0)), f.x), mix(hash(i + vec2(0.0, 1.0)), hash(i + vec2(1.0, 1.0)), f.x), f.y);
}
void vertex() {
    VERTEX += NORMAL * 0.01;
    wpos = (MODEL_MATRIX * vec4(VERTEX, 1.0)).xyz;
    upness = normalize((MODEL_MATRIX * vec4(NORMAL, 0.0)).xyz).y;
}
void fragment() {
    float n = vnoise(wpos.xz * 0.45) * 0.65 + vnoise(wpos.xz * 1.7) * 0.35;
    float up = smoothstep(0.5, 0.85, upness);
    float snow = clamp(renrimex_snow * 1.4 - (1.0 - n) * 0.55, 0.0, 1.0) * up;
    float ash = clamp(renrimex_ash * 1.4 - n * 0.55, 0.0, 1.0) * up;
    float wet = clamp(renrimex_wetness, 0.0, 1.0);
    vec3 col = vec3(0.02, 0.02, 0.025);
    float a = wet * 0.32;
    col = mix(col, vec3(0.40, 0.39, 0.38), ash); a = mix(a, 0.85, ash);
    col = mix(col, vec3(0.92, 0.94, 0.97), snow); a = mix(a, 0.95, snow);
    if (a < 0.004) { discard; }
    ALBEDO = col * renrimex_groundlight;
    ALPHA = a;
}
";

            public static bool Install()
            {
                object once = AppDomain.CurrentDomain.GetData(GroundKey);
                if (once is bool) return (bool)once;
                bool ok = false;
                try
                {
                    AddGlobal(Lit, 1f); AddGlobal(Wet, 0f); AddGlobal(Snow, 0f); AddGlobal(Ash, 0f);
                    var mat = ResourceLoader.Load("res://Textures/Terrain/TerrainMaterial.tres") as Material;
                    if (mat == null) WeatherMod.Log("ground: no terrain material; overlay stays off");
                    else if (mat.NextPass != null)
                        WeatherMod.Log($"ground: the terrain's next pass is taken ({mat.NextPass.GetType().Name}); overlay stays off");
                    else
                    {
                        // The overlay is only set where no next pass exists, so it never replaces
                        // another pass. Render priority 1 draws it after the terrain's own pass.
                        mat.NextPass = new ShaderMaterial { Shader = new Shader { Code = Code }, RenderPriority = 1 };
                        ok = true;
                        WeatherMod.Log("ground: overlay installed on the shared terrain material");
                    }
                }
                catch (Exception e) { WeatherMod.Log($"ground: install failed, overlay stays off: {e.Message}"); }
                AppDomain.CurrentDomain.SetData(GroundKey, ok);
                return ok;
            }

            public static void Set(Look l)
            {
                // The overlay clamps wetness to 0..1 and scales snow and ash by 1.4 before the
                // noise band. Example: cover 0.5 and noise 0.5 give snow 0.7 − 0.275 = 0.425. Snow
                // favours high noise and ash low noise, so the two lie in opposite patches. A
                // pixel under 0.004 alpha is discarded.
                RenderingServer.GlobalShaderParameterSet(Wet, (float)l.GroundWet);
                RenderingServer.GlobalShaderParameterSet(Snow, (float)l.GroundSnow);
                RenderingServer.GlobalShaderParameterSet(Ash, (float)l.GroundAsh);
            }
        }

        // Covers on the game's own foliage. Each plant material's shader is rewritten once (twins
        // sharing a shader count once): after its first ALBEDO assignment in the fragment, snow
        // and ash are blended over ALBEDO, so the game's own wind and light math all stand.
        static class Foliage
        {
            /// <summary>
            /// Decls declares this name, so every rewritten shader carries it. A plant shader that
            /// already uses the name is also left alone.
            /// </summary>
            const string Marker = "renrimex_snow";   // on each rewritten shader: an already-patched guard
            static readonly string[] Materials =
                { "GrassMat", "BroadleafShrubMat", "AridShrubLeafMat", "FernLeafMat",
                  "BerryBushMat", "PricklyPearMat", "PotatoMat", "CottonMat", "CactusMat" };

            const string Decls = @"
global uniform float renrimex_snow;
global uniform float renrimex_ash;
float renrimex_hash(vec2 p) { return fract(sin(dot(p, vec2(127.1, 311.7))) * 43758.5453); }
float renrimex_vnoise(vec2 p) {
    vec2 i = floor(p); vec2 f = fract(p); f = f * f * (3.0 - 2.0 * f);
    return mix(mix(renrimex_hash(i), renrimex_hash(i + vec2(1.0, 0.0)), f.x), mix(renrimex_hash(i + vec2(0.0, 1.0)), renrimex_hash(i + vec2(1.0, 1.0)), f.x), f.y);
}
";
            // Injected after the first ALBEDO assignment in the fragment, with the same world noise
            // and bands as the ground, so the coats lie in the same patches.
            const string Blend = @"
	// renrimex weather: snow and ash on the plants, in the ground's patches
	{
		vec3 renrimex_wp = (INV_VIEW_MATRIX * vec4(VERTEX, 1.0)).xyz;
		float renrimex_n = renrimex_vnoise(renrimex_wp.xz * 0.45) * 0.65 + renrimex_vnoise(renrimex_wp.xz * 1.7) * 0.35;
		float renrimex_a = clamp(renrimex_ash * 1.4 - renrimex_n * 0.55, 0.0, 1.0);
		float renrimex_s = clamp(renrimex_snow * 1.4 - (1.0 - renrimex_n) * 0.55, 0.0, 1.0);
		ALBEDO = mix(ALBEDO, vec3(0.40, 0.39, 0.38), renrimex_a * 0.85);
		ALBEDO = mix(ALBEDO, vec3(0.92, 0.94, 0.97), renrimex_s * 0.9);
	}";

            public static bool Install()
            {
                object once = AppDomain.CurrentDomain.GetData(FoliageKey);
                if (once is bool) return (bool)once;
                int done = 0, skipped = 0;
                var seen = new HashSet<Shader>();
                try
                {
                    foreach (string id in Materials)
                    {
                        var mat = ResourceLoader.Load($"res://Textures/Plants/{id}.tres") as ShaderMaterial;
                        // A null shader is skipped. A shader already in seen was handled through
                        // an earlier material.
                        if (mat?.Shader == null || !seen.Add(mat.Shader)) continue;   // twins share one
                        if (Rewrite(mat.Shader)) done++; else skipped++;
                    }
                }
                catch (Exception e) { WeatherMod.Log($"foliage: install failed, plants stay as they are: {e.Message}"); }
                bool ok = done > 0;
                WeatherMod.Log(!ok
                    ? "foliage: no plant shader recognised (a game update?); snow and ash stay on the ground only"
                    : $"foliage: snow and ash on the plants ({done} shader(s){(skipped > 0 ? $", {skipped} not recognised" : "")})");
                AppDomain.CurrentDomain.SetData(FoliageKey, ok);
                return ok;
            }

            static bool Rewrite(Shader sh)
            {
                string code = sh.Code;
                if (code == null || code.Contains(Marker)) return false;
                // The match is exact text. A fragment written with other spacing is not recognised
                // and counts as skipped.
                int body = code.IndexOf("void fragment()", StringComparison.Ordinal);
                if (body < 0) return false;
                // Only the first ALBEDO assignment after the fragment start is used; the blend
                // goes after its semicolon.
                int mark = code.IndexOf("ALBEDO =", body, StringComparison.Ordinal);
                int end = mark < 0 ? -1 : code.IndexOf(';', mark);
                if (end < 0) return false;
                // Decls go in just before the fragment function, at global scope and ahead of
                // their first use.
                sh.Code = code.Substring(0, body) + Decls + code.Substring(body, end + 1 - body) + Blend
                    + code.Substring(end + 1);
                return true;
            }
        }

        internal static class Fog
        {
            internal static Godot.Environment Env;   // the camera's environment, set from outside

            public static void Apply(Look l)
            {
                Godot.Environment env = Env;
                if (env == null || !GodotObject.IsInstanceValid(env)) return;
                // Below 0.0004 density, fog is switched off rather than set that thin.
                bool on = l.Fog > 0.0004;
                // Fog is written only when its state changes.
                if (env.FogEnabled != on) env.FogEnabled = on;
                if (!on) return;
                env.FogDensity = (float)l.Fog;
                env.FogLightColor = ToColor(l.FogColor);
                env.FogLightEnergy = (float)(Daylight * l.Light);
            }
        }

        // GPU particles riding the camera target, one emitter per weather kind, each at the
        // look's fraction through AmountRatio.
        static class Particles
        {
            enum Kind { Rain, Snow, Ash, Dust }
            static readonly System.Collections.Generic.Dictionary<Kind, GpuParticles3D> Emitters =
                new System.Collections.Generic.Dictionary<Kind, GpuParticles3D>();

            public static int Alive => Emitters.Values.Count(e => e != null && GodotObject.IsInstanceValid(e) && e.IsInsideTree());
            static int _builtFor = -1;
            static Texture2D _disc;

            public static void Frame(Look l, bool on)
            {
                CameraTarget target = CameraManager.Target;
                if (target == null || !GodotObject.IsInstanceValid(target)) return;

                // The counts are fixed when an emitter is built, so a change of particle quality
                // frees all emitters and they are built again.
                if (_builtFor != Tunables.Particles) { Clear(); _builtFor = Tunables.Particles; }
                // Switched off, the emitters stop but stay in the tree for the next use.
                if (!on) { foreach (var e in Emitters.Values) Off(e); return; }

                Run(Kind.Rain, l.Rain, target, l);
                Run(Kind.Snow, l.Snow, target, l);
                Run(Kind.Ash, l.AshFlakes, target, l);
                Run(Kind.Dust, l.Dust, target, l);
            }

            static void Off(GpuParticles3D e) { if (e != null && GodotObject.IsInstanceValid(e) && e.Emitting) e.Emitting = false; }

            static void Run(Kind k, double ratio, Node3D target, Look l)
            {
                Emitters.TryGetValue(k, out GpuParticles3D e);
                if (ratio < 0.01) { Off(e); return; }
                // An emitter is rebuilt when it was freed or no longer hangs under the current
                // camera target.
                if (e == null || !GodotObject.IsInstanceValid(e) || e.GetParent() != target)
                {
                    e = Build(k);
                    target.AddChild(e);
                    Emitters[k] = e;
                }
                e.AmountRatio = (float)Math.Min(1, ratio);
                e.SpeedScale = Math.Max(0, VFXSpawnManager.VfxTimeScale);   // the game's VFX time scale
                if (!e.Emitting) e.Emitting = true;
                if (e.ProcessMaterial is ParticleProcessMaterial mat)
                {
                    // Wind 0.6 gives no lean and 3.5 gives a lean of 1. At a lean of 1, rain heads
                    // +0.65 on x and snow and ash +1.35.
                    float lean = (float)((l.Wind - 0.6) / 2.9);
                    mat.Direction = k == Kind.Dust
                        ? new Vector3(1, 0.05f, 0.2f)
                        : new Vector3(0.15f + lean * (k == Kind.Rain ? 0.5f : 1.2f), -1, 0.05f);
                }
            }

            // Below quality 2 a third of the counts.
            static int Amount(Kind k)
            {
                int a = k == Kind.Rain ? 4000 : k == Kind.Snow ? 2500 : k == Kind.Ash ? 2000 : 900;
                // Example: rain at quality 1 gets 4000 / 3 = 1333 particles.
                return Tunables.Particles >= 2 ? a : a / 3;
            }

            static GpuParticles3D Build(Kind k)
            {
                var mat = new ParticleProcessMaterial { EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Box };
                var mesh = new QuadMesh { Size = new Vector2(0.12f, 0.12f) };
                var body = new StandardMaterial3D
                {
                    ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                    Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                    BillboardMode = BaseMaterial3D.BillboardModeEnum.Enabled,  // face camera
                    BillboardKeepScale = true,
                };
                // These are the defaults: 2 s of life and 22 m above the target. Each kind may
                // override them.
                double lifeS = 2.0; float yOff = 22;
                switch (k)
                {
                    case Kind.Rain:
                        mat.EmissionBoxExtents = new Vector3(45, 1, 45);
                        mat.Spread = 3;
                        mat.InitialVelocityMin = 20;
                        mat.InitialVelocityMax = 26;
                        mat.Gravity = new Vector3(0, -9.8f, 0);
                        body.BillboardMode = BaseMaterial3D.BillboardModeEnum.FixedY;   // upright streaks turning about Y
                        body.AlbedoColor = new Color(0.75f, 0.82f, 0.95f, 0.45f);
                        mesh.Size = new Vector2(0.025f, 0.55f);
                        lifeS = 0.75; yOff = 14;
                        break;
                    case Kind.Snow:
                        mat.EmissionBoxExtents = new Vector3(45, 2, 45);
                        mat.Spread = 25;
                        mat.InitialVelocityMin = 1.6f; mat.InitialVelocityMax = 2.6f;
                        mat.Gravity = new Vector3(0, -0.6f, 0);          // damped fall: near-neutral flakes
                        mat.TurbulenceEnabled = true;
                        mat.TurbulenceNoiseStrength = 1.2f; mat.TurbulenceNoiseScale = 6;
                        body.AlbedoColor = new Color(0.97f, 0.98f, 1f, 0.9f);
                        body.AlbedoTexture = Disc();
                        mesh.Size = new Vector2(0.14f, 0.14f);
                        lifeS = 9;
                        break;
                    case Kind.Ash:
                        mat.EmissionBoxExtents = new Vector3(45, 2, 45);
                        mat.Spread = 35;
                        mat.InitialVelocityMin = 1; mat.InitialVelocityMax = 1.8f;
                        mat.Gravity = new Vector3(0, -0.35f, 0);         // slowest settle: ash hangs
                        mat.TurbulenceEnabled = true;
                        mat.TurbulenceNoiseStrength = 1.6f; mat.TurbulenceNoiseScale = 5;
                        mat.AngularVelocityMin = -90; mat.AngularVelocityMax = 90;
                        body.AlbedoColor = new Color(0.36f, 0.35f, 0.34f, 0.85f);
                        body.AlbedoTexture = Disc();
                        mesh.Size = new Vector2(0.11f, 0.08f);
                        lifeS = 11;
                        break;
                    case Kind.Dust:
                        mat.EmissionBoxExtents = new Vector3(45, 3, 45);
                        mat.Spread = 15;
                        mat.InitialVelocityMin = 6; mat.InitialVelocityMax = 10;   // wind carries it sideways
                        mat.Gravity = Vector3.Zero;
                        mat.ScaleMin = 0.5f; mat.ScaleMax = 1.2f;
                        body.AlbedoColor = new Color(0.78f, 0.64f, 0.45f, 0.09f);
                        body.AlbedoTexture = Disc();
                        mesh.Size = new Vector2(0.9f, 0.9f);
                        lifeS = 4; yOff = 3;     // ground-hugging: lifted just above the terrain
                        break;
                }
                mesh.Material = body;
                return new GpuParticles3D
                {
                    Name = "AshWeather" + k,
                    Amount = Amount(k),
                    Lifetime = lifeS,
                    Preprocess = lifeS,             // starts with the volume already falling
                    ProcessMaterial = mat,
                    DrawPass1 = mesh,
                    // A box around the camera for render culling.
                    VisibilityAabb = new Aabb(new Vector3(-60, -40, -60), new Vector3(120, 80, 120)),
                    Position = new Vector3(0, yOff, 0),
                    AmountRatio = 0,
                    Emitting = false,
                };
            }

            // A soft white disc (16² with a quadratic falloff), made once.
            static Texture2D Disc()
            {
                if (_disc != null && GodotObject.IsInstanceValid(_disc)) return _disc;
                var img = Image.CreateEmpty(16, 16, false, Image.Format.Rgba8);
                for (int x = 0; x < 16; x++)
                for (int y = 0; y < 16; y++)
                {
                    // Pixel centres map to −1..1, and alpha is the square of 1 − radius. The
                    // corners are 0. A centre pixel at radius 0.088 gets about 0.83.
                    float dx = (x + 0.5f) / 16 * 2 - 1, dy = (y + 0.5f) / 16 * 2 - 1;
                    float a = Mathf.Clamp(1 - Mathf.Sqrt(dx * dx + dy * dy), 0, 1);
                    img.SetPixel(x, y, new Color(1, 1, 1, a * a));
                }
                _disc = ImageTexture.CreateFromImage(img);
                return _disc;
            }

            static void Clear()
            {
                foreach (var e in Emitters.Values) if (e != null && GodotObject.IsInstanceValid(e)) e.QueueFree();
                Emitters.Clear();
            }
        }

        // The sounds, through players on the SFX bus. Looping beds cross-fade by volume; thunder
        // is a one-shot booked after its sound delay. Without the recordings, synthesised rain and
        // wind beds and a synthesised thunder clap stand in; the ash bed is always synthesised.
        static class Sound
        {
            const int Rate = 22050;
            internal static string Dir
            {
                get
                {
                    try
                    {
                        string loc = Path.GetDirectoryName(typeof(Sound).Assembly.Location);
                        if (!string.IsNullOrEmpty(loc)) return Path.GetFullPath(Path.Combine(loc, "..", "Assets", "Sounds"));
                    }
                    catch { }
                    return "";
                }
            }
            // The recordings by file name (.ogg, loaded at runtime; no import step).
            internal static AudioStream Load(string id, bool loop)
            {
                try
                {
                    string path = Path.Combine(Dir, id + ".ogg");
                    if (!File.Exists(path)) return null;
                    var s = AudioStreamOggVorbis.LoadFromFile(path);     // null on a non-ogg file
                    if (s != null) { s.Loop = loop; _loaded++; }
                    return s;
                }
                catch (Exception e) { WeatherMod.Log("sound: " + id + ": " + e.Message); return null; }
            }

            static AudioStreamPlayer _rain, _rainHeavy, _wind, _windStorm, _dust, _acid, _snow, _ash;
            static AudioStream[] _close, _far, _strike;
            static AudioStreamWav[] _thunder;
            static int _next, _loaded;
            static readonly List<(ulong at, double vol, int kind)> Pending = new List<(ulong, double, int)>();
            static readonly List<AudioStreamPlayer> OneShots = new List<AudioStreamPlayer>();

            public static void Frame(Look l, bool on, ulong ms)
            {
                if (!Ensure()) return;
                double gate = on ? Tunables.SoundVolume : 0;
                if (_rainHeavy != null)     // two rain beds, crossfaded over the heavy curve's range
                {
                    // With RainHeavy at 1, the light bed drops to 0.4 of the rain volume and the
                    // heavy bed plays at full.
                    Fade(_rain, l.RainVol * (1 - 0.6 * l.RainHeavy) * gate);
                    Fade(_rainHeavy, l.RainVol * l.RainHeavy * gate);
                }
                else Fade(_rain, l.RainVol * gate);
                if (_windStorm != null)     // storm crossfade, same shape as rain
                {
                    // With WindStorm at 1, the steady bed drops to half.
                    Fade(_wind, l.WindVol * (1 - 0.5 * l.WindStorm) * gate);
                    Fade(_windStorm, l.WindVol * l.WindStorm * gate);
                }
                else Fade(_wind, l.WindVol * gate);
                Fade(_dust, l.DustVol * gate);
                Fade(_acid, l.AcidVol * gate);
                Fade(_snow, l.SnowVol * gate);
                Fade(_ash, l.AshVol * gate);

                // The list is walked backward so RemoveAt keeps the indices ahead valid. Due
                // thunders are dropped unplayed while sound is off.
                for (int i = Pending.Count - 1; i >= 0; i--)
                    if (ms >= Pending[i].at)
                    {
                        if (on) Play(Pending[i].kind, Pending[i].vol * gate);
                        Pending.RemoveAt(i);
                    }

                // Finished one-shots are freed here, as are any no longer valid.
                for (int i = OneShots.Count - 1; i >= 0; i--)
                {
                    var p = OneShots[i];
                    if (p == null || !GodotObject.IsInstanceValid(p) || !p.Playing)
                    {
                        if (p != null && GodotObject.IsInstanceValid(p)) p.QueueFree();
                        OneShots.RemoveAt(i);
                    }
                }
            }

            // Diagnosis readback: which beds are real, which are not, and how many thunders pend.
            static AudioStreamPlayer[] Loops => new[] { _rain, _rainHeavy, _wind, _windStorm, _dust, _acid, _snow, _ash };

            public static string State()
            {
                string P(string n, AudioStreamPlayer p) => p == null || !GodotObject.IsInstanceValid(p)
                    ? $"{n} -" : $"{n} {(p.Playing ? $"{p.VolumeDb:0}dB" : "stopped")}";
                return $"players ({_loaded} recordings): " +
                    $"{P("rain", _rain)}, {P("rain heavy", _rainHeavy)}, {P("wind", _wind)}, {P("wind storm", _windStorm)}, {P("dust", _dust)}, {P("acid", _acid)}, " +
                    $"{P("snow", _snow)}, {P("ash", _ash)}, thunder pending {Pending.Count} playing {OneShots.Count}";
            }

            // Stops every weather bed and drops the pending thunder (any map exit). Returns how
            // many beds were stopped.
            public static int Silence()
            {
                // Only the beds and booked thunder are stopped. One-shots already playing run out,
                // and Frame frees them.
                int n = 0;
                foreach (var p in Loops)
                    if (p != null && GodotObject.IsInstanceValid(p) && p.Playing) { p.Stop(); n++; }
                Pending.Clear();
                return n;
            }

            // Called when a strike lands: the crack now if near, the thunder after the delay.
            public static void Bolt(double dist, double delaySec, double vol)
            {
                if (!Tunables.Sounds) return;
                ulong now = Time.GetTicksMsec();
                // Kinds: 2 is the crack (dist under 45 m), 1 the close clips (under 110 m), 0 the
                // far clips.
                if (dist < 45) Pending.Add((now, vol, 2));   // overhead crack with the flash
                Pending.Add((now + (ulong)(delaySec * 1000), vol, dist < 110 ? 1 : 0));
            }
            /// <summary>
            /// 200 m never gets the crack and always plays a far clip.
            /// </summary>
            public static void Thunder(double delaySec, double vol) { Bolt(200, delaySec, vol); }

            static void Play(int kind, double vol)
            {
                Node3D root = AscentGame.MainNode;
                if (root == null || vol <= 0.001) return;
                AudioStream[] pool = kind == 2 ? _strike : kind == 1 ? _close : _far;
                AudioStream stream;
                // One counter steps through all pools, so the clip variations rotate.
                if (pool != null && pool.Length > 0) stream = pool[_next++ % pool.Length];
                else
                {
                    // No clips loaded: a synthesised clap (three variations).
                    if (kind == 2) return;   // the crack has no synthesised stand-in
                    // Built on first need with fixed seeds, so the three claps are the same every
                    // run.
                    _thunder ??= new[] { MakeThunder(11), MakeThunder(23), MakeThunder(37) };
                    stream = _thunder[_next++ % _thunder.Length];
                }
                var p = new AudioStreamPlayer
                {
                    Stream = stream, Bus = "SFX",
                    VolumeDb = Mathf.LinearToDb((float)Math.Min(1, vol)),
                };
                root.AddChild(p);
                p.Play();
                OneShots.Add(p);
            }

            // Volume is linear 0..1; below 0.4% the bed stops entirely.
            static void Fade(AudioStreamPlayer p, double v)
            {
                if (p == null || !GodotObject.IsInstanceValid(p)) return;
                // Example: a volume of 0.5 plays at about −6 dB; anything under 0.004 stops the
                // bed.
                if (v < 0.004) { if (p.Playing) p.Stop(); return; }
                p.VolumeDb = Mathf.LinearToDb((float)Math.Min(1, v));
                if (!p.Playing) p.Play();
            }

            delegate float Gen(Random r, double[] st, double t, double len);

            static AudioStream[] Set(params string[] ids) =>
                ids.Select(id => Load(id, false)).Where(s => s != null).ToArray();

            // A bed only where its recording is there.
            static AudioStreamPlayer Opt(string name, string id)
                => Load(id, true) is AudioStream s ? Loop(name, s) : null;
            static AudioStreamPlayer Loop(string name, AudioStream s)
                => new AudioStreamPlayer { Name = name, Stream = s, Bus = "SFX", VolumeDb = -80 };
            static bool Ensure()
            {
                // Everything is built again only when the rain player is gone, for instance after
                // its root was freed. Every bed is replaced then, and the recordings count
                // restarts.
                if (_rain != null && GodotObject.IsInstanceValid(_rain)) return true;
                Node3D root = AscentGame.MainNode;
                if (root == null) return false;
                _loaded = 0;
                _rain = Loop("AshWeatherRain", Load("rain_light", true) ?? Bake(8, 101, RainSample));
                _wind = Loop("AshWeatherWind", Load("wind_steady", true) ?? Bake(8, 202, WindSample));
                _ash = Loop("AshWeatherAsh", Bake(6, 303, AshSample));
                _rainHeavy = Opt("AshWeatherRainHeavy", "rain_heavy");
                _windStorm = Opt("AshWeatherWindStorm", "wind_storm");
                _dust = Opt("AshWeatherDust", "dust_storm");
                _acid = Opt("AshWeatherAcid", "acid_rain");
                _snow = Opt("AshWeatherSnow", "snow_wind");
                _close = Set("thunder_close_1", "thunder_close_2", "thunder_close_3");
                _far = Set("thunder_far_1", "thunder_far_2", "thunder_far_3");
                _strike = Set("lightning_1", "lightning_2", "lightning_3");
                foreach (var p in Loops) if (p != null) root.AddChild(p);
                WeatherMod.Log($"sound: {_loaded} recordings loaded from {Dir}");
                return true;
            }

            static AudioStreamWav Bake(double seconds, int seed, Gen g)
            {
                // The seam overlap is a fifth of a second: 22050 / 5 = 4410 samples.
                int n = (int)(seconds * Rate), xf = Rate / 5;
                var rnd = new Random(seed);
                var st = new double[8];
                var s = new float[n + xf];   // plus the seam overlap
                for (int i = 0; i < s.Length; i++) s[i] = g(rnd, st, i / (double)Rate, seconds);
                var data = new byte[n * 2];
                for (int i = 0; i < n; i++)
                {
                    // Seam: the first fifth of a second fades in over the matching tail, so the loop point is soft.
                    float v = i < xf ? s[i] * (i / (float)xf) + s[n + i] * (1 - i / (float)xf) : s[i];
                    // The value is clamped to 16 bits and stored low byte first, as the 16-bit wav
                    // data expects.
                    short q = (short)Math.Max(-32768, Math.Min(32767, v * 32767));
                    data[i * 2] = (byte)(q & 0xff);
                    data[i * 2 + 1] = (byte)((q >> 8) & 0xff);
                }
                return new AudioStreamWav
                {
                    Format = AudioStreamWav.FormatEnum.Format16Bits, MixRate = Rate, Stereo = false,
                    Data = data,
                    LoopMode = AudioStreamWav.LoopModeEnum.Forward, LoopBegin = 0, LoopEnd = n,
                };
            }

            // Mono samples from the state array: random impulse, one-pole lowpass, slow swell.
            static float White(Random r) => (float)(r.NextDouble() * 2 - 1);
            static float RainSample(Random r, double[] st, double t, double len)
            {
                // Hiss (high-passed white) + low patter (lp) + sparse deeper drops (a second lp).
                float x = White(r);
                // Subtracting part of the previous sample lifts the highs for the hiss.
                double hp = x - st[0] * 0.55; st[0] = x;
                st[1] = st[1] * 0.6 + hp * 0.4;
                // At 0.0012 per sample, about 26 drops a second start at 22050 Hz.
                double drop = r.NextDouble() < 0.0012 ? White(r) * 0.6 : 0;
                st[2] = st[2] * 0.93 + drop;
                return (float)(st[1] * 0.32 + st[2] * 0.25);
            }
            static float WindSample(Random r, double[] st, double t, double len)
            {
                st[0] = (st[0] + White(r) * 0.02) * 0.997;   // slow lp
                // The swell stays between 0.3 and 1.0. Both sines complete whole cycles over len,
                // so the level at the loop end matches the start.
                double swell = 0.65 + 0.35 * Math.Sin(4 * Math.PI * t / len) * Math.Sin(2 * Math.PI * t / len + 0.7);
                return (float)(st[0] * 0.8 * swell);
            }
            static float AshSample(Random r, double[] st, double t, double len)
            {
                float x = White(r); st[0] = st[0] * 0.75 + x * 0.25;   // heavier lp: soft hush
                return (float)(st[0] * 0.18);
            }

            // A clap: a sharp crack at the top plus two decaying rumbles.
            static AudioStreamWav MakeThunder(int seed)
            {
                int n = Rate * 4;
                var rnd = new Random(seed);
                var data = new byte[n * 2];
                double lp1 = 0, lp2 = 0;
                double f1 = 0.8 + rnd.NextDouble() * 0.6, f2 = 1.9 + rnd.NextDouble();
                for (int i = 0; i < n; i++)
                {
                    double t = i / (double)Rate;
                    lp1 = (lp1 + White(rnd) * 0.05) * 0.995;
                    lp2 = lp2 * 0.85 + White(rnd) * 0.15;
                    // The crack is noise that fades linearly to nothing over the first 80 ms.
                    double crack = t < 0.08 ? White(rnd) * (1 - t / 0.08) * 0.9 : 0;
                    // The rumble rises over 50 ms and then decays as e^(−0.9 t). By the end of the
                    // 4 s it is about 0.027.
                    double env = Math.Min(1, t / 0.05) * Math.Exp(-t * 0.9) * (0.75 + 0.25 * Math.Sin(t * f1 * 6.28) * Math.Sin(t * f2 * 6.28));
                    double v = crack + (lp1 * 4.5 + lp2 * 0.6) * env;
                    short q = (short)Math.Max(-32768, Math.Min(32767, v * 32767));
                    data[i * 2] = (byte)(q & 0xff);
                    data[i * 2 + 1] = (byte)((q >> 8) & 0xff);
                }
                return new AudioStreamWav
                {
                    Format = AudioStreamWav.FormatEnum.Format16Bits, MixRate = Rate, Stereo = false, Data = data,
                };
            }
        }

        // Script lightning: a jagged emissive streak from the sky down to the strike point,
        // freed after HoldMs.
        static class Bolts
        {
            static readonly List<(Node3D node, ulong kill)> Live = new List<(Node3D, ulong)>();
            /// <summary>
            /// A fixed seed, so the bolt shapes repeat in the same order every run.
            /// </summary>
            static readonly Random Jitter = new Random(7);

            // How long a drawn bolt stays up; HoldBolts sets it.
            internal static int HoldMs = 160;

            public static void Add(Vector3 spot)
            {
                Node3D root = AscentGame.MainNode;
                if (root == null) return;
                var holder = new Node3D { Name = "AshWeatherBolt" };
                root.AddChild(holder);

                var mat = new StandardMaterial3D
                {
                    ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                    AlbedoColor = new Color(0.88f, 0.92f, 1),
                    EmissionEnabled = true, Emission = new Color(0.8f, 0.86f, 1), EmissionEnergyMultiplier = 6,
                };
                var pts = new System.Collections.Generic.List<Vector3>();
                // Nine points from 60 m above the spot down to it. The last point has no jitter,
                // so the bolt ends exactly on the spot.
                for (int i = 0; i <= 8; i++)
                {
                    float y = 60f * (1 - i / 8f);
                    // Each point is jittered up to ±1.6 m on x and z.
                    float jx = i == 8 ? 0 : (float)(Jitter.NextDouble() * 2 - 1) * 1.6f;
                    float jz = i == 8 ? 0 : (float)(Jitter.NextDouble() * 2 - 1) * 1.6f;
                    pts.Add(spot + new Vector3(jx, y, jz));
                }
                // A box segment between each consecutive pair of points.
                for (int i = 0; i < pts.Count - 1; i++)
                {
                    var a = pts[i]; var b = pts[i + 1];
                    float len = a.DistanceTo(b);
                    // Each box's length lies along its local z, which LookAt turns toward the next
                    // point.
                    MeshInstance3D m = new MeshInstance3D { Mesh = new BoxMesh { Size = new Vector3(0.09f, 0.09f, len), Material = mat }, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
                    holder.AddChild(m);
                    // The position is set after AddChild, because a global position needs the node
                    // in the tree.
                    m.GlobalPosition = (a + b) / 2;
                    var dir = (b - a).Normalized();
                    // A nearly vertical segment would be parallel to Up, which LookAt cannot use,
                    // so Right is taken as the up vector then.
                    m.LookAt(b, Mathf.Abs(dir.Dot(Vector3.Up)) > 0.99f ? Vector3.Right : Vector3.Up);
                }
                Live.Add((holder, Time.GetTicksMsec() + (ulong)HoldMs));
            }

            public static void Frame(ulong ms)
            {
                for (int i = Live.Count - 1; i >= 0; i--)
                    if (ms >= Live[i].kill) { if (GodotObject.IsInstanceValid(Live[i].node)) Live[i].node.QueueFree(); Live.RemoveAt(i); }
            }
        }
    }
}
