using LiteNetLib.Utils;

namespace Brimetia.Shared.Net;

/// <summary>Server → client: the stage choice revealed (read-only, like a chest's loot) — the elite and boss, with the
/// kit <c>(item, name, qty)</c>.</summary>
public sealed class StageChoiceMsg
{
    public string Elite = "", Boss = "";
    public (string Item, string Name, int Qty)[] Items = [];
    public void Write(NetDataWriter w)
    {
        w.Put((byte)MsgType.StageChoice); w.Put(Elite); w.Put(Boss);
        // Each kit entry is item, name, then qty. Read rebuilds the tuples in that order, so
        // reordering either side shifts every later field.
        w.Put((ushort)Items.Length); foreach (var (item, name, qty) in Items) { w.Put(item); w.Put(name); w.Put(qty); }
    }
    public static StageChoiceMsg Read(NetDataReader r)
    {
        var m = new StageChoiceMsg { Elite = r.GetString(), Boss = r.GetString() };
        int n = r.GetUShort(); m.Items = new (string, string, int)[n];
        for (int i = 0; i < n; i++) m.Items[i] = (r.GetString(), r.GetString(), r.GetInt());
        return m;
    }
}
