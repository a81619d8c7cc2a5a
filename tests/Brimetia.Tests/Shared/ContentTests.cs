/*
 * Tests content parsing and validation, loadout stat maths, damage falloff, formatted effect text,
 * monster scaling, NPC dialogue books, the room and spell registry, and trial map reading. Most
 * cases start from the shared Fixtures.Defs. The Inc, Mon, Item and Hunt helpers make copies of it
 * with one element replaced, so each Faults entry breaks exactly one rule. Validate is expected to
 * report that rule in its FormatException message.
 */
using System.Numerics;
using Brimetia.Shared.Content;

namespace Brimetia.Tests.Shared;

public class ContentTests
{
    static readonly ContentDefs D = Fixtures.Defs;

    [Fact]
    public void Parse_reads_valid_content_and_its_lookups_work()
    {
        // The leading comment line checks that Parse accepts commented JSON.
        var d = ContentDefs.Parse("// commentaire\n" + Fixtures.ContentJson);
        Assert.Equal("arc", d.Incarnation("base").StartingArtifacts![0].Item);
        Assert.Equal("Arc", d.Item("arc").Name);
        Assert.Throws<KeyNotFoundException>(() => d.Item("x"));
        Assert.Null(d.FindItem("x"));
        // Only "rat" is in the random pool; the other monsters are reached by map mark or by id.
        Assert.Equal(["rat"], d.RandomPool.Select(m => m.Id));
        Assert.Equal("roi", d.MonsterByMark('z')!.Id);
        Assert.Null(d.MonsterByMark('q'));
        Assert.Equal(("chef", "roi"), (d.FindMonster("chef")!.Id, d.FindMonster("roi")!.Id));
        Assert.Throws<KeyNotFoundException>(() => d.Incarnation("x"));
        // When the war section is absent, the rules compare equal to a default WarDef.
        Assert.Equal(new WarDef(), d.WarRules);
    }

    [Fact]
    public void Parse_reports_every_problem_at_once()
    {
        // Two unrelated edits each break a rule, and both messages must appear in one exception.
        var json = Fixtures.ContentJson.Replace("\"maxAlive\": 5", "\"maxAlive\": -1").Replace("\"radius\": 0.8", "\"radius\": 1.2");
        var e = Assert.Throws<FormatException>(() => ContentDefs.Parse(json));
        Assert.Contains("boss roi : valeurs hors bornes", e.Message);
        Assert.Contains("règles d'apparition invalides", e.Message);
        Assert.Throws<FormatException>(() => ContentDefs.Parse("null"));
    }

    static readonly IncarnationDef Inc0 = D.Incarnations[0];
    static ContentDefs Inc(IncarnationDef i) => D with { Incarnations = [i] };
    /// <summary>
    /// Uses record "with" copies: only the element at index k is replaced, and D itself stays
    /// unchanged.
    /// </summary>
    static ContentDefs Mon(int k, Func<MonsterDef, MonsterDef> f) => D with { Monsters = D.Monsters.Select((m, i) => i == k ? f(m) : m).ToArray() };
    static ContentDefs Item(int k, Func<ItemDef, ItemDef> f) => D with { Items = D.Items!.Select((m, i) => i == k ? f(m) : m).ToArray() };
    static ContentDefs Hunt(int k, Func<HuntDef, HuntDef> f) => D with { Hunts = D.Hunts!.Select((m, i) => i == k ? f(m) : m).ToArray() };

    /// <summary>
    /// Each entry pairs a message fragment with a factory. The broken copy is only built inside
    /// Assert.Throws, so building it cannot fail the test early.
    /// </summary>
    public static TheoryData<string, Func<ContentDefs>> Faults => new()
    {
        { "incarnation 'base' manquante", () => Inc(Inc0 with { Id = "autre" }) },
        { "se calculent d'après le montage", () => Inc(Inc0 with { Reduction = .2f }) },
        { "au moins 2 emplacements offensifs (1 actuellement)", () => Inc(Inc0 with { Slots = [new("o1", "offense"), new("s", "support")], StartingArtifacts = [] }) },
        { "l'artefact de départ arc doit être lié", () => Item(1, i => i with { Bound = false }) },
        { "les artefacts de départ dépassent l'envergure", () => Inc(Inc0 with { Span = 1 }) },
        { "lettre de carte « a » partagée", () => Mon(2, m => m with { MapMark = "a" }) },
        { "aucun monstre", () => D with { Monsters = null! } },
        { "aucun monstre pour le tirage", () => Mon(0, m => m with { MapMark = "r" }) },
        { "règles de butin manquantes", () => D with { Loot = null } },
        { "chasse h1 : boss inconnu rat", () => Hunt(0, h => h with { Boss = "rat" }) },
        { "boucle de déblocage", () => Hunt(0, h => h with { Requires = "h2" }) },
        { "chasse requise inconnue hx", () => Hunt(1, h => h with { Requires = "hx" }) },
        { "seule une chasse du tableau est générée", () => Hunt(0, h => h with { Shared = true, Generation = new HuntGeneration(End: "fin") }) },
        { "monstre prévu rat inconnu", () => Hunt(0, h => h with { Generation = new HuntGeneration(End: "fin", Monsters: new() { ["rat"] = [1, 2] }) }) },
        { "objet bois : seuls les artefacts ont des effets", () => Item(0, i => i with { HpBonus = 5 }) },
        { "un objet, un corps ou une ressource, exactement", () => D with { Recipes = [D.Recipes![0] with { Resource = "bois" }] } },
        { "artefact produit inconnu ou lié arc", () => D with { Recipes = [D.Recipes![0] with { Item = "arc" }] } },
        { "règles de parole invalides", () => D with { City = new CityRules(Speech: new SpeechRules(ReadRange: 30)) } },
        { "guerre : couronnes tenues au départ", () => D with { War = new WarDef(StartHeld: -1) } },
        { "puits : chasse requise inconnue faille-hurlements", () => D with { Puits = new PuitsDef() } },
    };

    [Theory]
    [MemberData(nameof(Faults))]
    public void Validate_rejects(string message, Func<ContentDefs> broken) =>
        Assert.Contains(message, Assert.Throws<FormatException>(() => broken().Validate()).Message);

    /// <summary>
    /// Body attack with range 5 and a power with a cooldown of 10, used by the loadout tests.
    /// </summary>
    static readonly IncarnationDef Body = new("b", "B", 100, 4, .3f, AutoAttack: new AttackDef(5, 1, 3, 10),
        Power: new PowerDef("p", "P", 10, 4, 10), Volume: 10);

    [Fact]
    public void Loadout_Apply_sums_mounted_artifacts_into_the_body()
    {
        var a = new ItemDef("a", "A", "artifact", 1, HpBonus: 20, SpeedBonus: .1f, Reduction: .3f, RangeBonus: .2f,
            CooldownReduction: .5f, Attack: new AttackDef(6, 2, 4, 10));
        var b = new ItemDef("b", "B", "artifact", 1, Reduction: .3f, RangeBonus: .3f, CooldownReduction: .5f, VolumeBonus: 2,
            Regen: .01f, Heal: new HealDef(.3f, 20), Power: new PowerDef("q", "Q", 50, 6, 8));
        var e = Loadout.Apply(Body, [a, b]);
        // 100 + 20 hit points, and a volume of 10 + 2.
        Assert.Equal((120f, 12), (e.MaxHp, e.Volume));
        // A base speed of 4 × (1 + 0.1) gives 4.4.
        Assert.Equal(4.4f, e.Speed, 4);
        Assert.Equal([7.5f, 9f], e.Attacks!.Select(x => x.Range));   // body attack first, ranges ×1.5
        Assert.Equal(7.5f, e.AutoAttack!.Range);
        Assert.Equal(.51f, e.Reduction, 4);                         // multiplicative: 1 − 0.7 × 0.7
        Assert.Equal(("q", "b", 2f), (e.Power!.Id, e.Power.Source, e.Power.Cooldown)); // artifact power, cooldown × 0.25
        // The heal cooldown of 20 × 0.25 gives 5; the source is the artifact that gave it.
        Assert.Equal((5f, "b"), (e.Heals!.Single().Cooldown, e.Heals![0].Source));
        Assert.Empty(e.Guards!);
        Assert.Equal(.01f, e.Regen, 5);
    }

    [Fact]
    public void Loadout_Apply_keeps_body_power_and_caps_cooldown_reduction_at_90_percent()
    {
        var c = new ItemDef("c", "C", "artifact", 1, CooldownReduction: 1.5f, Attack: new AttackDef(6, 2, 4, 10));
        var e = Loadout.Apply(Body with { AutoAttack = null }, [c]);
        Assert.Equal("p", e.Power!.Id);
        // The 1.5 reduction is capped at 0.9, so the body power's cooldown of 10 becomes 10 × 0.1
        // = 1.
        Assert.Equal(1f, e.Power.Cooldown, 4);
        Assert.Equal(6f, e.AutoAttack!.Range);                      // without a body attack the artifact's leads
        Assert.Equal(e.Attacks, e.AllAttacks);
        Assert.Equal([Body.AutoAttack!], Body.AllAttacks);
    }

    [Fact]
    public void ButtonLimitError_allows_three_button_artifacts()
    {
        var heal = new ItemDef("h", "H", "artifact", 1, Heal: new HealDef(.3f, 20));
        var plain = new ItemDef("p", "P", "artifact", 1);
        // The first argument is the mounted set and the second is the candidate: three heals are
        // allowed, a fourth is refused, and a plain artifact never counts.
        Assert.Null(Loadout.ButtonLimitError([heal, plain, heal], heal));
        Assert.NotNull(Loadout.ButtonLimitError([heal, plain, heal, heal], heal));
        Assert.Null(Loadout.ButtonLimitError([heal, heal, heal], plain));
    }

    /// <summary>
    /// Damage falls linearly from 100 at the centre to edge × 100 at the range; for example, at
    /// distance 5 of 10 with edge 0.3, 100 × (1 − 0.7 × 0.5) = 65.
    /// </summary>
    [Theory]
    [InlineData(10, .3, 5, 65)]
    [InlineData(10, .3, 10, 30)]
    [InlineData(10, .3, 10.01, 0)]  // beyond range
    [InlineData(10, .3, -1, 100)]   // negative distance: full damage
    [InlineData(0, .3, 0, 100)]     // zero range hits at contact
    [InlineData(10, 2, 10, 100)]    // edge fraction clamped to 1
    public void PowerDef_DamageAt_falls_off_linearly(double range, double edge, double distance, double expected) =>
        Assert.Equal(expected, new PowerDef("p", "P", 100, (float)range, 1, (float)edge).DamageAt((float)distance), 3);

    [Fact]
    public void ItemDef_Effects_lists_what_the_item_gives_in_french()
    {
        var item = new ItemDef("x", "X", "artifact", 1, Attack: new AttackDef(6, 1.5f, 5, 10), SpeedBonus: .15f, Reduction: .25f,
            Guard: new GuardDef(.4f, 3, 12));
        Assert.Equal("tir automatique : 5 dégâts toutes les 1,5 s, portée 6, +15 % de vitesse, 25 % de dégâts en moins, "
                     + "bouton de garde : 40 % de dégâts en moins pendant 3 s, recharge 12 s", item.Effects());
        Assert.Equal("", D.Item("bois").Effects());
        // Numbers are rounded to two decimals, written with a comma, and lose trailing zeros.
        Assert.Equal(("2,46", "3", "0,1"), (ItemDef.Num(2.456), ItemDef.Num(3.0), ItemDef.Num(0.1f)));
    }

    [Fact]
    public void MonsterScale_Apply_scales_stats_and_floors_hp_at_1()
    {
        var wolf = D.FindMonster("loup")! with { Ranged = new AttackDef(5, 1, 4, 8), Nova = new NovaDef(2, 10, 1, 5) };
        var s = new MonsterScale(Hp: 1.26f, Damage: 2, Speed: .5f).Apply(wolf);
        // Hit points, speed, melee, ranged and nova damage all scale; the expected hit points are
        // a whole number.
        Assert.Equal((38f, 1.5f, 8f, 8f, 20f), (s.MaxHp, s.Speed, s.MeleeDamage, s.Ranged!.Damage, s.Nova!.Damage));
        // A wolf without a leap still has none after scaling.
        Assert.Null(s.Leap);
        // A tiny hit-point factor is floored at 1 hit point.
        Assert.Equal(1f, new MonsterScale(Hp: .01f).Apply(wolf).MaxHp);
    }

    [Fact]
    public void CityRules_default_speech_matches_SpeechRules_defaults()
    {
        Assert.Equal(new SpeechRules(), new CityRules().SpeechOrDefault);
        var own = new SpeechRules(MaxLength: 50);
        // A speech block that is set is returned as the same instance, not a copy.
        Assert.Same(own, new CityRules(Speech: own).SpeechOrDefault);
    }

    [Fact]
    public void NpcBook_lines_fall_back_to_the_default_topic()
    {
        var book = NpcBook.Parse("""
            {"forgeron": {"nom": "Bran", "sujets": {"defaut": ["Salut"], "forge": ["Le feu"], "vide": []}},
             "muet": {"nom": "M", "sujets": {"x": ["a"]}}}
            """);
        Assert.Equal(["Le feu"], book["forgeron"].Lines("forge"));
        // An empty topic and an unknown topic both fall back to the "defaut" lines.
        Assert.Equal(["Salut"], book["forgeron"].Lines("vide"));
        Assert.Equal(["Salut"], book["forgeron"].Lines("autre"));
        // With no "defaut" topic, an unknown topic gives no lines.
        Assert.Empty(book["muet"].Lines("y"));
    }

    [Theory]
    [InlineData("""{"a": {"nom": " ", "sujets": {"x": ["a"]}}}""")]
    [InlineData("""{"a": {"nom": "A", "sujets": {}}}""")]
    [InlineData("""{"a": {"nom": "A"}}""")]
    [InlineData("null")]
    public void NpcBook_rejects_npcs_without_name_or_topics(string json) => Assert.Throws<FormatException>(() => NpcBook.Parse(json));

    const string Rooms = """[{"Id": "s1", "Decision": "d", "Groups": []}, {"Id": "s2", "Decision": "e", "Groups": [{"Name": "g", "Monsters": [{"Mark": "a", "At": [1, 2]}]}]}]""";
    const string Spells = """[{"Id": "f", "Name": "Feu"}, {"Id": "g", "Name": "Glace"}, {"Id": "h", "Name": "Foudre"}]""";

    [Fact]
    public async Task GameDataRegistry_loads_rooms_and_spells_and_draws_from_them()
    {
        var reg = await GameDataRegistry.LoadAsync(Rooms, Spells);
        // Room ids are matched case-insensitively, so "S2" finds s2.
        Assert.Equal("a", reg.GetRoomById("S2").Groups[0].Monsters[0].Mark);   // ids ignore case
        Assert.Equal("s1", reg.GetRoomById("nope").Id);                       // unknown: the first room
        // Two hundred draws are expected to reach both situations.
        Assert.Equal(["s1", "s2"], Enumerable.Range(0, 200).Select(_ => reg.GetRandomSituation().Id).Distinct().Order());
        Assert.Equal(2, reg.GeneratePlayableSpells(2).Distinct().Count());
        // Asking for more spells than exist gives each of the 3 once.
        Assert.Equal(3, reg.GeneratePlayableSpells(10).Distinct().Count());
        // A count of 0 still gives one spell.
        Assert.Single(reg.GeneratePlayableSpells(0));
    }

    [Theory]
    [InlineData("[]", Spells)]
    [InlineData(Rooms, "null")]
    public async Task GameDataRegistry_refuses_empty_data(string rooms, string spells) =>
        await Assert.ThrowsAsync<InvalidOperationException>(() => GameDataRegistry.LoadAsync(rooms, spells));

    [Fact]
    public void TrialMapInfo_reads_the_essai_section()
    {
        var t = TrialMapInfo.FromMapJson("""
            {/* carte */ "layers": [], "essai": {"salle": "r1", "situation": "s1", "origine": [0, 0], "sortie": [2, 3, 4, 5],
             "groupes": [{"nom": "g1", "cases": [[1, 1], [2, 1]]}]}}
            """)!;
        Assert.True(t.InExit(new Vector2(4.9f, 5.5f)));
        Assert.False(t.InExit(new Vector2(5, 3)));
        // Without a goal area, every position counts as inside the goal.
        Assert.True(t.InGoal(new Vector2(99, 99)));                           // no goal: anywhere
        Assert.Equal("g1", t.GroupAt(new Vector2(2.5f, 1.2f))!.Name);
        // Cell (3,1) is not among the group's cells, so there is no group there.
        Assert.Null(t.GroupAt(new Vector2(3, 1)));
        // A map without an "essai" section gives null.
        Assert.Null(TrialMapInfo.FromMapJson("{}"));
    }
}
