/*
 * Holds the defense mode's tunable settings as one immutable record with defaults. It fills in the
 * two optional depot stocks with fallback values, works out how many towers a crown level
 * requires, and reports each out-of-range group of settings as a message.
 */
namespace Brimetia.Shared.Content;

public sealed record DefenseDef(string Map = "arene-defense", int Arenas = 1, int Capacity = 8,
    double RoundMinutes = 30, double PauseSeconds = 20, int Waves = 6, int WaveSize = 6, int WaveGrowth = 2,
    int Hearts = 3, float HeartHp = 2000, double LiveShare = 0.7,
    int TowerCost = 5, float TowerRange = 7, float TowerDamage = 30, float TowerCooldown = 1, double TowerDurability = 24,
    double WearPerRound = 0.5, double LostRoundWear = 2, int RequiredTowers = 4, int RequiredPerCrown = 1,
    int RepairCost = 10, double RepairPerRound = 0.5, int RepairParts = 1, int RepairCells = 1,
    DepotStock? DepotStart = null, DepotStock? DepotRefillPerHour = null, int DepotCapacity = 200,
    double LateWaveSeconds = 15)
{
    /// <summary>
    /// When no starting depot stock is given, a new default is built on every read.
    /// </summary>
    public DepotStock Start => DepotStart ?? new DepotStock(40, 10, 10);
    public DepotStock Refill => DepotRefillPerHour ?? new DepotStock(1, 2, 2);
    /// <summary>
    /// A crown of 1 or less adds nothing; with the defaults, crown 3 gives 4 + 1 × 2 = 6 required
    /// towers.
    /// </summary>
    public int Required(int crown) => RequiredTowers + RequiredPerCrown * Math.Max(0, crown - 1);

    /// <summary>
    /// Lazily yields one message for each failing group of checks, so several can come out together
    /// and an empty result means valid.
    /// </summary>
    public IEnumerable<string> Errors()
    {
        if (string.IsNullOrWhiteSpace(Map)) yield return "défense : carte manquante";
        if (Arenas < 0 || Capacity < 1) yield return "défense : nombre d'arènes ou de places invalide";
        if (RoundMinutes <= 0 || PauseSeconds < 0) yield return "défense : durée de manche invalide";
        if (Waves < 1 || WaveSize < 1 || WaveGrowth < 0 || LateWaveSeconds < 0) yield return "défense : vagues invalides";
        if (Hearts < 1 || HeartHp <= 0) yield return "défense : cœurs invalides";
        if (LiveShare is < 0 or > 1) yield return "défense : part directe hors de [0, 1]";
        if (TowerCost < 0 || RepairCost < 0 || RepairParts < 0 || RepairCells < 0) yield return "défense : coûts négatifs";
        if (TowerRange <= 0 || TowerDamage < 0 || TowerCooldown <= 0 || TowerDurability <= 0) yield return "défense : tours invalides";
        if (WearPerRound < 0 || LostRoundWear < 0 || RepairPerRound < 0) yield return "défense : usure invalide";
        if (RequiredTowers < 1 || RequiredPerCrown < 0) yield return "défense : couverture invalide";
        // Checks the resolved Start and Refill, so the fallback stocks are validated when none was
        // given.
        if (DepotCapacity < 0 || Start.Any(v => v < 0) || Refill.Any(v => v < 0)) yield return "défense : dépôt invalide";
    }
}
