using System;
using System.Collections.Generic;
using Godot;
using Brimetia.Shared.Sim;

namespace Brimetia.Client;

// the dark over the map: what is out of sight from the eye is shaded, what is in sight is clear.
//
// the dark is written into a texture (alpha 0 seen, 255 unseen) with linear filtering, and the
// array beside it fades towards the target over FadeSeconds, so a step in sight comes out as a ramp.
public partial class SightVeil : Node2D
{
    public const float Hidden = 0.9f;
    private const int Radius = 26;

    // how long a cell takes to fade fully between seen and unseen
    private const float FadeSeconds = 0.18f;
    // texels per cell along each axis
    private const int Texels = 2;

    private readonly MapData _map;
    private readonly float _px;
    private readonly int _w, _h;
    private readonly float[] _target, _shown;
    private readonly byte[] _bytes;
    private readonly Image _image;
    private readonly ImageTexture _texture;
    /// <summary>
    /// no real cell, so the first look always differs and computes.
    /// </summary>
    private Vector2I _eyeCell = new(int.MinValue, int.MinValue);
    // the first look sets the veil at once instead of fading into it
    private bool _first = true;

    public SightVeil(MapData map, float pixelsPerTile)
    {
        _map = map;
        _px = pixelsPerTile;
        // one extra cell on every side, so map cells -1..Width and -1..Height have a slot; map
        // cell (x, y) lives at index (y + 1) * _w + x + 1.
        _w = map.Width + 2;
        _h = map.Height + 2;
        _target = new float[_w * _h];
        _shown = new float[_w * _h];
        Array.Fill(_target, Hidden);
        Array.Fill(_shown, Hidden);
        // two bytes per texel; a 10x8 map gives 12x10 cells, 24x20 texels, 960 bytes.
        _bytes = new byte[_w * _h * Texels * Texels * 2];   // LA8: luminance, then the unseen-ness as alpha
        WriteBytes();
        _image = Image.CreateFromData(_w * Texels, _h * Texels, false, Image.Format.La8, _bytes);
        _texture = ImageTexture.CreateFromImage(_image);
        // linear filtering so the dark edge ramps between texels instead of stepping
        TextureFilter = TextureFilterEnum.Linear;
        // fading only runs after a look has changed the target
        SetProcess(false);
    }

    public void LookFrom(Vector2 eye)
    {
        var c = new Vector2I(Mathf.FloorToInt(eye.X), Mathf.FloorToInt(eye.Y));
        // sight is only recomputed when the eye enters a new cell, not on moves within one.
        if (c == _eyeCell) return;
        _eyeCell = c;
        Compute(eye);
        // the first look shows the target at once and draws, with no fade.
        if (_first) { _first = false; Array.Copy(_target, _shown, _shown.Length); Upload(); QueueRedraw(); return; }
        SetProcess(true);
    }

    public override void _Process(double delta)
    {
        // scaled by Hidden so a full swing between 0 and Hidden takes FadeSeconds; a 0.09 s frame
        // moves a cell halfway.
        float step = (float)delta / FadeSeconds * Hidden;
        bool moving = false;
        for (int i = 0; i < _shown.Length; i++) {
            float s = _shown[i], t = _target[i];
            if (s == t) continue;
            _shown[i] = s < t ? Mathf.Min(t, s + step) : Mathf.Max(t, s - step);
            moving = true;
        }
        if (moving) Upload(); else SetProcess(false);
    }

    public override void _Draw()
    {
        if (_first) return;           // nothing computed yet
        // starts one cell up and left, where the border cell at index 0 sits.
        var r = new Rect2(-_px, -_px, _w * _px, _h * _px);
        DrawTextureRect(_texture, r, false, new Color(Lighting.Tint, 1f), false);
        // the rest of the plane, in the same tint, so what lies beyond the map reads as unseen
        float pad = 200f * _px;
        // alpha Hidden matches an unseen cell, so the map edge does not show a seam.
        var grey = new Color(Lighting.Tint, Hidden);
        DrawRect(new Rect2(r.Position.X - pad, r.Position.Y - pad, r.Size.X + 2 * pad, pad), grey);
        DrawRect(new Rect2(r.Position.X - pad, r.End.Y, r.Size.X + 2 * pad, pad), grey);
        DrawRect(new Rect2(r.Position.X - pad, r.Position.Y, pad, r.Size.Y), grey);
        DrawRect(new Rect2(r.End.X, r.Position.Y, pad, r.Size.Y), grey);
    }

    private void Upload()
    {
        WriteBytes();
        _image.SetData(_w * Texels, _h * Texels, false, Image.Format.La8, _bytes);
        _texture.Update(_image);
    }

    private void WriteBytes()
    {
        int stride = _w * Texels;
        for (int y = 0; y < _h; y++)
            for (int x = 0; x < _w; x++) {
                // white luminance, with the unseen-ness as alpha
                byte v = (byte)Mathf.RoundToInt(_shown[y * _w + x] * 255);
                for (int sy = 0; sy < Texels; sy++)
                    for (int sx = 0; sx < Texels; sx++) {
                        int tx = x * Texels + sx, ty = y * Texels + sy;
                        int i = (ty * stride + tx) * 2;
                        _bytes[i] = 255; _bytes[i + 1] = v;
                    }
            }
    }

    private void Compute(Vector2 eye)
    {
        Array.Fill(_target, Hidden);
        int ox = Mathf.FloorToInt(eye.X), oy = Mathf.FloorToInt(eye.Y);
        // an eye inside a solid cell sees nothing
        if (_map.IsSolid(ox, oy)) return;
        for (int y = Math.Max(-1, oy - Radius); y <= Math.Min(_map.Height, oy + Radius); y++)
            for (int x = Math.Max(-1, ox - Radius); x <= Math.Min(_map.Width, ox + Radius); x++) {
                int dx = x - ox, dy = y - oy;
                if (dx * dx + dy * dy > Radius * Radius) continue;
                // the +1 skips the border cell that map cell -1 uses.
                if (Visible(eye, x, y)) _target[(y + 1) * _w + x + 1] = 0;
            }
    }

    // the centre and points near the four corners of a cell
    static readonly Vector2[] Samples = {
        new(0.5f, 0.5f), new(0.1f, 0.1f), new(0.9f, 0.1f), new(0.1f, 0.9f), new(0.9f, 0.9f)
    };

    private bool Visible(Vector2 eye, int x, int y)
    {
        // a cell is visible if any one sample point can be reached.
        foreach (var s in Samples)
            if (Clear(eye, new Vector2(x + s.X, y + s.Y), x, y)) return true;
        return false;
    }

    // grid march from o towards p; reaching the target cell counts as clear even when it is
    // solid, so walls themselves can be seen
    private bool Clear(Vector2 o, Vector2 p, int tx, int ty)
    {
        int ix = Mathf.FloorToInt(o.X), iy = Mathf.FloorToInt(o.Y);
        Vector2 d = p - o;
        int sx = d.X > 0 ? 1 : -1, sy = d.Y > 0 ? 1 : -1;
        // t runs 0..1 from o to p; dx is the t spent crossing one cell in x. An axis with no
        // movement never steps.
        float dx = Mathf.Abs(d.X) < 1e-6f ? float.MaxValue : 1 / Mathf.Abs(d.X);
        float dy = Mathf.Abs(d.Y) < 1e-6f ? float.MaxValue : 1 / Mathf.Abs(d.Y);
        float tMaxX = dx == float.MaxValue ? float.MaxValue : (sx > 0 ? ix + 1 - o.X : o.X - ix) * dx;
        float tMaxY = dy == float.MaxValue ? float.MaxValue : (sy > 0 ? iy + 1 - o.Y : o.Y - iy) * dy;
        // the cap counts as clear if reached.
        for (int safety = 0; safety < 112; safety++) {
            if (ix == tx && iy == ty) return true;
            // passing t = 1 means p was reached without entering a solid cell. Ties step in y.
            if (tMaxX < tMaxY) { if (tMaxX > 1) return true; ix += sx; tMaxX += dx; }
            else               { if (tMaxY > 1) return true; iy += sy; tMaxY += dy; }
            // the target is tested before solidity, so a solid target still counts as seen.
            if (ix == tx && iy == ty) return true;
            if (_map.IsSolid(ix, iy)) return false;
        }
        return true;
    }
}

// warm radial glows, one per lamp, each scaled by its strength.
public partial class LampGlow : Node2D
{
    private static readonly Color Warm = new(0.22f, 0.16f, 0.06f, 1f);
    private readonly float _radius;
    private readonly Texture2D _texture = MakeTexture();

    public readonly List<(Vector2, float)> Lamps = new();

    public LampGlow(float radiusPixels) { _radius = radiusPixels; }

    public override void _Draw()
    {
        foreach (var (p, a) in Lamps)
            DrawTextureRect(_texture, new Rect2(p - new Vector2(_radius, _radius), new Vector2(_radius, _radius) * 2),
                false, Warm * a);
    }

    // a white disc that's opaque at the middle and fades to nothing at the edge, so the lamp is
    // bright where you stand and dark where you don't rather than a flat circle on the floor
    private static Texture2D MakeTexture()
    {
        var g = new Gradient();
        g.SetColor(0, new Color(1, 1, 1, 1));
        g.SetColor(1, new Color(1, 1, 1, 0));
        // half-strength mid-stop
        g.AddPoint(0.5f, new Color(1, 1, 1, 0.5f));
        return new GradientTexture2D
        {
            Gradient = g,
            Fill = GradientTexture2D.FillEnum.Radial,
            FillFrom = new Vector2(0.5f, 0.5f),
            FillTo = new Vector2(1, 0.5f),
            Width = 128, Height = 128,
        };
    }
}
