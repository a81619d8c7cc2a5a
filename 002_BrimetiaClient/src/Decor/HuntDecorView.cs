/*
 * Turns a built HuntDecor into Godot drawing data, scaling decor pixels by pixelsPerTile / T.
 * Create cuts Below into textures of up to 1024 pixels per side, dropping empty ones, and sorts
 * standing props by scaled foot. Each frame, Draw paints the floor layer; BeginStanding then
 * resets a cursor, and DrawStandingUpTo is called with rising y values so props interleave with
 * other y-ordered drawing. Sheets and textures are loaded from the decor asset folder by name and
 * cached in static dictionaries shared by all views.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using Brimetia.Shared.Sim;
using System;

namespace Brimetia.Client.Decor;

public sealed class HuntDecorView
{
    const int Chunk = 1024;               // 128 tuiles par morceau
    /// <summary>
    /// Failed loads are cached as null too, so a missing sheet is not probed again.
    /// </summary>
    static readonly Dictionary<string, Rgba?> SheetCache = new();
    static readonly Dictionary<string, Texture2D> TextureCache = new();

    int _next;
    Rect2 _view;
    readonly List<(Rect2 dst, ImageTexture tex)> _below = new();
    readonly List<(float foot, Texture2D tex, Rect2 src, Rect2 dst)> _standing = new();

    private HuntDecorView() { }

    /// <summary>Fabrique la vue du map. Null si le thème ne peut pas se dessiner.</summary>
    public static HuntDecorView Create(MapData map, MapDressing dressing, float pixelsPerTile)
    {
        var d = HuntDecor.Build(map, dressing, Sheet);
        if (d == null) return null;
        var vue = new HuntDecorView();
        float k = pixelsPerTile / HuntDecor.T;
        Cut(d.Below, k, vue._below);
        foreach (var prop in d.Standing)
        {
            var feuille = prop.Item;
            vue._standing.Add((
                prop.Foot * k,
                Texture(feuille.Sheet),
                new Rect2(feuille.X, feuille.Y, feuille.W, feuille.H),
                new Rect2(prop.X * k, prop.Y * k, feuille.W * k, feuille.H * k)));
        }
        // The ascending order lets DrawStandingUpTo walk forward with a single cursor.
        vue._standing.Sort((a, b) => a.foot.CompareTo(b.foot));
        return vue;
    }

    /// <summary>L'étage du dessous, tracé en premier.</summary>
    public void Draw(CanvasItem canvas)
    {
        foreach (var (dst, tex) in _below) canvas.DrawTextureRect(tex, dst, false);
    }

    public void BeginStanding(Rect2 view)
    {
        _next = 0;
        // Call this before each pass of DrawStandingUpTo; the 32-pixel growth keeps props that are
        // partly off screen visible.
        _view = view.Grow(32f);
    }
    public void DrawStandingUpTo(CanvasItem canvas, float y)
    {
        // y must not decrease within a pass. Props outside the view still advance the cursor, so
        // they are never reconsidered in that pass.
        while (_next < _standing.Count && _standing[_next].foot <= y)
        {
            var (_, tex, src, dst) = _standing[_next];
            if (dst.Intersects(_view)) canvas.DrawTextureRectRegion(tex, dst, src);
            _next++;
        }
    }

    /// <summary>Découpe en morceaux, écarte le vide, chaque morceau a sa place à l'échelle.</summary>
    static void Cut(Rgba img, float scale, List<(Rect2, ImageTexture)> into)
    {
        for (int y = 0; y < img.H; y += Chunk)
            for (int x = 0; x < img.W; x += Chunk)
            {
                // Edge chunks are trimmed: a width of 2500 gives 1024, 1024 and 452.
                int w = System.Math.Min(Chunk, img.W - x);
                int h = System.Math.Min(Chunk, img.H - y);
                if (img.Empty(x, y, w, h)) continue;
                var part = img.Crop(x, y, w, h);
                // Rgba8 reads Px as four bytes per pixel in RGBA order, the same layout Combined
                // indexes.
                var image = Godot.Image.CreateFromData(w, h, false, Godot.Image.Format.Rgba8, part.Px);
                var tex = ImageTexture.CreateFromImage(image);
                into.Add((new Rect2(x * scale, y * scale, w * scale, h * scale), tex));
            }
    }

    static string PathOf(string name) => $"res://assets/decor/{name}.png";

    // textures chargées une seule fois, gardées en cache
    static Texture2D Texture(string name)
    {
        if (!TextureCache.TryGetValue(name, out var tex))
            TextureCache[name] = tex = GD.Load<Texture2D>(PathOf(name));
        return tex;
    }

    static Rgba? Sheet(string name)
    {
        if (SheetCache.TryGetValue(name, out var rgba)) return rgba;
        string file = PathOf(name);
        Rgba? result = null;
        if (ResourceLoader.Exists(file))
        {
            var image = GD.Load<Texture2D>(file).GetImage();
            if (image != null)
            {
                // Decompressing first lets Convert produce the raw RGBA8 bytes that Rgba wraps.
                if (image.IsCompressed()) image.Decompress();
                image.Convert(Godot.Image.Format.Rgba8);
                result = new Rgba(image.GetWidth(), image.GetHeight(), image.GetData());
            }
        }
        return SheetCache[name] = result;
    }

}
