/*
 * Declares four immutable records with value-based equality that carry zone, site, rail and convoy
 * fields, with no logic or validation of their own.
 */
namespace Brimetia.Shared.Net;

public sealed record CrownZoneInfo(string Id, string Name, int Crown, int Sector, int Ring,
    bool Discovered, int Landmarks, int LandmarkTotal);

public sealed record CrownSiteInfo(string Zone, string Spot, string Label, string Owner, bool Mine,
    string[] Buildings, int Stock, int Capacity, bool Full, int Condition);

/// <summary>
/// Nothing here checks that A and B differ or that Progress and HoursLeft stay within a range.
/// </summary>
public sealed record CrownRailInfo(string A, string B, string Owner, bool Built, int Progress, float HoursLeft);

public sealed record CrownConvoyInfo(string Owner, bool Mine, string Zone, string Next, int Progress,
    string Label, int Load, string To);
