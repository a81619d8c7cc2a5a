using System;

namespace Brimetia.Shared.Net;

/// <summary>Strip the reward dry: drains <c>Reward.Contents</c> into the caller's inventory
/// and world loot grants through <c>Give.Resolve(…, Requester: caller_player)</c>
/// (<c>Design.md §Items §15.5</c>). Anything the inventory can't fit falls to the ground via
/// <c>DropToWorld</c>. The drained set includes amber wands
/// (<c>Inventory.AmberCarry = (ArtifactDef.Kit == Amber)</c>,
/// <c>Design.md §Items and Artifacts §19.6</c>); the inventory's state restore runs at pickup.
/// One <c>Response{RequestId}</c>, never <c>Result</c> (<c>§17</c>). Caller holds an
/// open interaction on the reward (<c>ReasonCode.NotOpen</c> otherwise).</summary>
public sealed record TakeAllRequest(Guid RequestId, Guid Reward);
