namespace Brimetia.Shared.Content;

/// <summary>
/// A building type, defined in <c>couronnes.json</c> (<c>production.buildings</c>) — the building
/// stock machine form: the recipes of <see cref="BuildConditions"/> (every building is a station), the
/// level-up edge <see cref="Replaces"/> and the tech lock <see cref="Requires"/> (a gate like a recipe's: id
/// in <c>knowledge.known</c> / book <c>knowledge.taught</c>).
/// </summary>
/// <param name="Rate">Production multiplier per active unit.</param>
/// <param name="Storage">Each unit holds N more units of every good.</param>
/// <param name="UpkeepPerDay">Upkeep in <c>c1_pelf</c> per unit per day.</param>
/// <param name="LifeHours">Haulage life: each unit adds hours to the convoy plan.</param>
/// <param name="Replaces">Id absorbed by the upgrade (its level becomes this one's).</param>
/// <param name="Requires">Id to know: <c>knowledge.known</c>, or a book's <c>knowledge.taught</c>.</param>
public sealed record BuildingDef(string Id, string Name, string On, Dictionary<string, int> Cost, double Rate = 0,
    int Storage = 0, double UpkeepPerDay = 0, double LifeHours = 0, string? Replaces = null,
    string? Requires = null, int Max = 1, bool Workshop = false, string Summary = "", bool Station = false, bool NeedsPower = false, double FuelPerHour = 0, bool Node = false);
