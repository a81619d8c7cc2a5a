// Stand-in for the Brimetia game server: the whole server in one object, so tests can run it in-process.
namespace Brimetia.StandIn;

/// <summary>
/// HTTP (accounts, hub, releases) and the UDP world, sharing one in-memory state. Every HTTP request and
/// every world loop turn runs under <see cref="Sync"/>, so handlers never race.
/// </summary>
public sealed class StandInServer : IDisposable
{
    public readonly object Sync = new();
    public readonly ServerOptions Options;
    public readonly Accounts Accounts = new();
    public readonly World World;
    private readonly Http _http;

    private StandInServer(ServerOptions options)
    {
        Options = options;
        foreach (var (name, code) in options.Claims) Accounts.Add(name, null, code);
        World = new World(this);
        _http = new Http(this);
    }

    public static StandInServer Start(ServerOptions options)
    {
        var server = new StandInServer(options);
        server.World.Start(options.UdpPort);
        server._http.Start(options.HttpBase);
        return server;
    }

    public Uri HttpUrl => Options.HttpBase;
    public int UdpPort => World.Port;

    public void Dispose()
    {
        _http.Stop();
        World.Stop();
    }
}
