using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Brimetia.Shared.Content;

/// <summary>
/// Une salle taillee a la main. Cinq champs en plus de
/// la grille : un <see cref="RoomConnector"/> par bord ouvert, le
/// <see cref="DecisionPoint"/> que chaque moitie joue en secret, les
/// <see cref="RoomClue"/> ecrits dans l'espace, les <see cref="RoomRoute"/>
/// sur lesquels tiennent les issues, et les <see cref="RoomSituation"/> de
/// combat.
/// </summary>
public sealed record RoomDef(
    string Id,
    string Name,
    string Hunt,
    string Kind,
    string Decision,
    string[] Rows,
    RoomConnector[] Connectors,
    int[] DecisionPoint,
    RoomClue[] Clues,
    RoomRoute[] Routes,
    RoomSituation[] Situations,
    int[]? Goal = null,
    string? Ambiance = null)
{
    public static readonly string[] Sides = ["ouest", "est", "nord", "sud"];

    /// <summary>
    /// Chaque espece de salle par son nombre de raccords (minimum, maximum).
    /// </summary>
    public static readonly IReadOnlyDictionary<string, (int Min, int Max)> Kinds =
        new Dictionary<string, (int, int)>
        {
            ["combat"] = (2, 2),
            ["passage"] = (2, 2),
            ["bifurcation"] = (2, 3),
            ["intersection"] = (3, 4),
            ["impasse"] = (1, 1),
            ["elite"] = (1, 1),
        };

    /// <summary>Espece de la section de fin.</summary>
    public const string EliteKind = "elite";

    /// <summary>Largeur exigee de toute ouverture.</summary>
    public const int ConnectorWidth = 3;

    /// <summary>Distance mini entre une ouverture et un coin de la salle.</summary>
    public const int CornerMargin = 2;

    /// <summary>Roche de part et d'autre d'une ouverture : son palier.</summary>
    public const int Landing = 2;

    public int Width => Rows.Length == 0 ? 0 : Rows[0].Length;
    public int Height => Rows.Length;

    /// <summary>En dehors de la grille, c'est du roc.</summary>
    public bool Solid(int x, int y) => x < 0 || y < 0 || x >= Width || y >= Height || Rows[y][x] == '#';

    /// <summary>La salle telle que la voit la simulation (<see cref="Sim.MapData.Parse"/>) :
    /// le point de decision est du sol marque P.</summary>
    public Sim.MapData ToMap()
    {
        // This works on a copy so that Rows is never changed by placing the P mark.
        var rows = Rows.ToArray();
        // DecisionPoint is [x, y], so the row is indexed by the second value.
        var crossing = rows[DecisionPoint[1]].ToCharArray();
        crossing[DecisionPoint[0]] = 'P';
        rows[DecisionPoint[1]] = new string(crossing);
        return Sim.MapData.Parse(JsonSerializer.Serialize(new { id = Id, rows }));
    }

    /// <summary>
    /// JSON reading "null" deserializes to null and is rejected as an empty room.
    /// </summary>
    public static RoomDef Parse(string json) =>
        JsonSerializer.Deserialize<RoomDef>(json, ContentDefs.JsonOptions)
        ?? throw new FormatException("Salle vide");

    /// <summary>Toutes les salles du dossier, dans l'ordre des identifiants.</summary>
    public static IReadOnlyList<RoomDef> LoadAll(string dir) =>
        Directory.Exists(dir)
            ? Directory.GetFiles(dir, "*.json").Select(f => Parse(File.ReadAllText(f))).OrderBy(r => r.Id, StringComparer.Ordinal).ToList()
            : [];

    /// <summary>
    /// Les ouvertures deduites de la grille (premiere case de sol depuis le
    /// bord, chaque mur, sens de lecture) : c'est ce qu'une section construite
    /// a ses raccords voit du dehors.
    /// </summary>
    public IEnumerable<(string Side, int At, int Width)> BorderOpenings()
    {
        foreach (var side in Sides)
        {
            bool horizontal = side is "ouest" or "est";
            int length = horizontal ? Height : Width;
            int? opening = null;
            // The loop runs to length inclusive so that a floor run reaching the end of the wall
            // is still flushed.
            for (int step = 0; step <= length; step++)
            {
                int x = side switch { "ouest" => 0, "est" => Width - 1, _ => step };
                int y = side switch { "nord" => 0, "sud" => Height - 1, _ => step };
                if (step < length && !Solid(x, y)) { opening ??= step; continue; }
                // A run still open at the last cell is closed by the extra step at length, so an
                // opening that touches the far corner is reported too. Its width is step minus
                // start: floor at steps 4, 5 and 6 gives (side, 4, 3).
                if (opening is { } start) yield return (side, start, step - start);
                opening = null;
            }
        }
    }

    /// <summary>
    /// Ce qui rend une salle jouable et qui ne se releve pas a l'ecran : les
    /// raccords (trois cases de large, ancres hors des coins,
    /// double palier de deux cases de sol) et que chaque case de sol est
    /// atteignable depuis les autres.
    /// </summary>
    public List<string> Validate(ContentDefs content)
    {
        var errors = new List<string>();
        void Fail(string e) => errors.Add($"salle {Id} : {e}");
        // Stop here because the later checks assume a rectangular grid. Width is taken from the
        // first row only.
        if (Height < 3 || Rows.Any(r => r.Length != Width)) { Fail("lignes vides ou de longueurs différentes"); return errors; }
        if (Rows.Any(r => r.Any(c => c is not ('#' or '.'))))
            Fail("seuls '#' et '.' sont permis dans les lignes (les monstres viennent des situations)");
        if (content.FindHunt(Hunt) == null && !(Hunt == "puits" && content.Puits != null))
            Fail("chasse inconnue " + Hunt);
        // The null check is needed because Dictionary.TryGetValue throws on a null key.
        if (!Kinds.TryGetValue(Kind ?? "", out var shape)) Fail($"type de section inconnu « {Kind} » ({string.Join(", ", Kinds.Keys)})");
        else if (Connectors.Length < shape.Min || Connectors.Length > shape.Max)
            Fail($"une section {Kind} a {(shape.Min == shape.Max ? $"{shape.Min}" : $"{shape.Min} à {shape.Max}")} raccord(s), pas {Connectors.Length}");
        foreach (var c in Connectors)
        {
            int across = c.Side is "ouest" or "est" ? Height : Width;
            if (c.Width != ConnectorWidth) Fail($"raccord {c.Id} : {c.Width} cases de large au lieu de {ConnectorWidth}");
            // With Width 10 on the north side, At must be between 2 and 5, so that 10 - 2 >= At +
            // 3.
            if (c.At < CornerMargin || c.At + c.Width > across - CornerMargin)
                Fail("raccord " + c.Id + " : trop près d'un coin (" + CornerMargin + " cases de roche au moins)");
            var (dx, dy) = c.Side switch { "ouest" => (1, 0), "est" => (-1, 0), "nord" => (0, 1), _ => (0, -1) };
            bool landed = true;
            for (int i = 0; i < c.Width && landed; i++)
            for (int step = 1; step <= Landing && landed; step++)
            {
                // This walks inward from the wall, steps 1 to Landing, for every cell of the
                // opening. The opening cells themselves are checked against BorderOpenings further
                // down.
                int x = (c.Side == "ouest" ? 0 : c.Side == "est" ? Width - 1 : c.At + i) + dx * step;
                int y = (c.Side == "nord" ? 0 : c.Side == "sud" ? Height - 1 : c.At + i) + dy * step;
                if (Solid(x, y)) landed = false;
            }
            if (!landed) Fail($"raccord {c.Id} : pas de palier de {Landing} cases de sol derrière l'ouverture");
        }
        // Both lists are sorted because BorderOpenings yields in the order of Sides and connectors
        // come in file order. The comparison also fails when the grid has an opening that no
        // connector declares.
        var declared = Connectors.Select(c => (c.Side, c.At, c.Width)).OrderBy(c => c).ToList();
        var found = BorderOpenings().OrderBy(c => c).ToList();
        if (!declared.SequenceEqual(found)) Fail($"raccords déclarés ({string.Join(", ", declared)}) différents des ouvertures du bord ({string.Join(", ", found)})");
        foreach (var dup in Connectors.GroupBy(c => c.Id).Where(g => g.Count() > 1)) Fail("raccord en double " + dup.Key);
        if (DecisionPoint is not { Length: 2 } || Solid(DecisionPoint[0], DecisionPoint[1])) Fail("point de décision hors du sol");
        if (Situations.Length == 0) Fail("aucune situation de combat");
        if (Kind == "impasse" && (Goal is not { Length: 2 } || Solid(Goal[0], Goal[1]))) Fail("une impasse a un fond (« goal ») sur le sol");
        var groups = Situations.SelectMany(s => s.Groups).Select(g => g.Name).ToHashSet();
        foreach (var route in Routes)
            foreach (var name in (route.Wakes ?? []).Concat(route.Asleep ?? []).Append(route.First).OfType<string>())
                if (!groups.Contains(name)) Fail($"tracé « {route.Name} » : groupe inconnu « {name} »");
        foreach (var situation in Situations)
            foreach (var group in situation.Groups)
            {
                foreach (var monster in group.Monsters)
                {
                    // A mark that is not exactly one character is looked up as '?'.
                    var def = content.MonsterByMark(monster.Mark is { Length: 1 } ? monster.Mark[0] : '?');
                    if (def == null) Fail(group.Name + " : lettre de monstre inconnue « " + monster.Mark + " »");
                    else if (def.Rank is "boss" or EliteKind && Kind != EliteKind)
                        Fail(group.Name + " : " + def.Name + " est une élite ou un boss, réservés à la section de fin");
                    if (monster.At is not { Length: 2 } || Solid(monster.At[0], monster.At[1])) Fail(group.Name + " : monstre hors du sol");
                }
            }
        // The flood fill only runs on an otherwise valid room. A valid decision point guarantees
        // at least one floor cell, so First() cannot throw.
        if (errors.Count > 0) return errors;
        // la grille entiere est d'un seul tenant
        var all = new HashSet<(int, int)>();
        for (int y = 0; y < Height; y++) for (int x = 0; x < Width; x++) if (!Solid(x, y)) all.Add((x, y));
        var seen = new HashSet<(int, int)> { all.First() };
        var todo = new Stack<(int, int)>(seen);
        while (todo.Count > 0)
        {
            var (x, y) = todo.Pop();
            foreach (var next in new[] { (x + 1, y), (x - 1, y), (x, y + 1), (x, y - 1) })
                if (all.Contains(next) && seen.Add(next)) todo.Push(next);
        }
        if (seen.Count != all.Count) Fail($"{all.Count - seen.Count} cases de sol coupées du reste de la salle");
        // et un monstre en ligne droite le long d'un tracé ne le barre pas
        var map = ToMap();
        // The loop stops at the first blocked spot, so each route reports at most one error.
        foreach (var route in Routes)
            foreach (var spot in Walk(route))
                if (map.CircleCollides(spot, 0.35f))
                { Fail($"tracé « {route.Name} » bloqué vers ({spot.X:0.0}, {spot.Y:0.0})"); break; }
        return errors;
    }

    /// <summary>Les points enfiles par un tracé, d'ancre en ancre, tous les dixiemes de case.</summary>
    public static IEnumerable<Vector2> Walk(RoomRoute route)
    {
        // Route anchors are cell indices, and 0.5 is added to sample from cell centres.
        var pts = route.Points.Select(p => new Vector2(p[0] + 0.5f, p[1] + 0.5f)).ToArray();
        for (int i = 0; i + 1 < pts.Length; i++)
        {
            // Segments are sampled every tenth of a cell. A length of 1.0 gives 10 steps. Two
            // identical anchors still give one step.
            int steps = Math.Max(1, (int)(Vector2.Distance(pts[i], pts[i + 1]) / 0.1f));
            // The segment end is excluded here so shared anchors are not yielded twice. Only the
            // final anchor is added after the loop.
            for (int k = 0; k < steps; k++) yield return Vector2.Lerp(pts[i], pts[i + 1], k / (float)steps);
        }
        if (pts.Length > 0) yield return pts[^1];
    }

    public static float Length(RoomRoute route)
    {
        float total = 0;
        // The result is in cell units without the 0.5 offset, which does not change the distances
        // compared with Walk.
        for (int i = 0; i + 1 < route.Points.Length; i++)
            total += Vector2.Distance(
                new Vector2(route.Points[i][0], route.Points[i][1]),
                new Vector2(route.Points[i + 1][0], route.Points[i + 1][1]));
        return total;
    }
}
