namespace Brimetia.Shared.Net;

/// <summary>Everything the workshop needs in one frame: what can be
/// built from what is within reach, plus the bag so the panel can
/// refresh without a second request. <see cref="Crafted"/> is the
/// result line when a build just happened.</summary>
public sealed record WorkshopResponse(RecipeView[] Recipes,
    ContainerView Bag, string Crafted = null);
