using System;

namespace Brimetia.Shared.Net;

/// <summary>Closes a reward chest without taking what is left in it. Closing one already closed is
/// no error.</summary>
public sealed record CloseRewardRequest(Guid Reward);
