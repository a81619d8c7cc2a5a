namespace Brimetia.Shared.Sim;

/// <summary>
/// Which valid target an attack picks when several are in range and in line
/// of sight. Stored per player and cycled from the HUD (TAB).
///
/// This lives in Shared rather than in the skill/net layer so that the client
/// can run the exact same selection the server runs authoritatively. Targeting
/// is deterministic given (positions, state, priority), so client and server
/// agree and the client can draw a lock indicator without a round trip.
///
/// The byte value crosses the network, so new priorities go after 3.
/// </summary>
public enum TargetPriority : byte
{
    /// <summary>Closest enemy. The default.</summary>
    Nearest = 0,
    /// <summary>Lowest remaining health as a fraction of its maximum.</summary>
    LowestHealth = 1,
    /// <summary>Highest movement speed.</summary>
    Fastest = 2,
    /// <summary>Prefer ranged enemies (shooters/casters) over melee enemies.</summary>
    Ranged = 3,
}

public static class TargetPriorityExt
{
    /// <summary>
    /// Must equal the number of TargetPriority members, or Next skips values or produces undefined
    /// ones.
    /// </summary>
    public const int Count = 4;

    /// <summary>The next option in the TAB cycle: no skipping here - every client gets to step through the full set identically.</summary>
    public static TargetPriority Next(this TargetPriority p) => (TargetPriority)(((byte)p + 1) % Count);

    /// <summary>
    /// Display text for the HUD; a value outside the named members shows its numeric name instead
    /// of throwing.
    /// </summary>
    public static string Label(this TargetPriority p) => p switch
    {
        TargetPriority.Nearest => "Le plus proche",
        TargetPriority.LowestHealth => "Le moins de vie",
        TargetPriority.Fastest => "Le plus rapide",
        TargetPriority.Ranged => "Attaque à distance",
        _ => p.ToString(),
    };
}
