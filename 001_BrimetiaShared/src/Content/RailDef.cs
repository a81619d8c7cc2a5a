namespace Brimetia.Shared.Content;

/// <summary>
/// The rail logistics, defined in <c>couronnes.json</c> (<c>rails</c>). Every field is null by default and the getters
/// carry the value. <see cref="Cost"/>, <see cref="Departures"/>, <see cref="Threats"/>,
/// <see cref="FrontValues"/> read them.
/// </summary>
/// <param name="SegmentCost">What a 1-long track section costs.</param>
/// <param name="SegmentHours">Track-hours per regulated section.</param>
/// <param name="LegHours">Hours of travel per ad hoc leg between two nodes (the convoy cycle unit).</param>
/// <param name="ConvoyCapacity">Capacity per convoy.</param>
/// <param name="DepartureRules">Departure rules ("stock:50", "heures:8", "stock_et_heures:100:24").</param>
/// <param name="WreckHours">The wreck recovery, in hours of track.</param>
/// <param name="WreckShare">Part of the convoy that can go down with the wreck.</param>
/// <param name="ConvoyHp">Convoy hit points (damage by troops on the way).</param>
/// <param name="Threat">Guard strength by crown — see <see cref="ThreatDef"/>.</param>
/// <param name="Front">The stocks at the other end of the tracks — see <see cref="DepotStock"/>.</param>
public sealed record RailDef(Dictionary<string, int>? SegmentCost = null, double SegmentHours = 1,
    double LegHours = 0.25, int ConvoyCapacity = 100, string[]? DepartureRules = null, double WreckHours = 6,
    double WreckShare = 0.5, double ConvoyHp = 300, ThreatDef[]? Threat = null, Dictionary<string, DepotStock>? Front = null)
{
    /// <summary>
    /// These are public consts, so their string values are copied into every assembly that uses
    /// them at compile time. Changing a value therefore needs those assemblies rebuilt as well, or
    /// they keep matching the old string. The member names are English but the values are the
    /// spellings written here, so any lookup or comparison must use the values, not the names.
    /// </summary>
    public const string City = "ville";
    public const string FrontNode = "front";
    public const string Rail = "voie";
    public const string Hub = "carrefour";

    /// <summary>The section cost.</summary>
    public Dictionary<string, int> Cost => SegmentCost ?? new() { ["c1_charpente"] = 2, ["c1_pierre_taillee"] = 2 };

    /// <summary>The departure rules.</summary>
    public string[] Departures => DepartureRules ?? ["stock:50", "stock:100", "heures:2"];

    /// <summary>The guard crowns.</summary>
    public ThreatDef[] Threats => Threat ?? [];

    /// <summary>The balance at the other end.</summary>
    public Dictionary<string, DepotStock> FrontValues => Front ?? [];

    /// <summary>The threat for a given crown, or null if the crown does not exist.</summary>
    public ThreatDef? ThreatOf(int crown) => Threats.FirstOrDefault(t => t.Crown == crown);
}

/// <param name="Crown">The guarded ring: 00 black … 09.</param>
/// <param name="LossPerRing">Loss in the travel roll when the convoy passes ring d (black … same).</param>
/// <param name="DestroyPerRing">Destruction in the sabotage roll if the convoy is in the ring.</param>
/// <param name="LossShare">Part of the destruction that is the convoy going down with the wreck, rather than ending in the depot.</param>
public sealed record ThreatDef(int Crown, double[]? LossPerRing = null, double[]? DestroyPerRing = null, double LossShare = 0.25)
{
    /// <summary>The travel losses.</summary>
    public double[] Loss => LossPerRing ?? new double[1];

    /// <summary>The sabotage destructions.</summary>
    public double[] Destroy => DestroyPerRing ?? new double[1];

    /// <summary>The travel loss in ring <paramref name="ring"/>.</summary>
    public double LossAt(int ring) => Loss[Math.Clamp(ring, 0, Loss.Length - 1)];

    /// <summary>The sabotage destruction in ring <paramref name="ring"/>.</summary>
    public double DestroyAt(int ring) => Destroy[Math.Clamp(ring, 0, Destroy.Length - 1)];
}
