using System.Diagnostics;
using System.Net.Http.Json;
using System.Numerics;
using System.Text.Json;
using Brimetia.Shared.Net;
using Brimetia.Shared.Sim;
using LiteNetLib;
using LiteNetLib.Utils;

namespace Brimetia.Shared.Client;

/// <summary>
/// Client de jeu sans rendu : session HTTP, connexion UDP, prédiction du perso possédé,
/// interpolation des autres, état du monde. Sert à /play et aux juges headless.
/// </summary>
public sealed class GameClient : IDisposable
{
    public const string PatchManifestPath = "api/client/windows/patch-manifest";

    private readonly HttpClient _http;
    private readonly NetManager _net;
    private readonly NetDataWriter _writer = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();

    private NetPeer? _peer;
    private uint _inputSeq;
    private double _accumulator;
    private double _serverTimeOffset;
    private bool _hasOffset;

    // Historique rendu pour les autres : (tick, état par id).
    private readonly List<(uint Tick, Dictionary<int, EntityState> States)> _buffer = [];
    // Inputs récents renvoyés à chaque paquet (perte → récupérée, pas de timeout).
    private readonly List<PlayerInput> _sentHistory = [];
    // Lissage visuel du perso possédé.
    private Vector2 _prevPredicted, _visualCorrection;
    // Demande de frappe : consommée au prochain input envoyé, repérée par sa visée.
    private bool _castRequested;
    private Vector2 _castAim;

    public readonly Dictionary<int, ProjectileView> Projectiles = [];
    public readonly Dictionary<int, string> Names = [];
    private uint _lastSnapshotTick;
    private long _bytesReceived;

    public string? Token { get; private set; }
    public string? Name { get; private set; }
    public Guid? CurrentIncarnation { get; private set; }
    public WelcomeMsg? Welcome { get; private set; }
    public MapData? Map { get; private set; }
    public PredictedMover? Mover { get; private set; }
    public Snapshot? Latest { get; private set; }

    public bool InGame => Welcome is not null && _peer?.ConnectionState == ConnectionState.Connected;
    public TargetPriority Priority { get; private set; }

    public event Action<ProjectileView>? ProjectileSpawned;
    public event Action<ProjectileView, Vector2>? ProjectileEnded;

    public event Action<DeathReport>? Died;
    /// <summary>Message de la Forge (capacité scellée, retour chez soi refusé).</summary>
    public event Action<string>? Notice;
    /// <summary>Objectif en cours et son état (diff sur le flux, null = effacé).</summary>
    public string? Objective { get; private set; }
    public bool ObjectiveDone { get; private set; }
    /// <summary>Récompense de fin de chapitre, déposée au bureau du Sanctuaire.</summary>
    public event Action<Guid>? RewardReady;

    /// <summary>Arrivée en jeu faite, écran passé : le champ est à soi.</summary>
    public event Action? Entered;
    public event Action<string?>? Disconnected;
    public event Action<HitMsg>? HitReceived;
    public event Action<HealMsg>? HealReceived;
    public event Action<PowerBurstMsg>? PowerBurstReceived;

    public event Action<WelcomeMsg>? Placed;
    public event Action<SpeechMsg>? SpeechReceived;
    /// <summary>
    /// Demande d'histoire : le jeu montre le cartouche, envoie DialogueDone quand sa dernière ligne
    /// a eu le temps d'être lue.
    /// </summary>
    public event Action<DialogueMsg>? DialogueReceived;
    /// <summary>Portail sur le Parvis : le jeu déroule le panneau [1]-[2]-[3], ChooseHunt sitôt choisi.</summary>
    public event Action<OpenPanelMsg>? PanelOpened;
    public event Action<StageChoiceMsg>? StageChoice;
    /// <summary>Le chapitre est nettoyé : retour ou suite, reste-t-il quelqu'un à sauver.</summary>
    public event Action<StageClearedMsg>? StageCleared;
    /// <summary>État du retour chez soi : progression de la barre ou sa retombée.</summary>
    public event Action<RecallStateMsg>? RecallState;
    /// <summary>Tenue au sol lâchée par un égorgeur.</summary>
    public event Action<GroundLootMsg>? GroundLoot;
    public readonly Dictionary<int, GroundLootMsg> Ground = [];

    public PuitsStateMsg? Puits { get; private set; }
    public WarFrontMsg? War { get; private set; }

    public readonly Dictionary<string, PortalState> Portals = [];
    public CrownMapMsg? CrownMap { get; private set; }
    public event Action<CrownMapMsg>? CrownMapReceived;

    public event Action<WarAlertMsg>? WarAlert;

    public event Action<PuitsLandingMsg>? PuitsLanding;

    /// <summary>Aller-retour estimé au dernier ping, ms.</summary>
    public int RoundTripMs => _peer?.RoundTripTime ?? 0;
    public long BytesReceived => _bytesReceived;
    public int SnapshotsReceived { get; private set; }

    public GameClient(string httpBaseUrl)
    {
        // The base must end with "/" for relative paths like "api/login" to be appended to it.
        // Without the slash, Uri resolution replaces the last segment.
        _http = new HttpClient { BaseAddress = new Uri(httpBaseUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(10) };
        var listener = new EventBasedNetListener();
        listener.NetworkReceiveEvent += OnReceive;
        listener.PeerDisconnectedEvent += (_, info) =>
        {
            // Reason seul jette "RemoteConnectionClose" sans dire pourquoi : quand le serveur
            // ferme lui-même (arrêt au déploiement), il y joint un message en données.
            var reason = info.Reason.ToString();
            // A message from the server replaces the generic reason text. If it cannot be read,
            // the reason text stays.
            if (info.AdditionalData is { AvailableBytes: > 0 } data)
                try { reason = data.GetString(); } catch { }
            Welcome = null;
            _peer = null;
            Disconnected?.Invoke(reason);
        };
        _net = new NetManager(listener)
        {
            AutoRecycle = true,
            DisconnectTimeout = 8000,
            ChannelsCount = Protocol.ChannelCount,
        };
        _net.Start();
    }

    private double Now => _clock.Elapsed.TotalSeconds;

    // ---------- HTTP ----------

    /// <summary>Refus de compte à traiter à part : l'hôte attend le message, pas une page d'erreur.</summary>
    public async Task LoginAsync(string name, string password)
        => await OpenSessionAsync("api/login", new LoginRequest(name, password));
    public async Task RegisterAsync(string name, string password)
        => await OpenSessionAsync("api/register", new RegisterRequest(name, password));

    public async Task ClaimAsync(string name, string code, string password)
        => await OpenSessionAsync("api/claim", new ClaimRequest(name, code, password));

    /// <summary>Ferme la session côté serveur, ses entretiens partent avec. Sûr de rappeler.</summary>
    public async Task LogoutAsync()
    {
        // Without a token this does nothing. The local token is dropped even when the request
        // fails on the network.
        if (Token is null) return;
        try { await _http.PostAsync("api/logout", null); }
        // Réseau coupé : le jeton se périme tout seul au prochain accès, rien d'autre à faire.
        catch (HttpRequestException) { }
        catch (TaskCanceledException) { }
        Token = null;
        _http.DefaultRequestHeaders.Authorization = null;
    }

    private async Task OpenSessionAsync<T>(string path, T request)
    {
        // Token and header are set only on success. A refusal throws AccountRefused with the
        // status and the server's message.
        var res = await _http.PostAsJsonAsync(path, request);
        if (!res.IsSuccessStatusCode)
            throw new AccountRefused((int)res.StatusCode, await ErrorText(res));
        var body = await res.Content.ReadFromJsonAsync<LoginResponse>();
        Token = body!.Token;
        Name = body.Name;
        _http.DefaultRequestHeaders.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Token);
    }

    private sealed record ApiError(string? Error);
    private static async Task<string> ErrorText(HttpResponseMessage res)
    {
        try
        {
            var error = (await res.Content.ReadFromJsonAsync<ApiError>())?.Error;
            if (error is { Length: > 0 }) return error;
        }
        // Pas du JSON du serveur (passerelle, erreur inattendue) : le libellé HTTP suffit.
        catch (Exception) { }
        // For 429, a fixed message replaces the raw status line when the server gave no error
        // text.
        return res.StatusCode is System.Net.HttpStatusCode.TooManyRequests
            ? "Trop de tentatives depuis cette adresse : patiente une minute."
            : $"{(int)res.StatusCode} {res.ReasonPhrase}";
    }

    /// <returns>Null : inconnue du serveur (lancé en local), on se fie alors à AssemblyName.</returns>
    public async Task<ClientRelease?> GetReleaseAsync(string platform)
    {
        try
        {
            var res = await _http.GetAsync($"api/client/{platform}");
            return res.IsSuccessStatusCode
                ? await res.Content.ReadFromJsonAsync<ClientRelease>()
                : null;
        }
        catch (Exception) { return null; }
    }

    /// <returns>Null : pas proposé par ce serveur, l'auto-patch ne tente rien, le /play de secours reprend.</returns>
    public async Task<PatchManifest?> GetPatchManifestAsync()
    {
        try
        {
            var res = await _http.GetAsync(PatchManifestPath);
            return res.IsSuccessStatusCode
                ? PatchManifest.Parse(await res.Content.ReadAsStringAsync())
                : null;
        }
        catch (Exception) { return null; }
    }

    public Uri ServerAddress => _http.BaseAddress!;

    /// <summary>Rejoint les fichiers du chemin remis par le serveur, sans deviner sa forme de l'extérieur.</summary>
    public string DownloadUrl(string platform, ClientRelease release)
        => new Uri(_http.BaseAddress!, release.DownloadPath(platform)
                   ?? throw new ArgumentException("Plateforme non publiée : " + platform)).ToString();

    public async Task<HubResponse> GetHubAsync()
    {
        var res = await _http.GetAsync("api/hub");
        await EnsureOk(res);
        return (await res.Content.ReadFromJsonAsync<HubResponse>())!;
    }

    /// <summary>Connexion UDP directe au port du hub annoncé.</summary>
    public async Task ConnectAsync(string host)
    {
        var hub = await GetHubAsync();
        var data = new NetDataWriter();
        data.Put(Protocol.ConnectionKey);
        data.Put(Protocol.Version);
        data.Put(Token!);
        // Clears the previous session's world before connecting, so nothing stale shows until the
        // new Welcome arrives.
        ResetGameState();
        Names.Clear();
        _peer = _net.Connect(host, hub.UdpPort, data);
    }

    private static async Task EnsureOk(HttpResponseMessage res)
    {
        if (res.IsSuccessStatusCode) return;
        var detail = await res.Content.ReadAsStringAsync();
        throw new InvalidOperationException($"{(int)res.StatusCode} {res.ReasonPhrase} {detail}".Trim());
    }

    /// <param name="incarnation">null : résumé du compte.</param>
    public async Task<InventoryResponse> GetInventoryAsync(Guid? incarnation)
        => await ReadInventory(await _http.GetAsync(incarnation is { } i
            ? $"api/inventory?incarnation={i}" : "api/inventory"));

    public async Task<InventoryResponse> TransferAsync(Guid from, Guid to, ItemLine line, int quantity)
        => await ReadInventory(await _http.PostAsJsonAsync("api/inventory/transfer",
            new TransferRequest(Guid.NewGuid(), from, to,
                line.ArtifactId is null ? line.DefId : null, line.ArtifactId, quantity)));

    public async Task<InventoryResponse> DestroyAsync(Guid container, ItemLine line, int quantity)
        => await ReadInventory(await _http.PostAsJsonAsync("api/inventory/destroy",
            new DestroyRequest(Guid.NewGuid(), container,
                line.ArtifactId is null ? line.DefId : null, line.ArtifactId, quantity)));

    /// <summary>Pose d'un artefact dans un port du personnage : serveur seul, combat en refus net.</summary>
    public async Task<InventoryResponse> MountAsync(Guid incarnation, Guid artifact, string slot)
        => await ReadInventory(await _http.PostAsJsonAsync("api/inventory/mount",
            new MountRequest(Guid.NewGuid(), incarnation, artifact, slot)));

    /// <summary>Retrait d'un port du personnage : serveur seul, combat en refus net.</summary>
    public async Task<InventoryResponse> UnmountAsync(Guid incarnation, string slot)
        => await ReadInventory(await _http.PostAsJsonAsync("api/inventory/unmount",
            new UnmountRequest(Guid.NewGuid(), incarnation, slot)));

    /// <summary>Part groupée du butin : le contenu revenu, la fermeture reste séparée.</summary>
    public async Task<InventoryResponse> TakeAllAsync(Guid reward)
        => await ReadInventory(await _http.PostAsJsonAsync("api/reward/take-all",
            new TakeAllRequest(Guid.NewGuid(), reward)));

    /// <summary>Fermeture sans reprendre — ce qui restait au sac s'évapore. Sûr à rappeler.</summary>
    public async Task CloseRewardAsync(Guid reward)
        => await EnsureOk(await _http.PostAsJsonAsync("api/reward/close", new CloseRewardRequest(reward)));

    public async Task<WorkshopResponse> GetWorkshopAsync()
        => await ReadRefusable<WorkshopResponse>(await _http.GetAsync("api/workshop"));

    public async Task<WorkshopResponse> CraftAsync(string recipeId, int version, int quantity)
        => await ReadRefusable<WorkshopResponse>(
            await _http.PostAsJsonAsync("api/workshop/craft", new CraftRequest(Guid.NewGuid(), recipeId, version, quantity)));

    public async Task<BodiesResponse> GetBodiesAsync()
        => await ReadRefusable<BodiesResponse>(await _http.GetAsync("api/bodies"));

    public async Task<BodiesResponse> TakeBodyAsync(Guid body)
        => await ReadRefusable<BodiesResponse>(await _http.PostAsJsonAsync("api/bodies/take", new BodyMoveRequest(Guid.NewGuid(), body)));

    public async Task<BodiesResponse> StoreBodyAsync(Guid body)
        => await ReadRefusable<BodiesResponse>(await _http.PostAsJsonAsync("api/bodies/store", new BodyMoveRequest(Guid.NewGuid(), body)));

    private static Task<InventoryResponse> ReadInventory(HttpResponseMessage res) => ReadRefusable<InventoryResponse>(res);

    /// <summary>Refus par la règle métier : 400 porte la raison, elle doit atteindre le panneau — pas la libeller à la main.</summary>
    private static async Task<T> ReadRefusable<T>(HttpResponseMessage res)
    {
        // Only 400 becomes InventoryRefused with the server's "error", or the default text. Any
        // other failure goes through EnsureOk as InvalidOperationException.
        if (res.StatusCode == System.Net.HttpStatusCode.BadRequest)
        {
            var message = "Opération refusée.";
            try
            {
                using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
                if (doc.RootElement.TryGetProperty("error", out var e)) message = e.GetString() ?? message;
            }
            catch (JsonException) { }
            throw new InventoryRefused(message);
        }
        await EnsureOk(res);
        return (await res.Content.ReadFromJsonAsync<T>())!;
    }

    // ---------- envoi ----------

    public void Leave() => _peer?.Disconnect();

    /// <summary>Manipule un objet de la salle (interaction manuelle) ; sans effet si rien n'est à portée serveur.</summary>
    public void Interact(int objectId) => SendMain(w => { w.Put((byte)MsgType.Interact); w.Put(objectId); });

    /// <summary>Demande la carte des couronnes ; elle revient par <see cref="CrownMapReceived"/>.</summary>
    public void RequestCrownMap() => SendMain(w => w.Put((byte)MsgType.CrownMapRequest));

    /// <summary>Construit sur l'emplacement visé (tour, réparation, épave) ; le serveur refuse tout seul hors de portée.</summary>
    public void Build(int entityId) => SendMain(w => { w.Put((byte)MsgType.Build); w.Put(entityId); });

    public void Say(string text)
    {
        text = text.Trim();
        if (text.Length == 0) return;
        // The text is trimmed, then cut to 200 characters. Empty text sends nothing.
        if (text.Length > Protocol.MaxSpeechLength) text = text[..Protocol.MaxSpeechLength];
        SendMain(w => { w.Put((byte)MsgType.Say); w.Put(text); });
    }

    public void ChooseBody(Guid incarnation) => SendMain(w => { w.Put((byte)MsgType.ChooseBody); w.Put(incarnation.ToString()); });

    public void LeaveBody() => SendMain(w => w.Put((byte)MsgType.LeaveBody));

    /// <summary>Retour chez soi : canalisé, le serveur décide de tout.</summary>
    public void Recall() => SendMain(w => w.Put((byte)MsgType.Recall));

    /// <summary>Dernière ligne lue : le perso du Parvis retrouve sa patrouille.</summary>
    public void DialogueDone(int token) => SendMain(w => { w.Put((byte)MsgType.DialogueDone); w.Put(token); });

    public void ChooseDialogue(int token, int option)
        => SendMain(w => { w.Put((byte)MsgType.DialogueChoose); w.Put(token); w.Put((byte)option); });

    public void ChooseHunt(string huntId) => SendMain(w => { w.Put((byte)MsgType.ChooseHunt); w.Put(huntId); });

    public void DecideStage(StageDecision decision)
        => SendMain(w => { w.Put((byte)MsgType.StageDecide); w.Put((byte)decision); });

    public void PickUp(int groundId) => SendMain(w => { w.Put((byte)MsgType.PickUp); w.Put(groundId); });

    public void DecidePuits(PuitsDecision decision)
        => SendMain(w => { w.Put((byte)MsgType.PuitsDecide); w.Put((byte)decision); });

    /// <summary>
    /// Réservé aux transitions de guide (une commande par message). Les entrées continues
    /// passent par <see cref="Update"/> qui empile les inputs non acquittés.
    /// </summary>
    private void SendMain(Action<NetDataWriter> write)
    {
        if (_peer is null) return;
        _writer.Reset();
        write(_writer);
        _peer.Send(_writer, Protocol.ChannelMain, DeliveryMethod.ReliableOrdered);
    }

    // ---------- boucle ----------

    private void ResetGameState()
    {
        Welcome = null;
        Map = null;
        Mover = null;
        Latest = null;
        CurrentIncarnation = null;
        Objective = null;
        ObjectiveDone = false;
        _buffer.Clear();
        _sentHistory.Clear();
        Projectiles.Clear();
        _hasOffset = false;
        _accumulator = 0;
        _castRequested = false;
        _lastSnapshotTick = 0;
    }

    /// <summary>
    /// Avance la boucle d'une frame. <paramref name="move"/> est un vecteur de direction brut.
    /// </summary>
    public void Update(double delta, Vector2 move, bool aiming, Vector2 aim)
    {
        _net.PollEvents();
        // Before the first snapshot creates the mover, Update only polls. No time is accumulated
        // and no inputs are built.
        if (!InGame || Mover is null) return;

        _accumulator += delta;
        int guard = 0;
        // Fixed 0.05 s step (20 inputs per second), with at most 5 steps per call. For example,
        // delta 0.12 gives 2 steps and leaves 0.02 in the accumulator.
        while (_accumulator >= SimConfig.Dt && guard++ < 5)
        {
            _accumulator -= SimConfig.Dt;
            var flags = aiming ? InputFlags.Aiming : InputFlags.None;
            var simAim = aim;
            if (_castRequested)
            {
                flags |= InputFlags.Cast;
                simAim = _castAim;
                _castRequested = false;
            }
            // These are one-shot requests consumed by the next step. Several calls before a step
            // produce a single use.
            if (_healRequested) { flags |= InputFlags.UseHeal; _healRequested = false; }
            if (_guardRequested) { flags |= InputFlags.UseGuard; _guardRequested = false; }
            var input = PlayerInput.Create(++_inputSeq, Movement.QuantizeInput(move), simAim, flags);
            // Taken before each step, so OwnRenderPosition blends between the last two predicted
            // positions and not across a whole frame.
            _prevPredicted = Mover.Position;
            Mover.ApplyLocal(in input);
            SendInput(in input);
        }
        // The loop stops after 5 steps, so any backlog left beyond one step is dropped instead of
        // replayed on later frames. After a 1 s stall, 5 inputs go out and the remaining 0.75 s is
        // discarded.
        if (_accumulator > SimConfig.Dt) _accumulator = 0; // freeze → pas de rattrapage
        // Each frame multiplies the correction by 0.001^(4·delta). At 60 fps (delta ≈ 0.0167) that
        // is about 0.63 per frame, and after 0.25 s the offset is down to a thousandth.
        _visualCorrection *= MathF.Pow(0.001f, (float)delta * 4f); // décroît en ~170 ms
    }

    private bool _healRequested;
    private bool _guardRequested;
    public void UseHeal() => _healRequested = true;
    public void UseGuard() => _guardRequested = true;

    public void UsePower()
    {
        // The cast is aimed along +X, and on its step this aim replaces the live aim passed to
        // Update.
        _castAim = Vector2.UnitX;
        _castRequested = true;
    }

    public void SetPriority(TargetPriority priority)
    {
        Priority = priority;
        _pendingPriority = priority;
        _pendingPrioritySince = Now;
        if (_peer is null) return;
        _writer.Reset();
        _writer.Put((byte)MsgType.SetPriority);
        _writer.Put((byte)priority);
        _peer.Send(_writer, DeliveryMethod.ReliableOrdered);
    }

    // Au snapshot la priorité du serveur reprend la main, après un délai qui couvre l'aller-retour.
    private TargetPriority? _pendingPriority;
    private double _pendingPrioritySince;
    private const double PriorityAckTimeout = 2.0;

    private void SendInput(in PlayerInput input)
    {
        _sentHistory.Add(input);
        // Each packet repeats the last 4 inputs, so up to 3 lost packets in a row are covered by
        // the next one. The count always fits in the byte written below.
        if (_sentHistory.Count > Protocol.InputRedundancy) _sentHistory.RemoveAt(0);
        _writer.Reset();
        _writer.Put((byte)MsgType.Inputs);
        _writer.Put((byte)_sentHistory.Count);
        foreach (var record in _sentHistory) record.Write(_writer);
        _peer?.Send(_writer, DeliveryMethod.Unreliable);
    }

    // ---------- réception ----------

    private void OnReceive(NetPeer peer, NetPacketReader r, byte channel, DeliveryMethod method)
    {
        _bytesReceived += r.AvailableBytes;
        switch ((MsgType)r.GetByte())
        {
            case MsgType.Welcome:
                ResetGameState();
                Names.Clear();
                Ground.Clear();
                Portals.Clear();
                Puits = null;
                War = null;
                Welcome = WelcomeMsg.Read(r);
                Map = MapData.Parse(Welcome.MapJson);
                Priority = Welcome.Priority;
                CurrentIncarnation = Welcome.Incarnation == Guid.Empty ? null : Welcome.Incarnation;
                // Cleared so that OnSnapshot builds a fresh mover at the server position from the
                // new placement.
                Mover = null; // mover créé au premier snapshot, avec la position serveur actuelle
                Placed?.Invoke(Welcome);
                break;
            case MsgType.Roster:
                var rosterCount = r.GetUShort();
                for (int i = 0; i < rosterCount; i++)
                {
                    var id = r.GetInt();
                    Names[id] = r.GetString();
                }
                break;
            case MsgType.PlayerLeft:
                Names.Remove(r.GetInt());
                break;
            case MsgType.Speech:
                SpeechReceived?.Invoke(SpeechMsg.Read(r));
                break;
            case MsgType.Dialogue:
                DialogueReceived?.Invoke(DialogueMsg.Read(r));
                break;
            case MsgType.StageChoice:
                StageChoice?.Invoke(StageChoiceMsg.Read(r));
                break;
            case MsgType.StageCleared:
                StageCleared?.Invoke(StageClearedMsg.Read(r));
                break;
            case MsgType.RecallState:
                RecallState?.Invoke(RecallStateMsg.Read(r));
                break;
            case MsgType.OpenPanel:
                PanelOpened?.Invoke(OpenPanelMsg.Read(r));
                break;
            case MsgType.Snapshot:
                OnSnapshot(Snapshot.Read(r));
                break;
            case MsgType.ProjectileSpawn:
                var spawn = ProjectileSpawnMsg.Read(r);
                var view = new ProjectileView { Spawn = spawn, SpawnTime = spawn.ServerTick * (double)SimConfig.Dt };
                Projectiles[spawn.Id] = view;
                ProjectileSpawned?.Invoke(view);
                break;
            case MsgType.ProjectileEnd:
                if (Projectiles.TryGetValue(r.GetInt(), out var end))
                    end.EndTime = Now + _serverTimeOffset;
                break;
            case MsgType.Hit:
                HitReceived?.Invoke(HitMsg.Read(r));
                break;
            case MsgType.Heal:
                HealReceived?.Invoke(HealMsg.Read(r));
                break;
            case MsgType.PowerBurst:
                PowerBurstReceived?.Invoke(PowerBurstMsg.Read(r));
                break;
            case MsgType.Died:
                Died?.Invoke(DeathReport.Read(r));
                break;
            case MsgType.Notice:
                Notice?.Invoke(r.GetString());
                break;
            case MsgType.Objective:
                Objective = r.GetString();
                ObjectiveDone = r.GetBool();
                break;
            case MsgType.RewardReady:
                if (Guid.TryParse(r.GetString(), out var rewardId)) RewardReady?.Invoke(rewardId);
                break;
            case MsgType.GroundLoot:
                var groundLoot = GroundLootMsg.Read(r);
                // Ground is updated before the event so handlers see the new state. Other
                // operations leave it unchanged.
                if (groundLoot.Op == GroundLootOp.Added) Ground[groundLoot.Id] = groundLoot;
                else if (groundLoot.Op is GroundLootOp.Picked or GroundLootOp.Gone) Ground.Remove(groundLoot.Id);
                GroundLoot?.Invoke(groundLoot);
                break;
            case MsgType.PuitsState:
                Puits = PuitsStateMsg.Read(r);
                break;
            case MsgType.PortalStates:
                // Each message is a full list, replacing all known portals.
                Portals.Clear();
                foreach (var p in PortalStatesMsg.Read(r).Portals) Portals[p.Id] = p;
                break;
            case MsgType.WarFront:
                War = WarFrontMsg.Read(r);
                break;
            case MsgType.CrownMap:
                CrownMap = CrownMapMsg.Read(r);
                CrownMapReceived?.Invoke(CrownMap);
                break;
            case MsgType.WarAlert:
                WarAlert?.Invoke(WarAlertMsg.Read(r));
                break;
            case MsgType.PuitsLanding:
                PuitsLanding?.Invoke(PuitsLandingMsg.Read(r));
                break;
            case MsgType.BodyStats:
                var bodyStats = BodyStatsMsg.Read(r);
                if (Welcome is not null) bodyStats.ApplyTo(Welcome);
                if (Mover is not null) Mover.Speed = bodyStats.MoveSpeed;
                break;
        }
    }

    private void OnSnapshot(Snapshot s)
    {
        // Snapshots arrive unreliably, so a late or duplicate tick is ignored. _lastSnapshotTick
        // goes back to 0 on every reset, so a new session accepts its first tick.
        if (Welcome is null || s.ServerTick <= _lastSnapshotTick) return;
        _lastSnapshotTick = s.ServerTick;
        SnapshotsReceived++;
        Latest = s;

        if (_pendingPriority is { } wanted)
        {
            // A local priority choice is held until a snapshot echoes it or 2 s pass, so an older
            // snapshot cannot undo the click before the server has seen it.
            if (s.Priority == wanted || Now - _pendingPrioritySince > PriorityAckTimeout)
                _pendingPriority = null;
        }
        // Once nothing is pending, the server's priority wins. It is not taken while
        // LastProcessedInput is still 0.
        if (_pendingPriority is null && s.Priority != Priority && s.LastProcessedInput != 0)
            Priority = s.Priority;

        var serverTime = s.ServerTick * (double)SimConfig.Dt;
        var offset = serverTime - Now;
        // The first snapshot sets the offset outright. Later ones close 5 % of the gap, so a
        // packet 40 ms late moves the clock by only 2 ms.
        if (!_hasOffset) { _serverTimeOffset = offset; _hasOffset = true; }
        else _serverTimeOffset += (offset - _serverTimeOffset) * 0.05; // dérive lente

        var states = new Dictionary<int, EntityState>(s.Entities.Count);
        foreach (var e in s.Entities) states[e.Id] = e;
        _buffer.Add((s.ServerTick, states));
        // Keeps the latest 30 entries. At one per 0.05 s tick, that covers 1.5 s of history for
        // interpolation.
        if (_buffer.Count > 30) _buffer.RemoveAt(0);

        // The mover is created only once the owned entity appears in a snapshot, and the Mover
        // check below makes Entered fire once per Welcome.
        if (!states.ContainsKey(Welcome.YourEntityId)) return;
        if (Mover is null)
        {
            Mover = new PredictedMover(Map!, Welcome.MoveSpeed, Welcome.Radius, SimConfig.Dt, s.OwnPosition);
            _prevPredicted = s.OwnPosition;
            Entered?.Invoke();
        }
        else
        {
            var before = Mover.Position;
            Mover.Reconcile(s.OwnPosition, s.LastProcessedInput);
            var delta = Mover.Position - before;
            // Subtracting the reconcile jump keeps the drawn position where it was, and Update
            // then decays the gap. A jump of 1.5 units or more clears the correction, so the
            // character snaps to the server position.
            _visualCorrection = delta.Length() < 1.5f ? _visualCorrection - delta : Vector2.Zero;
        }
    }

    /// <summary>Temps serveur rendu, en retard du délai d'interpolation.</summary>
    public double RenderServerTime => Now + _serverTimeOffset - SimConfig.InterpolationDelay;

    /// <summary>Position rendue du personnage possédé.</summary>
    public Vector2 OwnRenderPosition
    {
        get
        {
            if (Mover is null) return Vector2.Zero;
            // The leftover accumulator gives the fraction of the next step already elapsed. With
            // 0.025 s left, the drawn position sits halfway between the previous and the current
            // prediction.
            float alpha = (float)Math.Clamp(_accumulator / SimConfig.Dt, 0, 1);
            return Vector2.Lerp(_prevPredicted, Mover.Position, alpha) + _visualCorrection;
        }
    }

    /// <summary>Entités interpolées pour le rendu.</summary>
    public IEnumerable<EntityState> InterpolatedEntities()
    {
        if (_buffer.Count == 0) yield break;
        // Render time is converted to ticks on the same 0.05 scale used to stamp the snapshots.
        double tick = RenderServerTime / SimConfig.Dt;
        // Takes the last snapshot at or before render time. If render time is older than the whole
        // buffer, it falls back to the first entry.
        int lower = _buffer.FindLastIndex(h => h.Tick <= tick);
        if (lower < 0) lower = 0;
        var (tickA, statesA) = _buffer[lower];
        var (tickB, statesB) = lower + 1 < _buffer.Count ? _buffer[lower + 1] : _buffer[lower];
        // Fraction between the two snapshots. Tick 101.4 between 101 and 102 gives 0.4. With only
        // one usable snapshot, alpha is 0.
        float alpha = tickA == tickB ? 0 : (float)Math.Clamp((tick - tickA) / (tickB - tickA), 0, 1);

        // Entities are taken from the later snapshot. One absent from the earlier snapshot is
        // shown at its later position unblended, and one absent from the later snapshot is not
        // returned.
        foreach (var (id, stateB) in statesB)
        {
            var e = stateB;
            if (statesA.TryGetValue(id, out var stateA))
                e.Position = Vector2.Lerp(stateA.Position, stateB.Position, alpha);
            yield return e;
        }
    }

    /// <summary>Position interpolée d'un projectile, figé en cas d'impact.</summary>
    public Vector2 ProjectilePosition(ProjectileView p)
    {
        // The position is extrapolated from the spawn message alone: origin + velocity × elapsed,
        // capped at the end time. Spawned at 10.0 with velocity (8, 0) and rendered at 10.25, it
        // is 2 units along X.
        double endTime = p.EndTime ?? RenderServerTime;
        double at = Math.Min(RenderServerTime, endTime);
        double t = Math.Max(0, at - p.SpawnTime);
        return p.Spawn.Origin + p.Spawn.Velocity * (float)t;
    }

    public void PruneProjectiles()
    {
        double now = RenderServerTime;
        List<int>? dead = null;
        foreach (var (id, p) in Projectiles)
        {
            // An ended projectile raises ProjectileEnded with its frozen position. One never
            // reported as ended is removed silently 0.5 s past its lifetime.
            if (p.EndTime is { } end && now >= end)
            {
                (dead ??= []).Add(id);
                ProjectileEnded?.Invoke(p, ProjectilePosition(p));
            }
            else if (now - p.SpawnTime > p.Spawn.Lifetime + 0.5)
                (dead ??= []).Add(id);
        }
        // Removal happens after the loop because the dictionary cannot change while it is being
        // enumerated.
        if (dead is not null) foreach (var id in dead) Projectiles.Remove(id);
    }

    public void Dispose()
    {
        _net.Stop();
        _http.Dispose();
    }

    public sealed class ProjectileView
    {
        public required ProjectileSpawnMsg Spawn;
        public double SpawnTime;
        public double? EndTime;
    }
}
