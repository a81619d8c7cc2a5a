using System.Text.Json;

namespace Brimetia.Shared.Content;

/// Définit la place haute : l'anneau qui en fait le tour et le feu
/// qu'on y nourrit. Un numéro, un nom et ses zones.
public sealed record CrownDef(
    int Number,
    string Name,
    CrownZoneDef[] Zones,
    DangerDef? Danger = null,
    /// Atelier de la place : le bâtiment où s'aiguisent les armes
    /// et se réparent les armures. null, la place n'en a pas.
    string? Workshop = null,
    /// Le bois qui l'alimente. null, on en porte partout.
    string? Fuel = null)
{
    /// Règles de danger de la place ; sans définition, celles par
    /// défaut.
    public DangerDef DangerRules => Danger ?? new DangerDef();

    /// Secteurs du cercle : leur maximum dans les zones, 0 s'il
    /// n'y en a pas.
    public int Sectors => Zones.Length == 0 ? 0 : Zones.Max(z => z.Sector);

    /// Nombre d'anneaux : le plus haut anneau des zones plus un,
    /// 0 s'il n'y a pas de zone.
    public int Rings => Zones.Length == 0 ? 0 : Zones.Max(z => z.Ring) + 1;
}

/// Une zone de la place : un secteur de l'anneau, sur l'un des
/// anneaux.
public sealed record CrownZoneDef(string Id, string Name, int Sector, int Ring);

/// Ce qui guette la place. Optionnel : une place sans listes
/// prend les valeurs par défaut.
public sealed record DangerDef(
    string[]? MonsterIds = null,
    int[]? MaxAlivePerRing = null,
    double[]? IntervalPerRing = null,
    double StartShare = 0.5)
{
    /// <summary>
    /// Defaults apply only when a list is null; an empty list is kept as is.
    /// </summary>
    public string[] Monsters => MonsterIds ?? ["loup_eboulis"];
    public int[] MaxAlive => MaxAlivePerRing ?? [3, 6];
    public double[] Interval => IntervalPerRing ?? [30d, 18d];

    /// <summary>
    /// Rings past the last entry reuse the last value and negative rings use the first: with the
    /// default [3, 6], ring 5 gives 6 and ring -1 gives 3. The list must not be empty, or
    /// Math.Clamp throws.
    /// </summary>
    public int MaxAliveAt(int ring) => MaxAlive[Math.Clamp(ring, 0, MaxAlive.Length - 1)];
    public double IntervalAt(int ring) => Interval[Math.Clamp(ring, 0, Interval.Length - 1)];
}

/// Les métiers posés dans les zones, et ce qui les use. Le
/// gisement est la pierre brute : ce que la terre donne quand on
/// l'y aide. L'emplacement est vide : ce qu'il y a dessus, on le
/// construit.
public sealed record ProductionDef(
    BuildingDef[]? Buildings = null,
    string UpkeepItem = "c1_piece_entretien",
    double DecayDays = 3d)
{
    public const string Deposit = "gisement";
    public const string Spot = "emplacement";

    /// <summary>
    /// Null when there are no buildings or no id matches. Ids are compared exactly, case included,
    /// and with duplicate ids the first one listed wins.
    /// </summary>
    public BuildingDef? Building(string id)
        => (Buildings ?? []).FirstOrDefault(b => b.Id == id);
}
