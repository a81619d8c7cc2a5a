/*
 * Carries the server's request to open a panel on the client, along with lists of body and hunt
 * options. Write emits a type byte, then the kind, incarnation, title and note, then two
 * ushort-counted lists. Read starts from the kind byte and consumes the same fields in the same
 * order, so any change must be made to both.
 */
using LiteNetLib.Utils;

namespace Brimetia.Shared.Net;

/// <summary>Server → client: open the bodied-quest or the dungeon picker. Bodies are the critters eligible right now.</summary>
public sealed class OpenPanelMsg
{
    public PanelKind Kind;
    public Guid      Incarnation;
    public string    Title = "", Note = "";
    public BodyOption[] Bodies = [];
    public HuntOption[] Hunts  = [];

    public void Write(NetDataWriter w)
    {
        w.Put((byte)MsgType.OpenPanel);
        w.Put((byte)Kind);
        w.Put(Incarnation.ToString());
        w.Put(Title);
        w.Put(Note);
        w.Put((ushort)Bodies.Length);
        foreach (var b in Bodies) { w.Put(b.Id.ToString()); w.Put(b.Name); w.Put(b.Hp); w.Put(b.MaxHp); w.PutArray(b.Items); }
        w.Put((ushort)Hunts.Length);
        foreach (var h in Hunts) { w.Put(h.Id); w.Put(h.Name); w.Put(h.Summary); w.Put(h.Families); w.Put(h.Boss); w.Put(h.Open); w.Put(h.Cleared); w.Put(h.Note); }
    }

    public static OpenPanelMsg Read(NetDataReader r)
    {
        // An incarnation string that does not parse becomes Guid.Empty rather than failing the
        // read.
        var m = new OpenPanelMsg { Kind = (PanelKind)r.GetByte(), Incarnation = Guid.TryParse(r.GetString(), out var inc) ? inc : Guid.Empty, Title = r.GetString(), Note = r.GetString() };
        int n = r.GetUShort();
        var bodies = new BodyOption[n];
        // Unlike the incarnation, body ids go through Guid.Parse, which throws on text that is not
        // a GUID.
        for (int i = 0; i < n; i++) bodies[i] = new(Guid.Parse(r.GetString()), r.GetString(), r.GetFloat(), r.GetFloat(), r.GetStringArray());
        m.Bodies = bodies;
        int h = r.GetUShort(); var hunts = new HuntOption[h];
        // Hunt fields are read in the order Write puts them, which is also HuntOption's
        // constructor order.
        for (int i = 0; i < h; i++) hunts[i] = new(r.GetString(), r.GetString(), r.GetString(), r.GetString(), r.GetString(), r.GetBool(), r.GetBool(), r.GetString());
        m.Hunts = hunts;
        return m;
    }
}
