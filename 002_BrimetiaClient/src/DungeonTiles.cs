using Godot;

namespace Brimetia.Client;

/// <summary>
/// Tileset de donjon : tuiles de 8 px, coordonnées exprimées en tuiles dans le sprite sheet.
/// </summary>
public sealed class DungeonTiles
{
    public const int Tile = 8;

    // Coordonnées tuile dans le sprite sheet (x colonne et y ligne)
    private static readonly Vector2I WallFace = new(7, 3);   // mur avec sol audessous
    private static readonly Vector2I WallTop = new(1, 8);    // mur plein
    private static readonly Vector2I[] Floors =
    [
        new(13, 2), new(14, 2), new(15, 2), // sol principal
        new(16, 2), new(17, 2), new(18, 2), // variantes rares
    ];
    // Chances de sol, en pour cent.
    private static readonly int[] FloorWeights = [48, 48, 1, 1, 1, 1];
    /// <summary>Dallage au hasard par cellule (hash déterministe).</summary>
    public void DrawFloor(CanvasItem canvas, Rect2 rect, int x, int y)
    {
        // Integer overflow wraps in the default unchecked context, so the hash is deterministic
        // and a cell always gets the same tile.
        var h = (x * 374761393 + y * 668265263);
        h = (h ^ (h >>> 13)) * 1274126177;
        // The unsigned value modulo 100 keeps r in 0..99.
        var r = (int)(((uint)h ^ ((uint)h >>> 16)) % 100);
        // Weights must sum to 100, or r can run past the last weight and index out of range.
        // Example: r = 97 lands on Floors[3].
        var i = 0;
        while (r >= FloorWeights[i]) r -= FloorWeights[i++];
        Draw(canvas, rect, Floors[i]);
    }

    /// <summary>Mur : tuile face si du sol est audessous, tuile pleine sinon.</summary>
    public void DrawWall(CanvasItem canvas, Rect2 rect, bool floorBelow) => Draw(canvas, rect, floorBelow ? WallFace : WallTop);

    private void Draw(CanvasItem canvas, Rect2 rect, Vector2I tile)
        => canvas.DrawTextureRectRegion(_texture, rect, new Rect2(tile.X * Tile, tile.Y * Tile, Tile, Tile));

    private readonly Texture2D _texture = GD.Load<Texture2D>("res://assets/sprites/tileset.png");
}
