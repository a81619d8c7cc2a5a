// Stand-in for the Brimetia game server: the hunts (jobs 7, 19, 20, 22, 30). ChooseHunt opens a map made by the shared
// HuntGenerator from the shipped rooms; its monsters go in the snapshot, walk to the nearest player and hit in reach; the
// auto-attack picks with Targeting.Select; a kill drops its loot on the ground; the stage elite's death offers the chest
// or the boss. Each hunt is one player's instance, dropped when nobody is left in it.
using System.Numerics;
using System.Text.Json;
using Brimetia.Shared.Content;
using Brimetia.Shared.Net;
using Brimetia.Shared.Sim;
using LiteNetLib;

namespace Brimetia.StandIn;

/// <summary>Un monstre en jeu : sa fiche (mise à l'échelle au puits), sa vie, sa recharge de frappe.</summary>
public sealed class Monster(int id, MonsterDef def, Vector2 at)
{
    public readonly int Id = id;
    public readonly MonsterDef Def = def;
    public Vector2 Position = at;
    public float Hp = def.MaxHp, Cd;

    public EntityState Row() => new()
    {
        Id = Id, Kind = (EntityKind)Def.Kind, Position = Position,
        HealthFraction = (byte)Math.Clamp(MathF.Round(255 * Hp / Def.MaxHp), 0, 255),
    };
}

/// <summary>Un tir de joueur en vol : il touche sa cible au pas <see cref="Lands"/>.</summary>
public sealed record Shot(int Id, Player From, Monster Target, uint Lands, float Damage);

/// <summary>Une chasse ouverte (ou un étage du puits) : son lieu, ses monstres, ses tirs, son butin au sol, son étape.</summary>
public sealed class Hunt(HuntDef def, Place place, uint started)
{
    public readonly HuntDef Def = def;
    public readonly Place Place = place;
    public readonly uint Started = started;
    public readonly List<Monster> Monsters = [];
    public readonly List<Shot> Shots = [];
    public readonly Dictionary<int, GroundLootMsg> Ground = [];
    public Monster? Elite, Boss;
    /// <summary>Le coffre de l'élite : proposé tant que <see cref="Choosing"/>, puis mis en jeu contre le boss.</summary>
    public (string Item, string Name, int Qty)[] Chest = [];
    public bool Choosing;
    /// <summary>Au puits : l'étage (0 hors du puits), l'escalier et ceux qui le gardent.</summary>
    public int Floor;
    public Vector2 Stairs;
    public readonly List<Monster> Guards = [];
}

/// <summary>Ce qu'une chasse retient d'un joueur : sa recharge de tir, sa cible, son bilan (Died), son palier.</summary>
public sealed class Hunter(Hunt hunt, uint since)
{
    public readonly Hunt Hunt = hunt;
    public readonly uint Since = since;
    public float Cd;
    public int Target = -1, Kills, Dealt, Taken;
    public bool Landed;
}

public sealed partial class World
{
    /// <summary>Portée de ramassage hors du puits (celle que le client prend sans PuitsState), et sa marge.</summary>
    public const float PickupRange = 2.5f, PickupSlack = 0.5f;

    private static ContentDefs Defs => StandInContent.Defs;

    private readonly List<Hunt> _hunts = [];
    private readonly Dictionary<Player, Hunter> _hunters = [];
    /// <summary>Par compte : les chasses terminées (coffre emporté ou boss tué).</summary>
    private readonly Dictionary<Guid, HashSet<string>> _cleared = [];
    private readonly Random _rng = new();
    private int _nextShot = 1, _nextLoot = 1, _opened;

    partial void ExtendHunts()
    {
        Handlers[MsgType.ChooseHunt] = OnChooseHunt;
        Handlers[MsgType.StageDecide] = OnStageDecide;
        Handlers[MsgType.PickUp] = OnPickUp;
        Handlers[MsgType.PuitsDecide] = OnPuitsDecide;
        Handlers[MsgType.Build] = OnBuild;
        Handlers[MsgType.CrownMapRequest] = OnCrownMapRequest;
    }

    private HashSet<string> Cleared(Account a) => _cleared.TryGetValue(a.Id, out var set) ? set : _cleared[a.Id] = [];

    private Hunter? HunterOf(Player p) => _hunters.TryGetValue(p, out var h) && h.Hunt.Place == p.Place ? h : null;

    /// <summary>Le tableau des chasses : ouverte quand sa chasse requise est faite (la découverte l'est toujours).</summary>
    public List<HuntOption> HuntOptions(Player p)
    {
        var cleared = Cleared(p.Account);
        return [.. (Defs.Hunts ?? []).Select(h =>
        {
            bool open = h.Requires == HuntDef.Discovery || cleared.Contains(h.Requires);
            return new HuntOption(h.Id, h.Name, h.Summary, string.Join(", ", h.Families ?? []),
                h.Boss is { } boss ? Defs.FindMonster(boss)?.Name ?? "" : "", open, cleared.Contains(h.Id),
                open ? "" : $"Termine d'abord {Defs.FindHunt(h.Requires)?.Name ?? h.Requires}.");
        })];
    }

    /// <summary>Les portails : une entrée par chasse du tableau, et "puits".</summary>
    public PortalStatesMsg Portals(Player p) => new()
    {
        Portals = [.. HuntOptions(p).Select(h => new PortalState(h.Id, h.Open, h.Note)),
            new PortalState(PuitsDef.Id, PuitsOpen(p), PuitsOpen(p) ? "" : PuitsNote)],
    };

    private void OnChooseHunt(Player p, NetPacketReader r)
    {
        var id = r.GetString();
        var option = HuntOptions(p).Find(h => h.Id == id);
        if (option is not { Open: true })
        {
            Notice(p, option?.Note ?? "Chasse inconnue.");
            return;
        }
        var def = Defs.FindHunt(option.Id)!;
        if (def.Shared)
        {
            EnterArena(p, def);
            return;
        }
        if (new HuntGenerator(def, StandInContent.Rooms, Defs).Generate(_rng.Next(), 40) is not { } layout)
        {
            Notice(p, "La chasse ne s'est pas levée : réessaie.");
            return;
        }
        var hunt = OpenHunt(p, def, layout, def.Name, new MonsterScale());
        hunt.Elite = hunt.Monsters.Find(m => m.Def.Id == def.Stage);
        Objective(hunt, hunt.Elite is null ? "Chasser" : $"Vaincre {hunt.Elite.Def.Name}", false);
    }

    /// <summary>
    /// Pose la levée dans un lieu neuf (la carte en lignes, telle que MapData.Parse la lit des deux côtés), ses monstres
    /// à leurs marques (les 'M' tirés du lot), et le joueur à l'entrée ; puis ses portails.
    /// </summary>
    private Hunt OpenHunt(Player p, HuntDef def, HuntLayout layout, string name, MonsterScale scale)
    {
        var json = JsonSerializer.Serialize(new { id = def.Id, rows = layout.Rows, dressing = layout.Map.Dressing }, Http.Json);
        var place = new Place($"{def.Id}-{++_opened}", name, PlaceKind.Hunt, json, layout.Map, layout.Map.PlayerSpawns[0]);
        var hunt = new Hunt(def, place, Tick);
        foreach (var (mark, at) in layout.Map.MarkedSpawns) Spawn(hunt, scale.Apply(Defs.MonsterByMark(mark)!), at);
        foreach (var at in layout.Map.MonsterSpawns) Spawn(hunt, scale.Apply(Defs.RandomPool[_rng.Next(Defs.RandomPool.Length)]), at);
        _hunts.Add(hunt);
        Enter(p, place, place.Spawn);
        _hunters[p] = new Hunter(hunt, Tick);
        Send(p, Message(Portals(p).Write), DeliveryMethod.ReliableOrdered);
        return hunt;
    }

    private Monster Spawn(Hunt hunt, MonsterDef def, Vector2 at)
    {
        var m = new Monster(_nextEntity++, def, at);
        hunt.Monsters.Add(m);
        return m;
    }

    partial void AddRows(Player p, Snapshot s);

    /// <summary>Après les joueurs du lieu : les monstres de sa chasse, ou les emplacements de l'arène ; et sa cible.</summary>
    partial void AddRows(Player p, Snapshot s)
    {
        var rows = p.Place == _arena ? _slots.Select(x => x.Row()) : HunterOf(p)?.Hunt.Monsters.Select(m => m.Row()) ?? [];
        s.Entities.AddRange(rows.Take(Snapshot.MaxEntities(p.Peer.GetMaxSinglePacketSize(DeliveryMethod.Unreliable)) - s.Entities.Count));
        s.CurrentTargetId = HunterOf(p)?.Target ?? -1;
    }

    private void Objective(Hunt hunt, string text, bool done)
        => SendHere(hunt.Place, Message(w => { w.Put((byte)MsgType.Objective); w.Put(text); w.Put(done); }), DeliveryMethod.ReliableOrdered);

    /// <summary>Un pas : ceux partis de leur chasse l'oublient, les chasses vides se ferment ; puis tirs, auto-attaques, monstres.</summary>
    partial void OnStep()
    {
        foreach (var p in _hunters.Keys.Where(p => p.Gone || p.Place != _hunters[p].Hunt.Place).ToList()) _hunters.Remove(p);
        _hunts.RemoveAll(h => !_hunters.Values.Any(x => x.Hunt == h));
        foreach (var hunt in _hunts)
        {
            Land(hunt);
            Shoot(hunt);
            Prowl(hunt);
        }
    }

    /// <summary>Les tirs arrivés touchent leur cible si elle est encore là ; chaque joueur prêt tire sur la cible de sa priorité.</summary>
    private void Shoot(Hunt hunt)
    {
        foreach (var shot in hunt.Shots.Where(s => s.Lands <= Tick).ToList())
        {
            hunt.Shots.Remove(shot);
            SendHere(hunt.Place, Message(w => { w.Put((byte)MsgType.ProjectileEnd); w.Put(shot.Id); }), DeliveryMethod.ReliableOrdered);
            if (hunt.Monsters.Contains(shot.Target)) Strike(hunt, shot.From, shot.Target, shot.Damage);
        }
        foreach (var (p, h) in _hunters.Where(kv => kv.Value.Hunt == hunt && kv.Key.Place == hunt.Place))
        {
            h.Cd = MathF.Max(0, h.Cd - SimConfig.Dt);
            if (p.Def.AutoAttack is not { } attack) continue;
            var candidates = hunt.Monsters
                .Select(m => new TargetCandidate(m.Id, m.Position, m.Hp, m.Def.MaxHp, m.Def.Speed, m.Def.Ranged is not null)).ToList();
            h.Target = Targeting.Select(p.Position, attack.Range, p.Priority, candidates, hunt.Place.Map);
            if (h.Target < 0 || h.Cd > 0) continue;
            h.Cd = attack.Cooldown;
            var target = hunt.Monsters.Find(m => m.Id == h.Target)!;
            var way = target.Position - p.Position;
            float flight = way.Length() / attack.ProjectileSpeed;
            var spawn = new ProjectileSpawnMsg
            {
                Id = _nextShot++, Kind = ProjectileKind.PlayerAuto, OwnerId = p.Id, ServerTick = Tick, Origin = p.Position,
                Velocity = way == Vector2.Zero ? Vector2.Zero : Vector2.Normalize(way) * attack.ProjectileSpeed, Lifetime = flight,
            };
            SendHere(hunt.Place, Message(spawn.Write), DeliveryMethod.ReliableOrdered);
            hunt.Shots.Add(new Shot(spawn.Id, p, target, Tick + (uint)MathF.Ceiling(flight / SimConfig.Dt), attack.Damage));
        }
    }

    /// <summary>Chaque monstre va au plus proche joueur dans sa portée d'éveil (par le plus court chemin) et le frappe au contact.</summary>
    private void Prowl(Hunt hunt)
    {
        foreach (var m in hunt.Monsters)
        {
            m.Cd = MathF.Max(0, m.Cd - SimConfig.Dt);
            var prey = Here(hunt.Place).MinBy(p => Vector2.Distance(p.Position, m.Position));
            if (prey is null || Vector2.Distance(prey.Position, m.Position) > m.Def.AggroRange) continue;
            if (Vector2.Distance(prey.Position, m.Position) > m.Def.Radius + prey.Def.Radius + 0.3f)
            {
                var way = hunt.Place.Map.PathDirection(m.Position, prey.Position) ?? Vector2.Zero;
                m.Position = Movement.Step(m.Position, way, m.Def.Speed, m.Def.Radius, hunt.Place.Map, SimConfig.Dt);
            }
            else if (m.Cd == 0)
            {
                m.Cd = m.Def.MeleeCooldown;
                Hurt(prey, m);
            }
        }
    }

    /// <summary>La garde réduit le coup ; à bout de vie : Died, puis la Cité, soigné.</summary>
    private void Hurt(Player p, Monster m)
    {
        float damage = m.Def.MeleeDamage * (p.GuardTime > 0 ? 1 - (p.Def.Guards?.FirstOrDefault()?.Reduction ?? 0) : 1);
        p.Hp -= damage;
        var h = _hunters[p];
        h.Taken += (int)MathF.Round(damage);
        SendHere(p.Place, Message(new HitMsg { TargetId = p.Id, Amount = (ushort)MathF.Round(damage) }.Write), DeliveryMethod.ReliableOrdered);
        if (p.Hp > 0) return;
        var report = new DeathReport
        {
            Cause = $"Tué par {m.Def.Name}.", Kills = h.Kills, DamageDealt = h.Dealt, DamageTaken = h.Taken,
            SurvivedSeconds = (Tick - h.Since) * SimConfig.Dt,
        };
        Send(p, Message(report.Write), DeliveryMethod.ReliableOrdered);
        p.Hp = p.Def.MaxHp;
        Enter(p, City, City.Spawn);
    }

    /// <summary>Un tir porte : la réduction du monstre s'applique ; mort, il lâche son butin et peut finir l'étape.</summary>
    private void Strike(Hunt hunt, Player from, Monster m, float damage)
    {
        damage *= 1 - m.Def.Reduction;
        m.Hp -= damage;
        var h = _hunters.GetValueOrDefault(from);
        if (h is not null) h.Dealt += (int)MathF.Round(damage);
        SendHere(hunt.Place, Message(new HitMsg { TargetId = m.Id, Amount = (ushort)MathF.Round(damage) }.Write), DeliveryMethod.ReliableOrdered);
        if (m.Hp > 0) return;
        hunt.Monsters.Remove(m);
        if (h is not null) h.Kills++;
        Drop(hunt, m);
        if (m == hunt.Elite) ClearStage(hunt, m);
        else if (m == hunt.Boss) Reward(hunt, [.. hunt.Chest, .. Kit(m.Def)]);
        else if (hunt.Guards.Remove(m)) foreach (var p in Here(hunt.Place)) SendPuits(p, hunt);
    }

    /// <summary>
    /// Chaque ligne du butin de la fiche tombe selon sa chance, une pièce. Au puits la chance est celle de l'étage,
    /// et élites et boss lâchent le nombre de PuitsDrops, les autres 1 à CommonMax.
    /// </summary>
    private void Drop(Hunt hunt, Monster m)
    {
        var drops = Defs.Puits?.DropRules ?? new PuitsDrops();
        foreach (var (item, chance) in m.Def.Loot ?? [])
        {
            if (_rng.NextDouble() >= (hunt.Floor > 0 ? Defs.Puits!.DropChance(hunt.Floor) : chance)) continue;
            var def = Defs.Item(item);
            var loot = new GroundLootMsg
            {
                Op = GroundLootOp.Added, Id = _nextLoot++, Item = item, Name = def.Name, Rarity = def.Rarity ?? "", Position = m.Position,
                Quantity = hunt.Floor == 0 ? 1 : m.Def.Rank switch { "elite" => drops.Elite, "boss" => drops.Boss, _ => _rng.Next(1, drops.CommonMax + 1) },
            };
            hunt.Ground[loot.Id] = loot;
            SendHere(hunt.Place, Message(loot.Write), DeliveryMethod.ReliableOrdered);
        }
    }

    /// <summary>L'objet au sac et Picked pour tous ceux du lieu ; Refused s'il n'est plus là, trop loin, ou si le sac ne le tient pas.</summary>
    private void OnPickUp(Player p, NetPacketReader r)
    {
        int id = r.GetInt();
        var hunt = HunterOf(p)?.Hunt;
        float range = (hunt?.Floor > 0 ? Defs.Puits!.PickupRange : PickupRange) + PickupSlack;
        if (hunt is null || !hunt.Ground.TryGetValue(id, out var loot) || Vector2.Distance(p.Position, loot.Position) > range
            || !AddToBag(p.Account, loot.Item, loot.Quantity))
        {
            Send(p, Message(new GroundLootMsg { Op = GroundLootOp.Refused, Id = id }.Write), DeliveryMethod.ReliableOrdered);
            return;
        }
        hunt.Ground.Remove(id);
        SendHere(hunt.Place, Message(new GroundLootMsg { Op = GroundLootOp.Picked, Id = id }.Write), DeliveryMethod.ReliableOrdered);
    }

    /// <summary>Le coffre d'une élite ou d'un boss : chaque objet de son butin, autant que les points de son rang.</summary>
    private static (string Item, string Name, int Qty)[] Kit(MonsterDef def)
        => [.. (def.Loot ?? []).Keys.Select(id => (id, Defs.Item(id).Name, Defs.Loot?.RankPoints.GetValueOrDefault(def.Rank) ?? 1))];

    /// <summary>L'élite tombée : les autres monstres se dissipent, le coffre et le boss sont proposés.</summary>
    private void ClearStage(Hunt hunt, Monster elite)
    {
        var rest = hunt.Monsters.ToList();
        hunt.Monsters.Clear();
        var cleared = new StageClearedMsg
        {
            At = elite.Position, Seconds = (Tick - hunt.Started) * SimConfig.Dt,
            Dissipated = [.. rest.Select(m => (m.Id, (EntityKind)m.Def.Kind, m.Position))],
        };
        SendHere(hunt.Place, Message(cleared.Write), DeliveryMethod.ReliableOrdered);
        hunt.Chest = Kit(elite.Def);
        hunt.Choosing = true;
        var boss = hunt.Def.Boss is { } id ? Defs.FindMonster(id) : null;
        SendHere(hunt.Place, Message(new StageChoiceMsg { Elite = elite.Def.Name, Boss = boss?.Name ?? "", Items = hunt.Chest }.Write),
            DeliveryMethod.ReliableOrdered);
        Objective(hunt, "Emporter le coffre ou tenter le boss", false);
    }

    /// <summary>TakeChest : le coffre en récompense. FaceBoss : le boss paraît où l'élite est tombée, le coffre en jeu.</summary>
    private void OnStageDecide(Player p, NetPacketReader r)
    {
        var decision = (StageDecision)r.GetByte();
        if (HunterOf(p)?.Hunt is not { Choosing: true } hunt)
        {
            Notice(p, "Aucun coffre d'étape à choisir.");
            return;
        }
        hunt.Choosing = false;
        if (decision == StageDecision.FaceBoss && hunt.Def.Boss is { } id && Defs.FindMonster(id) is { } boss)
        {
            hunt.Boss = Spawn(hunt, boss, hunt.Elite!.Position);
            Objective(hunt, $"Vaincre {boss.Name}", false);
        }
        else Reward(hunt, hunt.Chest);
    }

    /// <summary>La récompense va à l'inventaire de ceux de la chasse (RewardReady), et la chasse compte comme faite.</summary>
    private void Reward(Hunt hunt, (string Item, string Name, int Qty)[] items)
    {
        foreach (var p in Here(hunt.Place))
        {
            var reward = AddReward(p.Account, hunt, items);
            Cleared(p.Account).Add(hunt.Def.Id);
            Send(p, Message(w => { w.Put((byte)MsgType.RewardReady); w.Put(reward.ToString()); }), DeliveryMethod.ReliableOrdered);
        }
        Objective(hunt, "Chasse terminée : rentre avec ton coffre", true);
    }
}
