using System.Numerics;
using System.Text.Json;

namespace Brimetia.Shared.Sim;

/// <summary>
/// La carte telle que la voit la simulation, en cases : la case (x, y) couvre [x, x+1) × [y, y+1),
/// et tout ce qui sort de la grille est du roc. Serveur et client la lisent du même JSON et
/// exécutent le même code, donc obtiennent les mêmes réponses.
/// </summary>
public sealed class MapData
{
    static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };
    static readonly (int X, int Y)[] Steps = [(1, 0), (-1, 0), (0, 1), (0, -1)];

    readonly bool[] _solid;

    MapData(int width, int height, bool[] solid) { Width = width; Height = height; _solid = solid; }

    public int Width { get; }
    public int Height { get; }
    /// <summary>The Tiled map this was read from; null for a map of rows (« monde d'essai »).</summary>
    public TiledMap? Tiled { get; private init; }
    /// <summary>Decor tile map carried by a map of rows, drawn only if its textures exist.</summary>
    public TiledMap? Decor { get; private init; }
    public MapDressing? Dressing { get; private init; }
    public IReadOnlyList<MapObject> Objects { get; private init; } = [];
    /// <summary>Spawns sit at cell centres, in reading order (row by row).</summary>
    public IReadOnlyList<Vector2> PlayerSpawns { get; private init; } = [];
    public IReadOnlyList<Vector2> MonsterSpawns { get; private init; } = [];
    public IReadOnlyList<Vector2> BossSpawns { get; private init; } = [];
    /// <summary>Cells marked with a lowercase letter (a <c>MonsterDef.MapMark</c>).</summary>
    public IReadOnlyList<(char Mark, Vector2 Pos)> MarkedSpawns { get; private init; } = [];

    /// <summary>
    /// Reads a Tiled map (anything with "layers", see <see cref="TiledMap.Parse"/>) or a map of rows:
    /// <code>{"id": "...", "rows": ["#####", "#P.a#", ...],
    ///  "decor": { Tiled map JSON }?,
    ///  "dressing": {"seed": 1, "theme": "deep-caves",
    ///               "seuils": [{"x","y","ax","ay"}], "zones": [{"room","ambiance","x","y","w","h"}]}?}</code>
    /// In rows, '#' is rock and any other character floor; 'P' marks a player spawn, 'M' a monster of
    /// the random pool, 'B' a boss, and a lowercase letter a monster by its map letter. A short row is
    /// padded with rock. The dressing field names match <see cref="MapDressing"/> in any case.
    /// </summary>
    public static MapData Parse(string json)
    {
        if (TiledMap.Looks(json))
        {
            var tiled = TiledMap.Parse(json);
            return new MapData(tiled.Width, tiled.Height, tiled.Solid) { Tiled = tiled, Objects = tiled.Objects };
        }
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var rows = root.GetProperty("rows").EnumerateArray().Select(r => r.GetString() ?? "").ToArray();
        int w = rows.Length == 0 ? 0 : rows.Max(r => r.Length), h = rows.Length;
        var solid = new bool[w * h];
        List<Vector2> players = [], monsters = [], bosses = [];
        List<(char, Vector2)> marked = [];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                char c = x < rows[y].Length ? rows[y][x] : '#';
                solid[y * w + x] = c == '#';
                var at = new Vector2(x + .5f, y + .5f);
                if (c == 'P') players.Add(at);
                else if (c == 'M') monsters.Add(at);
                else if (c == 'B') bosses.Add(at);
                else if (char.IsAsciiLetterLower(c)) marked.Add((c, at));
            }
        return new MapData(w, h, solid)
        {
            PlayerSpawns = players, MonsterSpawns = monsters, BossSpawns = bosses, MarkedSpawns = marked,
            Decor = root.TryGetProperty("decor", out var d) && d.ValueKind == JsonValueKind.Object
                ? TiledMap.Parse(d.GetRawText()) : null,
            Dressing = root.TryGetProperty("dressing", out var dr) ? dr.Deserialize<MapDressing>(Options) : null,
        };
    }

    /// <summary>En dehors de la grille, c'est du roc.</summary>
    public bool IsSolid(int x, int y) => x < 0 || y < 0 || x >= Width || y >= Height || _solid[y * Width + x];

    public MapObject? FindObject(int id) => Objects.FirstOrDefault(o => o.Id == id);

    /// <summary>
    /// Does the circle (centre and radius in tiles) overlap a solid cell? Merely touching a cell's
    /// edge is not a collision. Plain float arithmetic only, so client and server agree to the bit.
    /// </summary>
    public bool CircleCollides(Vector2 c, float r)
    {
        for (int y = (int)MathF.Floor(c.Y - r); y <= (int)MathF.Floor(c.Y + r); y++)
            for (int x = (int)MathF.Floor(c.X - r); x <= (int)MathF.Floor(c.X + r); x++)
            {
                if (!IsSolid(x, y)) continue;
                // Distance from the centre to the nearest point of the cell.
                float dx = c.X - Math.Clamp(c.X, x, x + 1f), dy = c.Y - Math.Clamp(c.Y, y, y + 1f);
                if (dx * dx + dy * dy < r * r) return true;
            }
        return false;
    }

    /// <summary>
    /// True when no solid cell lies on the segment, both end cells included. Walks the cells the
    /// segment crosses; through the exact corner of four cells, both side cells must be free.
    /// </summary>
    public bool HasLineOfSight(Vector2 a, Vector2 b)
    {
        int x = (int)MathF.Floor(a.X), y = (int)MathF.Floor(a.Y);
        int ex = (int)MathF.Floor(b.X), ey = (int)MathF.Floor(b.Y);
        var d = b - a;
        int sx = Math.Sign(d.X), sy = Math.Sign(d.Y);
        // t runs from 0 (a) to 1 (b); tx/ty is where the next vertical/horizontal cell edge is crossed.
        float stepX = sx == 0 ? float.PositiveInfinity : 1f / MathF.Abs(d.X);
        float stepY = sy == 0 ? float.PositiveInfinity : 1f / MathF.Abs(d.Y);
        float tx = sx == 0 ? float.PositiveInfinity : (sx > 0 ? x + 1 - a.X : a.X - x) * stepX;
        float ty = sy == 0 ? float.PositiveInfinity : (sy > 0 ? y + 1 - a.Y : a.Y - y) * stepY;
        if (IsSolid(x, y)) return false;
        // Each turn moves at least one axis towards its end cell, and never past it.
        while (x != ex || y != ey)
        {
            bool moveX = y == ey || (x != ex && tx <= ty);
            bool moveY = x == ex || (y != ey && ty <= tx);
            if (moveX && moveY && (IsSolid(x + sx, y) || IsSolid(x, y + sy))) return false;
            if (moveX) { x += sx; tx += stepX; }
            if (moveY) { y += sy; ty += stepY; }
            if (IsSolid(x, y)) return false;
        }
        return true;
    }

    /// <summary>
    /// Unit direction from <paramref name="from"/> to the centre of the next cell of a shortest
    /// four-way path towards <paramref name="to"/>; straight at <paramref name="to"/> once in its cell.
    /// The target cell itself may be solid (an object against a wall). Null when no path exists.
    /// </summary>
    public Vector2? PathDirection(Vector2 from, Vector2 to)
    {
        int fx = (int)MathF.Floor(from.X), fy = (int)MathF.Floor(from.Y);
        int tx = (int)MathF.Floor(to.X), ty = (int)MathF.Floor(to.Y);
        if (fx == tx && fy == ty) return to == from ? Vector2.Zero : Vector2.Normalize(to - from);
        if (IsSolid(fx, fy) || tx < 0 || ty < 0 || tx >= Width || ty >= Height) return null;
        // Breadth-first from the target, until the start cell knows its distance (steps + 1; 0 = unseen).
        var dist = new int[Width * Height];
        var todo = new Queue<(int X, int Y)>();
        dist[ty * Width + tx] = 1;
        todo.Enqueue((tx, ty));
        while (todo.Count > 0 && dist[fy * Width + fx] == 0)
        {
            var (x, y) = todo.Dequeue();
            foreach (var (sx, sy) in Steps)
                if (!IsSolid(x + sx, y + sy) && dist[(y + sy) * Width + x + sx] == 0)
                {
                    dist[(y + sy) * Width + x + sx] = dist[y * Width + x] + 1;
                    todo.Enqueue((x + sx, y + sy));
                }
        }
        int here = dist[fy * Width + fx];
        if (here == 0) return null;
        // The first neighbour (east, west, south, north) one step nearer the target.
        foreach (var (sx, sy) in Steps)
        {
            int nx = fx + sx, ny = fy + sy;
            if ((!IsSolid(nx, ny) || (nx == tx && ny == ty)) && dist[ny * Width + nx] == here - 1)
                return Vector2.Normalize(new Vector2(nx + .5f, ny + .5f) - from);
        }
        return null;
    }
}
