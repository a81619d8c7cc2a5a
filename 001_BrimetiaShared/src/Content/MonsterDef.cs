using System.Collections.Generic;

namespace Brimetia.Shared.Content;

// Brimetia — MonsterDef.
//
// Designer-owned data for one monster TYPE. Plugins never hard-code monster identity
// or stats: the host reads MonsterCatalog and asks for these by Id. Adding, removing,
// or retuning a monster is a data edit that takes effect on the next restart — no
// plugin change, no recompile, no redeploy of the game host.

/// <summary>
/// Designer-owned data for one monster type — the host reads this from <see cref="MonsterCatalog"/>
/// and builds instances. Adding, removing, or retuning a monster is a data edit (plus a
/// host restart to roll it out); plugins never hard-code monster identity or stats.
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
    string? Family = null,           // "spider" | "elemental" | "humanoid" | "boss" | null
    string Rank = "normal",          // "normal" | "elite" | "world_boss"
    Dictionary<string, double>? Loot = null,  // drop table: drop_id → weight; null = no drops
    string? MapMark = null,          // codex checkbox id this kill ticks (e.g. "spider_killer")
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
