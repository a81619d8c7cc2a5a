namespace Brimetia.Client.Decor;

using Godot;

/// <summary>
/// One prop in the reference: which sheet, the sprite's own top-left
/// cell in face coordinates, its size in cells, and how far up the clone
/// sits.
/// </summary>
public sealed record DecorProp(string Sheet, int X, int Y, int W, int H, int Up = 0);

/// <summary>
/// A group of props scattered over a room: per-100-cells density, and how
/// far from marked corners the building counts as "crowded".
/// </summary>
public sealed record DecorGroup(
    (DecorProp prop, int weight)[] Items, double Per100,
    DecorSpot Spot = DecorSpot.Any, int Min = 0, int FromMarks = 2);

/// <summary>
/// A named set of groups the command screen hands the generator.
/// </summary>
public sealed record DecorAmbiance(string Name, DecorGroup[] Groups);
