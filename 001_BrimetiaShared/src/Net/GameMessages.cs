/*
 * Defines the gameplay messages exchanged after connection: projectile spawns, hits, heals, power
 * bursts, death reports, speech and dialogue turns. Each Write puts a MsgType byte first and then
 * the fields in a fixed order. Each Read starts at the first field and never reads that byte, so
 * the receiver must consume the type byte itself and then call the matching Read. Read must take
 * the fields in exactly the order and widths that Write put them, or every later field is misread.
 */
using System.Numerics;
using Brimetia.Shared.Sim;

namespace Brimetia.Shared.Net;

/// <summary>Apparition de projectile : le client rejoue le vol.</summary>
public struct ProjectileSpawnMsg
{
    public int Id;
    public ProjectileKind Kind;
    public int OwnerId;
    public uint ServerTick;
    public Vector2 Origin, Velocity;
    public float Lifetime;

    /// <summary>
    /// The layout after the type byte is an int id, a one-byte kind, an int owner, a uint tick,
    /// four floats for origin and velocity, and a float lifetime: 33 bytes in all.
    /// </summary>
    public readonly void Write(LiteNetLib.Utils.NetDataWriter w)
    {
        w.Put((byte)MsgType.ProjectileSpawn);
        w.Put(Id);
        // Kind is narrowed to one byte here and cast straight back in Read, so only values 0 to
        // 255 make the trip intact.
        w.Put((byte)Kind);
        w.Put(OwnerId);
        w.Put(ServerTick);
        w.Put(Origin.X); w.Put(Origin.Y);
        w.Put(Velocity.X); w.Put(Velocity.Y);
        w.Put(Lifetime);
    }

    public static ProjectileSpawnMsg Read(LiteNetLib.Utils.NetDataReader r) => new()
    {
        Id = r.GetInt(),
        Kind = (ProjectileKind)r.GetByte(),
        OwnerId = r.GetInt(),
        ServerTick = r.GetUInt(),
        Origin = new Vector2(r.GetFloat(), r.GetFloat()),
        Velocity = new Vector2(r.GetFloat(), r.GetFloat()),
        Lifetime = r.GetFloat()
    };
}

/// <summary>Dégâts subis par une cible.</summary>
public struct HitMsg
{
    public int TargetId;
    /// <summary>
    /// Amount is a ushort, so a hit carried by this message lies between 0 and 65535.
    /// </summary>
    public ushort Amount;

    public readonly void Write(LiteNetLib.Utils.NetDataWriter w)
    {
        w.Put((byte)MsgType.Hit);
        w.Put(TargetId);
        w.Put(Amount);
    }

    public static HitMsg Read(LiteNetLib.Utils.NetDataReader r) => new()
    {
        TargetId = r.GetInt(),
        Amount = r.GetUShort()
    };
}

/// <summary>Soin reçu ; <see cref="HealMsg.Regen"/> distingue la régénération.</summary>
public struct HealMsg
{
    public int TargetId;
    public ushort Amount;
    /// <summary>
    /// Regen adds one bool after Amount, and Read must take it last.
    /// </summary>
    public bool Regen;

    public readonly void Write(LiteNetLib.Utils.NetDataWriter w)
    {
        w.Put((byte)MsgType.Heal);
        w.Put(TargetId);
        w.Put(Amount);
        w.Put(Regen);
    }

    public static HealMsg Read(LiteNetLib.Utils.NetDataReader r) => new()
    {
        TargetId = r.GetInt(),
        Amount = r.GetUShort(),
        Regen = r.GetBool()
    };
}

/// <summary>Le tir éclate : centre et rayon.</summary>
public struct PowerBurstMsg
{
    public int OwnerId;
    /// <summary>
    /// The centre and radius are sent as raw floats, not as the short values from Protocol.QPos, so
    /// they keep full precision.
    /// </summary>
    public float X, Y, Radius;

    public readonly void Write(LiteNetLib.Utils.NetDataWriter w)
    {
        w.Put((byte)MsgType.PowerBurst);
        w.Put(OwnerId);
        w.Put(X);
        w.Put(Y);
        w.Put(Radius);
    }

    public static PowerBurstMsg Read(LiteNetLib.Utils.NetDataReader r) => new()
    {
        OwnerId = r.GetInt(),
        X = r.GetFloat(),
        Y = r.GetFloat(),
        Radius = r.GetFloat(),
    };
}

/// <summary>Compte rendu de mort ("j'ai survécu Xs, tué Y, fait Z points, subi W") : le joueur sait pourquoi il est mort.</summary>
public sealed class DeathReport
{
    /// <summary>
    /// Cause starts as an empty string and DestroyedItems as an empty array, so a report built
    /// without setting them still has non-null values to write.
    /// </summary>
    public string Cause = "";
    public int Kills;
    public int DamageDealt;
    public int DamageTaken;
    public float SurvivedSeconds;
    public string[] DestroyedItems = [];

    public void Write(LiteNetLib.Utils.NetDataWriter w)
    {
        w.Put((byte)MsgType.Died);
        w.Put(Cause);
        w.Put(Kills);
        w.Put(DamageDealt);
        w.Put(DamageTaken);
        w.Put(SurvivedSeconds);
        // DestroyedItems goes last as a string array, and Read takes it back with GetStringArray,
        // the matching reader call.
        w.PutArray(DestroyedItems);
    }

    public static DeathReport Read(LiteNetLib.Utils.NetDataReader r) => new()
    {
        Cause = r.GetString(),
        Kills = r.GetInt(),
        DamageDealt = r.GetInt(),
        DamageTaken = r.GetInt(),
        SurvivedSeconds = r.GetFloat(),
        DestroyedItems = r.GetStringArray()
    };
}

/// <summary>Parole relayée d'une entité.</summary>
public struct SpeechMsg
{
    public int EntityId;
    public bool Shout;
    public string Text;

    public readonly void Write(LiteNetLib.Utils.NetDataWriter w)
    {
        w.Put((byte)MsgType.Speech);
        w.Put(EntityId);
        w.Put(Shout);
        // A null Text is written as an empty string, so the reader gets an empty string rather
        // than nothing.
        w.Put(Text ?? "");
    }

    public static SpeechMsg Read(LiteNetLib.Utils.NetDataReader r) => new()
    {
        EntityId = r.GetInt(),
        Shout = r.GetBool(),
        Text = r.GetString()
    };
}

/// <summary>Tour d'un dialogue : le locuteur, les répliques, l'action et les réponses.</summary>
public sealed class DialogueMsg
{
    public string Speaker = "";
    public string[] Lines = [];
    public string Action = "";
    public int Token;
    public string[] Choices = [];

    public void Write(LiteNetLib.Utils.NetDataWriter w)
    {
        // Speaker, Lines, Action, Token and Choices follow the type byte in this order, and Read
        // takes them in the same order.
        w.Put((byte)MsgType.Dialogue);
        w.Put(Speaker);
        w.PutArray(Lines);
        w.Put(Action);
        w.Put(Token);
        w.PutArray(Choices);
    }

    public static DialogueMsg Read(LiteNetLib.Utils.NetDataReader r) => new()
    {
        Speaker = r.GetString(),
        Lines = r.GetStringArray(),
        Action = r.GetString(),
        Token = r.GetInt(),
        Choices = r.GetStringArray()
    };
}

/// <summary>Un corps proposé au choix : identifiant, nom, santé et objets.</summary>
public sealed record BodyOption(Guid Id, string Name, float Hp, float MaxHp, string[] Items);
