using Ascent.Maps;
using Ascent.Worlds;
using RenriMex.NativeKit;
using Godot;
using HarmonyLib;

namespace AshWeather;

/// <summary>
/// Sun and sky follow the weather, and flashes light up the scene — a postfix
/// on LightingCelestial.Update after it has written the fields.
///
/// Two gates keep the cost at nothing in normal play: the map must be the
/// active one, and the look must be changed (light 1, no tint, no flash
/// write nothing).
/// </summary>
[GamePatch(typeof(LightingCelestial), "Update")]
static class LightPatch
{
    static void Postfix(Map ___map, DirectionalLight3D ___sun, DirectionalLight3D ___moon, WorldEnvironment ___environment)
    {
        try
        {
            // Only the active map's lighting is changed; other maps pass through untouched.
            if (___map == null || ___map != World.Active?.ActiveMap) return;
            // Push the environment instance for fog.
            if (___environment?.Environment != null) Presentation.Fog.Env = ___environment.Environment;
            Presentation.GroundLight(___sun, ___moon);
            var l = Presentation.Now; var flash = Presentation.Flash;
            // Within 0.001 of light 1 with no tint and no flash, the fields keep what Update
            // wrote.
            if (System.Math.Abs(l.Light - 1) < 0.001 && l.TintAmount < 0.001 && flash <= 0) return;
            var tint = Presentation.ToColor(l.Tint); float e = (float)l.Light, a = (float)l.TintAmount;
            if (___sun != null)
            {
                // Example: energy 2, light 0.5 and flash 0.5 give 1 + 2 = 3.
                ___sun.LightEnergy = ___sun.LightEnergy * e + (float)(flash * 4.0); // night+flash lights up too
                ___sun.LightColor = ___sun.LightColor.Lerp(tint, a);
                // Only switched on here; hiding it again is left to Update.
                if (flash > 0 && !___sun.Visible) ___sun.Visible = true; // below the horizon at night
            }
            if (___moon != null) { ___moon.LightEnergy *= e; ___moon.LightColor = ___moon.LightColor.Lerp(tint, a); }
            var envi = ___environment?.Environment;
            if (envi != null)
            {
                // The ambient color is a copy: scale and save back.
                var amb = envi.AmbientLightColor;
                // The tint is scaled by the ambient's own brightness, so tinting shifts hue
                // without brightening.
                var scaled = amb.Lerp(tint * envi.AmbientLightColor.V, a);
                // Light 1 keeps full ambient, 0.5 gives 0.8 and 0 gives 0.6, so ambient never
                // drops below 60%.
                envi.AmbientLightColor = scaled * (0.6f + 0.4f * e); // brightness matters more than hue for ambient
            }
        }
        catch (System.Exception e) { WeatherMod.LogOnce("lightpatch", "light patch failed: " + e.Message); }
    }
}
