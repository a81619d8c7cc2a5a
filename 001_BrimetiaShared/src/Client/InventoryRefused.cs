namespace Brimetia.Shared.Client;

/// <summary>A stash action the server refused with a reason — the server keeps the same, so
/// every caller speaks it the same way.</summary>
public sealed class InventoryRefused(string message) : Exception(message);
