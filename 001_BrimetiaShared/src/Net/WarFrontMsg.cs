using System.Numerics;
using LiteNetLib.Utils;

namespace Brimetia.Shared.Net;

/// <summary>One front arena: its id, name, whether it is a defense, and its player count against capacity.</summary>
public sealed record WarArenaInfo(string Id, string Name, bool Defense, int Players, int Capacity);

/// <summary><b>War</b> server → client: the front summary (<b>gauge</b>, <b>trend</b>, who's held, who's contested), the arenas,
/// tower coverage, depot stocks and pricing.</summary>
public sealed class WarFrontMsg
{
    public int          Held, Crowns, Contested;
    public float        Gauge;
    public float        TrendPerHour, HoursUntilFall = -1f, EpicHoursLeft = -1f;   // -1 unknown / none
    public WarArenaInfo[] Arenas = [];
    public float        TowerCoverage;
    public int          DepotMaterials, DepotParts, DepotCells;
    public int          TowerCost, RepairCost;
    /// <summary>The most arenas one message carries: Write sends no more and Read takes no more.</summary>
    public const int    MaxArenas = 64;
    public void Write(NetDataWriter w)
    {
        w.Put((byte)MsgType.WarFront);
        // Read's initializer takes these seven header values in exactly this order; -1 in the hour
        // fields means unknown or none.
        w.Put(Held); w.Put(Crowns); w.Put(Contested); w.Put(Gauge); w.Put(TrendPerHour); w.Put(HoursUntilFall); w.Put(EpicHoursLeft);
        w.Put((ushort)Math.Min(Arenas.Length, MaxArenas));
        foreach (var a in Arenas.Take(MaxArenas)) { w.Put(a.Id); w.Put(a.Name); w.Put(a.Defense); w.Put(a.Players); w.Put(a.Capacity); }
        // Coverage, depot stocks and costs come after the arena list, so every arena entry must be
        // consumed before they are read.
        w.Put(TowerCoverage);
        w.Put(DepotMaterials); w.Put(DepotParts); w.Put(DepotCells);
        w.Put(TowerCost); w.Put(RepairCost);
    }
    public static WarFrontMsg Read(NetDataReader r)
    {
        var m = new WarFrontMsg { Held = r.GetInt(), Crowns = r.GetInt(), Contested = r.GetInt(), Gauge = r.GetFloat(), TrendPerHour = r.GetFloat(), HoursUntilFall = r.GetFloat(), EpicHoursLeft = r.GetFloat() };
        // At most MaxArenas are read, whatever count arrives.
        int n = Math.Min((int)r.GetUShort(), MaxArenas);
        m.Arenas = new WarArenaInfo[n];
        for (int i = 0; i < n; i++) m.Arenas[i] = new(r.GetString(), r.GetString(), r.GetBool(), r.GetInt(), r.GetInt());
        m.TowerCoverage = r.GetFloat();
        m.DepotMaterials = r.GetInt(); m.DepotParts = r.GetInt(); m.DepotCells = r.GetInt();
        m.TowerCost = r.GetInt(); m.RepairCost = r.GetInt();
        return m;
    }
}

/// <summary><b>War</b> server → client: a front-event moment — one already-translated string with its alert level.</summary>
public sealed class WarAlertMsg
{
    public WarAlertLevel Level;
    public string        Text = "";
    /// <summary>
    /// Text is sent already translated, so the client shows it as given. Level travels as one byte.
    /// </summary>
    public void Write(NetDataWriter w) { w.Put((byte)MsgType.WarAlert); w.Put((byte)Level); w.Put(Text); }
    public static WarAlertMsg Read(NetDataReader r) => new() { Level = (WarAlertLevel)r.GetByte(), Text = r.GetString() };
}
