using System;

namespace Brimetia.Shared.Net;

/// <summary>Releases an incarnation's slot back to an empty vessel. The channel-everywhere
/// move (<c>Design.md §Items §11.1</c>): an always-live <c>Channeling.Active</c> over
/// <c>Slot.ChannelTicks</c> that can be begun or joined by anyone holding a Give permission for
/// the slot's contents; the removed artifact lands in the joiner's inventory, or
/// <c>DropToWorld</c> when that is full. The slot's kit revokes the tick the amber token moves
/// (<c>§Items §11.2</c>). Terminal-or-result delivery as <see cref="MountRequest"/>.</summary>
public sealed record UnmountRequest(Guid RequestId, Guid IncarnationId, string Slot);
