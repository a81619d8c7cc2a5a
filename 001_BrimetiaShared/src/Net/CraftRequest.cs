using System;
using System.Linq;

namespace Brimetia.Shared.Net;

/// <summary>Craft through any open Crucible (<c>Design.md §Items §18</c>): the caller's
/// Discovered <c>Declared.Recipe</c> open names which installed Crucible to use; the
/// caller's containers supply the ingredients; each created item is routed to the
/// caller's inventory, or dropped into the interaction's <c>Discovered.Reward</c> when it
/// won't fit — always Give-gated and never owner-scoped, the same funnel as every loot
/// drop. <c>Quantity</c> is how many batches: the crafter verifies inputs, in order, until
/// they're gone (<c>§18.1</c>) — it declines to start a batch it could not fund — and
/// each batch's consumption tick overlaps the next batch's activation, so back-to-back
/// batches finish immediately one after another (the batch-pipeline, <c>§18.2</c>).
/// Hand-craft at the Crucible's own tier. Terminal-or-result
/// (<c>§12</c>).
/// - Response:
///   - success:
///     - <c>Result::ok{ RequestId, Inventory }</c> — the full inventory comes back.
///   - failure:
///     - <c>ItemResult{ RequestId, ItemOp: "craft", Code }</c> — refused intent; no
///       simulation effect.
/// - Events:
///   - <c>Event.ItemTransferred</c>:
///     - every ingredient consumption, then every output, in order, under
///       <c>RequestId</c>.
///   - <c>Event.LootDropped</c>:
///     - each output that didn't fit the caller's inventory; it skips
///       <c>LootRespawns.Respawning</c> entirely and is Give-gated against the recorded
///       owner (<c>Design.md §Items §15.2</c>).
///   - <c>Event.InventoryInvalidated</c>:
///     - once, only when a consumption revived a journal-kit container's NBT from the
///       journal (<c>Design.md §Items §22.4</c>).
/// - Errors:
///   - <c>ReasonCode.NotOpen</c> — the caller isn't within reach (<c>§17.6</c>).
///   - <c>ReasonCode.NotAssembler</c> — the open isn't a <c>Declared.Recipe</c>, or
///     <c>Container == Guid.Empty</c> (18.1.1).
///   - <c>ReasonCode.RecipeNotFound</c> — nothing knows <c>(RecipeId, Version)</c>
///     (18.1.2).
///   - <c>ReasonCode.WrongKind</c> — the pinned Crucible is absent / removed / not in
///     reach / lacks <c>OperationalStats.Engineering.CrucibleOps</c> (18.1.3).
///   - <c>ReasonCode.Silenced</c> — open while <c>Abilities::SilencedOpens</c> (18.1.4).
///   - <c>ReasonCode.TierTooLow</c> — <c>Enchanting</c> &lt; <c>RecipeDef.Tier</c>
///     (18.2.6).
///   - <c>ReasonCode.NoPermission</c> — an input container fails Give for the caller
///     (18.2.3).
///   - <c>ReasonCode.MissingInput</c> — <b>per unit</b> (18.2.4); any failure stops the
///     whole request, units already committed survive (18.3.2).</summary>
public sealed record CraftRequest(Guid RequestId, string RecipeId, int Version, int Quantity);
