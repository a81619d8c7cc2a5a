using System;

namespace Brimetia.Shared.Net;

/// <summary>Mounts an artifact on a slot of one of the player's incarnations. The answer is the
/// inventory, or a refusal with its reason.</summary>
public sealed record MountRequest(Guid RequestId, Guid IncarnationId, Guid ArtifactId,
    string Slot);
