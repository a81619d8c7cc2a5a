namespace Brimetia.Shared.Net;

/// <summary>One row of the hunt picker — an open bounty with its families, boss, open/cleared state and a note.</summary>
public sealed record HuntOption(string Id, string Name, string Summary, string Families, string Boss, bool Open, bool Cleared, string Note);
