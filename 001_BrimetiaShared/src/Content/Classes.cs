using System.Text.Json.Serialization;

namespace Brimetia.Shared.Content;

/// <summary>Attack parameters for a class's weapon kit.</summary>
public sealed record AttackDef(float Range, float Cooldown, float Damage, float ProjectileSpeed, int Count = 1, float Spread = 0f);

/// <summary>Area pulse for classes that declare a Power kit. The whole Damage applies at contact and falls off linearly
/// to <see cref="EdgeFraction"/> of it at <see cref="Range"/>, while targets farther out stay untouched. A zero Range
/// hits only at contact.</summary>
public sealed record PowerDef(string Id, string Name, float Damage, float Range, float Cooldown, float EdgeFraction = 0.3f)
{
    /// <summary>
    /// Example: Damage 100, Range 10, EdgeFraction 0.3 gives 65 at distance 5 and 30 at distance
    /// 10. Negative distances clamp to full damage, and EdgeFraction outside 0..1 is clamped.
    /// </summary>
    public float DamageAt(float distance) => distance > Range ? 0f : Range <= 0f ? Damage : Damage * (1f - (1f - System.Math.Clamp(EdgeFraction, 0f, 1f)) * System.Math.Clamp(distance / Range, 0f, 1f));

    /// <summary>
    /// Never read from the JSON, so it stays null unless assigned with an initializer after
    /// loading.
    /// </summary>
    [JsonIgnore] public string Source { get; init; }
}

/// <summary>Restore burst for classes that declare a Heal kit: <see cref="Fraction"/> of max HP, once per
/// <see cref="Cooldown"/>.</summary>
public sealed record HealDef(float Fraction, float Cooldown)
{
    /// <summary>
    /// Excluded from deserialization like PowerDef.Source.
    /// </summary>
    [JsonIgnore] public string Source { get; init; }
}

/// <summary>Timed damage-reduction burst for classes that declare a Guard kit: for <see cref="Duration"/>, incoming hits
/// are reduced by <see cref="Reduction"/>, then the skill waits out its <see cref="Cooldown"/>.</summary>
public sealed record GuardDef(float Reduction, float Duration, float Cooldown)
{
    /// <summary>
    /// Excluded from deserialization like PowerDef.Source.
    /// </summary>
    [JsonIgnore] public string Source { get; init; }
}

/// <summary>One equipment slot; <see cref="Kind"/> is deliberately a bare string, not tied to any item taxonomy.</summary>
public sealed record SlotDef(string Id, string Kind);

/// <summary>An item of a fresh character's starting equipment and the slot it goes in.</summary>
public sealed record StartingArtifact(string Item, string Slot);
