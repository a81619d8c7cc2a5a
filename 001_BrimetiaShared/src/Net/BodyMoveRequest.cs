namespace Brimetia.Shared.Net;

/// <summary>The Battery Manager's one job, asked for: take this body
/// in or let it back out. Server-authoritative
/// movement only, so this names a body and the walls decide.</summary>
public sealed record BodyMoveRequest(
    System.Guid RequestId,
    System.Guid BodyId);
