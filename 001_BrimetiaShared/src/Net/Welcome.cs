/*
 * Builds the connection greeting and the later stat update for the player's body. WelcomeMsg.Write
 * puts the type byte, then Protocol.Version, then the identity, tick rate, map, body stats, place
 * and spirit fields, and Read checks the version before reading anything else. BodyStatsMsg
 * carries only the movement, range, power and item fields. Its ApplyTo copies them onto an
 * existing WelcomeMsg, so one object keeps the current view of the body.
 */
using Brimetia.Shared.Sim;

namespace Brimetia.Shared.Net;

/// <summary>Ce que le serveur dit à la connexion : version du serveur, identifiant de l'entité du joueur et carte.</summary>
public sealed class WelcomeMsg
{
    public int YourEntityId;
    public int TickRate;
    public uint ServerTick;
    public string MapJson = "";

    public float MoveSpeed, Radius, AutoAttackRange;
    public float PowerRange, PowerCooldown;
    public string PowerName = "";
    public string PowerItem = "", HealItem = "", GuardItem = "";

    public TargetPriority Priority;

    public string PlaceId = "";
    public string PlaceName = "";
    public PlaceKind Place;
    public int Copy;

    public string BodyName = "";
    public bool Rescue;

    public bool Spirit;
    public Guid Incarnation;

    /// <summary>
    /// True only when Place is PlaceKind.Hunt.
    /// </summary>
    public bool InHunt => Place == PlaceKind.Hunt;

    public void Write(LiteNetLib.Utils.NetDataWriter w)
    {
        w.Put((byte)MsgType.Welcome);
        // The version comes first after the type byte, so a mismatched peer is rejected before any
        // field with a different layout is parsed.
        w.Put(Protocol.Version);
        w.Put(YourEntityId);
        w.Put(TickRate);
        w.Put(ServerTick);
        w.Put(MapJson);
        w.Put(MoveSpeed); w.Put(Radius); w.Put(AutoAttackRange);
        w.Put(PowerRange); w.Put(PowerCooldown); w.Put(PowerName);
        w.Put(PowerItem); w.Put(HealItem); w.Put(GuardItem);
        w.Put((byte)Priority);
        w.Put(PlaceId); w.Put(PlaceName); w.Put((byte)Place); w.Put(Copy);
        w.Put(BodyName);
        w.Put(Rescue);
        w.Put(Spirit);
        // The incarnation travels as its string form, and Read turns an unparsable value into
        // Guid.Empty instead of failing.
        w.Put(Incarnation.ToString());
    }

    public static WelcomeMsg Read(LiteNetLib.Utils.NetDataReader r)
    {
        int v = r.GetInt();
        // A mismatch throws InvalidOperationException instead of returning a partial message, so
        // the caller must catch it when connecting.
        if (v != Protocol.Version) throw new InvalidOperationException($"Version de protocole {v}, attendu {Protocol.Version}");
        return new WelcomeMsg
        {
            YourEntityId = r.GetInt(), TickRate = r.GetInt(), ServerTick = r.GetUInt(), MapJson = r.GetString(),
            MoveSpeed = r.GetFloat(), Radius = r.GetFloat(), AutoAttackRange = r.GetFloat(),
            PowerRange = r.GetFloat(), PowerCooldown = r.GetFloat(), PowerName = r.GetString(),
            PowerItem = r.GetString(), HealItem = r.GetString(), GuardItem = r.GetString(),
            Priority = (TargetPriority)r.GetByte(),
            PlaceId = r.GetString(), PlaceName = r.GetString(), Place = (PlaceKind)r.GetByte(), Copy = r.GetInt(),
            BodyName = r.GetString(),
            Rescue = r.GetBool(),
            Spirit = r.GetBool(),
            Incarnation = Guid.TryParse(r.GetString(), out var inc) ? inc : Guid.Empty,
        };
    }
}

/// <summary>Caractéristiques du corps, reportées sur <see cref="WelcomeMsg"/>.</summary>
public sealed class BodyStatsMsg
{
    public float MoveSpeed, AutoAttackRange;
    public float PowerRange, PowerCooldown;
    public string PowerName = "";
    public string PowerItem = "", HealItem = "", GuardItem = "";

    public void Write(LiteNetLib.Utils.NetDataWriter w)
    {
        // Has its own BodyStats type byte and, unlike WelcomeMsg, carries no version check.
        w.Put((byte)MsgType.BodyStats);
        w.Put(MoveSpeed); w.Put(AutoAttackRange);
        w.Put(PowerRange); w.Put(PowerCooldown); w.Put(PowerName);
        w.Put(PowerItem); w.Put(HealItem); w.Put(GuardItem);
    }
    public static BodyStatsMsg Read(LiteNetLib.Utils.NetDataReader r) => new()
    {
        MoveSpeed = r.GetFloat(), AutoAttackRange = r.GetFloat(),
        PowerRange = r.GetFloat(), PowerCooldown = r.GetFloat(), PowerName = r.GetString(),
        PowerItem = r.GetString(), HealItem = r.GetString(), GuardItem = r.GetString(),
    };

    /// <summary>
    /// Overwrites exactly the eight fields this message carries; Radius, the entity id, the place
    /// and every other WelcomeMsg field keep their values.
    /// </summary>
    public void ApplyTo(WelcomeMsg w)
    {
        w.MoveSpeed = MoveSpeed; w.AutoAttackRange = AutoAttackRange;
        w.PowerRange = PowerRange; w.PowerCooldown = PowerCooldown; w.PowerName = PowerName;
        w.PowerItem = PowerItem; w.HealItem = HealItem; w.GuardItem = GuardItem;
    }
}
