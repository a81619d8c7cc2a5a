namespace Brimetia.Shared.Content;

/// <summary>The kinds the crafting tables manipulate. Not a closed enum on purpose: <c>CraftedItems</c>
/// is free data, so a new crafted family must deserialize before it needs a release — the known ones
/// get a name here, the rest stay openly non-chaos and never burn, like goods.</summary>
public static class ItemKinds
{
    /// <summary>
    /// These strings travel as data, so changing one orphans every item already stored or sent
    /// under it.
    /// </summary>
    public const string Resource = "resource";
    public const string Artifact = "artifact";
}
