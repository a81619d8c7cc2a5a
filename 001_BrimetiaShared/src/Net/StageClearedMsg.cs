using System.Numerics;
using LiteNetLib.Utils;

namespace Brimetia.Shared.Net;

/// <summary>Server → client: a portal stage cleared, with the time taken (seconds) and where it ended.
/// <see cref="Dissipated"/> is the enemies that vanished at the instant of clearing (id, kind, where).</summary>
public sealed class StageClearedMsg
{
    public Vector2 At;
    public float   Seconds;
    public (int Id, EntityKind Kind, Vector2 At)[] Dissipated = [];

    /// <summary>
    /// Write leads with the ServerMsg tag and Read begins after it, so both must list the remaining
    /// fields in the same order.
    /// </summary>
    public void Write(NetDataWriter w)
    {
        w.Put((byte)MsgType.StageCleared);
        w.Put(At.X); w.Put(At.Y);
        w.Put(Seconds);
        w.Put((ushort)Dissipated.Length);
        // Each entry is an int id, one byte of kind, then x and y, so EntityKind values must fit
        // in a byte.
        foreach (var d in Dissipated) { w.Put(d.Id); w.Put((byte)d.Kind); w.Put(d.At.X); w.Put(d.At.Y); }
    }

    public static StageClearedMsg Read(NetDataReader r)
    {
        var m = new StageClearedMsg { At = new(r.GetFloat(), r.GetFloat()), Seconds = r.GetFloat() };
        int n = r.GetUShort();
        m.Dissipated = new (int, EntityKind, Vector2)[n];
        for (int i = 0; i < n; i++) m.Dissipated[i] = (r.GetInt(), (EntityKind)r.GetByte(), new Vector2(r.GetFloat(), r.GetFloat()));
        return m;
    }
}

/// <summary>Server → client: the recall state — its phase and a time in seconds.</summary>
public sealed class RecallStateMsg
{
    public RecallPhase Phase;
    public float       Seconds;
    /// <summary>
    /// Tag, then the phase as one byte, then seconds, so RecallPhase values must fit in a byte.
    /// </summary>
    public void Write(NetDataWriter w) { w.Put((byte)MsgType.RecallState); w.Put((byte)Phase); w.Put(Seconds); }
    public static RecallStateMsg Read(NetDataReader r) => new() { Phase = (RecallPhase)r.GetByte(), Seconds = r.GetFloat() };
}
