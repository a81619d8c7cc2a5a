/*
 * Loads one horizontal strip of square effect frames and draws a chosen frame centred on a point,
 * scaled and rotated; the frame count is the texture width divided by Size, with any leftover
 * pixels ignored.
 */
using Godot;

namespace Brimetia.Client;

/// <summary>Feuille d'effet : frames côte à côte, taille fixe.</summary>
public sealed class FxSheet
{
    private readonly Texture2D _texture;

    public int Size { get; }
    public int Frames { get; }

    public FxSheet(string name, int size = 32)
    {
        _texture = GD.Load<Texture2D>("res://assets/fx/" + name + ".png");
        Size = size;
        Frames = _texture.GetWidth() / size;
    }

    public void DrawFrame(CanvasItem canvas, Vector2 center, int frame, float scale, Color modulate, float rotation = 0)
    {
        // The frame is drawn around the origin of this temporary transform, so rotation and scale
        // pivot on its centre; the transform is reset afterwards so later draws on the canvas are
        // unaffected.
        canvas.DrawSetTransform(center, rotation, new Vector2(scale, scale));
        canvas.DrawTextureRectRegion(_texture,
            new Rect2(-Size / 2f, -Size / 2f, Size, Size),
            new Rect2(frame * Size, 0, Size, Size), modulate);
        canvas.DrawSetTransform(Vector2.Zero, 0, Vector2.One);
    }
}
