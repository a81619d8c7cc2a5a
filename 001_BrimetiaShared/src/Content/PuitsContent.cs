/*
 * Builds one HuntGenerator per tier of a PuitsDef, all sharing one room list, then maps a floor to
 * its tier's generator and retries seeded generation until a layout comes back.
 */
namespace Brimetia.Shared.Content;

public sealed record PuitsTier(int From, int To, int MinSections = 3, int MaxSections = 3, int Budget = 14,
    int[]? Packs = null, int[]? PackSize = null, int MaxFamilies = 1, int? SmallPerNormal = null, Dictionary<string, int[]>? Monsters = null, int Elites = 0, bool Boss = false);
public sealed record PuitsGuardian(string Monster, string Requires = HuntDef.Discovery);

public sealed class PuitsGenerator {
    public PuitsDef Puits { get; }
    readonly Dictionary<PuitsTier, HuntGenerator> _byTier = new();
    public PuitsGenerator(PuitsDef puits, IEnumerable<RoomDef> catalogue, ContentDefs content) {
        Puits = puits;
        // Materialised once, so every tier's generator gets the same list instead of
        // re-enumerating the catalogue.
        var rooms = catalogue.ToList();
        // With no tiers the map stays empty, so For returns null for every floor.
        foreach (var tier in puits.Tiers ?? Array.Empty<PuitsTier>()) _byTier[tier] = new HuntGenerator(puits.HuntFor(tier), rooms, content);
    }
    public static PuitsGenerator? Load(ContentDefs content, string roomsDir) =>
        content.Puits is { } p ? new PuitsGenerator(p, RoomDef.LoadAll(roomsDir), content) : null;

    public HuntGenerator? For(int floor) {
        var t = Puits.Tier(floor);
        return t is null ? null : _byTier.GetValueOrDefault(t);
    }
    public HuntLayout? Generate(int floor, int seed, int tries = 4) {
        var gen = For(floor);
        if (gen is null) return null;
        // Each attempt draws its seed from this Random, so the same floor and seed repeat the same
        // attempts; null is returned after that many failures, or at once when tries is zero.
        var rng = new Random(seed);
        for (var i = 0; i < tries; i++) {
            var layout = gen.Generate(rng.Next(), 40);
            if (layout is not null) return layout;
        }
        return null;
    }
}
