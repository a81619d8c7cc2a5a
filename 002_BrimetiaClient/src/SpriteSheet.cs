using Godot;

namespace Brimetia.Client;

/// <summary>Feuille de sprite : frames carrées côte à côte, une ligne par orientation
/// (sud/nord, droite/gauche) ; l'ombre optionnelle est lue dans nom_shadow.png.</summary>
public sealed class SpriteSheet
{
    private readonly Texture2D _body;
    private readonly Texture2D? _shadow;
    private readonly int _frameSize;
    private readonly int _frames;
    private readonly int _rows;
    private readonly float _frameSeconds;
    /// Ancre sol des sprites : centre horizontal, à la hauteur des pieds.
    private readonly Vector2 _anchor;

    /// <param name="feet">Hauteur de l'ancre en pixels depuis le haut de la frame ;
    /// null = milieu de la frame + 2 px.</param>
    public SpriteSheet(string name, float frameSeconds = 0.2f, int frameSize = 32, int? feet = null)
    {
        _body = GD.Load<Texture2D>("res://assets/sprites/" + name + ".png");
        _shadow = ResourceLoader.Exists("res://assets/sprites/" + name + "_shadow.png")
            ? GD.Load<Texture2D>("res://assets/sprites/" + name + "_shadow.png") : null;
        _frameSize = frameSize;
        // At least one frame and one row even if the texture is smaller than a frame, so the
        // modulo in Draw never divides by zero.
        _frames = Mathf.Max(1, _body.GetWidth() / frameSize);
        _rows = Mathf.Max(1, _body.GetHeight() / frameSize);
        _frameSeconds = frameSeconds;
        // Default anchor for a 32 px frame: (16, 18).
        _anchor = new Vector2(frameSize / 2f, feet ?? frameSize / 2f + 2);
    }

    /// facing vecteur écran (−y = nord) → ligne de la feuille.
    public static int Row(Vector2 facing) => (facing.Y < -0.01f ? 2 : 0) + (facing.X < 0 ? 1 : 0);

    public int Frames => _frames;
    public float FrameSeconds => _frameSeconds;
    /// Durée d'un cycle d'animation.
    public float Duration => _frames * _frameSeconds;

    /// <summary>
    /// Frame index from elapsed time: at 0.2 s per frame, time 0.5 gives frame 2, wrapped by the
    /// frame count.
    /// </summary>
    public void Draw(CanvasItem canvas, Vector2 position, int row, double time, float scale, Color modulate, bool shadow = true)
        => DrawFrame(canvas, position, row, (int)(time / _frameSeconds) % _frames, scale, modulate, shadow);

    /// Hauteur du sommet du sprite au-dessus de l'ancre monde.
    public float Top(float scale) => _anchor.Y * scale;

    public void DrawFrame(CanvasItem canvas, Vector2 position, int row, int frame, float scale, Color modulate, bool shadow = true)
    {
        // A row past the last one falls back to the last row, so a one-row sheet serves every
        // facing.
        row = Mathf.Min(row, _rows - 1);
        frame = Mathf.Clamp(frame, 0, _frames - 1);
        var src = new Rect2(frame * _frameSize, row * _frameSize, _frameSize, _frameSize);
        // Offsets the destination so the anchor lands on position at any scale.
        var dst = new Rect2(position - _anchor * scale, new Vector2(_frameSize, _frameSize) * scale);
        if (shadow && _shadow != null)
            canvas.DrawTextureRectRegion(_shadow, dst, src, new Color(1, 1, 1, 0.8f * modulate.A));
        canvas.DrawTextureRectRegion(_body, dst, src, modulate);
    }
}
