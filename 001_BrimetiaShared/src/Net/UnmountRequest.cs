using System;

namespace Brimetia.Shared.Net;

/// <summary>Takes the artifact off an incarnation's slot. Answered as <see cref="MountRequest"/>.</summary>
public sealed record UnmountRequest(Guid RequestId, Guid IncarnationId, string Slot);
