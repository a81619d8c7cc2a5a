namespace Brimetia.Shared.Net;

/// <summary>One recipe as the workshop shows it. <see cref="Details"/>
/// is the read-only description the panel adds on selection, and
/// <see cref="Blocked"/> is why the recipe cannot be crafted right now
/// — empty when it can.</summary>
public sealed record RecipeView(string Id, string Name, string Category,
    string Summary, int Version, IngredientView[] Ingredients,
    string OutputId, string OutputName, int OutputWeight,
    string Details, int Max, string Blocked);
