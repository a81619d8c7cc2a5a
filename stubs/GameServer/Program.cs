// Stand-in for the Brimetia game server (the real one is not part of this project): HTTP accounts and hub,
// UDP world on LiteNetLib, state in memory. Start: dotnet run --project stubs/GameServer -- [--http 127.0.0.1:8080]
// [--udp 9050] [--claim Nom=CODE,...] [--release DOSSIER]; or the env vars BRIMETIA_HTTP, BRIMETIA_UDP,
// BRIMETIA_CLAIM, BRIMETIA_RELEASE.
using Brimetia.StandIn;

var options = ServerOptions.FromArgs(args);
using var server = StandInServer.Start(options);
Console.WriteLine($"Stand-in Brimetia server: HTTP {server.HttpUrl}, UDP {server.UdpPort}. Ctrl+C to stop.");

var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Set();
stop.Wait();
