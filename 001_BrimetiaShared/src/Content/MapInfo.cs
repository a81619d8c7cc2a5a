using System;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Brimetia.Shared.Content;

/// Un groupe nommé et les cases qu'il occupe sur la grille de la carte d'essai.
public sealed record TrialGroup([property: JsonPropertyName("nom")] string Name, [property: JsonPropertyName("cases")] int[][] Cells);

/// La section `essai` du map.json décrit la salle de l'épreuve : sa situation, son origine,
/// sa sortie, ses groupes et, s'il y en a un, son but.
public sealed record TrialMapInfo
{
    /// <summary>
    /// Parameter names match the property names, which System.Text.Json needs to bind the
    /// constructor arguments during deserialization.
    /// </summary>
    public TrialMapInfo(string Room, string Situation, int[] Origin, int[] Exit, TrialGroup[] Groups, int[]? Goal = null)
    {
        this.Room = Room;
        this.Situation = Situation;
        this.Origin = Origin;
        this.Exit = Exit;
        this.Groups = Groups;
        this.Goal = Goal;
    }

    [JsonPropertyName("salle")] public string Room { get; init; }
    [JsonPropertyName("situation")] public string Situation { get; init; }
    [JsonPropertyName("origine")] public int[] Origin { get; init; }
    [JsonPropertyName("sortie")] public int[] Exit { get; init; }
    [JsonPropertyName("groupes")] public TrialGroup[] Groups { get; init; }
    /// La zone du but ; facultative.
    [JsonPropertyName("but")] public int[]? Goal { get; init; }

    public void Deconstruct(out string Room, out string Situation, out int[] Origin, out int[] Exit, out TrialGroup[] Groups, out int[]? Goal)
    {
        Room = this.Room;
        Situation = this.Situation;
        Origin = this.Origin;
        Exit = this.Exit;
        Groups = this.Groups;
        Goal = this.Goal;
    }

    public bool InExit(Vector2 p) => Inside(Exit, p);

    /// Sans but, tout point y est.
    public bool InGoal(Vector2 p) => Goal == null || Inside(Goal, p);

    /// <summary>
    /// r holds inclusive cell bounds [x0, y0, x1, y1], so the `+ 1` also accepts any point within
    /// the last cell. With r = [2, 3, 4, 5], (4.9, 5.5) is inside and (5, 3) is not. r needs at
    /// least four entries.
    /// </summary>
    private static bool Inside(int[] r, Vector2 p) => p.X >= r[0] && p.X < r[2] + 1 && p.Y >= r[1] && p.Y < r[3] + 1;

    /// Le groupe dont une des cases contient le point p, s'il y en a un.
    public TrialGroup? GroupAt(Vector2 p) => Groups.FirstOrDefault(g => g.Cells.Any(c => (int)MathF.Floor(p.X) == c[0] && (int)MathF.Floor(p.Y) == c[1]));

    /// null si le map.json n'a pas de section `essai`.
    public static TrialMapInfo? FromMapJson(string json)
    {
        // Comments in map.json are skipped rather than rejected. Malformed JSON still throws.
        using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip });
        // A missing `essai` section gives null, not an error. Properties are read under their JSON
        // names.
        return doc.RootElement.TryGetProperty("essai", out var t) ? t.Deserialize<TrialMapInfo>() : null;
    }
}
