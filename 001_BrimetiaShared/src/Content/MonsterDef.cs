using System.Collections.Generic;

namespace Brimetia.Shared.Content;

/// <summary>
/// Designer-owned data for one monster type, read from the content file (<see cref="ContentDefs.Monsters"/>
/// and <see cref="ContentDefs.Bosses"/>). Adding, removing or retuning a monster is a data edit.
/// </summary>
public sealed record MonsterDef(
    string Id,
    string Name,
    byte Kind,
    float MaxHp,
    float Speed,
    float Radius,
    float AggroRange,
    float MeleeDamage,
    float MeleeCooldown,
    AttackDef? Ranged,
    string? Family = null,           // reinforcement family a generated hunt draws packs from, or null
    string Rank = "normal",          // one of ContentDefs.Ranks: "petit" | "normal" | "elite" | "boss"
    Dictionary<string, double>? Loot = null,  // drop table: resource id → chance in [0, 1]; null = no drops
    string? MapMark = null,          // lowercase letter that places this monster on a map of rows
    LeapDef? Leap = null,            // close-range leap attack (melee-only monsters)
    NovaDef? Nova = null,            // AOE burst attack (boss monsters)
    float Reduction = 0f,            // damage reduction 0–0.95 against all incoming hits
    float FrontReduction = 0f);      // extra damage reduction when hit from the front arc

/// <summary>Close-range leap attack.</summary>
public sealed record LeapDef(
    float Distance,   // gap crossed on arrival
    float Speed,
    float Damage,
    float Windup,
    float Cooldown,
    float Recovery = 0.5f,    // idle after arrival before AI control returns
    float MinRange = 1.5f,    // must be at least this far to initiate
    float DoubleBelow = 0f);  // second leap when target closer than this after first (0 = disabled)

/// <summary>Close-range AOE burst fired once when a target enters nova range and windup elapses.</summary>
public sealed record NovaDef(
    float Radius,     // sim units — AOE damage radius
    float Damage,
    float Windup,
    float Cooldown);
