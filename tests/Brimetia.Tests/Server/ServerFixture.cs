using System.Net;
using System.Net.Sockets;
using System.Numerics;
using Brimetia.Shared.Client;
using Brimetia.StandIn;

namespace Brimetia.Tests.Server;

/// <summary>One stand-in server per test class, on a free HTTP port and a free UDP port.</summary>
public sealed class ServerFixture : IDisposable
{
    public const string OldName = "Ancien", OldCode = "ABCDE-FGHJK", Password = "motdepasse";

    public readonly string ReleaseDir = Directory.CreateTempSubdirectory("brimetia-release").FullName;
    public readonly StandInServer Server;
    public string Url => Server.HttpUrl.ToString();
    private int _names;

    public ServerFixture()
    {
        var tcp = new TcpListener(IPAddress.Loopback, 0);
        tcp.Start();
        int port = ((IPEndPoint)tcp.LocalEndpoint).Port;
        tcp.Stop();
        var options = new ServerOptions { Http = $"127.0.0.1:{port}", UdpPort = 0, ReleaseDir = ReleaseDir };
        options.Claims[OldName] = OldCode;
        Server = StandInServer.Start(options);
    }

    public string NewName() => $"joueur{Interlocked.Increment(ref _names)}";

    /// <summary>A registered client, in the world, its first snapshot received.</summary>
    public async Task<GameClient> InWorld(string? name = null)
    {
        var c = new GameClient(Url);
        await c.RegisterAsync(name ?? NewName(), Password);
        await c.ConnectAsync("127.0.0.1");
        Until(c, () => c.Mover is not null);
        return c;
    }

    /// <summary>Runs the client's frame loop (with <paramref name="move"/>) until the condition holds, 5 s at most.</summary>
    public static void Until(GameClient c, Func<bool> condition, Vector2 move = default, params GameClient[] others)
    {
        var end = DateTime.UtcNow.AddSeconds(6);
        while (!condition() && DateTime.UtcNow < end)
        {
            c.Update(0.02, move, false, Vector2.UnitX);
            foreach (var o in others) o.Update(0.02, Vector2.Zero, false, Vector2.UnitX);
            Thread.Sleep(20);
        }
        Assert.True(condition(), "condition not reached in time");
    }

    public void Dispose()
    {
        Server.Dispose();
        Directory.Delete(ReleaseDir, true);
    }
}
