using System;
using System.Collections.Generic;
using System.Linq;

namespace Brimetia.Shared.Content;

/// <summary>
/// Le Puits : un donjon d'étages générés. Chaque étage prend le profil de sa
/// tranche (<see cref="Tier"/>), taillé sur la <see cref="Generation"/> commune
/// comme une chasse ; ses monstres montent en puissance au-delà de
/// <c>ScaleFrom</c>, et ses élites et boss sont tirés des listes selon les
/// chasses déjà faites.
/// </summary>
public sealed record PuitsDef(string Name = "Le Puits", string Summary = "",
    string Requires = "faille-hurlements", int Floors = 10, int[] Starts = null,
    int ScaleFrom = 5, float ScalePerFloor = 0.05f,
    PuitsDrops Drops = null, float PickupRange = 2.5f,
    HuntGeneration Generation = null, PuitsTier[] Tiers = null,
    PuitsGuardian[] Elites = null, PuitsGuardian[] Bosses = null)
{
    /// <summary>
    /// This is the prefix of each tier's hunt id, so floors 1 to 5 give "puits-1-5".
    /// </summary>
    public const string Id = "puits";

    /// <summary>Les règles de tombée — et un puits sans butin en a une par défaut.</summary>
    public PuitsDrops DropRules => Drops ?? new();

    /// <summary>La tranche de l'étage, ou null si aucune ne le couvre.</summary>
    public PuitsTier Tier(int floor) =>
        (Tiers ?? []).FirstOrDefault(t => floor >= t.From && floor <= t.To);

    /// <summary>
    /// Échelle des monstres de l’étage : rien jusqu'à <c>ScaleFrom</c>, puis
    /// <c>ScalePerFloor</c> par étage au-delà.
    /// </summary>
    public float Scale(int floor) => 1f + ScalePerFloor * Math.Max(0, floor - ScaleFrom);

    /// <summary>La chance de butin au sol de l'étage : <c>Chance</c>, plus <c>PerFloor</c> par étage après le premier, bornée à [0, 1].</summary>
    public double DropChance(int floor) =>
        Math.Clamp(DropRules.Chance + DropRules.PerFloor * (floor - 1), 0, 1);

    /// <summary>
    /// Les étages où commencer : le 1, plus ceux de <c>Starts</c> déjà atteints
    /// (jusqu'à <paramref name="best"/>, sans sortir du puits). Ordre croissant,
    /// aucun doublon.
    /// </summary>
    public int[] OpenStarts(int best) =>
        [.. new[] { 1 }.Concat((Starts ?? []).Where(s => s > 1 && s <= Math.Min(best, Floors))).Distinct().Order()];

    /// <summary>
    /// Le profil d'une tranche : la <see cref="Generation"/> commune (ou celle par
    /// défaut), sa taille, son budget et ses meutes propres, et ses monstres en plus.
    /// </summary>
    public HuntGeneration ProfileFor(PuitsTier t)
    {
        var g = Generation ?? new HuntGeneration();
        // The tier always replaces sections, budget, family cap, small ratio and monsters. Only
        // Packs and PackSize fall back to the common profile when the tier leaves them null.
        return g with
        {
            MinSections = t.MinSections, MaxSections = t.MaxSections,
            Budget = t.Budget, Packs = t.Packs ?? g.Packs,
            PackSize = t.PackSize ?? g.PackSize,
            MaxFamilies = t.MaxFamilies, SmallPerNormal = t.SmallPerNormal,
            Monsters = t.Monsters,
        };
    }

    /// <summary>La chasse qui génère une tranche : le catalogue du profil (à défaut celui de la Faille), ouverte dès la découverte.</summary>
    public HuntDef HuntFor(PuitsTier t) =>
        new($"{Id}-{t.From}-{t.To}", Name, Generation?.Catalogue ?? "faille-hurlements", Summary,
            null, null, null, HuntDef.Discovery,
            false, ProfileFor(t));

    /// <summary>Les élites ou les boss dont la chasse requise est soit <c>decouverte</c>, soit dans <paramref name="cleared"/>.</summary>
    public static string[] Allowed(PuitsGuardian[] pool, IReadOnlySet<string> cleared) =>
        (pool ?? []).Where(g => g.Requires == HuntDef.Discovery || cleared.Contains(g.Requires))
            .Select(g => g.Monster).ToArray();

    /// <summary>
    /// Yields every problem found. An empty sequence means the definition passed.
    /// </summary>
    public IEnumerable<string> Errors(ContentDefs content)
    {
        // Floors must lie between 1 and 50.
        if (Floors is < 1 or > 50) yield return $"puits : {Floors} étages";
        // "decouverte" is the requirement that is always met, so it needs no matching hunt.
        if (content.FindHunt(Requires) is null && Requires != HuntDef.Discovery)
            yield return "puits : chasse requise inconnue " + Requires;
        if (ScaleFrom < 0 || ScalePerFloor is < 0 or > 1) yield return "puits : montée en puissance invalide";
        if (PickupRange is <= 0 or > 8) yield return "puits : distance de ramassage hors de ]0, 8]";
        // A missing Drops section is checked through its default values.
        var d = DropRules;
        if (d.Chance is < 0 or > 1 || d.PerFloor is < 0 or > 1 ||
            d.Elite < 0 || d.Boss < 0 || d.CommonMax < 1)
            yield return "puits : règles du butin au sol invalides";
        if (Generation is null) yield return "puits : profil de génération manquant";
        else if (string.IsNullOrWhiteSpace(Generation.End)) yield return "puits : section de l'escalier (« end ») manquante";
        // Only the first uncovered floor is reported. With Floors 10 and tiers covering floors 1
        // to 5 only, the single error names floor 6.
        for (var floor = 1; floor <= Floors; floor++) if (Tier(floor) is null) { yield return $"puits : aucune tranche pour l'étage {floor}"; break; }

        foreach (var t in Tiers ?? [])
        {
            var where = $"puits, étages {t.From} à {t.To}";
            // Overlapping tiers are not reported. Tier returns the first one that covers a floor.
            if (t.From < 1 || t.To < t.From) yield return where + " : bornes invalides";
            if (t.Elites is < 0 or > 4) yield return $"{where} : {t.Elites} élites";
            // Profile errors are checked only when a common Generation exists. A missing
            // Generation is already reported above, once rather than once per tier.
            if (Generation is not null) foreach (var error in ProfileFor(t).Errors(where)) yield return error;
            // un monstre prévu doit être un petit ou un normal placé par lettre
            foreach (var id in (t.Monsters ?? new Dictionary<string, int[]>()).Keys)
                if (content.FindMonster(id) is not { Rank: "petit" or "normal", MapMark.Length: 1 })
                    yield return $"{where} : monstre prévu {id} inconnu, ou pas un petit ou un normal placé par lettre";
        }
        foreach (var (pool, rank) in new (PuitsGuardian[], string)[] { (Elites, "elite"), (Bosses, "boss") })
            foreach (var g in pool ?? [])
            {
                var monster = content.FindMonster(g.Monster);
                // An unknown monster gives null here, so it is reported through the same rank
                // message.
                if (monster?.Rank != rank) yield return $"puits : {g.Monster} n'est pas un monstre de rang {rank}";
                if (g.Requires != HuntDef.Discovery && content.FindHunt(g.Requires) is null)
                    yield return $"puits : {g.Monster} demande une chasse inconnue {g.Requires}";
            }
        // des tranches avec élites ou boss demandent leurs listes
        if ((Tiers ?? []).Any(t => t.Elites > 0) && (Elites ?? []).Length == 0) yield return "puits : des étages ont des élites mais aucune n'est listée";
        if ((Tiers ?? []).Any(t => t.Boss) && (Bosses ?? []).Length == 0) yield return "puits : des étages ont un boss mais aucun n'est listé";
    }
}

/// <summary>Le butin au sol des étages du Puits : sa chance, plus <c>PerFloor</c> par étage après le premier.</summary>
public sealed record PuitsDrops(double Chance = 0.10, double PerFloor = 0.01,
    int Elite = 1, int Boss = 3, int CommonMax = 2);
