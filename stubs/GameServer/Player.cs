// Stand-in for the Brimetia game server: one connected player and what the snapshot and Welcome say of them.
using System.Numerics;
using Brimetia.Shared.Content;
using Brimetia.Shared.Net;
using Brimetia.Shared.Sim;
using LiteNetLib;

namespace Brimetia.StandIn;

public sealed partial class Player(NetPeer peer, Account account, int id, Place place, Vector2 position)
{
    public readonly NetPeer Peer = peer;
    public readonly Account Account = account;
    /// <summary>Identifiant d'entité, le même dans Welcome, Snapshot, Roster, Speech.</summary>
    public readonly int Id = id;
    public Place Place = place;
    public Vector2 Position = position;
    public uint LastInput;
    public TargetPriority Priority;
    public float PowerCd, HealCd, GuardCd, GuardTime;
    public bool Recalling;
    /// <summary>Déconnecté : une action différée n'a plus rien à faire.</summary>
    public bool Gone;

    public Body? Body => Account.Worn;
    public IncarnationDef Def => Body?.Def ?? StandInBodies.Spirit;

    public float Hp
    {
        get => Body?.Hp ?? Def.MaxHp;
        set { if (Body is not null) Body.Hp = value; }
    }

    public EntityKind Kind => Body is null ? EntityKind.Spirit : BodyKinds.Of(Body.Def.Id);

    public void Cool(float dt)
    {
        PowerCd = MathF.Max(0, PowerCd - dt);
        HealCd = MathF.Max(0, HealCd - dt);
        GuardCd = MathF.Max(0, GuardCd - dt);
        GuardTime = MathF.Max(0, GuardTime - dt);
    }

    public EntityState Row() => new()
    {
        Id = Id, Kind = Kind, Position = Position,
        HealthFraction = (byte)Math.Clamp(MathF.Round(255 * Hp / Def.MaxHp), 0, 255),
        Guarded = GuardTime > 0,
    };

    public WelcomeMsg Welcome(uint tick) => new()
    {
        YourEntityId = Id, TickRate = SimConfig.TickRate, ServerTick = tick, MapJson = Place.MapJson,
        MoveSpeed = Def.Speed, Radius = Def.Radius, AutoAttackRange = Def.AutoAttack?.Range ?? 0,
        PowerRange = Def.Power?.Range ?? 0, PowerCooldown = Def.Power?.Cooldown ?? 0, PowerName = Def.Power?.Name ?? "",
        PowerItem = Def.Power?.Source ?? "", HealItem = Def.Heals?.FirstOrDefault()?.Source ?? "",
        GuardItem = Def.Guards?.FirstOrDefault()?.Source ?? "",
        Priority = Priority, PlaceId = Place.Id, PlaceName = Place.Name, Place = Place.Kind,
        BodyName = Body?.Def.Name ?? "", Spirit = Body is null, Incarnation = Body?.Id ?? Guid.Empty,
    };
}
