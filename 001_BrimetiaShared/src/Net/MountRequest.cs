using System;

namespace Brimetia.Shared.Net;

/// <summary>Admits an amber artifact INTO an incarnation's slot (<c>Design.md §Items §19</c>).
/// Both are addressed by ID; <c>Slot</c> is the kind key (<c>"brain" | "heart" | "spine" |
/// …</c>, extensible). Amber-only — natural artifacts reject with
/// <c>ReasonCode.NotMachined</c>. Same amber ⇒ instant; different amber ⇒ a
/// <c>Channeling.Active</c> swap over <c>Slot.ChannelTicks</c> (the channel-everywhere move —
/// self, adjacent, or remote, <c>§Items §11.1</c>). Accepted or refused, one
/// <c>ItemResult{ "mount" }</c> comes back (<c>§Items §11</c>); the incarnation's derived
/// stats are merged into <c>PerceivedState.Selfstate{ Perceived: true }</c>.</summary>
public sealed record MountRequest(Guid RequestId, Guid IncarnationId, Guid ArtifactId,
    string Slot);
