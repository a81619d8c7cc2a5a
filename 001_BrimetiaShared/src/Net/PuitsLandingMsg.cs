using LiteNetLib.Utils;

namespace Brimetia.Shared.Net;

/// <summary>Server → client: landing after the stairs — <see cref="Floor"/> is where you landed; <see cref="NextFloor"/> the one below.</summary>
public sealed class PuitsLandingMsg
{
    public int    Floor, NextFloor, Best;
    public string Next = "";
    /// <summary>
    /// Three ints (Floor, NextFloor, Best), then the Next string. Read takes them in the same
    /// order.
    /// </summary>
    public void Write(NetDataWriter w) { w.Put((byte)MsgType.PuitsLanding); w.Put(Floor); w.Put(NextFloor); w.Put(Best); w.Put(Next); }
    public static PuitsLandingMsg Read(NetDataReader r) => new() { Floor = r.GetInt(), NextFloor = r.GetInt(), Best = r.GetInt(), Next = r.GetString() };
}
