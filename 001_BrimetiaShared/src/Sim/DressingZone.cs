namespace Brimetia.Shared.Sim;

/// <summary>Rectangular ambiance zone. Pure data.</summary>
public sealed record DressingZone(string Room, string Ambiance, int X, int Y, int W, int H);
