using System;

namespace Brimetia.Shared.Net;

/// <summary>The client's ✕ (<c>Design.md §Items §15.5</c>): atomically revokes its
/// <c>Discovered.OpenScope{ AllGoned, Scope = Reward }</c> and submits
/// <c>ActionKind.LootDone</c> on it. One <c>Response{RequestId}</c>, never <c>Result</c>
/// (<c>§17</c>). <c>AllGoned</c> is informational to everyone but the simulation
/// (<c>§10.4</c>) — the revoke is the entire effect, so the dialog closing here is safe; and
/// it's the last open evaluated, so the reward sweeps.</summary>
public sealed record CloseRewardRequest(Guid Reward);
