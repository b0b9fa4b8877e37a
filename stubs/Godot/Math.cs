// Stand-in for Godot's math types: vectors, colours, boxes and Mathf.
using System;

namespace Godot;

public struct Vector2
{
    public float X, Y;
    public Vector2(float x, float y) { X = x; Y = y; }
    public float Length() => MathF.Sqrt(X * X + Y * Y);
}

public struct Vector3 : IEquatable<Vector3>
{
    public float X, Y, Z;
    public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }

    public static readonly Vector3 Zero = new(0, 0, 0);
    public static readonly Vector3 Up = new(0, 1, 0);
    public static readonly Vector3 Right = new(1, 0, 0);

    public float LengthSquared() => X * X + Y * Y + Z * Z;
    public float Length() => MathF.Sqrt(LengthSquared());
    public float DistanceTo(Vector3 o) => (this - o).Length();
    public float DistanceSquaredTo(Vector3 o) => (this - o).LengthSquared();
    public float Dot(Vector3 o) => X * o.X + Y * o.Y + Z * o.Z;
    public Vector3 Cross(Vector3 o) => new(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
    public Vector3 Normalized() { float l = Length(); return l == 0 ? this : this / l; }

    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vector3 operator *(Vector3 a, float s) => new(a.X * s, a.Y * s, a.Z * s);
    public static Vector3 operator /(Vector3 a, float s) => new(a.X / s, a.Y / s, a.Z / s);
    public static bool operator ==(Vector3 a, Vector3 b) => a.Equals(b);
    public static bool operator !=(Vector3 a, Vector3 b) => !a.Equals(b);
    public bool Equals(Vector3 o) => X == o.X && Y == o.Y && Z == o.Z;
    public override bool Equals(object o) => o is Vector3 v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(X, Y, Z);
    /// <summary>
    /// Each part is rounded to at most three decimals here; Godot prints the full value.
    /// </summary>
    public override string ToString() => $"({X:0.###}, {Y:0.###}, {Z:0.###})";
}

public struct Vector3I : IEquatable<Vector3I>
{
    public int X, Y, Z;
    public Vector3I(int x, int y, int z) { X = x; Y = y; Z = z; }

    public int LengthSquared() => X * X + Y * Y + Z * Z;
    public int DistanceSquaredTo(Vector3I o) => (this - o).LengthSquared();

    public static Vector3I operator +(Vector3I a, Vector3I b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3I operator -(Vector3I a, Vector3I b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static bool operator ==(Vector3I a, Vector3I b) => a.Equals(b);
    public static bool operator !=(Vector3I a, Vector3I b) => !a.Equals(b);
    public bool Equals(Vector3I o) => X == o.X && Y == o.Y && Z == o.Z;
    public override bool Equals(object o) => o is Vector3I v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override string ToString() => $"({X}, {Y}, {Z})";
}

public struct Aabb
{
    public Vector3 Position, Size;
    public Aabb(Vector3 position, Vector3 size) { Position = position; Size = size; }
}

public struct Color
{
    public float R, G, B, A;
    public Color(float r, float g, float b, float a = 1f) { R = r; G = g; B = b; A = a; }

    // The brightness: the largest channel.
    public float V => Math.Max(R, Math.Max(G, B));

    public Color Lerp(Color to, float t) =>
        new(R + (to.R - R) * t, G + (to.G - G) * t, B + (to.B - B) * t, A + (to.A - A) * t);

    public static Color operator *(Color c, float s) => new(c.R * s, c.G * s, c.B * s, c.A * s);
    /// <summary>
    /// Each channel is rounded to three decimals here, unlike Godot, which prints the full value.
    /// </summary>
    public override string ToString() => $"({R:0.###}, {G:0.###}, {B:0.###}, {A:0.###})";
}

public static class Colors
{
    public static readonly Color White = new(1, 1, 1);
}

public static class Mathf
{
    public static int RoundToInt(float v) => (int)MathF.Round(v);
    public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
    public static float Sqrt(float v) => MathF.Sqrt(v);
    public static float Sin(float v) => MathF.Sin(v);
    public static float Abs(float v) => MathF.Abs(v);
    public static float Atan2(float y, float x) => MathF.Atan2(y, x);
    public static float RadToDeg(float rad) => rad * 180f / MathF.PI;
    public static float LinearToDb(float linear) => MathF.Log(linear) * 8.6858896380650365f;

    // The signed shortest turn from one angle to another, in radians.
    public static float AngleDifference(float from, float to)
    {
        float d = (to - from) % MathF.Tau;
        return (2 * d) % MathF.Tau - d;
    }
}
