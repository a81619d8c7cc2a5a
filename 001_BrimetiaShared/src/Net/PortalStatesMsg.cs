using LiteNetLib.Utils;

namespace Brimetia.Shared.Net;

/// <summary>One hub portal: its id, whether it is open, and a note.</summary>
public sealed record PortalState(string Id, bool Open, string Note);

/// <summary>Server → client: the hub's portal states — the authoritative open state and note for each portal.</summary>
public sealed class PortalStatesMsg
{
    public PortalState[] Portals = [];
    public void Write(NetDataWriter w)
    {
        w.Put((byte)MsgType.PortalStates);
        // Unlike the other lists here, this count is an int, not a ushort.
        w.Put(Portals.Length);
        foreach (var (id, open, note) in Portals) { w.Put(id); w.Put(open); w.Put(note); }
    }
    public static PortalStatesMsg Read(NetDataReader r)
    {
        // A negative count reads as an empty list, and at most 64 portals are read.
        int n = Math.Clamp(r.GetInt(), 0, 64);
        var portals = new PortalState[n];
        for (int i = 0; i < n; i++) portals[i] = new(r.GetString(), r.GetBool(), r.GetString());
        return new() { Portals = portals };
    }
}
