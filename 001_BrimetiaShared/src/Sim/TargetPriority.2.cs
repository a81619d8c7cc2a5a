namespace Brimetia.Shared.Sim;

/// <summary>
/// The byte value crosses the network, so new priorities go after 3.
/// </summary>
public enum TargetPriority : byte
{
    Nearest = 0,
    LowestHealth = 1,
    Fastest = 2,
    Ranged = 3,
}
