/*
 * Declares an immutable record that describes a hunt on a map; its Requires value defaults to the
 * Discovery constant.
 */
namespace Brimetia.Shared.Content;

public sealed record HuntDef(
    string Id,
    string Name,
    string Map,
    string Summary = "",
    string[]? Families = null,
    string? Boss = null,
    string? Stage = null,
    string Requires = HuntDef.Discovery,
    bool Shared = false,
    HuntGeneration? Generation = null)
{
    public const string Discovery = "decouverte";
}
