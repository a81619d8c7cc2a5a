namespace Brimetia.Shared.Sim;

/// <summary>Fade destination. Pure data.</summary>
public sealed record DressingThreshold(int X, int Y, int Ax, int Ay);
