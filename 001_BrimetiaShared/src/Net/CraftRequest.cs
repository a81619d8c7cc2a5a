using System;
using System.Linq;

namespace Brimetia.Shared.Net;

/// <summary>Crafts <c>Quantity</c> batches of the recipe <c>RecipeId</c> from the ingredients in the bag.
/// <c>Version</c> is the recipe version the workshop showed, so a recipe changed since is refused.
/// The answer is the workshop again (<see cref="WorkshopResponse"/>), or a refusal with its reason.</summary>
public sealed record CraftRequest(Guid RequestId, string RecipeId, int Version, int Quantity);
