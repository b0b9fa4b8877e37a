// Stand-in for Godot's rendering classes: materials, meshes, particles, lights, the environment
// and the global shader parameters. They hold what is set; nothing is drawn.
using System;
using System.Collections.Generic;

namespace Godot;

public class Material : Resource
{
    public Material NextPass { get; set; }
    public int RenderPriority { get; set; }
}

public class Shader : Resource
{
    public string Code { get; set; }
}

public class ShaderInclude : Resource
{
    public string Code { get; set; }
}

public class ShaderMaterial : Material
{
    public Shader Shader { get; set; }
}

public class Texture2D : Resource { }

public class ImageTexture : Texture2D
{
    public Image Image { get; private set; }
    /// <summary>
    /// The texture keeps the given Image itself, so later SetPixel calls show through; Godot copies
    /// the pixels when the texture is created.
    /// </summary>
    public static ImageTexture CreateFromImage(Image image) => new() { Image = image };
}

public class Image : Resource
{
    public enum Format { Rgba8 }

    Color[,] _pixels;

    public static Image CreateEmpty(int width, int height, bool useMipmaps, Format format) =>
        new() { _pixels = new Color[width, height] };

    /// <summary>
    /// A pixel outside the image throws here; Godot reports an error and leaves the image
    /// unchanged.
    /// </summary>
    public void SetPixel(int x, int y, Color c) => _pixels[x, y] = c;
}

public class BaseMaterial3D : Material
{
    public enum ShadingModeEnum { Unshaded, PerPixel }
    public enum TransparencyEnum { Disabled, Alpha }
    public enum BillboardModeEnum { Disabled, Enabled, FixedY }
    public enum DiffuseModeEnum { Burley, Toon }
    public enum SpecularModeEnum { SchlickGgx, Disabled }
    public enum EmissionOperatorEnum { Add, Multiply }

    public ShadingModeEnum ShadingMode { get; set; } = ShadingModeEnum.PerPixel;
    public TransparencyEnum Transparency { get; set; }
    public BillboardModeEnum BillboardMode { get; set; }
    public bool BillboardKeepScale { get; set; }
    public Color AlbedoColor { get; set; } = Colors.White;
    public Texture2D AlbedoTexture { get; set; }
    public DiffuseModeEnum DiffuseMode { get; set; }
    public SpecularModeEnum SpecularMode { get; set; }
    public float Roughness { get; set; } = 1;
    public bool EmissionEnabled { get; set; }
    public Color Emission { get; set; }
    public Texture2D EmissionTexture { get; set; }
    public EmissionOperatorEnum EmissionOperator { get; set; }
    public float EmissionEnergyMultiplier { get; set; } = 1;
}

public class StandardMaterial3D : BaseMaterial3D { }

public class ParticleProcessMaterial : Material
{
    public enum EmissionShapeEnum { Point, Box }

    public EmissionShapeEnum EmissionShape { get; set; }
    public Vector3 EmissionBoxExtents { get; set; }
    public Vector3 Direction { get; set; }
    /// <summary>
    /// Direction, Gravity and Spread start at zero here; Godot starts them at (1, 0, 0), (0, -9.8,
    /// 0) and 45 degrees.
    /// </summary>
    public Vector3 Gravity { get; set; }
    public float Spread { get; set; }
    public float InitialVelocityMin { get; set; }
    public float InitialVelocityMax { get; set; }
    public float AngularVelocityMin { get; set; }
    public float AngularVelocityMax { get; set; }
    public float ScaleMin { get; set; } = 1;
    public float ScaleMax { get; set; } = 1;
    public bool TurbulenceEnabled { get; set; }
    public float TurbulenceNoiseStrength { get; set; }
    public float TurbulenceNoiseScale { get; set; }
}

public class Mesh : Resource
{
    public enum PrimitiveType { Points, Lines, Triangles }

    protected readonly List<Collections.Array> Surfaces = new();

    public int GetSurfaceCount() => Surfaces.Count;
    public Collections.Array SurfaceGetArrays(int surface) => Surfaces[surface];

    // The box around every vertex of every surface.
    public Aabb GetAabb()
    {
        bool any = false;
        Vector3 lo = default, hi = default;
        foreach (var s in Surfaces)
            foreach (var v in s[(int)ArrayMesh.ArrayType.Vertex].AsVector3Array())
            {
                lo = any ? new Vector3(Math.Min(lo.X, v.X), Math.Min(lo.Y, v.Y), Math.Min(lo.Z, v.Z)) : v;
                hi = any ? new Vector3(Math.Max(hi.X, v.X), Math.Max(hi.Y, v.Y), Math.Max(hi.Z, v.Z)) : v;
                any = true;
            }
        return new Aabb(lo, hi - lo);
    }
}

public class ArrayMesh : Mesh
{
    public enum ArrayType { Vertex, Normal, Tangent, Color, TexUV, TexUV2, Custom0, Custom1, Custom2, Custom3, Bones, Weights, Index, Max }

    /// <summary>
    /// The primitive argument is ignored here; Godot records it for the surface.
    /// </summary>
    public void AddSurfaceFromArrays(PrimitiveType primitive, Collections.Array arrays) => Surfaces.Add(arrays);
}

/// <summary>
/// No surfaces are built here, so a QuadMesh or BoxMesh reports none and gets a zero box from
/// GetAabb; Godot builds the geometry from Size.
/// </summary>
public class PrimitiveMesh : Mesh
{
    public Material Material { get; set; }
}

public class QuadMesh : PrimitiveMesh
{
    public Vector2 Size { get; set; } = new(1, 1);
}

public class BoxMesh : PrimitiveMesh
{
    public Vector3 Size { get; set; } = new(1, 1, 1);
}

public class GeometryInstance3D : Node3D
{
    public enum ShadowCastingSetting { Off, On }

    readonly Dictionary<string, object> _instance = new();

    public ShadowCastingSetting CastShadow { get; set; } = ShadowCastingSetting.On;
    public Material MaterialOverride { get; set; }
    public Material MaterialOverlay { get; set; }

    public void SetInstanceShaderParameter(StringName name, Variant value) => _instance[name] = value.Obj;
    public void SetInstanceShaderParameter(StringName name, float value) => _instance[name] = value;
}

public class MeshInstance3D : GeometryInstance3D
{
    public Mesh Mesh { get; set; }
}

public class GpuParticles3D : GeometryInstance3D
{
    public bool Emitting { get; set; }
    public int Amount { get; set; } = 8;
    public float AmountRatio { get; set; } = 1;
    public double Lifetime { get; set; } = 1;
    public double Preprocess { get; set; }
    public double SpeedScale { get; set; } = 1;
    public Material ProcessMaterial { get; set; }
    public Mesh DrawPass1 { get; set; }
    public Aabb VisibilityAabb { get; set; }
}

public class Label3D : GeometryInstance3D
{
    public string Text { get; set; } = "";
    public int FontSize { get; set; } = 32;
    public int OutlineSize { get; set; } = 12;
    public float PixelSize { get; set; } = 0.005f;
    public BaseMaterial3D.BillboardModeEnum Billboard { get; set; }
    public Color Modulate { get; set; } = Colors.White;
    public Color OutlineModulate { get; set; }
    public bool NoDepthTest { get; set; }
    public bool Shaded { get; set; }
}

public class Light3D : Node3D
{
    public float LightEnergy { get; set; } = 1;
    public Color LightColor { get; set; } = Colors.White;
    public bool ShadowEnabled { get; set; }
}

public class DirectionalLight3D : Light3D { }

public class OmniLight3D : Light3D
{
    public float OmniRange { get; set; } = 5;
}

public class Camera3D : Node3D { }

public class Environment : Resource
{
    public bool FogEnabled { get; set; }
    public float FogDensity { get; set; } = 0.01f;
    public Color FogLightColor { get; set; } = new(0.518f, 0.553f, 0.608f);
    public float FogLightEnergy { get; set; } = 1;
    public Color AmbientLightColor { get; set; } = new(0, 0, 0);
}

public class WorldEnvironment : Node
{
    public Environment Environment { get; set; }
}

public static class RenderingServer
{
    public enum GlobalShaderParameterType { Bool, Int, Float }

    static readonly Dictionary<string, object> Globals = new();

    /// <summary>
    /// The type is unused here, and adding a name twice overwrites the first value; Godot reports
    /// an error for a name already added.
    /// </summary>
    public static void GlobalShaderParameterAdd(StringName name, GlobalShaderParameterType type, Variant defaultValue) =>
        Globals[name] = defaultValue.Obj;
    public static void GlobalShaderParameterAdd(StringName name, GlobalShaderParameterType type, float defaultValue) =>
        Globals[name] = defaultValue;

    // Only a declared parameter takes a value, as in the engine.
    public static void GlobalShaderParameterSet(StringName name, float value)
    {
        if (Globals.ContainsKey(name)) Globals[name] = value;
    }

    public static object GlobalShaderParameterGet(StringName name) => Globals.TryGetValue(name, out var v) ? v : null;
}
