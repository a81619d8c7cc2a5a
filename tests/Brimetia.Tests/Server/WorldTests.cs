/*
 * Exercises the UDP world connection of GameClient: the welcome and city map, movement prediction
 * checked against server snapshots, priority echo, power, heal and guard cooldowns, speech,
 * leaving, recall, leaving a body, and server shutdown. Tests that need two players create both on
 * the shared fixture. They pump the second client through Until's others parameter, so that its
 * outgoing messages are sent.
 */
using System.Numerics;
using Brimetia.Shared.Client;
using Brimetia.Shared.Net;
using Brimetia.Shared.Sim;
using static Brimetia.Tests.Server.ServerFixture;

namespace Brimetia.Tests.Server;

/// <summary>GameClient's world jobs (UDP) against the stand-in server.</summary>
public sealed class WorldTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task Entering_gives_the_Welcome_its_city_map_and_the_own_entity()
    {
        // The name is chosen first so it can be compared with the name the server reports for the
        // player's entity.
        var name = server.NewName();
        using var c = await server.InWorld(name);
        Assert.Equal(PlaceKind.Public, c.Welcome!.Place);
        Assert.Contains(c.Map!.Objects, o => o.Type == "portail-chasse");
        // Tile (0,0) is expected to be solid.
        Assert.True(c.Map.IsSolid(0, 0));
        Assert.Contains(c.Latest!.Entities, e => e.Id == c.Welcome.YourEntityId);
        Assert.Equal(name, c.Names[c.Welcome.YourEntityId]);
    }

    [Fact]
    public async Task Moving_the_snapshot_position_follows_the_prediction_up_to_the_wall()
    {
        using var c = await server.InWorld();
        // The wall's face is taken to be at x = 1, so the player's centre should stop one radius
        // further along; with a radius of 0.4, it stops at 1.4.
        float wall = 1 + c.Welcome!.Radius, worst = 0;
        Until(c, () =>
        {
            // Keeps the largest correction that client prediction needed while the player walked
            // left.
            worst = MathF.Max(worst, c.Mover!.LastCorrection.Length());
            // Stops once the snapshot reaches the wall and fewer than three inputs are still
            // unacknowledged, so prediction and server have caught up.
            return c.Latest!.OwnPosition.X < wall + 0.05f && c.Mover.PendingCount < 3;
        }, move: -Vector2.UnitX);
        Assert.InRange(c.Latest!.OwnPosition.X, wall, wall + 0.05f);
        Assert.True(worst < 1e-4f, $"the server moved apart from the prediction by {worst}");
    }

    [Fact]
    public async Task A_chosen_priority_is_echoed_by_the_snapshot()
    {
        using var c = await server.InWorld();
        c.SetPriority(TargetPriority.Ranged);
        // A nonzero LastProcessedInput shows that the snapshot reflects at least one input sent
        // after the priority change.
        Until(c, () => c.Latest!.Priority == TargetPriority.Ranged && c.Latest.LastProcessedInput != 0);
        Assert.Equal(TargetPriority.Ranged, c.Priority);
    }

    [Fact]
    public async Task Power_heal_and_guard_are_answered_with_cooldowns()
    {
        using var c = await server.InWorld();
        PowerBurstMsg? burst = null;
        HealMsg? heal = null;
        c.PowerBurstReceived += b => burst = b;
        c.HealReceived += h => heal = h;
        c.UsePower();
        c.UseHeal();
        // All three actions are sent before any frame is pumped.
        c.UseGuard();
        Until(c, () => burst is not null && heal is not null && c.Latest!.GuardTime > 0);
        Assert.Equal(c.Welcome!.YourEntityId, burst!.Value.OwnerId);
        Assert.True(c.Latest!.PowerCooldown > 0 && c.Latest.HealCooldown > 0 && c.Latest.GuardCooldown > 0);
    }

    [Fact]
    public async Task Speech_reaches_the_players_there_with_the_speakers_name()
    {
        var name = server.NewName();
        using var a = await server.InWorld(name);
        using var b = await server.InWorld();
        SpeechMsg? heard = null;
        b.SpeechReceived += s => heard = s;
        // The surrounding spaces are expected to be trimmed before the text is delivered.
        a.Say("  bonjour  ");
        // Pumping a through others is what sends its speech; only b is checked.
        Until(b, () => heard is not null, others: a);
        Assert.Equal("bonjour", heard!.Value.Text);
        Assert.Equal(name, b.Names[heard.Value.EntityId]);
    }

    [Fact]
    public async Task A_player_who_leaves_is_dropped_from_the_names()
    {
        using var a = await server.InWorld();
        using var b = await server.InWorld();
        var id = a.Welcome!.YourEntityId;
        // The test first waits until b knows a's name, so that the removal is something b can
        // observe.
        Until(b, () => b.Names.ContainsKey(id));
        a.Leave();
        Until(b, () => !b.Names.ContainsKey(id), others: a);
    }

    [Fact]
    public async Task Recall_goes_Started_then_Done_then_home()
    {
        using var c = await server.InWorld();
        var home = c.Latest!.OwnPosition;
        // The player moves right by more than one unit, so coming back home is a visible change.
        Until(c, () => c.Latest!.OwnPosition.X > home.X + 1, move: Vector2.UnitX);
        var phases = new List<RecallPhase>();
        c.RecallState += s => phases.Add(s.Phase);
        int placed = 0;
        c.Placed += _ => placed++;
        c.Recall();
        // Recall ends with exactly one Placed event and a rebuilt Mover.
        Until(c, () => placed == 1 && c.Mover is not null);
        Assert.Equal([RecallPhase.Started, RecallPhase.Done], phases);
        // Exact equality: the recall puts the player back exactly at the entry position.
        Assert.Equal(home, c.Latest!.OwnPosition);
    }

    [Fact]
    public async Task Leaving_the_body_gives_a_spirit_and_choosing_it_again_restores_it()
    {
        using var c = await server.InWorld();
        var body = c.CurrentIncarnation!.Value;
        c.LeaveBody();
        // Leaving the body brings a new Welcome marked as a spirit, with no current incarnation.
        Until(c, () => c.Welcome is { Spirit: true } && c.Mover is not null);
        Assert.Null(c.CurrentIncarnation);
        c.ChooseBody(body);
        Until(c, () => c.Welcome is { Spirit: false } && c.Mover is not null);
        Assert.Equal(body, c.CurrentIncarnation);
    }

    [Fact]
    public async Task A_server_that_stops_disconnects_with_its_reason()
    {
        // Uses its own fixture, because disposing it stops a server that the other tests in this
        // class still share.
        var own = new ServerFixture();
        using var c = await own.InWorld();
        string? reason = null;
        c.Disconnected += r => reason = r;
        own.Dispose();
        Until(c, () => reason is not null);
        Assert.Equal("Serveur arrêté.", reason);
        Assert.False(c.InGame);
    }
}
