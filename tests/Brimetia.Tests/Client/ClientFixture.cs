using System.Numerics;
using Brimetia.ClientHost;
using Brimetia.StandIn;
using Brimetia.Tests.Server;

namespace Brimetia.Tests.Client;

/// <summary>The client tests share one host (it is static): one collection, run one test at a time.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class ClientCollection : ICollectionFixture<ClientFixture>
{
    public const string Name = "client";
}

/// <summary>
/// A stand-in server on free ports (<see cref="ServerFixture"/>) and the client on the host against it, as a player
/// starts it: <c>--server 127.0.0.1:port</c> and the other user arguments; user:// in a temporary folder.
/// </summary>
public sealed class ClientFixture : IDisposable
{
    public readonly ServerFixture Server = new();
    public readonly string UserDir = Directory.CreateTempSubdirectory("brimetia-user").FullName;
    public StandInServer Stand => Server.Server;
    public World World => Stand.World;
    public string Address => $"127.0.0.1:{Stand.HttpUrl.Port}";

    public ClientFixture() => Environment.SetEnvironmentVariable("GODOT_STANDIN_USER_DIR", UserDir);

    /// <summary>A new client tree: Main with <c>--server ADDRESS</c> then these arguments.</summary>
    public void Start(params string[] args)
    {
        File.Delete(Path.Combine(UserDir, "settings.cfg"));
        Host.Start(["--server", Address, .. args]);
    }

    /// <summary>A new name logged in with <c>--auto</c> (a 401 registers it), in the city: its player on the server.</summary>
    public Player InCity(params string[] args)
    {
        var name = Server.NewName();
        Start(["--name", name, "--password", ServerFixture.Password, "--auto", .. args]);
        Player? p = null;
        Until(() => (p = PlayerOf(name)) is not null && Shows("Corps : "));
        return p!;
    }

    public Player? PlayerOf(string name)
    {
        lock (Stand.Sync) return World.Here(World.City).FirstOrDefault(p => p.Account.Name == name);
    }

    /// <summary>Frames in real time until <paramref name="done"/>, 6 s at most, with no exception out of client code.</summary>
    public static void Until(Func<bool> done, double seconds = 6)
    {
        Assert.True(Host.RunUntil(done, seconds), "not reached in time; screen:\n" + Host.Screen() + string.Join("\n", Host.Errors));
        Assert.Empty(Host.Errors);
    }

    public static bool Shows(string text) => Host.Screen().Contains(text);

    /// <summary>One stdin line of the host (a key, <c>&gt;text</c>, <c>click LABEL</c>), which must be understood, then a frame.</summary>
    public static void Feed(string line)
    {
        Assert.Equal("", Host.Feed(line));
        Host.Step();
    }

    /// <summary>Holds the arrow keys along the map's shortest path towards <paramref name="to"/> until <paramref name="done"/>.</summary>
    public void WalkTo(Player p, Func<Vector2> to, Func<bool> done, double seconds = 30) => Until(() =>
    {
        Vector2 way;
        lock (Stand.Sync) way = p.Place.Map.PathDirection(p.Position, to()) ?? Vector2.Zero;
        if (way.X > .2f) Host.Feed("Right");
        if (way.X < -.2f) Host.Feed("Left");
        if (way.Y > .2f) Host.Feed("Down");
        if (way.Y < -.2f) Host.Feed("Up");
        return done();
    }, seconds);

    /// <summary>Walks to the map object of that type until the action button names it.</summary>
    public void Reach(Player p, string type, string action)
    {
        Vector2 to;
        lock (Stand.Sync) to = p.Place.Map.Objects.First(o => o.Type == type).Center;
        WalkTo(p, () => to, () => Shows($"[{action}]"));
    }

    public void Dispose()
    {
        Host.Stop();
        Server.Dispose();
        Environment.SetEnvironmentVariable("GODOT_STANDIN_USER_DIR", null);
        Directory.Delete(UserDir, true);
    }
}
