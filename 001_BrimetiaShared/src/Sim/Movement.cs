using System.Numerics;

namespace Brimetia.Shared.Sim;

/// <summary>Axis-separated collision. Pure: the caller supplies the map.</summary>
public static class Movement
{
    public static Vector2 Step(Vector2 pos, Vector2 input, float speed, float radius, MapData map, float dt)
    {
        // Only inputs longer than 1 are normalized, so diagonals are no faster than straight moves
        // while partial analog inputs keep their smaller magnitude.
        if (input.LengthSquared() > 1) input = Vector2.Normalize(input);

        var frame = input * speed * dt;
        // Zero input or zero dt returns without any collision query.
        if (frame == Vector2.Zero) return pos;

        // Resolving X and Y separately lets a move blocked on one axis still slide along the
        // other, e.g. along a wall.
        pos = MoveAxis(pos, new Vector2(frame.X, 0), radius, map);
        pos = MoveAxis(pos, new Vector2(0, frame.Y), radius, map);
        return pos;
    }

    /// <summary>
    /// Moves as far as possible along <paramref name="delta"/> without ever
    /// entering a blocked tile. Binary search (six halvings) instead of
    /// "shrink by a fixed step", so the result is within 1/64 of
    /// <paramref name="delta"/> and the client/server paths agree to the bit.
    /// </summary>
    static Vector2 MoveAxis(Vector2 pos, Vector2 delta, float radius, MapData map)
    {
        if (delta == Vector2.Zero) return pos;

        var target = pos + delta;
        if (!map.CircleCollides(target, radius)) return target;

        // [lo, hi]: lo is free, hi is blocked.
        float lo = 0, hi = 1;
        for (int i = 0; i < 6; i++)
        {
            var mid = (lo + hi) * 0.5f;
            if (map.CircleCollides(pos + delta * mid, radius)) hi = mid;
            else lo = mid;
        }
        // If every probe collides, lo stays 0 and the position is unchanged.
        return pos + delta * lo;
    }

    /// <summary>
    /// Round an input vector through int8, component-wise.
    /// </summary>
    public static Vector2 QuantizeInput(Vector2 input)
    {
        if (input.LengthSquared() > 1) input = Vector2.Normalize(input);
        return new Vector2(Q(input.X), Q(input.Y));
    }

    /// <summary>
    /// The result is always k/127 for k in -127..127; e.g. 0.5 rounds to 64 and becomes 64/127,
    /// about 0.504.
    /// </summary>
    internal static float Q(float v) => unchecked((sbyte)Math.Clamp((int)MathF.Round(v * 127f), -127, 127)) / 127f;
}
