namespace Brimetia.Shared.Net;

/// <summary>One Crucible-tab row (<c>Design.md §Items §18</c>): a declared ingredient, the
/// ARO-resolved name the client shows verbatim (ARO can depict a quantity or an aspect, and
/// once quality lands the rows are what give a crafter any visibility into a batch's quality —
/// during development, one craft pulls one representative unit per declared item per batch),
/// and the <c>Need</c>/<c>Have</c> counts. <c>Have</c> for a resource is the sum across the
/// crafter's declared item tags, so a generic declaration (<c>*:oak_log</c>) nobody can clearly
/// see cleared gets one worked-out count shown in its place (<c>§18.2</c>'s TotalOrder revelation)
/// — still honest, recomputed on each crafter read; once quality lands it resolves per-unit.
/// <c>DefId</c> is the row's unique identity, since two declared ingredients can share a
/// depiction once quality varies them within one unit.</summary>
public sealed record IngredientView(string DefId, string Name, int Need, int Have);
