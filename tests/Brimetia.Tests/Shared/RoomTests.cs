/*
 * Tests RoomDef, a room described as rows of '#' and '.' cells with connectors, routes and monster
 * situations. Parse reads it from JSON, Validate returns error strings checked against the shared
 * content fixtures, and ToMap turns a valid room into a map whose player spawn is the decision
 * point. Smaller tests cover border openings, route sampling and length, and loading every room
 * file of a folder.
 */
using System.Numerics;
using System.Text.Json;
using Brimetia.Shared.Content;

namespace Brimetia.Tests.Shared;

public class RoomTests
{
    /// <summary>
    /// The shared valid combat room. Every fault below derives a broken copy of it with a
    /// with-expression, so the room itself is never modified.
    /// </summary>
    static readonly RoomDef C = Fixtures.Combat();

    [Fact]
    public void Parse_reads_a_room_that_validates_and_becomes_a_map()
    {
        // The $$ raw string needs doubled braces for interpolation, so the JSON's own braces stay
        // literal. The rows are inserted as a JSON array.
        var room = RoomDef.Parse($$"""
            {"id": "c1", "name": "Salle", "hunt": "h1", "kind": "combat", "decision": "d", "rows": {{JsonSerializer.Serialize(Fixtures.CombatRows)}},
             "connectors": [{"id": "w", "side": "ouest", "at": 3, "width": 3}, {"id": "e", "side": "est", "at": 3, "width": 3}],
             "decisionPoint": [7, 2], "clues": [{"at": [1, 1], "text": "Des griffures"}],
             "routes": [{"name": "r1", "points": [[0, 4], [14, 4]], "wakes": ["g1"]}],
             "situations": [{"id": "s1", "decision": "d", "groups": [{"name": "g1", "monsters": [{"mark": "a", "at": [7, 7]}]}]}]}
            """);
        Assert.Empty(room.Validate(Fixtures.Defs));
        var map = room.ToMap();
        Assert.Equal((15, 9), (map.Width, map.Height));
        // The decision point [7, 2] is a cell index, and the spawn sits at that cell's centre,
        // (7.5, 2.5).
        Assert.Equal([new Vector2(7.5f, 2.5f)], map.PlayerSpawns);       // the decision point
        Assert.Equal(Fixtures.CombatRows[2], room.Rows[2]);               // the room itself is untouched
        // A JSON null yields no room, and Parse reports that as FormatException.
        Assert.Throws<FormatException>(() => RoomDef.Parse("null"));
    }

    /// <summary>
    /// ToArray copies the fixture rows, so replacing one row never changes the shared array.
    /// </summary>
    static string[] Row(int y, string row) { var rows = Fixtures.CombatRows.ToArray(); rows[y] = row; return rows; }

    /// <summary>
    /// Each case pairs a fragment expected in one of Validate's errors with a factory for a room
    /// broken in one way. The factories let each case build its own copy.
    /// </summary>
    public static TheoryData<string, Func<RoomDef>> Faults => new()
    {
        { "type de section inconnu « salon »", () => C with { Kind = "salon" } },
        { "une section impasse a 1 raccord(s), pas 2", () => C with { Kind = "impasse", Goal = [1, 1] } },
        { "raccord w : 2 cases de large au lieu de 3", () => C with { Connectors = [C.Connectors[0] with { Width = 2 }, C.Connectors[1]] } },
        { "raccord w : trop près d'un coin", () => C with { Connectors = [C.Connectors[0] with { At = 1 }, C.Connectors[1]] } },
        { "seuls '#' et '.' sont permis", () => C with { Rows = Row(1, "#......x......#") } },
        { "différents des ouvertures du bord", () => C with { Rows = Row(0, "######...######") } },
        { "raccord w : pas de palier de 2 cases", () => C with { Rows = Row(3, ".#.............") } },
        { "point de décision hors du sol", () => C with { DecisionPoint = [0, 0] } },
        { "chasse inconnue hx", () => C with { Hunt = "hx" } },
        { "g1 : lettre de monstre inconnue « q »", () => C with { Situations = [new("s", "d", [new("g1", [new("q", [7, 7])])])] } },
        { "g1 : Chef est une élite ou un boss", () => C with { Situations = [new("s", "d", [new("g1", [new("e", [7, 7])])])] } },
        { "g1 : monstre hors du sol", () => C with { Situations = [new("s", "d", [new("g1", [new("a", [0, 0])])])] } },
        { "tracé « r1 » : groupe inconnu « gx »", () => C with { Routes = [C.Routes[0] with { Wakes = ["gx"] }] } },
        { "aucune situation de combat", () => C with { Situations = [], Routes = [] } },
        { "une impasse a un fond", () => Fixtures.Impasse("i") with { Goal = null } },
        { "13 cases de sol coupées du reste", () => C with { Rows = Row(6, "###############") } },
        { "tracé « r1 » bloqué", () => C with { Rows = Row(4, ".......#.......") } },
    };

    [Theory]
    [MemberData(nameof(Faults))]
    public void Validate_rejects(string message, Func<RoomDef> broken) =>
        Assert.Contains(broken().Validate(Fixtures.Defs), e => e.Contains(message));

    [Fact]
    public void Validate_stops_at_a_ragged_grid() =>
        Assert.Equal(["salle c1 : lignes vides ou de longueurs différentes"], (C with { Rows = Row(1, "#..#") }).Validate(Fixtures.Defs));

    [Fact]
    public void Validate_accepts_a_well_room_when_there_is_a_well() =>
        Assert.Empty((C with { Hunt = "puits" }).Validate(Fixtures.Defs with { Puits = new PuitsDef() }));

    [Fact]
    public void BorderOpenings_reads_floor_runs_along_each_wall()
    {
        // Each opening is a side, a start cell and a width; the fixture's west and east walls each
        // have a three-cell gap starting at 3.
        Assert.Equal([("ouest", 3, 3), ("est", 3, 3)], C.BorderOpenings());
        // A run that reaches the last column is still reported, starting at 12 with width 3.
        Assert.Contains(("nord", 12, 3), (C with { Rows = Row(0, "############...") }).BorderOpenings()); // up to the corner
    }

    [Fact]
    public void Walk_samples_a_route_every_tenth_of_a_cell_and_Length_sums_it()
    {
        // One cell step sampled every tenth of a cell gives 11 points, both ends included, placed
        // at cell centres (+0.5).
        var walk = RoomDef.Walk(new RoomRoute("r", [[0, 0], [1, 0]])).ToList();
        Assert.Equal(11, walk.Count);
        Assert.Equal((new Vector2(.5f, .5f), new Vector2(1.5f, .5f)), (walk[0], walk[^1]));
        // A route whose points coincide still yields its two end points.
        Assert.Equal(2, RoomDef.Walk(new RoomRoute("r", [[0, 0], [0, 0]])).Count());
        // Length sums segment lengths: the 3-4-5 step gives 5 and the repeated point adds 0.
        Assert.Equal(5f, RoomDef.Length(new RoomRoute("r", [[0, 0], [3, 4], [3, 4]])));
    }

    [Fact]
    public void LoadAll_reads_every_json_room_of_a_folder_by_id()
    {
        var dir = Directory.CreateTempSubdirectory("rooms").FullName;
        try
        {
            // Files are named in the opposite order to their ids, so the sorted result shows
            // LoadAll orders by id, not by file name. notes.txt is skipped.
            File.WriteAllText(Path.Combine(dir, "1.json"), JsonSerializer.Serialize(Fixtures.Combat("b")));
            File.WriteAllText(Path.Combine(dir, "2.json"), JsonSerializer.Serialize(Fixtures.Combat("a")));
            File.WriteAllText(Path.Combine(dir, "notes.txt"), "pas une salle");
            Assert.Equal(["a", "b"], RoomDef.LoadAll(dir).Select(r => r.Id));
        }
        finally { Directory.Delete(dir, true); }
        // Once the folder is deleted, LoadAll returns an empty result rather than throwing.
        Assert.Empty(RoomDef.LoadAll(dir));
    }
}
