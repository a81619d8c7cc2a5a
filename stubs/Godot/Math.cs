// Stand-in for the Godot engine API (value types and math), written from the client's calls; not Godot's code.
#nullable disable
using System.Globalization;

namespace Godot;

public struct Vector2
{
    public float X;
    public float Y;

    public Vector2(float x, float y) { X = x; Y = y; }

    public static Vector2 Zero => new(0, 0);
    public static Vector2 One => new(1, 1);

    public static Vector2 FromAngle(float angle) => new(MathF.Cos(angle), MathF.Sin(angle));
    public readonly float Length() => MathF.Sqrt(X * X + Y * Y);
    public readonly float LengthSquared() => X * X + Y * Y;
    public readonly float DistanceTo(Vector2 to) => (to - this).Length();
    public readonly float DistanceSquaredTo(Vector2 to) => (to - this).LengthSquared();
    public readonly float Angle() => MathF.Atan2(Y, X);
    public readonly Vector2 LimitLength(float length = 1) { var l = Length(); return l > length ? this * (length / l) : this; }
    public readonly Vector2 Normalized() { var l = Length(); return l == 0 ? this : this / l; }
    public readonly Vector2 Snapped(Vector2 step) => new(Mathf.Snapped(X, step.X), Mathf.Snapped(Y, step.Y));
    public readonly Vector2 Lerp(Vector2 to, float weight) => this + (to - this) * weight;
    public readonly Vector2 Round() => new(MathF.Round(X, MidpointRounding.AwayFromZero), MathF.Round(Y, MidpointRounding.AwayFromZero));

    public static Vector2 operator +(Vector2 left, Vector2 right) => new(left.X + right.X, left.Y + right.Y);
    public static Vector2 operator -(Vector2 left, Vector2 right) => new(left.X - right.X, left.Y - right.Y);
    public static Vector2 operator *(Vector2 vec, float scale) => new(vec.X * scale, vec.Y * scale);
    public static Vector2 operator /(Vector2 vec, float divisor) => new(vec.X / divisor, vec.Y / divisor);
    public static Vector2 operator /(Vector2 vec, Vector2 divisorv) => new(vec.X / divisorv.X, vec.Y / divisorv.Y);

    public override readonly string ToString() => string.Create(CultureInfo.InvariantCulture, $"({X}, {Y})");
}

public struct Vector2I
{
    public int X;
    public int Y;

    public Vector2I(int x, int y) { X = x; Y = y; }

    public static bool operator ==(Vector2I left, Vector2I right) => left.X == right.X && left.Y == right.Y;
    public static bool operator !=(Vector2I left, Vector2I right) => !(left == right);
    public override readonly bool Equals(object obj) => obj is Vector2I v && v == this;
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);
}

public struct Vector3
{
    public float X;
    public float Y;
    public float Z;

    public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
}

public struct Color
{
    public float R;
    public float G;
    public float B;
    public float A;

    public Color(float r, float g, float b, float a = 1) { R = r; G = g; B = b; A = a; }
    public Color(Color c, float a = 1) { R = c.R; G = c.G; B = c.B; A = a; }

    public readonly Color Darkened(float amount) => new(R * (1 - amount), G * (1 - amount), B * (1 - amount), A);
    public readonly Color Lightened(float amount) => new(R + (1 - R) * amount, G + (1 - G) * amount, B + (1 - B) * amount, A);
    public readonly Color Lerp(Color to, float weight) =>
        new(R + (to.R - R) * weight, G + (to.G - G) * weight, B + (to.B - B) * weight, A + (to.A - A) * weight);

    /// <summary>"#rgb", "#rgba", "#rrggbb" or "#rrggbbaa", the '#' optional.</summary>
    public static Color FromHtml(ReadOnlySpan<char> rgba)
    {
        var s = rgba.TrimStart('#').ToString();
        // A length other than 3, 4, 6 or 8 is read here only as far as whole pairs go, and missing
        // channels become 1. For example, "#12345" gives red 0x12/255, green 0x34/255, and blue
        // and alpha 1. Godot throws ArgumentOutOfRangeException for such a length.
        if (s.Length is 3 or 4) s = string.Concat(s.Select(c => $"{c}{c}"));
        float Part(int i) => i + 2 <= s.Length ? int.Parse(s.AsSpan(i, 2), NumberStyles.HexNumber) / 255f : 1f;
        return new Color(Part(0), Part(2), Part(4), Part(6));
    }

    public static Color operator *(Color color, float scale) =>
        new(color.R * scale, color.G * scale, color.B * scale, color.A * scale);
}

public static class Colors
{
    public static Color White => new(1, 1, 1);
    public static Color Black => new(0, 0, 0);
}

public struct Rect2
{
    public Vector2 Position;
    public Vector2 Size;

    public Rect2(Vector2 position, Vector2 size) { Position = position; Size = size; }
    public Rect2(float x, float y, float width, float height) : this(new Vector2(x, y), new Vector2(width, height)) { }

    public readonly Vector2 End => Position + Size;

    public readonly Rect2 Grow(float by) => new(Position.X - by, Position.Y - by, Size.X + 2 * by, Size.Y + 2 * by);
    public readonly Vector2 GetCenter() => Position + Size / 2f;
    public readonly bool HasPoint(Vector2 point) =>
        point.X >= Position.X && point.Y >= Position.Y && point.X < End.X && point.Y < End.Y;
    public readonly bool Intersects(Rect2 b, bool includeBorders = false) => includeBorders
        ? Position.X <= b.End.X && b.Position.X <= End.X && Position.Y <= b.End.Y && b.Position.Y <= End.Y
        : Position.X < b.End.X && b.Position.X < End.X && Position.Y < b.End.Y && b.Position.Y < End.Y;
}

/// <summary>Columns X and Y are the basis, Origin the translation.</summary>
public struct Transform2D
{
    internal Vector2 X;
    internal Vector2 Y;
    internal Vector2 Origin;

    internal Transform2D(Vector2 x, Vector2 y, Vector2 origin) { X = x; Y = y; Origin = origin; }
    public Transform2D(float rotation, Vector2 scale, float skew, Vector2 origin)
        : this(new Vector2(MathF.Cos(rotation), MathF.Sin(rotation)) * scale.X,
            new Vector2(-MathF.Sin(rotation + skew), MathF.Cos(rotation + skew)) * scale.Y, origin) { }

    public static Transform2D Identity => new(new Vector2(1, 0), new Vector2(0, 1), Vector2.Zero);

    public readonly Transform2D AffineInverse()
    {
        // A determinant of 0 makes these divisions give infinite or NaN entries here, whereas
        // Godot's C# AffineInverse throws InvalidOperationException.
        var det = X.X * Y.Y - X.Y * Y.X;
        var x = new Vector2(Y.Y, -X.Y) / det;
        var y = new Vector2(-Y.X, X.X) / det;
        var inv = new Transform2D(x, y, Vector2.Zero);
        inv.Origin = Vector2.Zero - inv * Origin;
        return inv;
    }

    public static Vector2 operator *(Transform2D transform, Vector2 vector) =>
        transform.X * vector.X + transform.Y * vector.Y + transform.Origin;

    /// <summary>The box around the four transformed corners.</summary>
    public static Rect2 operator *(Transform2D transform, Rect2 rect)
    {
        Vector2[] c = [transform * rect.Position, transform * new Vector2(rect.End.X, rect.Position.Y),
            transform * new Vector2(rect.Position.X, rect.End.Y), transform * rect.End];
        var min = new Vector2(c.Min(p => p.X), c.Min(p => p.Y));
        var max = new Vector2(c.Max(p => p.X), c.Max(p => p.Y));
        return new Rect2(min, max - min);
    }
}

public static class Mathf
{
    public const float Pi = MathF.PI;
    public const float Tau = MathF.Tau;

    public static float Sin(float s) => MathF.Sin(s);
    public static float Cos(float s) => MathF.Cos(s);
    public static float Abs(float s) => MathF.Abs(s);
    public static float Floor(float s) => MathF.Floor(s);
    public static float Ceil(float s) => MathF.Ceiling(s);
    public static int FloorToInt(float s) => (int)MathF.Floor(s);
    public static int CeilToInt(float s) => (int)MathF.Ceiling(s);
    public static int RoundToInt(float s) => (int)MathF.Round(s, MidpointRounding.AwayFromZero);
    public static float Min(float a, float b) => MathF.Min(a, b);
    public static int Min(int a, int b) => Math.Min(a, b);
    public static float Max(float a, float b) => MathF.Max(a, b);
    public static int Max(int a, int b) => Math.Max(a, b);
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    public static float Lerp(float from, float to, float weight) => from + (to - from) * weight;
    public static float PosMod(float a, float b) { var c = a % b; return c < 0 && b > 0 || c > 0 && b < 0 ? c + b : c; }
    public static float Snapped(float s, float step) => step != 0 ? MathF.Floor(s / step + 0.5f) * step : s;
    public static bool IsEqualApprox(float a, float b) => a == b || MathF.Abs(a - b) < MathF.Max(1e-5f, 1e-5f * MathF.Abs(a));
    public static float LinearToDb(float linear) => MathF.Log(linear) * 8.6858896380650365530225783783321f;
}
