using System.Numerics;
using LiteNetLib.Utils;

namespace Brimetia.Shared.Net;

/// <summary>Server → client: delve HUD state — floor you're on, total floors, stairs, whether they're open, pickup range.</summary>
public sealed class PuitsStateMsg
{
    public int     Floor, Floors;
    public Vector2 Stairs;
    public bool    StairsOpen;
    public float   PickupRange;
    public void Write(NetDataWriter w)
    {
        w.Put((byte)MsgType.PuitsState);
        // Stairs go as two floats, X then Y. The rest must stay in the same order as Read's
        // initializer.
        w.Put(Floor); w.Put(Floors); w.Put(Stairs.X); w.Put(Stairs.Y);
        w.Put(StairsOpen); w.Put(PickupRange);
    }
    public static PuitsStateMsg Read(NetDataReader r) => new()
    {
        Floor = r.GetInt(), Floors = r.GetInt(), Stairs = new(r.GetFloat(), r.GetFloat()),
        StairsOpen = r.GetBool(), PickupRange = r.GetFloat(),
    };
}
