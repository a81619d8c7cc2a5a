using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Brimetia.Shared.Sim;

namespace Brimetia.Shared.Content;

/// <summary>
/// Le bâtisseur des chasses générées (<see cref="HuntGeneration"/>) : une entrée, un chemin de
/// sections du catalogue reliées raccord à raccord par des couloirs, des détours aux
/// bifurcations, la section de fin au bout ; puis les monstres des situations, les meutes de
/// renfort et les monstres prévus. Même graine, même levée.
/// </summary>
public sealed class HuntGenerator
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    readonly HuntDef _hunt;
    readonly HuntGeneration _profile;
    readonly ContentDefs _content;
    readonly List<RoomDef> _catalogue;
    readonly RoomDef? _end;
    readonly string _version;

    /// <summary>
    /// Le catalogue est l'ensemble des salles de <c>Catalogue</c>, à défaut de la carte de la chasse
    /// (<see cref="PuitsDef.HuntFor"/> y met le sien). La salle de fin, elle, est cherchée parmi
    /// toutes les salles.
    /// </summary>
    public HuntGenerator(HuntDef hunt, List<RoomDef> rooms, ContentDefs content)
    {
        _hunt = hunt;
        _profile = hunt.Generation ?? new HuntGeneration();
        _content = content;
        var catalogue = _profile.Catalogue ?? hunt.Map;
        // Sorted so that the order of the given list never changes a layout.
        _catalogue = rooms.Where(r => r.Hunt == catalogue).OrderBy(r => r.Id, StringComparer.Ordinal).ToList();
        _end = rooms.FirstOrDefault(r => r.Id == _profile.End);
        // The version follows the content of the rooms, not only their names.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(_catalogue.Append(_end))));
        _version = catalogue + "@" + Convert.ToHexString(hash)[..12].ToLowerInvariant();
    }

    /// <summary>
    /// Jusqu'à <paramref name="attempts"/> essais, tous tirés d'un même Random de graine
    /// <paramref name="seed"/> : même graine, même levée. Null si tous échouent.
    /// </summary>
    public HuntLayout? Generate(int seed, int attempts)
    {
        var rng = new Random(seed);
        for (int i = 0; i < attempts; i++)
            if (Attempt(rng, seed) is { } layout) return layout;
        return null;
    }

    /// <summary>Une salle sous l'une des 8 transformations : sa grille et ses ouvertures, dans son repère.</summary>
    sealed record Shape(RoomDef Room, int Transform, string[] Rows, Opening[] Openings)
    {
        public int Width => Rows[0].Length;
        public int Height => Rows.Length;
    }

    /// <summary>Les cases d'un raccord sur le bord, dans l'ordre du raccord, et la direction vers le dehors.</summary>
    sealed record Opening((int X, int Y)[] Cells, int Dx, int Dy);

    sealed class Placed(Shape shape, int x, int y, string role)
    {
        public Shape Shape = shape;
        public int X = x, Y = y;
        public string Role = role;
        public RoomSituation? Situation;
        public readonly List<Opening> Joined = [];
        public readonly List<Placed> Detours = [];
        public readonly List<string> Families = [];

        public bool Floor(int x, int y) =>
            x >= X && y >= Y && x < X + Shape.Width && y < Y + Shape.Height && Shape.Rows[y - Y][x - X] != '#';
    }

    /// <summary>
    /// Transformation <paramref name="n"/> (0 à 7) d'une case d'une grille w×h : miroir gauche-droite
    /// si n ≥ 4, puis n % 4 quarts de tour dans le sens horaire.
    /// </summary>
    static (int X, int Y) Turn(int n, int x, int y, int w, int h)
    {
        if (n >= 4) x = w - 1 - x;
        for (int i = 0; i < n % 4; i++) (x, y, w, h) = (h - 1 - y, x, h, w);
        return (x, y);
    }

    static Shape Transform(RoomDef room, int n)
    {
        int w = n % 2 == 0 ? room.Width : room.Height, h = n % 2 == 0 ? room.Height : room.Width;
        var grid = Enumerable.Range(0, h).Select(_ => new char[w]).ToArray();
        for (int y = 0; y < room.Height; y++)
            for (int x = 0; x < room.Width; x++)
            {
                var (tx, ty) = Turn(n, x, y, room.Width, room.Height);
                grid[ty][tx] = room.Rows[y][x];
            }
        var openings = room.Connectors.Select(c =>
        {
            var cells = Enumerable.Range(c.At, c.Width).Select(i => Turn(n,
                c.Side == "ouest" ? 0 : c.Side == "est" ? room.Width - 1 : i,
                c.Side == "nord" ? 0 : c.Side == "sud" ? room.Height - 1 : i, room.Width, room.Height)).ToArray();
            // The outward direction turns with the room: one step out of the border, transformed.
            var (ox, oy) = c.Side switch { "ouest" => (-1, 0), "est" => (1, 0), "nord" => (0, -1), _ => (0, 1) };
            var (bx, by) = c.Side is "ouest" or "est" ? (c.Side == "ouest" ? 0 : room.Width - 1, c.At) : (c.At, c.Side == "nord" ? 0 : room.Height - 1);
            var (fx, fy) = Turn(n, bx, by, room.Width, room.Height);
            var (gx, gy) = Turn(n, bx + ox, by + oy, room.Width, room.Height);
            return new Opening(cells, gx - fx, gy - fy);
        }).ToArray();
        return new Shape(room, n, grid.Select(r => new string(r)).ToArray(), openings);
    }

    static List<T> Shuffled<T>(IEnumerable<T> items, Random rng)
    {
        var list = items.ToList();
        for (int i = list.Count - 1; i > 0; i--)
        {
            int j = rng.Next(i + 1);
            (list[i], list[j]) = (list[j], list[i]);
        }
        return list;
    }

    static bool Overlap((int X, int Y, int W, int H) a, (int X, int Y, int W, int H) b) =>
        a.X < b.X + b.W && b.X < a.X + a.W && a.Y < b.Y + b.H && b.Y < a.Y + a.H;

    /// <summary>
    /// Accroche au raccord <paramref name="exit"/> de <paramref name="from"/> une des salles
    /// candidates, tournée pour lui présenter un raccord en face, au bout d'un couloir de
    /// <c>Corridor</c> cases. Salles et transformations sont essayées dans un ordre tiré ; la
    /// première qui ne chevauche rien gagne. Null si aucune ne tient.
    /// </summary>
    Placed? Attach(Placed from, Opening exit, IEnumerable<RoomDef> candidates, string role, Random rng,
        List<(int X, int Y, int W, int H)> taken, List<(int X, int Y, int W, int H)> corridors)
    {
        int c = _profile.Corridor;
        int ex = from.X + exit.Cells.Min(p => p.X), ey = from.Y + exit.Cells.Min(p => p.Y);
        // The corridor floor, and the same with its rock on both sides.
        var floor = (X: exit.Dx > 0 ? ex + 1 : exit.Dx < 0 ? ex - c : ex, Y: exit.Dy > 0 ? ey + 1 : exit.Dy < 0 ? ey - c : ey,
            W: exit.Dx != 0 ? c : exit.Cells.Length, H: exit.Dy != 0 ? c : exit.Cells.Length);
        var walled = exit.Dx != 0 ? (floor.X, floor.Y - 1, floor.W, floor.H + 2) : (floor.X - 1, floor.Y, floor.W + 2, floor.H);
        if (taken.Any(t => Overlap(t, walled))) return null;
        foreach (var room in Shuffled(candidates, rng))
            foreach (var (shape, entry) in Shuffled(Enumerable.Range(0, 8).Select(n => Transform(room, n))
                         .SelectMany(s => s.Openings.Where(o => o.Dx == -exit.Dx && o.Dy == -exit.Dy && o.Cells.Length == exit.Cells.Length)
                         .Select(o => (s, o))), rng))
            {
                // The facing opening lies Corridor + 1 cells beyond the exit.
                int x = ex + exit.Dx * (c + 1) - entry.Cells.Min(p => p.X), y = ey + exit.Dy * (c + 1) - entry.Cells.Min(p => p.Y);
                var box = (x, y, shape.Width, shape.Height);
                if (taken.Any(t => Overlap(t, box))) continue;
                taken.Add(box);
                taken.Add(walled);
                corridors.Add(floor);
                from.Joined.Add(exit);
                var placed = new Placed(shape, x, y, role);
                placed.Joined.Add(entry);
                return placed;
            }
        return null;
    }

    HuntLayout? Attempt(Random rng, int seed)
    {
        var g = _profile;
        var impasses = _catalogue.Where(r => r.Kind == "impasse" && r.Id != _profile.End && r.Connectors.Length == 1).ToList();
        if (_end is null || _end.Connectors.Length == 0 || impasses.Count == 0) return null;
        var taken = new List<(int X, int Y, int W, int H)>();
        var corridors = new List<(int X, int Y, int W, int H)>();

        // L'entrée : une impasse, d'où part le chemin.
        var first = Transform(impasses[rng.Next(impasses.Count)], rng.Next(8));
        var entry = new Placed(first, 0, 0, PlacedSection.Entry);
        taken.Add((0, 0, first.Width, first.Height));
        var path = new List<Placed> { entry };
        var open = first.Openings[0];
        var forks = new List<(Placed At, Opening Exit)>();
        int forked = 0;

        // Le chemin : Min à Max sections, la fin comprise. Une section de plus de deux raccords est
        // une bifurcation ; il n'y en a pas plus de MaxForks.
        int count = rng.Next(g.MinSections, g.MaxSections + 1);
        for (int i = 1; i < count; i++)
        {
            var candidates = _catalogue.Where(r => r.Kind is "combat" or "passage" or "bifurcation" or "intersection"
                && r.Id != g.End && r.Connectors.Length >= 2 && (r.Connectors.Length == 2 || forked < g.MaxForks));
            if (Attach(path[^1], open, candidates, PlacedSection.Path, rng, taken, corridors) is not { } next) return null;
            var others = Shuffled(next.Shape.Openings.Where(o => o != next.Joined[0]), rng);
            open = others[0];
            if (others.Count > 1) forked++;
            forks.AddRange(others.Skip(1).Select(o => (next, o)));
            path.Add(next);
        }
        if (Attach(path[^1], open, [_end], PlacedSection.End, rng, taken, corridors) is not { } end) return null;
        path.Add(end);
        // Chaque raccord de plus d'une bifurcation mène, selon DetourChance, à une impasse ; sinon il est muré.
        foreach (var (at, exit) in forks)
            if (rng.NextDouble() < g.DetourChance && Attach(at, exit, impasses, PlacedSection.Detour, rng, taken, corridors) is { } detour)
                at.Detours.Add(detour);
        var sections = path.SelectMany(p => p.Detours.Prepend(p)).ToList();

        // Les monstres des situations, tirées une par section ; l'entrée n'en a pas.
        var marks = new List<(char Mark, int X, int Y, Placed In)>();
        foreach (var s in sections.Where(s => s.Role != PlacedSection.Entry && s.Shape.Room.Situations.Length > 0))
        {
            s.Situation = s.Shape.Room.Situations[rng.Next(s.Shape.Room.Situations.Length)];
            foreach (var m in s.Situation.Groups.SelectMany(gr => gr.Monsters))
            {
                var (x, y) = Turn(s.Shape.Transform, m.At[0], m.At[1], s.Shape.Room.Width, s.Shape.Room.Height);
                marks.Add((m.Mark[0], s.X + x, s.Y + y, s));
            }
        }

        // Les renforts : 1 à MaxFamilies familles tirées, Packs meutes de PackSize monstres de l'une
        // d'elles, petits ou normaux placés par lettre, dans une section du chemin ou un détour.
        var fighting = sections.Where(s => s.Role is PlacedSection.Path or PlacedSection.Detour).ToList();
        var families = new List<string>();
        if (g.Families is { Length: > 0 })
        {
            families = Shuffled(g.Families, rng).Take(rng.Next(1, Math.Min(g.MaxFamilies, g.Families.Length) + 1)).ToList();
            for (int packs = rng.Next(g.Packs[0], g.Packs[1] + 1); packs > 0; packs--)
            {
                var family = families[rng.Next(families.Count)];
                var kin = _content.Monsters.Where(m => m.Family == family && m.Rank is "petit" or "normal" && m.MapMark is { Length: 1 }).ToList();
                if (kin.Count == 0) return null;
                var pack = Enumerable.Range(0, rng.Next(g.PackSize[0], g.PackSize[1] + 1)).Select(_ => kin[rng.Next(kin.Count)].MapMark![0]).ToList();
                if (!Settle(pack, fighting, marks, rng, out var at)) return null;
                if (!at.Families.Contains(family)) at.Families.Add(family);
            }
        }
        // Les monstres prévus : de au moins à au plus de chacun, seuls, aux mêmes distances.
        foreach (var (id, range) in g.Monsters ?? new())
            for (int n = rng.Next(range[0], range[1] + 1); n > 0; n--)
                if (_content.FindMonster(id)?.MapMark is not { Length: 1 } mark || !Settle([mark[0]], fighting, marks, rng, out _)) return null;
        // Le budget borne les monstres de la levée ; ceux de la section de fin n'y comptent pas.
        if (marks.Count(m => m.In.Role != PlacedSection.End) > g.Budget) return null;

        // La grille : les salles, les raccords sans suite murés, les couloirs, puis les marques.
        int minX = taken.Min(t => t.X), minY = taken.Min(t => t.Y);
        int width = taken.Max(t => t.X + t.W) - minX, height = taken.Max(t => t.Y + t.H) - minY;
        var grid = Enumerable.Range(0, height).Select(_ => Enumerable.Repeat('#', width).ToArray()).ToArray();
        foreach (var s in sections)
        {
            for (int y = 0; y < s.Shape.Height; y++)
                for (int x = 0; x < s.Shape.Width; x++)
                    grid[s.Y + y - minY][s.X + x - minX] = s.Shape.Rows[y][x];
            foreach (var o in s.Shape.Openings.Except(s.Joined))
                foreach (var (x, y) in o.Cells) grid[s.Y + y - minY][s.X + x - minX] = '#';
        }
        foreach (var f in corridors)
            for (int y = f.Y; y < f.Y + f.H; y++)
                for (int x = f.X; x < f.X + f.W; x++) grid[y - minY][x - minX] = '.';
        foreach (var m in marks) grid[m.Y - minY][m.X - minX] = m.Mark;
        var point = entry.Shape.Room.DecisionPoint;
        var (px, py) = Turn(first.Transform, point[0], point[1], first.Room.Width, first.Room.Height);
        grid[py - minY][px - minX] = 'P';
        var rows = grid.Select(r => new string(r)).ToArray();

        // L'habillage : un seuil par raccord relié (sa première case et le sens du raccord), une zone
        // par section qui a une ambiance.
        MapDressing? dressing = g.Decor is { } theme
            ? new MapDressing(seed, theme,
                sections.SelectMany(s => s.Joined.Select(o => new DressingThreshold(s.X + o.Cells[0].X - minX, s.Y + o.Cells[0].Y - minY,
                    Math.Sign(o.Cells[^1].X - o.Cells[0].X), Math.Sign(o.Cells[^1].Y - o.Cells[0].Y)))).ToArray(),
                sections.Where(s => s.Shape.Room.Ambiance is not null).Select(s => new DressingZone(s.Shape.Room.Id,
                    s.Shape.Room.Ambiance!, s.X - minX, s.Y - minY, s.Shape.Width, s.Shape.Height)).ToArray())
            : null;
        var map = MapData.Parse(JsonSerializer.Serialize(new { id = _hunt.Id, rows, dressing }, Json));
        if (g.SmallPerNormal is { } small && HuntGeneration.GroupErrors(map, _content, small).Any()) return null;

        var placed = sections.Select(s => new PlacedSection(s.Shape.Room.Id, s.Shape.Room.Kind, s.Situation?.Id ?? "",
            s.Shape.Transform, s.X - minX, s.Y - minY, s.Shape.Width, s.Shape.Height, s.Role, string.Join(",", s.Families))).ToList();
        return new HuntLayout(seed, _version, placed, rows, map, families);
    }

    /// <summary>
    /// Pose des monstres groupés : le premier sur une case tirée, les autres sur les cases voisines,
    /// toutes à <see cref="HuntGeneration.PackFromConnector"/> cases au moins des raccords de la
    /// section et à <see cref="HuntGeneration.PackFromMonsters"/> des monstres déjà posés. Faux si
    /// aucune case ne convient.
    /// </summary>
    bool Settle(List<char> pack, List<Placed> sections, List<(char Mark, int X, int Y, Placed In)> marks, Random rng, out Placed at)
    {
        at = null!;
        bool free(Placed s, int x, int y) => s.Floor(x, y)
            && s.Shape.Openings.All(o => Vector2.Distance(new(x, y), new(s.X + o.Cells[o.Cells.Length / 2].X, s.Y + o.Cells[o.Cells.Length / 2].Y)) >= HuntGeneration.PackFromConnector)
            && marks.All(m => Vector2.Distance(new(x, y), new(m.X, m.Y)) >= HuntGeneration.PackFromMonsters);
        List<(int X, int Y)> around(Placed s, int x, int y) =>
            [.. from dy in new[] { -1, 0, 1 } from dx in new[] { -1, 0, 1 } where (dx, dy) != (0, 0) && free(s, x + dx, y + dy) select (x + dx, y + dy)];
        var spots = (from s in sections
                     from y in Enumerable.Range(s.Y, s.Shape.Height)
                     from x in Enumerable.Range(s.X, s.Shape.Width)
                     where free(s, x, y) && around(s, x, y).Count >= pack.Count - 1
                     select (s, x, y)).ToList();
        if (spots.Count == 0) return false;
        var (section, sx, sy) = spots[rng.Next(spots.Count)];
        var cells = Shuffled(around(section, sx, sy), rng).Prepend((sx, sy)).ToList();
        for (int i = 0; i < pack.Count; i++) marks.Add((pack[i], cells[i].Item1, cells[i].Item2, section));
        at = section;
        return true;
    }
}
