/*
 * Loads one texture per tileset of a TiledMap, ordered by first gid, and paints layer tiles onto a
 * canvas, scaling each map tile to a fixed pixel size. Draw paints only layers whose Above flag
 * matches its argument, so below and above layers need separate calls. Find maps each gid to its
 * tileset, and tiles from sets with no texture are skipped.
 */
using System.Collections.Generic;
using System.Linq;
using Brimetia.Shared.Sim;
using Brimetia.Shared.Tiled;
using Godot;

namespace Brimetia.Client;

/// <summary>
/// Draws the map tile layers (everything except the collisions layer) at the given cell size.
/// </summary>
public sealed class TiledRenderer
{
    readonly TiledMap _map;
    readonly float _px;
    /// <summary>
    /// This list is sorted by FirstGid so Find can scan it backwards. tex is null for the set named
    /// collisions or when the image file does not exist.
    /// </summary>
    readonly List<(TilesetRef set, Texture2D? tex)> _sets = new();

    public TiledRenderer(TiledMap map, float pixelsPerTile)
    {
        _map = map;
        _px = pixelsPerTile;
        foreach (var set in map.Tilesets.OrderBy(t => t.FirstGid))
        {
            string p = $"res://assets/tiles/{set.ImageFile}";
            _sets.Add((set, set.Name == "collisions" || !ResourceLoader.Exists(p) ? null : GD.Load<Texture2D>(p)));
        }
    }

    /// <summary>
    /// True when any non-collision tileset has no texture, meaning its tiles silently go undrawn.
    /// </summary>
    public bool MissingTexture => _sets.Any(s => s.tex is null && s.set.Name != "collisions");

    public void Draw(CanvasItem canvas, bool above = false)
    {
        int ts = _map.TileSize;
        foreach (var layer in _map.Layers)
        {
            if (layer.Above != above)
            {
                continue;
            }
            for (int i = 0; i < layer.Gids.Length; i++)
            {
                uint gid = layer.Gids[i];
                if (gid == 0)
                {
                    continue;
                }
                if (Find(gid) is not var (set, tex))
                {
                    continue;
                }
                // For example, with map width 40, cell i 130 lands at column 10, row 3. Gid 70 in
                // a set with FirstGid 65 and 8 columns is local 5, so the source tile is column 5,
                // row 0.
                int local = (int)gid - set.FirstGid;
                int col = i % _map.Width, row = i / _map.Width;
                var src = new Rect2((local % set.Columns) * ts, (local / set.Columns) * ts, ts, ts);
                canvas.DrawTextureRectRegion(tex, new Rect2(col * _px, row * _px, _px, _px), src);
            }
        }
    }

    (TilesetRef set, Texture2D? tex)? Find(uint gid)
    {
        // Scanning from the highest FirstGid, the first set whose FirstGid is at or below the gid
        // owns it. If that set has no texture, Find returns null rather than falling back to a
        // lower set.
        for (int i = _sets.Count - 1; i >= 0; i--)
        {
            var (set, tex) = _sets[i];
            if (gid >= set.FirstGid)
            {
                return tex is null ? null : (set, tex);
            }
        }
        return null;
    }
}
