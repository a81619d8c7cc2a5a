// Stand-in for the Brimetia game server: its settings, from "--key value" arguments or BRIMETIA_* env vars.
using Brimetia.Shared.Client;

namespace Brimetia.StandIn;

public sealed class ServerOptions
{
    /// <summary>Ce que le joueur taperait (ServerAddress.Parse) ; défaut = le serveur par défaut du client.</summary>
    public string Http = "127.0.0.1:8080";
    /// <summary>Port UDP annoncé par api/hub ; 0 = un port libre pris au démarrage.</summary>
    public int UdpPort = 9050;
    /// <summary>Comptes d'avant les mots de passe : nom → code à usage unique.</summary>
    public Dictionary<string, string> Claims = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Dossier d'une édition : release.json, les fichiers de download/, windows/ pour le manifeste.</summary>
    public string? ReleaseDir;

    public Uri HttpBase => ServerAddress.Parse(Http)?.Http ?? throw new ArgumentException("Adresse HTTP illisible : " + Http);

    public static ServerOptions FromArgs(string[] args)
    {
        string? Get(string key)
        {
            int i = Array.IndexOf(args, "--" + key);
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : Environment.GetEnvironmentVariable("BRIMETIA_" + key.ToUpperInvariant());
        }
        var o = new ServerOptions();
        if (Get("http") is { } http) o.Http = http;
        if (Get("udp") is { } udp) o.UdpPort = int.Parse(udp);
        // "Ancien=ABCDE-FGHJK,Autre=..."
        foreach (var pair in (Get("claim") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (pair.Split('=', 2) is [var name, var code]) o.Claims[name] = code;
        o.ReleaseDir = Get("release");
        return o;
    }
}
