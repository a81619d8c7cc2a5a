namespace Brimetia.Shared.Net;

/// A move between two containers, identified by From and To.
/// DefId for stackables; ArtifactId for a specific artifact; Quantity > 1
/// to move a counted amount of a stackable.
public sealed record TransferRequest ( Guid RequestId, Guid From, Guid To,
                                       string? DefId, Guid? ArtifactId, int Quantity );
