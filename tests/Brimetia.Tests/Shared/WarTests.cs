/*
 * Tests the war content rules. CrownsDef is parsed from JSON with its crowns, zones, danger,
 * production and rail settings, and WarDef carries nested conquest, defense and epic-battle rules.
 * Each definition exposes Errors, which returns French messages; the theories break one value of a
 * valid definition per case and look for a fragment of the expected message. Other facts check
 * derived values such as point splits, sorted alert thresholds and per-ring lookups for rings
 * outside the listed range.
 */
using Brimetia.Shared.Content;

namespace Brimetia.Tests.Shared;

public class WarTests
{
    static readonly ContentDefs D = Fixtures.Defs;

    /// <summary>
    /// The JSON keeps a comment and a trailing comma, so Parse has to accept both.
    /// </summary>
    const string Crowns = """
    { // couronnes.json
      "crowns": [{"number": 1, "name": "Aube", "workshop": "atelier", "fuel": "bois", "danger": {"monsterIds": ["rat"], "maxAlivePerRing": [2, 4, 8]},
                  "zones": [{"id": "z1", "name": "Z1", "sector": 1, "ring": 0}, {"id": "z2", "name": "Z2", "sector": 3, "ring": 1}]}],
      "production": {"upkeepItem": "bois", "buildings": [{"id": "gare", "name": "Gare", "on": "emplacement", "cost": {"bois": 2}, "station": true, "fuelPerHour": 1}]},
      "rails": {"segmentCost": {"bois": 1}, "threat": [{"crown": 2, "lossPerRing": [0.1, 0.3]}]},
    }
    """;

    /// <summary>
    /// Parsed once and reused; the fault cases copy it with with-expressions.
    /// </summary>
    static readonly CrownsDef C = CrownsDef.Parse(Crowns);

    [Fact]
    public void CrownsDef_Parse_reads_crowns_zones_buildings_and_rails()
    {
        Assert.Empty(C.Errors(D));
        var crown = C.Crown(1)!;
        // The zones sit in sectors 1 and 3 and rings 0 and 1, and the crown reports 3 sectors and
        // 2 rings.
        Assert.Equal((3, 2), (crown.Sectors, crown.Rings));
        Assert.Equal(1, C.Zone("z2")!.Ring);
        Assert.Null(C.Zone("zz"));
        Assert.Null(C.Crown(2));
        // MaxAliveAt reads maxAlivePerRing [2, 4, 8]: ring 0 gets 2, ring 2 gets 8, and ring 9,
        // past the end, keeps the last value 8.
        Assert.Equal((2, 8, 8), (crown.DangerRules.MaxAliveAt(0), crown.DangerRules.MaxAliveAt(2), crown.DangerRules.MaxAliveAt(9)));
        // No intervals are given in the JSON; ring -1 reads 30 and ring 5 reads 18.
        Assert.Equal((30d, 18d), (crown.DangerRules.IntervalAt(-1), crown.DangerRules.IntervalAt(5)));
        Assert.True(C.ProductionRules.Building("gare")!.Station);
        // Buildings are found by id with exact case, so the name "Gare" does not find the id
        // "gare".
        Assert.Null(C.ProductionRules.Building("Gare"));
        // Crown 2's threat lists two losses, and ring 7 takes the last one, 0.3.
        Assert.Equal(.3, C.RailRules.ThreatOf(2)!.LossAt(7));
        Assert.Throws<FormatException>(() => CrownsDef.Parse("null"));
    }

    static readonly CrownDef Crown0 = C.Crowns[0];
    static readonly BuildingDef Gare = C.Production!.Buildings![0];
    /// <summary>
    /// These helpers replace only the crown list or the building list, leaving the rest of the
    /// parsed definition valid.
    /// </summary>
    static CrownsDef Crown(CrownDef c) => C with { Crowns = [c] };
    static CrownsDef Building(params BuildingDef[] b) => C with { Production = C.Production! with { Buildings = b } };

    /// <summary>
    /// Each case breaks one thing, for example a zone id reused by a second crown, an empty monster
    /// list or a workshop with no recipes.
    /// </summary>
    public static TheoryData<string, Func<CrownsDef>> CrownFaults => new()
    {
        { "sous-zone z1 en double", () => C with { Crowns = [Crown0, Crown0 with { Number = 2 }] } },
        { "aucun monstre pour les dangers résiduels", () => Crown(Crown0 with { Danger = new([]) }) },
        { "couronne 1 : dangers résiduels invalides", () => Crown(Crown0 with { Danger = new(IntervalPerRing: [0]) }) },
        { "aucune recette pour l'atelier forge", () => Crown(Crown0 with { Workshop = "forge" }) },
        { "remplace un bâtiment inconnu halte", () => Building(Gare with { Replaces = "halte" }) },
        { "aucune gare parmi les bâtiments", () => Building(Gare with { Station = false }) },
        { "aucun générateur", () => Building(Gare with { FuelPerHour = 0 }) },
        { "rails : valeurs invalides", () => C with { Rails = C.Rails! with { WreckShare = 1.5 } } },
        { "rails : menace invalide (couronne 1)", () => C with { Rails = C.Rails! with { Threat = [new(1, LossPerRing: [1.5])] } } },
        { "ressource inconnue pour le dépôt du front or", () => C with { Rails = C.Rails! with { Front = new() { ["or"] = new() } } } },
    };

    [Theory]
    [MemberData(nameof(CrownFaults))]
    public void CrownsDef_Errors_rejects(string message, Func<CrownsDef> broken) =>
        Assert.Contains(broken().Errors(D), e => e.Contains(message));

    [Fact]
    public void WarDef_splits_round_points_and_sorts_alerts()
    {
        var w = new WarDef();
        // With default values, the expected results are 2 × 0.7 / 6 for waves and 2 × 0.3 × 2 / 3
        // for two hearts, compared to nine decimals.
        Assert.Equal(2 * .7 / 6, w.WavePoints, 9);
        Assert.Equal(2 * .3 * 2 / 3, w.HeartsBonus(2), 9);
        Assert.Equal(.28, w.NodePoints, 9);
        Assert.Equal(.6, w.HeartBonus, 9);
        Assert.Equal([-50d, -75d, -90d], w.AlertThresholds);
        // Alert thresholds come back sorted from the least to the most negative, whatever order
        // they were given in.
        Assert.Equal([-10d, -50d, -90d], (w with { Alerts = [-90, -10, -50] }).AlertThresholds);
        Assert.Equal(.6, (w with { Defense = new DefenseDef(Hearts: 0) }).HeartsBonus(1), 9);  // no division by zero
        Assert.Empty(w.Errors());
    }

    /// <summary>
    /// Each WarDef gets one bad argument, several of them inside nested rules, to show that Errors
    /// reports those as well.
    /// </summary>
    public static TheoryData<string, Func<WarDef>> WarFaults => new()
    {
        { "couronnes tenues au départ hors de [0, couronnes[", () => new WarDef(StartHeld: 12) },
        { "jauge après expiration", () => new WarDef(EpicExpiryGauge: 100) },
        { "seuil d'alerte 0 hors de", () => new WarDef(Alerts: [-50, 0]) },
        { "conquête : au moins un nœud", () => new WarDef(Conquest: new ConquestDef(Nodes: 0)) },
        { "défense : dépôt invalide", () => new WarDef(Defense: new DefenseDef(DepotStart: new DepotStock(Parts: -1))) },
        { "bataille épique : victoires demandées", () => new WarDef(Epic: new EpicDef(WinsNeeded: 4)) },
    };

    [Theory]
    [MemberData(nameof(WarFaults))]
    public void WarDef_Errors_rejects_and_includes_nested_rules(string message, Func<WarDef> broken) =>
        Assert.Contains(broken().Errors(), e => e.Contains(message));

    [Fact]
    public void ConquestDef_Errors_checks_each_rule()
    {
        Assert.Empty(new ConquestDef(OpenFill: 1).Errors());
        // Five bad arguments give five errors, one per rule. An OpenFill of 1 alone is still
        // valid.
        Assert.Equal(5, new ConquestDef(Map: " ", Capacity: 0, OpenFill: 0, LiveShare: 1.1, HeartHp: 0).Errors().Count());
    }

    [Fact]
    public void DefenseDef_towers_required_grow_with_the_crown_and_errors_are_checked()
    {
        var d = new DefenseDef();
        // Required towers stay at 4 for crowns 0 and 1 and reach 6 at crown 3.
        Assert.Equal((4, 4, 6), (d.Required(0), d.Required(1), d.Required(3)));
        Assert.Equal(new DepotStock(40, 10, 10), d.Start);
        Assert.Empty(new DefenseDef(Arenas: 0).Errors());
        // The errors come in a fixed order, one per invalid group. Zero arenas is allowed.
        Assert.Equal(["défense : nombre d'arènes ou de places invalide", "défense : vagues invalides", "défense : tours invalides"],
            new DefenseDef(Arenas: -1, WaveSize: 0, TowerRange: 0).Errors());
    }

    [Fact]
    public void EpicDef_needs_maps_and_reachable_wins()
    {
        Assert.Equal(3, new EpicDef().ArenaMaps.Length);
        Assert.Empty(new EpicDef(Elites: 0).Errors());
        // A blank map name counts as a missing map.
        Assert.Equal(["bataille épique : cartes manquantes"], new EpicDef(Maps: ["a", " "]).Errors());
        // No maps at all with one win needed gives two errors.
        Assert.Equal(2, new EpicDef(Maps: [], WinsNeeded: 1).Errors().Count());
    }

    [Fact]
    public void ThreatDef_clamps_rings_and_DepotStock_Any_tests_each_stock()
    {
        var t = new ThreatDef(1, DestroyPerRing: [.1, .2]);
        // Without a loss list, the loss is 0 at any ring. Destroy values take the first entry
        // below ring 0 and the last past the end.
        Assert.Equal((0d, .1, .2), (t.LossAt(3), t.DestroyAt(-2), t.DestroyAt(9)));
        // A default RailDef has no threat entry for crown 1, so ThreatOf returns null.
        Assert.Null(new RailDef().ThreatOf(1));
        // Any applies the predicate to each of the three stocks, so a single negative value is
        // enough.
        Assert.True(new DepotStock(0, 0, -1).Any(v => v < 0));
        Assert.False(new DepotStock(1, 2, 3).Any(v => v < 0));
    }
}
