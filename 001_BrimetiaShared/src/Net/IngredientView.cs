namespace Brimetia.Shared.Net;

/// <summary>One ingredient of a recipe: its item id, the name shown, how many the recipe needs
/// (<c>Need</c>) and how many the bag holds (<c>Have</c>).</summary>
public sealed record IngredientView(string DefId, string Name, int Need, int Have);
