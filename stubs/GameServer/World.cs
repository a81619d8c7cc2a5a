// Stand-in for the Brimetia game server: the UDP world (protocol.md §4-6) on LiteNetLib, one loop thread at 20 Hz.
using System.Diagnostics;
using System.Net;
using System.Numerics;
using Brimetia.Shared.Content;
using Brimetia.Shared.Net;
using Brimetia.Shared.Sim;
using LiteNetLib;
using LiteNetLib.Utils;

namespace Brimetia.StandIn;

/// <summary>Un lieu : sa carte (envoyée dans Welcome, la même pour les collisions) et son point d'arrivée.</summary>
public sealed record Place(string Id, string Name, PlaceKind Kind, string MapJson, MapData Map, Vector2 Spawn)
{
    /// <summary>Carte Tiled ; l'arrivée est lue dans ses propriétés departX/departY (en tuiles).</summary>
    public static Place Load(string id, string name, PlaceKind kind, string path)
    {
        var json = File.ReadAllText(path);
        var map = MapData.Parse(json);
        var spawn = new Vector2(float.Parse(map.Tiled!.Property("departX")!, System.Globalization.CultureInfo.InvariantCulture),
                                float.Parse(map.Tiled!.Property("departY")!, System.Globalization.CultureInfo.InvariantCulture));
        return new Place(id, name, kind, json, map, spawn);
    }
}

/// <summary>
/// Les joueurs connectés et leurs lieux. Messages reçus → <see cref="Handlers"/> (une suite ajoute les siens
/// dans <c>partial void Extend()</c>) ; chaque pas : les actions différées (<see cref="Later"/>), les recharges,
/// <c>partial void OnStep()</c>, puis un Snapshot par joueur.
/// </summary>
public sealed partial class World
{
    public static readonly CityRules Rules = new();

    private readonly StandInServer _server;
    private readonly NetManager _net;
    private readonly Dictionary<int, Player> _players = [];   // par NetPeer.Id
    private readonly List<(uint Tick, Action Do)> _later = [];
    private readonly NetDataWriter _w = new();
    private Thread? _loop;
    private volatile bool _running;
    private int _nextEntity = 1;

    public readonly Dictionary<MsgType, Action<Player, NetPacketReader>> Handlers = [];
    public readonly Place City = Place.Load("cite", "La Cité", PlaceKind.Public, Path.Combine(AppContext.BaseDirectory, "city.json"));

    /// <summary>Pas courant, ≥ 1, +1 toutes les 0,05 s.</summary>
    public uint Tick { get; private set; } = 1;
    public int Port => _net.LocalPort;

    public World(StandInServer server)
    {
        _server = server;
        var listener = new EventBasedNetListener();
        listener.ConnectionRequestEvent += OnRequest;
        listener.PeerConnectedEvent += peer => { if (_players.TryGetValue(peer.Id, out var p)) Enter(p, City, City.Spawn); };
        listener.PeerDisconnectedEvent += (peer, _) => OnLeft(peer);
        listener.NetworkReceiveEvent += OnReceive;
        _net = new NetManager(listener) { ChannelsCount = Protocol.ChannelCount };

        Handlers[MsgType.Inputs] = OnInputs;
        Handlers[MsgType.SetPriority] = OnSetPriority;
        Handlers[MsgType.Say] = OnSay;
        Handlers[MsgType.Recall] = OnRecall;
        Handlers[MsgType.LeaveBody] = OnLeaveBody;
        Handlers[MsgType.ChooseBody] = OnChooseBody;
        Extend();
    }

    partial void Extend();
    partial void OnStep();

    public void Start(int port)
    {
        var host = _server.Options.HttpBase.Host;
        // Même hôte que le HTTP quand c'est une adresse IPv4 (127.0.0.1 par défaut), sinon partout.
        bool started = IPAddress.TryParse(host, out var ip) && ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
            ? _net.Start(ip, IPAddress.IPv6Loopback, port)
            : _net.Start(port);
        if (!started) throw new InvalidOperationException($"Port UDP {port} indisponible.");
        _running = true;
        _loop = new Thread(Run) { IsBackground = true, Name = "world" };
        _loop.Start();
    }

    public void Stop()
    {
        _running = false;
        _loop?.Join();
        lock (_server.Sync)
        {
            foreach (var p in _players.Values) p.Peer.Disconnect(Message(w => w.Put("Serveur arrêté.")));
            _net.Stop();
        }
    }

    private void Run()
    {
        var clock = Stopwatch.StartNew();
        double next = SimConfig.Dt;
        while (_running)
        {
            lock (_server.Sync)
            {
                _net.PollEvents();
                while (clock.Elapsed.TotalSeconds >= next) { Step(); next += SimConfig.Dt; }
            }
            Thread.Sleep(2);
        }
    }

    private void Step()
    {
        Tick++;
        foreach (var due in _later.Where(l => l.Tick <= Tick).ToList())
        {
            _later.Remove(due);
            due.Do();
        }
        foreach (var p in _players.Values) p.Cool(SimConfig.Dt);
        OnStep();
        foreach (var p in _players.Values) SendSnapshot(p);
    }

    /// <summary>Fait <paramref name="action"/> dans <paramref name="seconds"/> secondes, sur la boucle.</summary>
    public void Later(float seconds, Action action) => _later.Add((Tick + (uint)MathF.Ceiling(seconds / SimConfig.Dt), action));

    // ---------- connexion ----------

    private void OnRequest(ConnectionRequest req)
    {
        Account? account = null;
        string? reason = null;
        if (!req.Data.TryGetString(out var key) || key != Protocol.ConnectionKey) reason = "Clé de connexion inconnue.";
        else if (!req.Data.TryGetInt(out var version) || version != Protocol.Version)
            reason = $"Version {version} du jeu, le serveur attend la {Protocol.Version} : mets le jeu à jour.";
        else if (!req.Data.TryGetString(out var token) || (account = _server.Accounts.ByToken(token)) is null)
            reason = "Session inconnue ou close : reconnecte-toi.";
        if (reason is not null)
        {
            req.Reject(Message(w => w.Put(reason)));
            return;
        }
        var peer = req.Accept();
        _players[peer.Id] = new Player(peer, account!, _nextEntity++, City, City.Spawn);
    }

    private void OnLeft(NetPeer peer)
    {
        if (!_players.Remove(peer.Id, out var p)) return;
        p.Gone = true;
        SendHere(p.Place, Message(w => { w.Put((byte)MsgType.PlayerLeft); w.Put(p.Id); }), DeliveryMethod.ReliableOrdered);
    }

    private void OnReceive(NetPeer peer, NetPacketReader r, byte channel, DeliveryMethod method)
    {
        if (!_players.TryGetValue(peer.Id, out var p) || r.AvailableBytes == 0) return;
        if (Handlers.TryGetValue((MsgType)r.GetByte(), out var handler))
        {
            try { handler(p, r); }
            catch (Exception e) { Console.Error.WriteLine($"Message de {p.Account.Name} illisible : {e.Message}"); }
        }
    }

    // ---------- lieux ----------

    public IEnumerable<Player> Here(Place place) => _players.Values.Where(o => o.Place == place);

    /// <summary>Pose le joueur dans un lieu : Welcome, puis Roster complet (le client vide ses noms à chaque Welcome) ; en Cité, le front.</summary>
    public void Enter(Player p, Place place, Vector2 at)
    {
        if (p.Place != place)
            SendOthers(p, Message(w => { w.Put((byte)MsgType.PlayerLeft); w.Put(p.Id); }), DeliveryMethod.ReliableOrdered);
        p.Place = place;
        p.Position = at;
        p.Recalling = false;
        Send(p, Message(p.Welcome(Tick).Write), DeliveryMethod.ReliableOrdered);
        Send(p, Roster(Here(place)), DeliveryMethod.ReliableOrdered);
        SendOthers(p, Roster([p]), DeliveryMethod.ReliableOrdered);
        if (place == City) Send(p, Message(WarFront().Write), DeliveryMethod.ReliableOrdered);
    }

    private NetDataWriter Roster(IEnumerable<Player> players) => Message(w =>
    {
        var list = players.ToList();
        w.Put((byte)MsgType.Roster);
        w.Put((ushort)list.Count);
        foreach (var o in list) { w.Put(o.Id); w.Put(o.Account.Name); }
    });

    private void SendSnapshot(Player p)
    {
        var s = new Snapshot
        {
            ServerTick = Tick, LastProcessedInput = p.LastInput,
            Health = p.Hp, MaxHealth = p.Def.MaxHp,
            PowerCooldown = p.PowerCd, HealCooldown = p.HealCd, GuardCooldown = p.GuardCd, GuardTime = p.GuardTime,
            Priority = p.Priority, OwnPosition = p.Position,
        };
        // Le sien d'abord : il doit tenir dans le paquet.
        var max = Snapshot.MaxEntities(p.Peer.GetMaxSinglePacketSize(DeliveryMethod.Unreliable));
        foreach (var o in Here(p.Place).OrderBy(o => o != p).Take(max)) s.Entities.Add(o.Row());
        AddRows(p, s);
        Send(p, Message(s.Write), DeliveryMethod.Unreliable);
    }

    // ---------- envoi ----------

    public NetDataWriter Message(Action<NetDataWriter> write)
    {
        _w.Reset();
        write(_w);
        return _w;
    }

    public void Send(Player p, NetDataWriter w, DeliveryMethod method) => p.Peer.Send(w, Protocol.ChannelMain, method);

    public void SendHere(Place place, NetDataWriter w, DeliveryMethod method)
    {
        foreach (var o in Here(place)) Send(o, w, method);
    }

    public void SendOthers(Player p, NetDataWriter w, DeliveryMethod method)
    {
        foreach (var o in Here(p.Place)) if (o != p) Send(o, w, method);
    }

    public void Notice(Player p, string text) => Send(p, Message(w => { w.Put((byte)MsgType.Notice); w.Put(text); }), DeliveryMethod.ReliableOrdered);
}
