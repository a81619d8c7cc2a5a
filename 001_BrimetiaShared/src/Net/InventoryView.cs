/*
 * Immutable records that nest into one InventoryResponse: two containers, an array of mounts each
 * holding one artifact line, and an array of reward views, each pairing a chest with a summary and
 * expiry.
 */
namespace Brimetia.Shared.Net;

public sealed record MountView ( string Slot, string SlotKind, ItemLine Artifact );

/// <summary>
/// Record equality compares Kills by reference, so two summaries holding identical counts in
/// separate dictionaries are unequal.
/// </summary>
public sealed record RewardSummary ( string Hunt, Dictionary<string,int> Kills, int Points,
                                     int BaseTrials, int SpeedBonus, int GuaranteedTrials,
                                     float Seconds );
public sealed record RewardView ( ContainerView Chest, Guid IncarnationId,
                                  RewardSummary Summary, DateTime ExpiresAt );

public sealed record InventoryResponse ( ContainerView Chest, ContainerView Bag,
                                         MountView[] Mounts, int SpanUsed, int Span,
                                         RewardView[] Rewards );
