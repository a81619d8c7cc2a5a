// Stand-in for the Brimetia game server: the HTTP side (protocol.md §2-3) on HttpListener.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Brimetia.Shared.Client;
using Brimetia.Shared.Net;

namespace Brimetia.StandIn;

/// <summary>Une requête reçue : chemin sans "/" de tête ni requête, compte du jeton Bearer, corps brut.</summary>
public sealed record Request(HttpListenerRequest Raw, string Path, string? Token, Account? Account, string Body)
{
    public T Read<T>() => JsonSerializer.Deserialize<T>(Body, Http.Json) ?? throw new JsonException("corps vide");
}

/// <summary>Réponse : JSON (camelCase) ou fichier.</summary>
public sealed record Reply(int Status, object? Json = null, byte[]? File = null);

/// <summary>
/// Routes exactes "MÉTHODE chemin" → handler. Une suite ajoute les siennes dans <c>partial void Extend()</c>.
/// </summary>
public sealed partial class Http
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly StandInServer _server;
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, Func<Request, Reply>> _routes = [];

    public Http(StandInServer server)
    {
        _server = server;
        _routes["POST api/register"] = Register;
        _routes["POST api/login"] = Login;
        _routes["POST api/claim"] = Claim;
        _routes["POST api/logout"] = Logout;
        _routes["GET api/hub"] = Authed(Hub);
        foreach (var platform in new[] { "android", "windows" })
        {
            _routes[$"GET api/client/{platform}"] = _ => Release(platform);
            var file = ClientFiles.For(platform)!;
            _routes[$"GET download/{file}"] = _ => Download(file);
        }
        _routes["GET " + GameClient.PatchManifestPath] = _ => Manifest();
        Extend();
    }

    partial void Extend();

    public static Reply Ok(object body) => new(200, body);
    public static Reply Error(int status, string text) => new(status, new { error = text });
    public static Func<Request, Reply> Authed(Func<Request, Account, Reply> handler)
        => r => r.Account is { } a ? handler(r, a) : Error(401, "Session inconnue ou close : reconnecte-toi.");

    public void Start(Uri prefix)
    {
        _listener.Prefixes.Add(prefix.ToString());
        _listener.Start();
        _ = Listen();
    }

    public void Stop() => _listener.Close();

    private async Task Listen()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception) { return; } // arrêté
            _ = Task.Run(() => Serve(ctx));
        }
    }

    private void Serve(HttpListenerContext ctx)
    {
        var raw = ctx.Request;
        var body = new StreamReader(raw.InputStream, Encoding.UTF8).ReadToEnd();
        var path = raw.Url!.AbsolutePath.TrimStart('/');
        var auth = raw.Headers["Authorization"];
        var token = auth is not null && auth.StartsWith("Bearer ") ? auth["Bearer ".Length..] : null;
        Reply reply;
        lock (_server.Sync)
        {
            var request = new Request(raw, path, token, _server.Accounts.ByToken(token), body);
            try
            {
                reply = _routes.TryGetValue($"{raw.HttpMethod} {path}", out var handler)
                    ? handler(request) : Error(404, "Introuvable : " + path);
            }
            catch (JsonException) { reply = Error(400, "Requête illisible."); }
        }
        var res = ctx.Response;
        res.StatusCode = reply.Status;
        var bytes = reply.File ?? JsonSerializer.SerializeToUtf8Bytes(reply.Json ?? new { }, Json);
        res.ContentType = reply.File is null ? "application/json; charset=utf-8" : "application/octet-stream";
        res.ContentLength64 = bytes.Length;
        res.OutputStream.Write(bytes);
        res.Close();
    }

    // ---------- comptes ----------

    private Reply Session(Account a) => Ok(new LoginResponse(_server.Accounts.Open(a), a.Id, a.Name));

    private Reply Register(Request r)
    {
        var q = r.Read<RegisterRequest>();
        if (!AccountRules.ValidName(q.Name)) return Error(400, "Nom : " + AccountRules.NameHint);
        if (!AccountRules.ValidPassword(q.Password)) return Error(400, "Mot de passe : " + AccountRules.PasswordHint);
        if (_server.Accounts.ByName(q.Name) is not null) return Error(409, "Ce nom est déjà pris.");
        return Session(_server.Accounts.Add(q.Name, q.Password));
    }

    private Reply Login(Request r)
    {
        var q = r.Read<LoginRequest>();
        var a = _server.Accounts.ByName(q.Name);
        if (a is { Password: null }) return Error(403, "Ce compte date d'avant les mots de passe : réclame-le avec son code.");
        if (a is null || a.Password != q.Password) return Error(401, "Nom ou mot de passe inconnu.");
        return Session(a);
    }

    private Reply Claim(Request r)
    {
        var q = r.Read<ClaimRequest>();
        var a = _server.Accounts.ByName(q.Name);
        if (a?.ClaimCode is null || !string.Equals(a.ClaimCode, q.Code?.Trim(), StringComparison.OrdinalIgnoreCase))
            return Error(401, "Nom ou code inconnu.");
        if (!AccountRules.ValidPassword(q.Password)) return Error(400, "Mot de passe : " + AccountRules.PasswordHint);
        a.Password = q.Password;
        a.ClaimCode = null;
        return Session(a);
    }

    private Reply Logout(Request r)
    {
        if (r.Token is not null) _server.Accounts.Close(r.Token);
        return Ok(new { });
    }

    private Reply Hub(Request r, Account a) => Ok(new HubResponse(a.Name,
        a.Bodies.Select(b => new HubIncarnation(b.Id, b.Def.Name, b.Hp, b.Def.MaxHp, [])).ToArray(),
        Discovery: false, UdpPort: _server.World.Port));

    // ---------- éditions du client ----------

    private string? ReleaseDir => _server.Options.ReleaseDir;

    private ClientRelease? CurrentRelease()
        => ReleaseDir is { } dir && File.Exists(Path.Combine(dir, "release.json"))
            ? JsonSerializer.Deserialize<ClientRelease>(File.ReadAllText(Path.Combine(dir, "release.json")), Json)
            : null;

    /// <summary>Publiée quand le dossier tient release.json et le fichier de la plateforme.</summary>
    private Reply Release(string platform)
        => CurrentRelease() is { } release && File.Exists(Path.Combine(ReleaseDir!, ClientFiles.For(platform)!))
            ? Ok(release) : Error(404, "Aucune édition publiée.");

    private Reply Download(string file)
        => ReleaseDir is { } dir && File.Exists(Path.Combine(dir, file))
            ? new Reply(200, File: File.ReadAllBytes(Path.Combine(dir, file))) : Error(404, "Introuvable : " + file);

    /// <summary>Le manifeste de l'arbre windows/ de l'édition, empreintes calculées sur les fichiers, tailles sur le lien en gzip.</summary>
    private Reply Manifest()
    {
        if (CurrentRelease() is not { } release || !Directory.Exists(Path.Combine(ReleaseDir!, "windows")))
            return Error(404, "Aucun manifeste publié.");
        var root = Path.Combine(ReleaseDir!, "windows");
        var files = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal)
            .Select(f =>
            {
                var bytes = File.ReadAllBytes(f);
                return new PatchFile(Path.GetRelativePath(root, f).Replace('\\', '/'),
                    Convert.ToHexStringLower(SHA256.HashData(bytes)), bytes.Length, Packed(bytes).Length);
            }).ToArray();
        return Ok(new PatchManifest(release.Code, release.Name, PatchManifest.SupportedFormat, files));
    }
}
