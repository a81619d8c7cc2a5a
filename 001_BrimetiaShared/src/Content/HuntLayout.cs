using System.Numerics;
using Brimetia.Shared.Sim;

namespace Brimetia.Shared.Content;

/// <summary>
/// La <b>situation de départ déclarative</b> — le couple (seed, catalogue),
/// exposé pour lecture. Record pur, sans RNG, sans I/O. Le client en dérive zones,
/// personnages, collisions pour dessiner ; le serveur en dérive l'état initial. Les deux
/// voient exactement la même chose. L'enveloppe de la géométrie, pas son bâti.
/// </summary>
public sealed record HuntLayout(
    int Seed,
    string CatalogueVersion,
    IReadOnlyList<PlacedSection> Sections,
    string[] Rows,
    MapData Map,
    IReadOnlyList<string>? Families = null)
{
    /// <summary>Les sections jouées — l'entrée ne compte pas dans la séquence.</summary>
    public IEnumerable<PlacedSection> Played => Sections.Where(s => s.Role != PlacedSection.Entry);

    /// <summary>La séquence de la levée — le détour y figure entre parenthèses.</summary>
    public string Sequence => string.Join(" > ", Played.Select(s => s.Role == PlacedSection.Detour ? $"({s.Room})" : s.Room));

    /// <summary>Décompte des monstres serveur de la levée, hors section de fin.</summary>
    public Dictionary<string, int> MonsterCounts(ContentDefs content)
    {
        // Les marques de la section de fin sont posées côté serveur : elles n'entrent pas
        // dans le décompte.
        var end = Sections.FirstOrDefault(s => s.Role == PlacedSection.End);
        // Half-open box: a spawn at X=10 or X=14.9 lies in an end section with X=10 and Width=5,
        // but X=15 does not. With no "fin" section nothing is excluded.
        bool inEnd(Vector2 p) => end is not null && p.X >= end.X && p.X < end.X + end.Width
            && p.Y >= end.Y && p.Y < end.Y + end.Height;
        // A mark with no catalogue monster is counted under its own text rather than dropped. No
        // spawns left gives an empty dictionary.
        return Map.MarkedSpawns.Where(s => !inEnd(s.Pos))
                  .GroupBy(s => content.MonsterByMark(s.Mark)?.Id ?? s.Mark.ToString())
                  .ToDictionary(g => g.Key, g => g.Count());
    }
}
