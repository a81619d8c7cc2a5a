/*
 * Builds a pixel image of a map's floor and walls, plus a list of props drawn above it, using one
 * seeded random generator. Build runs fixed passes in order: floor tiles, wall tiles assembled
 * from neighbour tests, threshold props, zone ambiance groups, and then random scatter. Each
 * reserving placement marks the cells it covers, plus a one-cell margin, in a shared set, so later
 * passes avoid earlier props. Spawn cells are kept in a second set that keeps props away from
 * them. Props with a positive Up go to Standing; all others are blended straight into Below.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Brimetia.Shared.Sim;

namespace Brimetia.Client.Decor;

/// <summary>
/// Foot is the pixel row used for depth sorting, two pixels above the sprite's bottom edge: Y 40
/// with H 16 gives 54.
/// </summary>
public sealed record StandingProp(DecorProp Item, int X, int Y) { public int Foot => Y + Item.H - 2; }

public sealed class HuntDecor
{
    /// <summary>
    /// Tile size in pixels.
    /// </summary>
    public const int T = 8;

    readonly MapData _map;
    readonly DecorTheme _theme;                               // thème
    readonly Func<string, Rgba?> _sheets;
    readonly Random _rng;
    readonly int _w, _h;                                      
    public Rgba Below { get; }                                // étage du dessous
    public List<StandingProp> Standing { get; } = new();      // props debout, triés au pied
    readonly HashSet<(int x, int y)> _used   = new();         // cases déjà prises
    readonly HashSet<(int x, int y)> _marks  = new();         // cases des spawns
    readonly Dictionary<string, Rgba> _walls = new();         // murs assemblés par forme, mis en cache


    HuntDecor(MapData map, MapDressing dressing, DecorTheme theme, Func<string, Rgba?> sheets)
    {
        _map = map;
        _theme = theme;
        _sheets = sheets;
        // Every random choice in every pass draws from this one generator, so reordering passes or
        // draws changes the whole layout.
        _rng = new Random(dressing.Seed);
        _w = map.Width; _h = map.Height;
        Below = new Rgba(_w * T, _h * T);
        // Spawn positions are truncated to whole cells; for marked spawns only the second tuple
        // element is used.
        foreach (var m in map.PlayerSpawns.Concat(map.MonsterSpawns).Concat(map.BossSpawns)
                     .Concat(map.MarkedSpawns.Select(m => m.Item2)))
            _marks.Add(((int)m.X, (int)m.Y));
    }

    public static HuntDecor Build(MapData map, MapDressing dressing, Func<string, Rgba?> sheets)
    {
        // Returns null when the theme name is unknown or when its tileset or props sheet cannot be
        // loaded.
        if (!(DecorThemes.All.TryGetValue(dressing.Theme, out var theme) &&
              sheets(theme.Tileset) != null && sheets(theme.Props) != null)) return null;

        // The order matters: walls are blended over the floor, and thresholds and zones reserve
        // cells before Scatter fills what is left.
        var d = new HuntDecor(map, dressing, theme, sheets);
        d.Floors();
        d.Walls();
        d.Thresholds(dressing.Seuils ?? Array.Empty<DressingThreshold>());
        foreach (var zone in dressing.Zones ?? Array.Empty<DressingZone>())
            if (zone.Ambiance is { } nom && DecorThemes.Ambiances.TryGetValue(nom, out var ambiance))
                d.Dress(zone, ambiance);
        d.Scatter();
        return d;
    }

    /// <summary>
    /// Cells outside the map count as wall, so border tiles get edge pieces and props cannot reach
    /// past the edge.
    /// </summary>
    bool Wall(int x, int y) => x < 0 || y < 0 || x >= _w || y >= _h || _map.IsSolid(x, y);
    Rgba Sheet(string name) => _sheets(name);
    /// <summary>
    /// Draws r in [0, total) and subtracts weights until r goes negative; with weights 3 and 1, a
    /// draw of 2 gives index 0 and a draw of 3 gives index 1.
    /// </summary>
    int Pick<TV>(IReadOnlyList<(TV value, int w)> weighted)
    {
        int r = _rng.Next(weighted.Sum(w => w.w));
        for (int i = 0; i < weighted.Count; i++) { r -= weighted[i].w; if (r < 0) return i; }
        return weighted.Count - 1;
    }



    void Floors()
    {
        var ts = Sheet(_theme.Tileset);
        for (int y = 0; y < _h; y++)
            for (int x = 0; x < _w; x++)
            {
                // Each cell makes its own draw, so floor variants are mixed cell by cell.
                var (tx, ty) = _theme.Floor[Pick(_theme.Floor)].Item1;
                Below.Blend(ts, tx * T, ty * T, T, T, x * T, y * T);
            }
    }


    /// <summary>
    /// Faces are three rows tall, counted from the floor below. A wall directly above floor gets
    /// row 2, two cells above it gets row 1, and three cells above gets row 0. Deeper walls get
    /// null, and so do walls whose face would reach past the map bottom.
    /// </summary>
    int? FaceRow(int x, int y)   //quel étage doit porter le visage ?
    {
        if (!Wall(x, y)) return null;
        if (!Wall(x, y + 1)) return 2;
        if (!Wall(x, y + 2) && y + 2 < _h) return 1;
        if (Wall(x, y + 2) && !Wall(x, y + 3) && y + 3 < _h) return 0;
        return null;
    }

    void Walls()
    {
        var ts = Sheet(_theme.Tileset);
        var pieces = new List<(int tx, int ty)>();
        for (int y = 0; y < _h; y++)
            for (int x = 0; x < _w; x++)
            {
                if (!Wall(x, y)) continue;
                pieces.Clear();
                // Face tiles repeat every four columns. A wall beside a face column that is not a
                // face itself gets the end cap for that face's row.
                if (FaceRow(x, y) is { } surface) pieces.Add(_theme.Face[surface][x % 4]);
                else
                {
                    if (FaceRow(x + 1, y) is { } e) pieces.Add(_theme.FaceEndL[e]);
                    if (FaceRow(x - 1, y) is { } g) pieces.Add(_theme.FaceEndR[g]);
                }
                if (!Wall(x + 1, y)) pieces.Add(_theme.SideR);
                if (!Wall(x - 1, y)) pieces.Add(_theme.SideL);
                if (!Wall(x, y - 1)) pieces.Add(_theme.Bottom[x % 4]);
                // Inner corners appear where the side and top neighbours are wall but the diagonal
                // between them is open.
                if (Wall(x + 1, y) && Wall(x, y - 1) && !Wall(x + 1, y - 1)) pieces.Add(_theme.CornerUR);
                if (Wall(x - 1, y) && Wall(x, y - 1) && !Wall(x - 1, y - 1)) pieces.Add(_theme.CornerUL);

                Below.Blend(Combined(ts, pieces), 0, 0, T, T, x * T, y * T);
            }
    }

    /// <summary>Assemble les formes : premier opaque gagne, ailleurs coupé.</summary>
    Rgba Combined(Rgba ts, List<(int tx, int ty)> pieces)
    {
        // The key is the ordered piece list, and the same pieces in another order can composite
        // differently, because the first opaque pixel wins.
        var key = string.Join(";", pieces);
        if (_walls.TryGetValue(key, out var cached)) return cached;  //un mur par formes: du cache
        var img = new Rgba(T, T);
        var done = new bool[T * T];
        var cut  = new bool[T * T];
        // Every pixel starts fully opaque; only cut pixels become transparent at the end.
        for (int p = 0; p < T * T; p++) img.Px[p * 4 + 3] = 255;
        foreach (var (tx, ty) in pieces)
            for (int v = 0; v < T; v++)
                for (int u = 0; u < T; u++)
                {
                    int i = ((ty * T + v) * ts.W + tx * T + u) * 4;
                    int q = v * T + u;
                    // A transparent source pixel marks its spot for cutting even when an earlier
                    // piece has already filled it. Near-black pixels, with R+G+B at most 30, do
                    // not fill the spot, so a later piece can show through.
                    if (ts.Px[i + 3] == 0) { cut[q] = true; continue; }
                    if (done[q] || ts.Px[i] + ts.Px[i + 1] + ts.Px[i + 2] <= 30) continue;
                    Buffer.BlockCopy(ts.Px, i, img.Px, q * 4, 4);
                    done[q] = true;
                }
        // Cuts are applied after all pieces, so transparency from any piece beats colour from any
        // other.
        for (int p = 0; p < T * T; p++) if (cut[p]) img.Px[p * 4 + 3] = 0;
        return _walls[key] = img;
    }

    /// <summary>
    /// Uses a square test: r 2 covers a 5x5 block around the cell.
    /// </summary>
    bool NearMark(int x, int y, int r) => _marks.Any(m => Math.Abs(m.x - x) <= r && Math.Abs(m.y - y) <= r);

    /// <summary>
    /// Counts the open cells in the 5x5 block around the cell, itself included; 25 means no wall
    /// within two cells.
    /// </summary>
    int Room(int x, int y)
    {
        int n = 0;
        for (int dy = -2; dy <= 2; dy++)
            for (int dx = -2; dx <= 2; dx++)
                if (!Wall(x + dx, y + dy)) n++;
        return n;
    }

    bool Clear(int x, int y, int r)
    {
        for (int dy = -r; dy <= r; dy++)
            for (int dx = -r; dx <= r; dx++)
                if (Wall(x + dx, y + dy)) return false;
        return true;
    }

    /// <returns>Vrai si le prop est posé sur la case (x,y)</returns>
    bool Place(DecorProp item, int x, int y, bool reserve = true)
    {
        var w = item.W; var h = item.H;
        // Sprites whose width is not a multiple of T are centred on the cell's middle: w 12 at x 5
        // gives px 40+4-6 = 38. The bottom edge sits on the bottom of cell y.
        int px = w % T != 0 ? x * T + 4 - w / 2 : x * T;
        int top = (y + 1) * T - h;
        // pas de sortie hors de la map
        if (top < 0 || px < 0 || px + w > _w * T) return false;
        
        int cx1 = px / T, cx2 = (px + w - 1) / T, cy1 = top / T, cy2 = (top + h - 1) / T;
        for (int cx = cx1; cx <= cx2; cx++)
        {
            // Every cell in the bottom row must be open. Higher cells may overlap a wall only
            // where that wall shows a face, so tall props can stand in front of faces but never
            // over wall tops.
            if (Wall(cx, cy2)) return false;
            for (int cy = cy1; cy < cy2; cy++)
            {
                if (!Wall(cx, cy)) continue;
                if (FaceRow(cx, cy) == null) return false;
            }
        }
        // With reserve false, overlap with reserved cells is allowed and nothing gets reserved.
        if (reserve)

            for (int cx = cx1; cx <= cx2; cx++)
                for (int cy = cy1; cy <= cy2; cy++)
                    if (_used.Contains((cx, cy))) return false;


        // Standing props are drawn later in foot order; the others are baked into Below at once.
        if (item.Up > 0)
            Standing.Add(new StandingProp(item, px, top));
        else Below.Blend(Sheet(item.Sheet), item.X, item.Y, w, h, px, top);
        if (reserve)
            // marge ici
            for (int cx = cx1 - 1; cx <= cx2 + 1; cx++)
                for (int cy = cy1 - 1; cy <= cy2 + 1; cy++)
                    _used.Add((cx, cy));
        return true;
    }


    void Scatter()
    {
        for (int y = 0; y < _h; y++)
            for (int x = 0; x < _w; x++)
            {
                // Skips walls and any cell within two cells of a spawn.
                if (Wall(x, y) || _marks.Contains((x, y)) || NearMark(x, y, 2)) continue;
                int walls = (Wall(x + 1, y) ? 1 : 0) + (Wall(x - 1, y) ? 1 : 0) + (Wall(x, y + 1) ? 1 : 0) + (Wall(x, y - 1) ? 1 : 0);
                int room = Room(x, y);
                // Cells touching a wall with room 14 or more get a prop with the theme's Density
                // chance. A tall prop is possible only with a wall directly above and room 16 or
                // more, at a 25% chance. Otherwise a fresh draw picks medium 45% of the time, else
                // small. Failed placements are simply dropped.
                if (walls > 0 && room >= 14 && _rng.NextDouble() < _theme.Density)
                {
                    var pool = Wall(x, y - 1) && room >= 16 && _rng.NextDouble() < 0.25 ? _theme.Tall
                        : _rng.NextDouble() < 0.45 ? _theme.Medium : _theme.Small;
                    Place(pool[Pick(pool)].Item1, x, y, true);
                }
                else if (walls == 0 && room >= 25 && _rng.NextDouble() < _theme.Sprinkle)
                    Place(_theme.Small[Pick(_theme.Small)].Item1, x, y, true);
            }
    }

    void Thresholds(IEnumerable<DressingThreshold> seuils)
    {
        var o = _theme.Threshold;
        if (o == null || Sheet(o.Sheet) == null) return;
        foreach (var s in seuils)
            foreach (int v in new[] { 0, 2 })
            {
                // Uses the cells at offsets 0 and 2 along (Ax, Ay): X 10, Y 4, Ax 1, Ay 0 gives
                // (10,4) and (12,4). Each cell is reserved even when it is a wall, but without a
                // margin.
                int x = s.X + s.Ax * v, y = s.Y + s.Ay * v;
                if (!Wall(x, y)) Place(o, x, y, false);
                _used.Add((x, y));
            }
    }

    void Dress(DressingZone zone, DecorAmbiance ambiance)
    {
        int floor = 0;
        for (int y = zone.Y; y < zone.Y + zone.H; y++)
            for (int x = zone.X; x < zone.X + zone.W; x++)
                if (!Wall(x, y)) floor++;
        foreach (var g in ambiance.Groups)
        {
            // A group is skipped entirely if any of its item sheets is missing.
            if (g.Items.Any(i => Sheet(i.Item1.Sheet) == null)) continue;
            // For example, 200 floor cells at Per100 3 give 6, or Min if that is larger. Attempts
            // are capped at 40 per wanted prop.
            int count = Math.Max(g.Min, (int)Math.Round(floor * g.Per100 / 100.0));
            for (int done = 0, tries = 0; done < count && tries < count * 40; tries++)
            {
                // Positions stay 3 cells in from the left, top and right edges and 2 from the
                // bottom. Max keeps the range non-empty in narrow zones: width 5 yields only X+3.
                int x = _rng.Next(zone.X + 3, Math.Max(zone.X + 4, zone.X + zone.W - 3));
                int y = _rng.Next(zone.Y + 3, Math.Max(zone.Y + 4, zone.Y + zone.H - 2));
                if (Wall(x, y) || NearMark(x, y, g.FromMarks)) continue;
                if (g.Spot == DecorSpot.Open && !Clear(x, y, 1)) continue;
                if (g.Spot == DecorSpot.Wide && !Clear(x, y, 2)) continue;
                if (g.Spot == DecorSpot.AgainstWall && !(Wall(x, y - 1) && !Wall(x - 1, y) && !Wall(x + 1, y))) continue;
                if (Place(g.Items[Pick(g.Items)].Item1, x, y)) done++;
            }
        }
    }

}
