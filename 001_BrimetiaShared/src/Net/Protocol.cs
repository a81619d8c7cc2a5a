/*
 * Holds the wire constants shared by both sides, the fixed-point helpers that shrink positions to
 * shorts and unit directions to signed bytes, the mapping between body templates and entity kinds,
 * and the per-tick player input. PlayerInput.Create normalizes move and aim and quantizes them
 * with QDir. Its Move and Aim properties decode them with DDir, so both sides work from the same
 * rounded values.
 */
using System.Numerics;

namespace Brimetia.Shared.Net;

/// <summary>Contrat réseau. Tout vit ici, le client ne connaît le serveur que par ces types.</summary>
public static class Protocol
{
    /// <summary>Bump à chaque changement incompatible d'octets.</summary>
    public const int Version = 21;

    public const byte ChannelMain = 0;

    public const byte ChannelEffects = 1;
    public const int ChannelCount = 2;

    public const string ConnectionKey = "brimetia";

    public const int MaxSpeechLength = 200;

    /// <summary>Entrées redondantes par paquet.</summary>
    public const int InputRedundancy = 4;

    /// <summary>Unités par mètre pour les positions relayées.</summary>
    public const float PositionScale = 100f;

    /// <summary>
    /// Positions are stored in hundredths of a metre and clamped to the short range: 3.217 becomes
    /// 322 and decodes to 3.22, while 400 clamps to 32767 and decodes to 327.67.
    /// </summary>
    public static short QPos(float v) => (short)Math.Clamp((int)MathF.Round(v * PositionScale), short.MinValue, short.MaxValue);
    public static float DPos(short v) => v / PositionScale;
    /// <summary>
    /// Scaling by 127 and clamping to ±127 leaves -128 unused, so DDir stays within -1 to 1; for
    /// example, 0.7071 becomes 90 and decodes to about 0.7087.
    /// </summary>
    public static sbyte QDir(float v) => (sbyte)Math.Clamp((int)MathF.Round(v * sbyte.MaxValue), -sbyte.MaxValue, sbyte.MaxValue);
    public static float DDir(sbyte v) => v / (float)sbyte.MaxValue;
}

/// <summary>Quel genre de corps un template laisse.</summary>
public static class BodyKinds
{
    /// <summary>
    /// Any template id other than the four listed falls back to Player.
    /// </summary>
    public static EntityKind Of(string templateId) => templateId switch
    {
        "pisteur" => EntityKind.BodyPisteur,
        "gardien" => EntityKind.BodyGardien,
        "veilleur" => EntityKind.BodyVeilleur,
        "sang_ancien" => EntityKind.BodySangAncien,
        _ => EntityKind.Player
    };

    public static bool IsBody(EntityKind k) => k is EntityKind.Player or EntityKind.BodyPisteur or EntityKind.BodyGardien or EntityKind.BodyVeilleur or EntityKind.BodySangAncien;

    /// <summary>
    /// Player kinds are every body kind plus Dragging and FlyingBody. Snapshot.Read uses this test
    /// to decide whether the shared flag bit means guard or telegraph.
    /// </summary>
    public static bool IsPlayer(EntityKind k) => IsBody(k) || k is EntityKind.Dragging or EntityKind.FlyingBody;

    /// <summary>Le template dont un corps a l'air.</summary>
    public static string? TemplateOf(EntityKind k) => k switch
    {
        EntityKind.BodyPisteur => "pisteur",
        EntityKind.BodyGardien => "gardien",
        EntityKind.BodyVeilleur => "veilleur",
        EntityKind.BodySangAncien => "sang_ancien",
        _ => null,
    };
}

/// <summary>État minimal, envoyé à chaque trame de simulation : direction normalisée en octets + bits.</summary>
public struct PlayerInput
{
    public uint Seq;
    public sbyte MoveX, MoveY;
    public sbyte AimX, AimY;
    public InputFlags Flags;

    public readonly Vector2 Move => new(Protocol.DDir(MoveX), Protocol.DDir(MoveY));
    public readonly Vector2 Aim => new(Protocol.DDir(AimX), Protocol.DDir(AimY));

    public readonly bool Aiming => (Flags & InputFlags.Aiming) != 0;
    public readonly bool Cast => (Flags & InputFlags.Cast) != 0;
    public readonly bool UseHeal => (Flags & InputFlags.UseHeal) != 0;
    public readonly bool UseGuard => (Flags & InputFlags.UseGuard) != 0;

    public static PlayerInput Create(uint seq, Vector2 move, Vector2 aim, InputFlags flags)
    {
        // Move is shortened only when it is longer than 1, so a partly pushed stick keeps its
        // magnitude; for example, (1,1) becomes about (0.707, 0.707) and quantizes to (90, 90).
        if (move.LengthSquared() > 1f) move = Vector2.Normalize(move);
        // Aim is scaled to unit length unless it is near zero, in which case it is left as is and
        // quantizes to 0.
        if (aim.LengthSquared() > 1e-6f) aim = Vector2.Normalize(aim);
        return new PlayerInput { Seq = seq, MoveX = Protocol.QDir(move.X), MoveY = Protocol.QDir(move.Y), AimX = Protocol.QDir(aim.X), AimY = Protocol.QDir(aim.Y), Flags = flags };
    }

    /// <summary>
    /// Writes 9 bytes with no leading message type: the uint sequence, four signed bytes, then the
    /// flags narrowed to one byte.
    /// </summary>
    public readonly void Write(LiteNetLib.Utils.NetDataWriter w)
    {
        w.Put(Seq);
        w.Put(MoveX); w.Put(MoveY); w.Put(AimX); w.Put(AimY);
        w.Put((byte)Flags);
    }

    public static PlayerInput Read(LiteNetLib.Utils.NetDataReader r) => new()
    {
        Seq = r.GetUInt(),
        MoveX = r.GetSByte(), MoveY = r.GetSByte(),
        AimX = r.GetSByte(), AimY = r.GetSByte(),
        Flags = (InputFlags)r.GetByte()
    };
}
