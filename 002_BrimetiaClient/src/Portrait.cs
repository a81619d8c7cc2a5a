/*
 * Picks a sprite sheet from the look, using a per-body idle sprite when its PNG exists and the
 * hero sprite otherwise. When Still, it draws frame 0 once, scaled to the control; otherwise it
 * redraws every frame, tiling floor under a dark wash and animating the sprite by engine time.
 */
using Brimetia.Shared.Sim;
using Godot;

namespace Brimetia.Client;

/// <summary>
/// A creature drawn on a sprite sheet, over a small floor page when there's
/// nothing else to draw behind her.
/// </summary>
public partial class Portrait : Control
{
    private readonly SpriteSheet _sheet;

    /// <summary>Still frame for menus (her stance, not her walk time).</summary>
    public bool Still { get; init; }

    public Portrait(Look look, string? body = null)
    {
        _sheet = look switch
        {
            Look.Rescue => new SpriteSheet("rescue_idle", 0.2f),
            Look.Spirit => new SpriteSheet("spirit_idle", 0.15f),
            _ => BodySprite(body) is { } name ? new SpriteSheet(name, 0.2f)
                                              : new SpriteSheet("hero_idle", 0.2f),
        };
        MouseFilter = MouseFilterEnum.Ignore;
        ClipContents = true;
        TextureFilter = TextureFilterEnum.Nearest;
    }

    private static readonly DungeonTiles Tiles = new();

    /// <summary>
    /// Adds the "corps_" prefix only when missing, so "mage" gives "corps_mage_idle"; null on empty
    /// body or missing file lets the constructor fall back.
    /// </summary>
    private static string? BodySprite(string? body)
    {
        if (string.IsNullOrEmpty(body)) return null;
        var name = (body.StartsWith("corps_") ? body : "corps_" + body) + "_idle";
        return ResourceLoader.Exists("res://assets/sprites/" + name + ".png") ? name : null;
    }

    public override void _Process(double delta)
    {
        // The animated frame comes from the tick clock, so it needs a redraw each frame.
        if (!Still) QueueRedraw();
    }

    public override void _Draw()
    {
        var area = Size;
        if (Still)
        {
            // Scale is the short side over 14, floored, at least 1: 70x100 gives 5.
            var f = Mathf.Max(1f, Mathf.Floor(Mathf.Min(area.X, area.Y) / 14f));
            _sheet.DrawFrame(this, new Vector2(area.X / 2f, area.Y / 2f + 2f * f), 0, 0, f, Colors.White);
            return;
        }
        // For 90x100, pixel is min(5, 5) = 5 and the tile scale is floor(2.5) = 2.
        var pixel = Mathf.Max(2f, Mathf.Floor(Mathf.Min(area.X / 18f, area.Y / 20f)));
        var tile = DungeonTiles.Tile * Mathf.Max(1f, Mathf.Floor(pixel / 2f));
        var cols = (int)Mathf.Ceil(area.X / tile);
        var rows = (int)Mathf.Ceil(area.Y / tile);
        // Ceil can overshoot, making the origin negative; ClipContents hides the edge.
        var origin = new Vector2((area.X - cols * tile) / 2f, (area.Y - rows * tile) / 2f);
        for (var r = 0; r < rows; r++)
            for (var c = 0; c < cols; c++)
                Tiles.DrawFloor(this, new Rect2(origin.X + c * tile, origin.Y + r * tile, tile, tile), c, r);
        DrawRect(new Rect2(Vector2.Zero, area), new Color(0.05f, 0.05f, 0.08f, 0.45f));
        _sheet.Draw(this, new Vector2(area.X / 2f, area.Y * 0.62f), 0, Time.GetTicksMsec() / 1000.0, pixel, Colors.White);
    }

    public enum Look { Body, Rescue, Spirit }
}
