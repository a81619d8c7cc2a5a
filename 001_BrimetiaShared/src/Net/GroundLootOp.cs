namespace Brimetia.Shared.Net;

/// <summary>What changed on the ground around you — a death scatters, a pickup clears, walking
/// out of range forgets, and a bag refused for lack of room comes right back where it was.</summary>
public enum GroundLootOp : byte
{
    /// <summary>
    /// The client reads these byte values, so existing numbers must stay fixed.
    /// </summary>
    Added = 0,
    Picked = 1,
    Gone = 2,
    Refused = 3,
}
