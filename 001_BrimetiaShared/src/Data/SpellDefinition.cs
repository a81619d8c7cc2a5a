namespace Brimetia.Shared.Data;

/// <summary>Un sort jouable, tel que le décrit spells_data.json.</summary>
public sealed record SpellDefinition(string Id, string Name);
