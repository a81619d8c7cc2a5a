using System.Collections.Generic;
using Brimetia.Shared.Sim;
using Godot;

namespace Brimetia.Client;

/// <summary>
/// Light over the dungeon map: darkness outside her lamp, the sight veil,
/// and coloured glow around each lamp.
/// </summary>
public partial class Lighting : Node2D
{
    /// <summary>How far a lamp lights, in tiles.</summary>
    public const float LampRadiusTiles = 8.5f;

    private readonly float _px;
    private SightVeil? _sight;
    private readonly LampShade _shade;
    private readonly LampGlow _glow;

    public Lighting(float pixelsPerTile)
    {
        _px = pixelsPerTile;
        // Hidden until the first UpdateLamps, so no darkness is drawn around the origin before a
        // lamp position is known.
        _shade = new LampShade(pixelsPerTile * LampRadiusTiles) { Visible = false };
        _glow = new LampGlow(pixelsPerTile * LampRadiusTiles)
        {
            Material = new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.Add },
        };
    }

    public override void _Ready()
    {
        AddChild(_shade);
        AddChild(_glow);
    }

    /// <summary>Builds the sight veil once, from the first map.</summary>
    public void SetMap(MapData map)
    {
        // Later maps are ignored; the veil keeps the first map's layout.
        if (_sight != null) return;
        _sight = new SightVeil(map, _px);
        AddChild(_sight);
        // Index 1 assumes _Ready already added the shade and glow as children 0 and 1.
        MoveChild(_sight, 1); // between the darkness and the glow
    }

    /// <summary>
    /// Her lamp moves the darkness and the veil; her glow, if she is alive,
    /// then her friends' glows, dimmer.
    /// </summary>
    public void UpdateLamps(Vector2 own, bool ownAlive, IEnumerable<(int Id, Vector2 Pos)> others)
    {
        _shade.Position = own;
        _shade.Visible = true;
        _shade.Lit = ownAlive;
        // The veil works in tiles, not pixels.
        _sight?.LookFrom(own / _px);

        // Rebuilt on every call. A dead owner adds no glow, but friends still do.
        _glow.Lamps.Clear();
        if (ownAlive) _glow.Lamps.Add((own, 1f));
        foreach (var o in others) _glow.Lamps.Add((o.Pos, 0.6f));
        _glow.QueueRedraw();
    }

    public static readonly Color Tint = new(0.020f, 0.015f, 0.050f);
}

/// <summary>
/// Darkness around her lamp: a radial fade inside its reach, flat dim
/// everywhere beyond, and all dim when she lights nothing.
/// </summary>
public partial class LampShade : Node2D
{
    public const float Ambient = 0.88f;
    /// <summary>
    /// With 16 pixels per tile, the radius is 136 px and far is 3400 px.
    /// </summary>
    private const float FarRadii = 25f; // enough to cover every diagonal of a wide window
    /// <summary>
    /// Steps and Light must be the same length, with Steps rising from 0 to 1.
    /// </summary>
    private static readonly float[] Steps = { 0f, 0.30f, 0.55f, 0.85f, 1f };
    private static readonly float[] Light = { 1f, 0.92f, 0.75f, 0.20f, 0f };

    private readonly float _radius;
    private readonly Texture2D _texture = MakeTexture();
    private bool _lit = true;

    public LampShade(float radiusPixels)
    {
        _radius = radiusPixels;
        TextureFilter = TextureFilterEnum.Linear;
    }

    public bool Lit { get => _lit; set { if (_lit != value) { _lit = value; QueueRedraw(); } } }

    public override void _Draw()
    {
        var dim = new Color(Lighting.Tint, Ambient);
        var far = _radius * FarRadii;

        if (!_lit) // a corpse lights nothing: black around her
        {
            DrawRect(new Rect2(-far, -far, 2 * far, 2 * far), dim);
            return;
        }

        // Inside the lamp's reach: the radial fade.
        DrawTextureRect(_texture, new Rect2(-_radius, -_radius, 2 * _radius, 2 * _radius), false, new Color(Lighting.Tint));

        // Everything else: four bands around the lamp's square.
        DrawRect(new Rect2(-far, -far, 2 * far, far - _radius), dim);
        DrawRect(new Rect2(-far, _radius, 2 * far, far - _radius), dim);
        DrawRect(new Rect2(-far, -_radius, far - _radius, 2 * _radius), dim);
        DrawRect(new Rect2(_radius, -_radius, far - _radius, 2 * _radius), dim);
    }

    private static Texture2D MakeTexture()
    {
        var gradient = new Gradient();
        // A new Gradient has two points; they become the first and last stops, and the middle
        // stops are added after them.
        gradient.SetOffset(0, Steps[0]);
        // Alpha is Ambient * (1 - light); at 0.55 that is 0.88 * 0.25 = 0.22.
        gradient.SetColor(0, new Color(1f, 1f, 1f, Ambient * (1f - Light[0])));
        gradient.SetOffset(1, Steps[^1]);
        gradient.SetColor(1, new Color(1f, 1f, 1f, Ambient * (1f - Light[^1])));
        for (var i = 1; i < Steps.Length - 1; i++)
            gradient.AddPoint(Steps[i], new Color(1f, 1f, 1f, Ambient * (1f - Light[i])));

        return new GradientTexture2D
        {
            Gradient = gradient,
            Fill = GradientTexture2D.FillEnum.Radial,
            FillFrom = new Vector2(0.5f, 0.5f),
            FillTo = new Vector2(1f, 0.5f),
            Width = 256,
            Height = 256,
        };
    }
}
