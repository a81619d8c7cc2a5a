using Godot;

namespace Brimetia.Client;

/// <summary>
/// Projectile en mouvement : frame (2, 1) de la feuille, tournée dans le sens de la vitesse.
/// </summary>
public sealed class ProjectileSprite
{
    private readonly Texture2D _texture;
    public ProjectileSprite(string name)
    {
        _texture = GD.Load<Texture2D>("res://assets/fx/" + name + ".png");
    }

    /// Sans échelle ni teinte : deux fois la taille de l'art, en blanc.
    public void Draw(CanvasItem canvas, Vector2 center, Vector2 velocity, float scale = 2f, Color? modulate = null)
    {
        // A zero velocity has angle 0, so the sprite points along +x.
        canvas.DrawSetTransform(center, velocity.Angle(), new Vector2(scale, scale));
        // The source is column 2, row 1 of a 32 px grid, at pixels (64, 32). It is centred so it
        // rotates about center.
        canvas.DrawTextureRectRegion(_texture, new Rect2(-16, -16, 32, 32), new Rect2(2 * 32, 32, 32, 32), modulate ?? Colors.White);
        canvas.DrawSetTransform(Vector2.Zero, 0, Vector2.One);
    }
}
