using System.Numerics;
using LiteNetLib.Utils;

namespace Brimetia.Shared.Net;

/// <summary>Server → client: a loot drop on the ground — announces it as a persistent world item (hover → name/rarity).</summary>
public sealed class GroundLootMsg
{
    public GroundLootOp Op;
    public int          Id;
    public string       Item = "", Name = "", Rarity = "";
    public int          Quantity;
    public Vector2      Position;
    public void Write(NetDataWriter w)
    {
        w.Put((byte)MsgType.GroundLoot);
        w.Put((byte)Op); w.Put(Id);
        // Only Added carries item data; any other op sends just the op and id. Read stops at
        // the same point, leaving the strings empty and Quantity zero.
        if (Op != GroundLootOp.Added) return;
        w.Put(Item); w.Put(Name); w.Put(Rarity); w.Put(Quantity); w.Put(Position.X); w.Put(Position.Y);
    }
    public static GroundLootMsg Read(NetDataReader r)
    {
        var m = new GroundLootMsg { Op = (GroundLootOp)r.GetByte(), Id = r.GetInt() };
        if (m.Op != GroundLootOp.Added) return m;
        m.Item = r.GetString(); m.Name = r.GetString(); m.Rarity = r.GetString(); m.Quantity = r.GetInt();
        m.Position = new(r.GetFloat(), r.GetFloat());
        return m;
    }
}
