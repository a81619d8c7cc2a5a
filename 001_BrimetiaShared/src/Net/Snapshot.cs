using System.Numerics;
using Brimetia.Shared.Sim;

namespace Brimetia.Shared.Net;

/// <summary>Snapshot : état tenu par le serveur que le client compare à ses positions prédites.</summary>
public sealed class Snapshot
{
    public uint ServerTick;
    public uint LastProcessedInput;

    public float Health, MaxHealth;
    public float PowerCooldown;
    public float HealCooldown;
    public float GuardCooldown;
    public float GuardTime;
    public int CurrentTargetId = -1;
    public TargetPriority Priority;

    /// <summary>Position de <b>ce client</b> d'après le serveur.</summary>
    public Vector2 OwnPosition;

    public readonly List<EntityState> Entities = [];

    /// <summary>
    /// This is the exact size of what Write puts before the entity list, type byte included. If it
    /// falls out of step with Write, MaxEntities overfills packets.
    /// </summary>
    public const int HeaderBytes = 32; // 1+4+4 + 2+2+1+1+1+1+1 + 4+4+4+2
    /// <summary>
    /// With a 1200-byte budget, (1200 − 32) / 11 = 106 entities. MaxEntities never returns less
    /// than 1, even when the header alone exceeds the budget.
    /// </summary>
    public const int EntityBytes = 4 + 1 + 1 + 2 + 2 + 1; // id + type + bits + position + santé

    /// <summary>Bits de <see cref="EntityState"/>, dans l'octet qui suit le type.</summary>
    private const byte SpawnedFlag = 0b1000_0000;
    private const byte TelegraphFlag = 0b0100_0000;
    private const byte ZoneFlag = 0b0010_0000;

    /// <summary>Combien d'entités tiennent dans le plafond d'un paquet du snapshot.</summary>
    public static int MaxEntities(int maxPacketBytes) => Math.Max(1, (maxPacketBytes - HeaderBytes) / EntityBytes);

    public void Write(LiteNetLib.Utils.NetDataWriter w)
    {
        w.Put((byte)MsgType.Snapshot);
        w.Put(ServerTick);
        w.Put(LastProcessedInput);
        // Health rounds up, so anything with a fraction of health left never shows 0. MaxHealth
        // truncates.
        w.Put((ushort)MathF.Ceiling(Health));
        w.Put((ushort)MaxHealth);
        // Tenths of a second in one byte, so anything past 25.5 s is sent as 25.5 s. There is no
        // coarse range as in Q.
        w.Put((byte)Math.Clamp((int)MathF.Ceiling(PowerCooldown * 10f), 0, byte.MaxValue));
        w.Put(Q(HealCooldown));
        w.Put(Q(GuardCooldown));
        w.Put(Q(GuardTime));
        w.Put((byte)Priority);
        w.Put(CurrentTargetId);
        w.Put(OwnPosition.X); w.Put(OwnPosition.Y);
        w.Put((ushort)Entities.Count);
        foreach (EntityState e in Entities)
        {
            w.Put(e.Id);
            w.Put((byte)e.Kind);
            // Telegraph and Guarded share one bit.
            w.Put((byte)((e.JustSpawned ? SpawnedFlag : 0)
                | (!e.Telegraph && !e.Guarded ? 0 : TelegraphFlag) // le bit ne sait pas de quelle sorte : selon le type
                | (e.ZoneTelegraph ? ZoneFlag : 0)));
            w.Put(Protocol.QPos(e.Position.X));
            w.Put(Protocol.QPos(e.Position.Y));
            w.Put(e.HealthFraction);
        }
    }

    /// <summary>Recharge : au dixième sous 10 s, à la seconde au-delà (pour tenir sur l'octet).</summary>
    private static byte Q(float s) => s <= 0 ? (byte)0 : s <= 10 ? (byte)Math.Clamp((int)MathF.Ceiling(s * 10f), 1, 100) : (byte)Math.Clamp(100 + (int)MathF.Ceiling(s - 10f), 101, byte.MaxValue);
    /// <summary>
    /// Inverse of Q: 35 reads as 3.5 s and 133 reads as 43 s. Above 10 s, values come back rounded
    /// up to the whole second, up to 165 s.
    /// </summary>
    private static float Dq(byte b) => b <= 100 ? b / 10f : 10 + (b - 100);

    /// <summary>
    /// The reader must already be past the MessageType byte that Write puts first.
    /// </summary>
    public static Snapshot Read(LiteNetLib.Utils.NetDataReader r)
    {
        var s = new Snapshot
        {
            ServerTick = r.GetUInt(),
            LastProcessedInput = r.GetUInt(),
            Health = r.GetUShort(),
            MaxHealth = r.GetUShort(),
            PowerCooldown = r.GetByte() / 10f,
            HealCooldown = Dq(r.GetByte()),
            GuardCooldown = Dq(r.GetByte()),
            GuardTime = Dq(r.GetByte()),
            Priority = (TargetPriority)r.GetByte(),
            CurrentTargetId = r.GetInt(),
            OwnPosition = new Vector2(r.GetFloat(), r.GetFloat())
        };
        int n = r.GetUShort();
        for (int i = 0; i < n; i++)
        {
            int id = r.GetInt();
            var kind = (EntityKind)r.GetByte();
            byte flags = r.GetByte();
            // Le bit emballé veut dire garde pour un joueur et télégraphe pour un monstre.
            bool player = BodyKinds.IsPlayer(kind);
            s.Entities.Add(new EntityState
            {
                Id = id,
                Kind = kind,
                JustSpawned = (flags & SpawnedFlag) != 0,
                Telegraph = !player && (flags & TelegraphFlag) != 0,
                Guarded = player && (flags & TelegraphFlag) != 0,
                ZoneTelegraph = (flags & ZoneFlag) != 0,
                Position = new Vector2(Protocol.DPos(r.GetShort()), Protocol.DPos(r.GetShort())),
                HealthFraction = r.GetByte()
            });
        }
        return s;
    }
}
