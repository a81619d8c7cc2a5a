using System.Text.Json;
using Brimetia.Shared.Content;
using Brimetia.Shared.Sim;

namespace Brimetia.Tests.Shared;

public class GenerationTests
{
    static readonly ContentDefs D = Fixtures.Defs;

    static readonly List<RoomDef> Catalogue =
        [Fixtures.Combat("c1", "cat"), Fixtures.Combat("c2", "cat"), Fixtures.Impasse("i1", hunt: "cat"), Fixtures.Impasse("fin", "elite", "x")];

    static readonly HuntGeneration Profile = new(MinSections: 3, MaxSections: 4, End: "fin", Families: ["meute"], MaxFamilies: 1,
        Packs: [1, 1], PackSize: [2, 2], Monsters: new() { ["souris"] = [1, 1] }, Decor: "grotte");

    static HuntGenerator Generator(HuntGeneration profile, List<RoomDef> rooms) => new(new HuntDef("g1", "Gen", "cat", Generation: profile), rooms, D);

    /// <summary>Floor cells that cannot be reached from the player spawn.</summary>
    static int Unreached(string[] rows)
    {
        int y0 = Array.FindIndex(rows, r => r.Contains('P'));
        var seen = new HashSet<(int X, int Y)> { (rows[y0].IndexOf('P'), y0) };
        var todo = new Stack<(int X, int Y)>(seen);
        while (todo.TryPop(out var c))
            foreach (var (x, y) in new[] { (c.X + 1, c.Y), (c.X - 1, c.Y), (c.X, c.Y + 1), (c.X, c.Y - 1) })
                if (y >= 0 && y < rows.Length && x >= 0 && x < rows[y].Length && rows[y][x] != '#' && seen.Add((x, y))) todo.Push((x, y));
        return rows.Sum(r => r.Count(ch => ch != '#')) - seen.Count;
    }

    [Fact]
    public void HuntGenerator_builds_a_connected_hunt_from_entry_to_end()
    {
        var layout = Generator(Profile, Catalogue).Generate(7, 40)!;
        Assert.Equal(PlacedSection.Entry, layout.Sections[0].Role);
        Assert.Equal((PlacedSection.End, "fin"), (layout.Sections[^1].Role, layout.Sections[^1].Room));
        Assert.InRange(layout.Played.Count(), 3, 4);
        Assert.Equal(1, layout.Rows.Sum(r => r.Count(c => c == 'P')));
        Assert.Equal(0, Unreached(layout.Rows));
        var counts = layout.MonsterCounts(D);
        Assert.Equal(layout.Sections.Count(s => s.Role == PlacedSection.Path), counts["loup"]);   // one wolf per combat room
        Assert.Equal(3, counts["souris"]);                                                          // a pack of 2 and 1 planned
        Assert.Equal(["meute"], layout.Families!);
        Assert.Contains(layout.Sections, s => s.Reinforcements == "meute");
        Assert.Equal(("grotte", 7), (layout.Map.Dressing!.Theme, layout.Map.Dressing.Seed));
        Assert.Equal(2 * (layout.Sections.Count - 1), layout.Map.Dressing.Seuils!.Length);        // both ends of each corridor
    }

    [Fact]
    public void HuntGenerator_same_seed_same_hunt_whatever_the_room_order()
    {
        var a = Generator(Profile, Catalogue).Generate(11, 40)!;
        var b = Generator(Profile, [.. Enumerable.Reverse(Catalogue)]).Generate(11, 40)!;
        Assert.Equal(a.Rows, b.Rows);
        Assert.Equal(a.CatalogueVersion, b.CatalogueVersion);
        Assert.StartsWith("cat@", a.CatalogueVersion);
        var changed = Generator(Profile, [Fixtures.Combat("c1", "cat") with { Name = "Autre" }, .. Catalogue.Skip(1)]);
        Assert.NotEqual(a.CatalogueVersion, changed.Generate(11, 40)!.CatalogueVersion);
    }

    [Theory]
    [InlineData("budget")]
    [InlineData("no impasse")]
    [InlineData("no end")]
    public void HuntGenerator_gives_null_when_no_attempt_fits(string fault)
    {
        var gen = fault switch
        {
            "budget" => Generator(Profile with { Budget = 1 }, Catalogue),
            "no impasse" => Generator(Profile, [.. Catalogue.Where(r => r.Id != "i1")]),
            _ => Generator(Profile with { End = "absente" }, Catalogue),
        };
        Assert.Null(gen.Generate(7, 5));
    }

    [Theory]
    [InlineData("sections", "génération de 2 à 9 sections")]
    [InlineData("small", "smallPerNormal négatif")]
    [InlineData("range", "monstre prévu a attendu")]
    [InlineData("packs", "renforts « packs » et « packSize »")]
    [InlineData("families", "renforts sans famille")]
    public void HuntGeneration_Errors_checks_the_profile(string fault, string message)
    {
        var ok = new HuntGeneration(End: "fin");
        Assert.Empty(ok.Errors("h"));
        var g = fault switch
        {
            "sections" => ok with { MinSections = 2 },
            "small" => ok with { SmallPerNormal = -1 },
            "range" => ok with { Monsters = new() { ["a"] = [3, 1] } },
            "packs" => ok with { Families = ["meute"] },
            _ => ok with { Families = ["meute"], MaxFamilies = 0, Packs = [1, 2], PackSize = [1, 1] },
        };
        Assert.Contains(g.Errors("h"), e => e.StartsWith("chasse h : ") && e.Contains(message));
    }

    static MapData Rows(string rows) => MapData.Parse(JsonSerializer.Serialize(new { id = "t", rows = rows.Split('|') }));

    [Theory]
    [InlineData("a.a", 2)]     // both normals of a close pair
    [InlineData("a....a", 0)]  // exactly 5 cells apart
    [InlineData("a#a", 0)]     // no line of sight
    [InlineData("ab|bb", 1)]   // three small ones near a normal
    [InlineData("ab|b.", 0)]   // two are allowed
    public void GroupErrors_finds_normals_too_close_to_others(string rows, int errors) =>
        Assert.Equal(errors, HuntGeneration.GroupErrors(Rows(rows), D, 2).Count());

    [Fact]
    public void GroupErrors_names_the_monster_and_its_cell() =>
        Assert.Equal("'a' en (0, 0) : 1 autre(s) normal(aux) et 0 petit(s) à moins de 5 cases",
            HuntGeneration.GroupErrors(Rows("a.a"), D, 2).First());

    [Fact]
    public void HuntLayout_sums_up_the_played_sections_and_their_monsters()
    {
        var row = new string('.', 47).ToCharArray();
        (row[12], row[31], row[41]) = ('a', 'q', 'a');
        PlacedSection S(string room, string role, int x) => new(room, "combat", "", 0, x, 0, 7, 7, role);
        var layout = new HuntLayout(1, "v", [S("e", "entrée", 0), S("c1", "chemin", 10), S("d", "détour", 30), S("f", "fin", 40)],
            [], Rows("P|" + new string(row)));
        Assert.Equal("c1 > (d) > f", layout.Sequence);
        Assert.Equal(new Dictionary<string, int> { ["loup"] = 1, ["q"] = 1 }, layout.MonsterCounts(D)); // the end's wolf is not counted
    }

    static readonly PuitsDef Puits = new(Requires: "h1", Floors: 10, Starts: [5, 10, 1, 5, 12],
        Generation: new HuntGeneration(End: "fin", Catalogue: "cat"),
        Tiers: [new(1, 5), new(6, 10, Packs: [2, 2], Elites: 1, Boss: true)], Elites: [new("chef")], Bosses: [new("roi", "h1")]);

    [Fact]
    public void PuitsDef_rules_for_floors()
    {
        Assert.Same(Puits.Tiers![1], Puits.Tier(6));
        Assert.Null(Puits.Tier(11));
        Assert.Equal((1f, 1.1f), (Puits.Scale(5), MathF.Round(Puits.Scale(7), 4)));
        Assert.Equal((.1, .2), (Puits.DropChance(1), Math.Round(Puits.DropChance(11), 6)));
        Assert.Equal(1, (Puits with { Drops = new(Chance: .9, PerFloor: .5) }).DropChance(3));
        Assert.Equal([1, 5], Puits.OpenStarts(7));
        Assert.Equal([1, 5, 10], Puits.OpenStarts(20));
        Assert.Empty(PuitsDef.Allowed(Puits.Bosses!, new HashSet<string>()));
        Assert.Equal(["roi"], PuitsDef.Allowed(Puits.Bosses!, new HashSet<string> { "h1" }));
        Assert.Equal(["chef"], PuitsDef.Allowed(Puits.Elites!, new HashSet<string>()));
    }

    [Fact]
    public void PuitsDef_profile_and_hunt_per_tier()
    {
        var p = Puits.ProfileFor(Puits.Tiers![0]);
        Assert.Equal((3, 3, 14, "fin", "cat"), (p.MinSections, p.MaxSections, p.Budget, p.End, p.Catalogue));
        Assert.Equal([2, 2], Puits.ProfileFor(Puits.Tiers[1]).Packs);
        var hunt = Puits.HuntFor(Puits.Tiers[1]);
        Assert.Equal(("puits-6-10", "cat", HuntDef.Discovery), (hunt.Id, hunt.Map, hunt.Requires));
        Assert.Equal([2, 2], hunt.Generation!.Packs);
    }

    public static TheoryData<string, Func<PuitsDef>> PuitsFaults => new()
    {
        { "puits : 0 étages", () => Puits with { Floors = 0 } },
        { "chasse requise inconnue hx", () => Puits with { Requires = "hx" } },
        { "profil de génération manquant", () => Puits with { Generation = null! } },
        { "aucune tranche pour l'étage 6", () => Puits with { Tiers = [Puits.Tiers![0]], Elites = null! } },
        { "étages 12 à 11 : bornes invalides", () => Puits with { Tiers = [.. Puits.Tiers!, new(12, 11)] } },
        { "monstre prévu rat inconnu", () => Puits with { Tiers = [Puits.Tiers![0] with { Monsters = new() { ["rat"] = [1, 1] } }, Puits.Tiers[1]] } },
        { "roi n'est pas un monstre de rang elite", () => Puits with { Elites = [new("roi")] } },
        { "roi demande une chasse inconnue hx", () => Puits with { Bosses = [new("roi", "hx")] } },
        { "des étages ont des élites mais aucune n'est listée", () => Puits with { Elites = null! } },
    };

    [Theory]
    [MemberData(nameof(PuitsFaults))]
    public void PuitsDef_Errors_rejects(string message, Func<PuitsDef> broken)
    {
        Assert.Empty(Puits.Errors(D));
        var errors = broken().Errors(D).ToList();
        Assert.Contains(errors, e => e.Contains(message));
        Assert.True(errors.Count(e => e.Contains("aucune tranche")) <= 1);   // only the first uncovered floor
    }

    [Fact]
    public void PuitsGenerator_loads_the_rooms_and_generates_each_floor_from_its_tier()
    {
        var dir = Directory.CreateTempSubdirectory("puits").FullName;
        try
        {
            foreach (var r in Catalogue) File.WriteAllText(Path.Combine(dir, r.Id + ".json"), JsonSerializer.Serialize(r));
            Assert.Null(PuitsGenerator.Load(D, dir));                      // no well in the content
            var gen = PuitsGenerator.Load(D with { Puits = Puits }, dir)!;
            Assert.Same(gen.For(1), gen.For(5));
            Assert.NotSame(gen.For(5), gen.For(6));
            Assert.Null(gen.For(11));
            var floor = gen.Generate(3, 42)!;
            Assert.Equal(floor.Rows, gen.Generate(3, 42)!.Rows);
            Assert.Equal(3, floor.Played.Count());
            Assert.Null(gen.Generate(11, 42));
        }
        finally { Directory.Delete(dir, true); }
    }
}
