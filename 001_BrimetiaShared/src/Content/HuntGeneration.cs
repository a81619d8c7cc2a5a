/*
 * Defines a hunt's procedural generation profile with its validation, and the record for one
 * placed section of the generated route. GroupErrors checks a map's marked spawns for crowding.
 * Errors checks the profile's own fields. Both yield one message per broken rule, produced lazily
 * as the caller enumerates.
 */
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Brimetia.Shared.Sim;

namespace Brimetia.Shared.Content;

/// <summary>Profil de génération procédurale d'une chasse. Tous les champs sont optionnels.</summary>
public sealed record HuntGeneration(int MinSections = 6, int MaxSections = 9, string End = "",
    int Budget = 30, int MaxForks = 2, double DetourChance = 0.6, int Corridor = 3,
    string[] Families = null!, int MaxFamilies = 3, int[] Packs = null!, int[] PackSize = null!,
    int? SmallPerNormal = null, Dictionary<string, int[]> Monsters = null!,
    string Decor = null!, string Catalogue = null!)
{
    public const int PackFromConnector = 6, PackFromMonsters = 6;
    public const float Together = 5f;

    /// <summary>Un monstre normal qui voit, à moins de <see cref="Together"/> cases, un autre normal ou plus
    /// de <paramref name="smallPerNormal"/> petits.</summary>
    public static IEnumerable<string> GroupErrors(MapData map, ContentDefs content, int smallPerNormal)
    {
        // The rank comes from the monster matched by the spawn's mark. An unknown mark gives a
        // null rank, so that spawn counts as neither normal nor small.
        List<(char Mark, Vector2 Spot, string? Rank)> all = map.MarkedSpawns
            .Select(s => (Mark: s.Item1, Spot: s.Item2, Rank: content.MonsterByMark(s.Item1)?.Rank)).ToList();
        foreach (var n in all.Where(m => m.Rank == "normal"))
        {
            // Spawns are told apart by position, so a spawn on the exact same spot is skipped too.
            // The distance must be strictly under Together: 4.9 counts, 5.0 does not.
            var near = all.Where(o => o.Spot != n.Spot && Vector2.Distance(o.Spot, n.Spot) < Together
                                      && map.HasLineOfSight(o.Spot, n.Spot)).ToList();
            int normals = near.Count(o => o.Rank == "normal"), small = near.Count(o => o.Rank == "petit");
            // With smallPerNormal 2, three small monsters in sight give an error and two do not.
            // Any single nearby normal always does. Coordinates are reported with half a tile
            // subtracted.
            if (normals > 0 || small > smallPerNormal)
                yield return $"'{n.Mark}' en ({n.Spot.X - .5f}, {n.Spot.Y - .5f}) : {normals} autre(s) normal(aux) et {small} petit(s) à moins de {Together} cases";
        }
    }

    public IEnumerable<string> Errors(string huntId)
    {
        // A route needs at least three sections.
        if (MinSections < 3 || MaxSections < MinSections)
            yield return $"chasse {huntId} : génération de {MinSections} à {MaxSections} sections";
        if (string.IsNullOrWhiteSpace(End)) yield return $"chasse {huntId} : génération sans section de fin";
        // DetourChance must lie in [0, 1].
        if (Budget <= 0 || MaxForks < 0 || DetourChance is < 0 or > 1)
            yield return $"chasse {huntId} : profil de génération invalide";
        if (Corridor is < 1 or > 8) yield return $"chasse {huntId} : couloirs de {Corridor} cases";
        // A null SmallPerNormal compares false here, so leaving it unset passes.
        if (SmallPerNormal < 0) yield return $"chasse {huntId} : smallPerNormal négatif";
        // A null Monsters map is treated as empty. The list pattern needs exactly two elements
        // with the first non-negative, and a null range fails it before any indexing.
        foreach (var (id, range) in Monsters ?? new Dictionary<string, int[]>())
            if (range is not [>= 0, _] || range[1] < range[0])
                yield return $"chasse {huntId} : monstre prévu {id} attendu en [au moins, au plus], au moins ≤ au plus";
        // Pack bounds are checked only when reinforcement families are given.
        if (Families is { Length: > 0 })
        {
            if (MaxFamilies < 1) yield return $"chasse {huntId} : renforts sans famille";
            if (Packs is not [>= 0, _] || Packs[1] < Packs[0]
                || PackSize is not [>= 1, _] || PackSize[1] < PackSize[0])
                yield return $"chasse {huntId} : renforts « packs » et « packSize » attendus en [au moins, au plus]";
        }
    }
}

/// <summary>Une section du parcours : pièce, transformation, position, taille et rôle. « Reinforcements » liste
/// les familles de renfort tirées pour cette section; vide par défaut.</summary>
public sealed record PlacedSection(
    string Room, string Kind, string Situation, int Transform, int X, int Y, int Width, int Height, string Role,
    string Reinforcements = "")
{
    public const string Path = "chemin";
    public const string Detour = "détour";
    public const string End = "fin";
    public const string Entry = "entrée";
}
