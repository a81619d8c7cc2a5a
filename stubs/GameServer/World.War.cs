// Stand-in for the Brimetia game server: crowns and war (jobs 23-25). CrownMapRequest is answered from couronnes.json;
// the shared hunt "defense" is the one front arena, whose tower and repair slots are snapshot entities that Build turns
// into a Tower or a RepairStation, paid from the front depot (DefenseDef), and whose wreck Build salvages into the depot
// (RailDef: the convoy's share that went down, at the front's values), with a WarAlert to those there and a WarFront
// to them and to the Cité (its front panel), which each arrival there gets too. The contested crown is the first one not held.
using System.Numerics;
using System.Text.Json;
using Brimetia.Shared.Content;
using Brimetia.Shared.Net;
using Brimetia.Shared.Sim;
using LiteNetLib;

namespace Brimetia.StandIn;

/// <summary>Un emplacement de l'arène : Build change son type (TowerSlot → Tower, RepairSlot → RepairStation) ou récupère l'épave (Wreck).</summary>
public sealed class BuildSlot(int id, EntityKind kind, Vector2 at)
{
    public readonly int Id = id;
    public EntityKind Kind = kind;
    public readonly Vector2 Position = at;

    public EntityState Row() => new() { Id = Id, Kind = Kind, Position = Position, HealthFraction = 255 };
}

public sealed partial class World
{
    /// <summary>Portée de Build (le client propose l'emplacement à 2,2 cases).</summary>
    public const float BuildRange = 2.5f;

    private Place? _arena;
    private readonly List<BuildSlot> _slots = [];
    private DepotStock _depot = Defs.WarRules.DefenseRules.Start;

    private static DefenseDef Defense => Defs.WarRules.DefenseRules;

    /// <summary>
    /// L'arène, ouverte au premier venu et gardée ensuite : la carte content/&lt;map&gt;.json (lignes), ses emplacements
    /// "tours" et "reparations" et ses "epaves" en cases. Puis les portails, l'objectif et le front.
    /// </summary>
    private void EnterArena(Player p, HuntDef def)
    {
        if (_arena is null)
        {
            var json = File.ReadAllText(Path.Combine(StandInContent.Dir, def.Map + ".json"));
            var map = MapData.Parse(json);
            _arena = new Place(def.Id, def.Name, PlaceKind.Hunt, json, map, map.PlayerSpawns[0]);
            using var doc = JsonDocument.Parse(json);
            foreach (var (name, kind) in new[] { ("tours", EntityKind.TowerSlot), ("reparations", EntityKind.RepairSlot), ("epaves", EntityKind.Wreck) })
                foreach (var cell in doc.RootElement.GetProperty(name).EnumerateArray())
                    _slots.Add(new BuildSlot(_nextEntity++, kind, new Vector2(cell[0].GetInt32() + .5f, cell[1].GetInt32() + .5f)));
        }
        Enter(p, _arena, _arena.Spawn);
        Send(p, Message(Portals(p).Write), DeliveryMethod.ReliableOrdered);
        Send(p, Message(w => { w.Put((byte)MsgType.Objective); w.Put("Bâtir les défenses du front"); w.Put(false); }), DeliveryMethod.ReliableOrdered);
        SendHere(_arena, Message(WarFront().Write), DeliveryMethod.ReliableOrdered);
    }

    /// <summary>Le front tel que la doublure le tient : les couronnes de WarDef, l'arène une fois ouverte, la couverture des tours, le dépôt.</summary>
    private WarFrontMsg WarFront()
    {
        var war = Defs.WarRules;
        int players = _arena is null ? 0 : Here(_arena).Count();
        return new WarFrontMsg
        {
            Held = war.StartHeld, Crowns = war.Crowns, Contested = war.StartHeld + 1,
            Arenas = _arena is null ? [] : [new WarArenaInfo(_arena.Id, _arena.Name, true, players, Defense.Capacity)],
            TowerCoverage = Math.Min(1f, _slots.Count(s => s.Kind == EntityKind.Tower) / (float)Defense.Required(1)),
            DepotMaterials = (int)_depot.Materials, DepotParts = (int)_depot.Parts, DepotCells = (int)_depot.Cells,
            TowerCost = Defense.TowerCost, RepairCost = Defense.RepairCost,
        };
    }

    /// <summary>Un emplacement de l'arène à portée, et de quoi le payer au dépôt (une épave ne coûte rien) ; sinon une Notice.</summary>
    private void OnBuild(Player p, NetPacketReader r)
    {
        int id = r.GetInt();
        var slot = p.Place == _arena ? _slots.Find(s => s.Id == id && s.Kind is EntityKind.TowerSlot or EntityKind.RepairSlot or EntityKind.Wreck) : null;
        bool tower = slot?.Kind == EntityKind.TowerSlot, wreck = slot?.Kind == EntityKind.Wreck;
        var cost = wreck ? new DepotStock() : tower ? new DepotStock(Defense.TowerCost) : new DepotStock(Defense.RepairCost, Defense.RepairParts, Defense.RepairCells);
        var refusal = slot is null ? "Rien à bâtir ici."
            : Vector2.Distance(p.Position, slot.Position) > BuildRange ? "Trop loin pour bâtir."
            : _depot.Materials < cost.Materials || _depot.Parts < cost.Parts || _depot.Cells < cost.Cells ? "Le dépôt du front n'a pas de quoi bâtir."
            : null;
        if (refusal is not null)
        {
            Notice(p, refusal);
            return;
        }
        _depot = new DepotStock(_depot.Materials - cost.Materials, _depot.Parts - cost.Parts, _depot.Cells - cost.Cells);
        if (wreck) Salvage(slot!);
        else slot!.Kind = tower ? EntityKind.Tower : EntityKind.RepairStation;
        foreach (var place in new[] { _arena!, City }) SendHere(place, Message(WarFront().Write), DeliveryMethod.ReliableOrdered);
        var alert = new WarAlertMsg { Level = WarAlertLevel.Good,
            Text = wreck ? $"{p.Account.Name} a récupéré une épave." : $"{p.Account.Name} a bâti {(tower ? "une tour" : "un atelier de réparation")}." };
        SendHere(_arena!, Message(alert.Write), DeliveryMethod.ReliableOrdered);
    }

    /// <summary>
    /// L'épave quitte l'arène et sa charge va au dépôt, jusqu'à sa capacité : la part d'un convoi qui sombre avec l'épave
    /// (ConvoyCapacity × WreckShare), de la ressource que les voies mènent au front, à sa valeur au dépôt.
    /// </summary>
    private void Salvage(BuildSlot wreck)
    {
        var rails = StandInContent.Crowns.RailRules;
        var value = rails.FrontValues.Values.First();
        double units = rails.ConvoyCapacity * rails.WreckShare, cap = Defense.DepotCapacity;
        _depot = new DepotStock(Math.Min(cap, _depot.Materials + units * value.Materials), Math.Min(cap, _depot.Parts + units * value.Parts),
            Math.Min(cap, _depot.Cells + units * value.Cells));
        _slots.Remove(wreck);
    }

    /// <summary>
    /// Les couronnes de couronnes.json et leurs zones (celle de la Cité découverte), les couronnes tenues selon WarDef,
    /// et pour sites les gisements et emplacements de la carte de la Cité.
    /// </summary>
    private void OnCrownMapRequest(Player p, NetPacketReader r)
    {
        var crowns = StandInContent.Crowns.Crowns;
        var map = new CrownMapMsg
        {
            Crowns = crowns.Length, Held = Defs.WarRules.StartHeld, Contested = Defs.WarRules.StartHeld + 1, Here = p.Place.Id,
            Names = [.. crowns.Select(c => (c.Number, c.Name))],
            Zones = [.. crowns.SelectMany(c => c.Zones.Select(z => new CrownZoneInfo(z.Id, z.Name, c.Number, z.Sector, z.Ring, z.Id == City.Id, 0, 0)))],
            Sites = [.. City.Map.Objects.Where(o => o.Type is ProductionDef.Deposit or ProductionDef.Spot)
                .Select(o => new CrownSiteInfo(City.Id, o.Name, o.Prop("libelle") ?? o.Name, "", false, [], 0, 0, false, 100))],
        };
        Send(p, Message(map.Write), DeliveryMethod.ReliableOrdered);
    }
}
