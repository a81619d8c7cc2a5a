namespace Brimetia.Shared.Content;

/// <summary>
/// The single rule source Core and Engine both consult.
/// </summary>
public sealed record CityRules(
    int CopyCapacity = 30,
    int BodyChestSlots = 6,
    float InteractRange = 1.8f,
    float RecallSeconds = 4f,
    float RecallInterruptFraction = 0.05f,
    SpeechRules? Speech = null)
{
    /// <summary>
    /// Builds a new default SpeechRules on every read while Speech is null.
    /// </summary>
    public SpeechRules SpeechOrDefault => Speech ?? new SpeechRules();
}

public sealed record SpawnRules(int MaxAlive, float Interval, float MinDistanceFromPlayers);

/// <summary>
/// Zone/dungeon/boss difficulty as a multiplier over one shared def.
/// </summary>
public sealed record MonsterScale(
    float Hp = 1f,
    float Damage = 1f,
    float Speed = 1f)
{
    /// <summary>
    /// HP is rounded, then floored at 1, so a small multiplier never yields a zero-HP monster: 10 ×
    /// 0.04 = 0.4 rounds to 0 and becomes 1. Attacks a def lacks stay null.
    /// </summary>
    public MonsterDef Apply(MonsterDef d) => d with
    {
        MaxHp = MathF.Max(1f, MathF.Round(d.MaxHp * Hp)),
        Speed = d.Speed * Speed,
        MeleeDamage = d.MeleeDamage * Damage,
        Ranged = d.Ranged == null ? null : d.Ranged with {Damage = d.Ranged.Damage * Damage},
        Leap = d.Leap == null ? null : d.Leap with {Damage = d.Leap.Damage * Damage},
        Nova = d.Nova == null ? null : d.Nova with {Damage = d.Nova.Damage * Damage},
    };
}
