/*
 * Carries one player's crown map over the network with LiteNetLib. Write puts a CrownMap type
 * byte, three counters and the current zone, then each list as a ushort count followed by its
 * entries. Read expects the type byte to be already consumed and reads the same fields back in the
 * same order, so any change on one side must be mirrored on the other. Rail, IsKnown and Explored
 * are lookups over the received data.
 */
using System;
using System.Linq;
using LiteNetLib.Utils;

namespace Brimetia.Shared.Net;

/// <summary>
/// One wreck on the map; its fields travel on the wire in this order.
/// </summary>
public sealed record CrownWreckInfo(string Zone, string Owner, bool Mine, string Label, int Quantity, float HoursLeft);

/// <summary>
/// La Toile d'un joueur : ses zones connues, ses sites, ses voies, ses convois et ses épaves.
/// </summary>
public sealed class CrownMapMsg
{
    public int Crowns;
    public int Held;
    public int Contested;
    public string Here = "";
    public (int Number, string Name)[] Names = Array.Empty<(int Number, string Name)>();
    public CrownZoneInfo[] Zones = Array.Empty<CrownZoneInfo>();
    /// <summary>
    /// Entries use the zone + "/" + spot form that IsKnown looks up.
    /// </summary>
    public string[] Known = Array.Empty<string>();
    public CrownSiteInfo[] Sites = Array.Empty<CrownSiteInfo>();
    public CrownRailInfo[] Rails = Array.Empty<CrownRailInfo>();
    public CrownConvoyInfo[] Convoys = Array.Empty<CrownConvoyInfo>();
    public CrownWreckInfo[] Wrecks = Array.Empty<CrownWreckInfo>();

    /// <summary>
    /// Endpoints are matched in either order, so Rail(x, y) and Rail(y, x) find the same link; the
    /// first match is returned.
    /// </summary>
    public CrownRailInfo Rail(string a, string b) => Rails.FirstOrDefault(r =>
        (r.A == a && r.B == b) || (r.A == b && r.B == a));

    public bool IsKnown(string zone, string spot) => Known.Contains(zone + "/" + spot);

    public void Write(NetDataWriter w)
    {
        w.Put((byte)MsgType.CrownMap);
        w.Put(Crowns);
        w.Put(Held);
        w.Put(Contested);
        w.Put(Here);
        // Counts are sent as ushort, the same width that Read uses to take them back.
        w.Put((ushort)Names.Length);
        foreach (var (number, name) in Names) { w.Put(number); w.Put(name); }
        w.Put((ushort)Zones.Length);
        foreach (var z in Zones)
        {
            // Crown, sector, ring and landmark counts are sent as single bytes and read back with
            // GetByte.
            w.Put(z.Id); w.Put(z.Name); w.Put((byte)z.Crown); w.Put((byte)z.Sector);
            w.Put((byte)z.Ring); w.Put(z.Discovered);
            w.Put((byte)z.Landmarks); w.Put((byte)z.LandmarkTotal);
        }
        w.PutArray(Known);
        w.Put((ushort)Sites.Length);
        foreach (var s in Sites)
        {
            w.Put(s.Zone); w.Put(s.Spot); w.Put(s.Label); w.Put(s.Owner);
            w.Put(s.Mine); w.PutArray(s.Buildings); w.Put(s.Stock); w.Put(s.Capacity);
            w.Put(s.Full); w.Put((byte)s.Condition);
        }
        w.Put((ushort)Rails.Length);
        foreach (var r in Rails) { w.Put(r.A); w.Put(r.B); w.Put(r.Owner); w.Put(r.Built); w.Put((byte)r.Progress); w.Put(r.HoursLeft); }
        w.Put((ushort)Convoys.Length);
        foreach (var c in Convoys)
        {
            w.Put(c.Owner); w.Put(c.Mine); w.Put(c.Zone);
            w.Put(c.Next); w.Put((byte)c.Progress); w.Put(c.Label); w.Put(c.Load); w.Put(c.To);
        }
        w.Put((ushort)Wrecks.Length);
        foreach (var x in Wrecks) { w.Put(x.Zone); w.Put(x.Owner); w.Put(x.Mine); w.Put(x.Label); w.Put(x.Quantity); w.Put(x.HoursLeft); }
    }

    public static CrownMapMsg Read(NetDataReader r)
    {
        var m = new CrownMapMsg { Crowns = r.GetInt(), Held = r.GetInt(), Contested = r.GetInt(), Here = r.GetString() };
        // Read caps each list count before allocating: at most 64 names, 512 zones, and 1024 for
        // sites, rails, convoys and wrecks.
        int count = Math.Min((int)r.GetUShort(), 64);
        m.Names = new (int, string)[count];
        for (int i = 0; i < count; i++) m.Names[i] = (r.GetInt(), r.GetString());
        count = Math.Min((int)r.GetUShort(), 512);
        m.Zones = new CrownZoneInfo[count];
        // C# evaluates the arguments left to right, so the constructor parameter order here must
        // be the order that Write used.
        for (int i = 0; i < count; i++)
            m.Zones[i] = new CrownZoneInfo(r.GetString(), r.GetString(), r.GetByte(), r.GetByte(), r.GetByte(), r.GetBool(), r.GetByte(), r.GetByte());
        m.Known = r.GetStringArray();
        count = Math.Min((int)r.GetUShort(), 1024);
        m.Sites = new CrownSiteInfo[count];
        for (int i = 0; i < count; i++)
            m.Sites[i] = new CrownSiteInfo(r.GetString(), r.GetString(), r.GetString(), r.GetString(),
                r.GetBool(), r.GetStringArray(), r.GetInt(), r.GetInt(), r.GetBool(), r.GetByte());
        count = Math.Min((int)r.GetUShort(), 1024);
        m.Rails = new CrownRailInfo[count];
        for (int i = 0; i < count; i++) m.Rails[i] = new CrownRailInfo(r.GetString(), r.GetString(), r.GetString(), r.GetBool(), r.GetByte(), r.GetFloat());
        count = Math.Min((int)r.GetUShort(), 1024);
        m.Convoys = new CrownConvoyInfo[count];
        for (int i = 0; i < count; i++)
            m.Convoys[i] = new CrownConvoyInfo(r.GetString(), r.GetBool(), r.GetString(), r.GetString(), r.GetByte(), r.GetString(), r.GetInt(), r.GetString());
        count = Math.Min((int)r.GetUShort(), 1024);
        m.Wrecks = new CrownWreckInfo[count];
        for (int i = 0; i < count; i++)
            m.Wrecks[i] = new CrownWreckInfo(r.GetString(), r.GetString(), r.GetBool(), r.GetString(), r.GetInt(), r.GetFloat());
        return m;
    }

    /// <summary>La part, en 0-1, des zones et repères explorés d'une couronne.</summary>
    public double Explored(int crown)
    {
        var rows = Zones.Where(x => x.Crown == crown).ToList();
        // Every zone counts one point plus one per landmark. With 3 zones, 2 of them discovered,
        // and 4 landmarks of which 1 is found, the result is (2+1)/(3+4), about 0.43. A crown with
        // no zones returns 0 instead of dividing by zero.
        int total = rows.Count + rows.Sum(x => x.LandmarkTotal);
        return total == 0 ? 0 : (rows.Count(x => x.Discovered) + rows.Sum(x => x.Landmarks)) / (double)total;
    }
}
