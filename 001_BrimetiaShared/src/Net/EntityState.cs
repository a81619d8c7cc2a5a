using System.Numerics;

namespace Brimetia.Shared.Net;

/// <summary>
/// Client and server both read these byte values, so existing numbers must never shift. New kinds
/// go at the end, after 32.
/// </summary>
public enum EntityKind : byte
{
    Player = 0,
    MonsterMelee = 1,
    MonsterFast = 2,
    MonsterRanged = 3,
    ChaosGuardian = 4,
    Spirit = 5,
    RescueBody = 6,
    MonsterWolf = 7,
    MonsterStalker = 8,
    MonsterAlpha = 9,
    MonsterMatriarch = 10,
    OrkScout = 11,
    OrkBreaker = 12,
    OrkIronbearer = 13,
    OrkChief = 14,
    ElfWatcher = 15,
    ElfArcher = 16,
    ElfWeaver = 17,
    ElfOracle = 18,
    BodyPisteur = 19,
    BodyGardien = 20,
    BodyVeilleur = 21,
    BodySangAncien = 22,
    ChaosSource = 23,
    ChaosNode = 24,
    NestHeart = 25,
    DefenseHeart = 26,
    Tower = 27,   // the slot's tower, up to its ten by level — the slot keeps its own row
    TowerSlot = 28,
    RepairStation = 29,
    RepairSlot = 30,
    Convoy = 31,
    Wreck = 32,
    Dragging = 33,
    FlyingBody = 34,
}

/// <summary>
/// One entity's row as the client receives it. It is a plain struct, so assignment copies it.
/// </summary>
public struct EntityState
{
    public int Id;
    public EntityKind Kind;
    public Vector2 Position;   // server truth, sent at heavy quantization
    /// <summary>
    /// 255 is full and 0 is empty. For example, 128 reads as about half health.
    /// </summary>
    public byte HealthFraction; // 0-255
    public bool JustSpawned;
    public bool Telegraph;     // visible wind-up (boss) — the server's word on what's dangerous
    public bool ZoneTelegraph; // a patch on the ground filling before it lands (Warden ring)
    public bool Guarded;       // the nest's soul only: true while a standing defense decides its fate
}
