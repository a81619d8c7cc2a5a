using System;

namespace Brimetia.Shared.Net;

/// <summary>Takes what a reward chest holds into the bag of the worn body; closing the reward is
/// <see cref="CloseRewardRequest"/>. The answer is the inventory, or a refusal with its reason.</summary>
public sealed record TakeAllRequest(Guid RequestId, Guid Reward);
