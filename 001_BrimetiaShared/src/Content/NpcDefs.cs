using System.Collections.Generic;
using System.Text.Json;

namespace Brimetia.Shared.Content;

/// <summary>
/// Un habitant : son nom et ses répliques, rangées par sujet, avec un sujet
/// « defaut » quand le sujet voulu n'a rien à dire.
/// </summary>
public sealed record NpcDef(string Nom, Dictionary<string, string[]> Sujets)
{
    /// <summary>Les lignes du sujet voulu, à défaut celles du « défaut ».</summary>
    public string[] Lines(string topic) =>
        Sujets.TryGetValue(topic, out var lines) && lines.Length > 0 ? lines
        : Sujets.TryGetValue("defaut", out var def) ? def : [];
}

public static class NpcBook
{
    public static Dictionary<string, NpcDef> Parse(string json)
    {
        // A JSON document holding only null deserializes to null, so it is reported as an empty
        // file.
        var book = JsonSerializer.Deserialize<Dictionary<string, NpcDef>>(json, ContentDefs.JsonOptions)
                   ?? throw new System.FormatException("Fichier de PNJ vide");
        // Every NPC needs a name and at least one topic. Lines still returns nothing when neither
        // the topic nor "defaut" has lines.
        foreach (var (id, n) in book)
            if (string.IsNullOrWhiteSpace(n.Nom) || n.Sujets is null || n.Sujets.Count == 0)
                throw new System.FormatException($"PNJ {id} : nom ou sujets manquants");
        return book;
    }
}
