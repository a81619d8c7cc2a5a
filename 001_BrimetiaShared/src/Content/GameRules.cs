/*
 * Immutable records of numeric game settings; the StorageRules chest starter and every SpeechRules
 * field have defaults, so callers may omit them.
 */
using System.Collections.Generic;

namespace Brimetia.Shared.Content;

public sealed record LootRules(Dictionary<string, int> RankPoints, int[][] Trials, int[][] SpeedTiers);

public sealed record StorageRules(
    int CityChestVolume, int RewardWindowSeconds, int RewardKeepMinutes,
    Dictionary<string, int>? CityChestStarter = null);

/// <summary>
/// By default shouts reach farther: 26 versus 12 to read, 34 versus 26 for bubbles.
/// </summary>
public sealed record SpeechRules(
    int MaxLength = 120, float ReadRange = 12f, float BubbleRange = 26f,
    float ShoutReadRange = 26f, float ShoutBubbleRange = 34f,
    float ShoutCapsRatio = 0.7f, int ShoutMinLetters = 4,
    float MinInterval = 0.8f, int Burst = 4);
