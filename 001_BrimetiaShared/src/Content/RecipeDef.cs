/*
 * Immutable recipe record; only Id, Name and Ingredients are required, and the others have
 * defaults.
 */
using System.Collections.Generic;

namespace Brimetia.Shared.Content;

public sealed record RecipeDef(
    string Id, string Name,
    Dictionary<string, int> Ingredients,
    string? Item = null, string? Body = null, int Version = 1,
    string Workshop = RecipeDef.CityWorkshop, string Category = "",
    string Summary = "", string? Resource = null)
{
    /// <summary>
    /// This is a const so it can serve as the Workshop parameter default.
    /// </summary>
    public const string CityWorkshop = "atelier";
}
