// Stand-in for the Godot engine API (Variant, names, callables, arrays), written from the client's calls; not Godot's code.
#nullable disable
using System.Globalization;

namespace Godot;

/// <summary>A value of one of the types below; default(Variant) is Nil.</summary>
public readonly struct Variant
{
    public enum Type
    {
        Nil = 0,
        Bool = 1,
        Int = 2,
        Float = 3,
        String = 4,
        Vector2 = 5,
        Vector3 = 9,
        StringName = 21,
        Object = 24,
    }

    internal readonly object Value;
    public Type VariantType { get; }

    internal Variant(Type type, object value) { VariantType = type; Value = value; }

    public string AsString() => Value switch
    {
        null => "",
        bool b => b ? "true" : "false",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => Value.ToString() ?? "",
    };

    /// <summary>
    /// Godot widens a float straight to double, so 0.1f reads back as 0.10000000149011612. Here the
    /// round trip through invariant text gives 0.1 instead.
    /// </summary>
    public static implicit operator Variant(float from) => new(Type.Float, double.Parse(from.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture));
    public static implicit operator Variant(string from) => new(Type.String, from);
    public static implicit operator Variant(StringName from) => new(Type.StringName, from);
    public static implicit operator Variant(Vector2 from) => new(Type.Vector2, from);
    public static implicit operator Variant(Vector3 from) => new(Type.Vector3, from);
    public static implicit operator Variant(GodotObject from) => new(Type.Object, from);

    public static explicit operator string(Variant from) => from.AsString();
    public static explicit operator float(Variant from) => from.Value switch
    {
        double d => (float)d,
        long l => l,
        bool b => b ? 1 : 0,
        string s when float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) => f,
        _ => 0,
    };
}

public sealed class StringName
{
    readonly string _name;

    StringName(string name) { _name = name; }

    public static implicit operator StringName(string from) => new(from);

    public override string ToString() => _name;
    public override bool Equals(object obj) => obj is StringName n && n._name == _name;
    public override int GetHashCode() => _name.GetHashCode();
}

public sealed class NodePath
{
    readonly string _path;

    NodePath(string path) { _path = path; }

    public static implicit operator NodePath(string from) => new(from);

    public override string ToString() => _path;
}

/// <summary>Wraps a delegate; the stand-in only keeps it.</summary>
public readonly struct Callable
{
    internal readonly Delegate Delegate;

    Callable(Delegate d) { Delegate = d; }

    public static Callable From<T0, TResult>(Func<T0, TResult> func) => new(func);
    public static Callable From<T0, T1>(Action<T0, T1> action) => new(action);
    public static Callable From<T0, T1, TResult>(Func<T0, T1, TResult> func) => new(func);
}

public enum Error
{
    Ok = 0,
    Failed = 1,
    FileNotFound = 7,
    ParseError = 43,
}
