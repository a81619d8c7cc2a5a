/*
 * Covers hunts, puits floors, the crown map and war building, each test driving a client through
 * the fixture's server. InHunt, InPuits and WalkUntil bring a client into a place, then step it
 * along map paths while pumping frames. Nearest picks a target from the latest snapshot.
 * LastNotice captures the server's refusal text after an action. Waits use Until with its 6-second
 * limit, while walks use WalkUntil's longer 30-second limit.
 */
using System.Numerics;
using Brimetia.Shared.Client;
using Brimetia.Shared.Net;
using static Brimetia.Tests.Server.ServerFixture;

namespace Brimetia.Tests.Server;

/// <summary>GameClient's hunt, puits, crown and war jobs against the stand-in server and its shipped content.</summary>
public sealed class HuntTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    /// <summary>
    /// Defaults to the "essai" hunt, which the other tests treat as open to a new account.
    /// </summary>
    private async Task<GameClient> InHunt(string hunt = "essai")
    {
        var c = await server.InWorld();
        c.ChooseHunt(hunt);
        // A city snapshot sent before the Welcome may still arrive after it: wait for one with the hunt's own entities.
        Until(c, () => c.Welcome is { Place: PlaceKind.Hunt } && c.Mover is not null && c.Latest!.Entities.Count > 1);
        return c;
    }

    /// <summary>
    /// Each call adds a new handler with its own local variable and never removes it. Calling it
    /// twice on one client, as the building test does, still returns the second notice, because the
    /// second local starts out null.
    /// </summary>
    private static string? LastNotice(GameClient c, Action act)
    {
        string? notice = null;
        c.Notice += n => notice = n;
        act();
        Until(c, () => notice is not null);
        return notice;
    }

    /// <summary>Walks along the map's shortest path towards <paramref name="to"/> until the condition holds, 30 s at most.</summary>
    private static void WalkUntil(GameClient c, Func<Vector2> to, Func<bool> condition)
    {
        // Thirty seconds, longer than Until's limit, because walking to targets and killing
        // monsters takes more frames.
        var end = DateTime.UtcNow.AddSeconds(30);
        while (!condition() && DateTime.UtcNow < end)
        {
            // When PathDirection gives no direction, the client stands still for that frame
            // instead of failing.
            var move = c.Map!.PathDirection(c.Mover!.Position, to()) ?? Vector2.Zero;
            // Each step advances 0.02 s to match the 20 ms sleep, with facing fixed along the x
            // axis.
            c.Update(0.02, move, false, Vector2.UnitX);
            Thread.Sleep(20);
        }
        Assert.True(condition(), "condition not reached in time");
    }

    /// <summary>The nearest monster (of that kind), or where the client stands when none is left.</summary>
    private static Vector2 Nearest(GameClient c, EntityKind? kind = null) => c.Latest!.Entities
        .Where(e => kind is null ? e.Id != c.Welcome!.YourEntityId : e.Kind == kind).Select(e => e.Position)
        .OrderBy(at => Vector2.Distance(at, c.Mover!.Position)).DefaultIfEmpty(c.Mover!.Position).First();

    [Fact]
    public async Task Choosing_a_hunt_gives_its_generated_map_its_monsters_objective_and_portals()
    {
        using var c = await InHunt();
        // The objective and portal states may arrive after the hunt's first snapshot, so they are
        // awaited separately.
        Until(c, () => c.Objective is not null && c.Portals.Count > 0);
        Assert.Single(c.Map!.PlayerSpawns);
        Assert.Contains(c.Latest!.Entities, e => e.Kind == EntityKind.MonsterAlpha);
        Assert.Equal("Vaincre Gardien de la combe", c.Objective);
        // "essai" is open, while "faille" stays closed until "essai" is done, as the refusal
        // notice in the next test states.
        Assert.True(c.Portals["essai"].Open);
        Assert.False(c.Portals["faille"].Open);
    }

    [Theory]
    [InlineData("faille", "Termine d'abord La Combe aux loups.")]
    [InlineData("nulle-part", "Chasse inconnue.")]
    public async Task A_closed_or_unknown_hunt_is_refused(string hunt, string notice)
    {
        using var c = await server.InWorld();
        Assert.Equal(notice, LastNotice(c, () => c.ChooseHunt(hunt)));
        // After a refusal, the player is still in the public city.
        Assert.Equal(PlaceKind.Public, c.Welcome!.Place);
    }

    [Fact]
    public async Task Loot_dropped_by_a_kill_is_refused_from_afar_and_picked_up_close()
    {
        using var c = await InHunt();
        var refused = new List<int>();
        // Records the ids of every pickup the server refuses.
        c.GroundLoot += g => { if (g.Op == GroundLootOp.Refused) refused.Add(g.Id); };
        // Keeps heading for the nearest entity until some loot lies on the ground.
        WalkUntil(c, () => Nearest(c), () => c.Ground.Count > 0);
        var loot = c.Ground.Values.First();
        var spawn = c.Map!.PlayerSpawns[0];
        // Walks back toward the spawn until the loot is more than 3.5 units away, which the test
        // expects to be out of pickup reach.
        WalkUntil(c, () => spawn, () => Vector2.Distance(c.Mover!.Position, loot.Position) > 3.5f);
        c.PickUp(loot.Id);
        Until(c, () => refused.Contains(loot.Id));
        // Closes to under 1 unit, then the same pickup must succeed and the loot leaves Ground.
        WalkUntil(c, () => loot.Position, () => Vector2.Distance(c.Mover!.Position, loot.Position) < 1);
        c.PickUp(loot.Id);
        Until(c, () => !c.Ground.ContainsKey(loot.Id));
    }

    [Fact]
    public async Task Killing_the_stage_elite_offers_its_chest_and_taking_it_puts_the_reward_in_the_inventory()
    {
        using var c = await InHunt();
        StageClearedMsg? cleared = null;
        StageChoiceMsg? choice = null;
        Guid? reward = null;
        c.StageCleared += m => cleared = m;
        c.StageChoice += m => choice = m;
        c.RewardReady += id => reward = id;
        // Chasing the nearest MonsterAlpha until a stage choice arrives; StageCleared is expected
        // before or with it.
        WalkUntil(c, () => Nearest(c, EntityKind.MonsterAlpha), () => choice is not null);
        Assert.True(cleared!.Seconds > 0);
        Assert.Equal(("Gardien de la combe", "Chef de meute"), (choice!.Elite, choice.Boss));
        Assert.Equal([("eclat", "Éclat de chaos", 5)], choice.Items);
        c.DecideStage(StageDecision.TakeChest);
        // Both the reward id and the completed objective must arrive before the inventory is read.
        Until(c, () => reward is not null && c.ObjectiveDone);
        var inventory = await c.GetInventoryAsync(c.CurrentIncarnation);
        Assert.Contains(inventory.Rewards, r => r.Chest.Id == reward);
    }

    [Fact]
    public async Task Deciding_a_stage_with_no_chest_offered_is_refused()
    {
        using var c = await InHunt();
        // A fresh hunt has no cleared stage, so there is no chest to decide on.
        Assert.Equal("Aucun coffre d'étape à choisir.", LastNotice(c, () => c.DecideStage(StageDecision.TakeChest)));
    }

    private async Task<GameClient> InPuits()
    {
        var c = await server.InWorld();
        // Single requires exactly one puits staircase on the city map.
        var stairs = c.Map!.Objects.Single(o => o.Type == "escalier-puits");
        WalkUntil(c, () => stairs.Center, () => Vector2.Distance(c.Mover!.Position, stairs.Center) < 1);
        c.Interact(stairs.Id);
        // Entering the puits replaces the client's place, so the test waits for both the Puits
        // state and a new Mover.
        Until(c, () => c.Puits is not null && c.Mover is not null);
        return c;
    }

    [Fact]
    public async Task At_the_open_stairs_a_landing_is_offered_and_descending_opens_the_next_floor()
    {
        using var c = await InPuits();
        PuitsLandingMsg? landing = null;
        c.PuitsLanding += m => landing = m;
        // The first floor of three, with its stairs already open.
        Assert.Equal((1, 3, true), (c.Puits!.Floor, c.Puits.Floors, c.Puits.StairsOpen));
        // Reaching the open stairs is what makes the server offer the landing.
        WalkUntil(c, () => c.Puits!.Stairs, () => landing is not null);
        Assert.Equal((1, 2, 1), (landing!.Floor, landing.NextFloor, landing.Best));
        c.DecidePuits(PuitsDecision.Descend);
        // Descending sends a new place, so the test waits for floor 2 and a rebuilt Mover.
        Until(c, () => c.Puits is { Floor: 2 } && c.Mover is not null);
        Assert.Equal(PlaceKind.Hunt, c.Welcome!.Place);
    }

    [Fact]
    public async Task Deciding_away_from_the_stairs_is_refused()
    {
        using var c = await InPuits();
        // A client just arrived in the puits is not standing at the stairs.
        Assert.Equal("Rejoins d'abord l'escalier ouvert.", LastNotice(c, () => c.DecidePuits(PuitsDecision.Descend)));
    }

    [Fact]
    public async Task The_crown_map_holds_the_crowns_and_zones_of_the_content()
    {
        using var c = await server.InWorld();
        c.RequestCrownMap();
        Until(c, () => c.CrownMap is not null);
        // Crowns are listed as (number, name) pairs, and zones in the order given by the content.
        Assert.Equal([(1, "Couronne des Cendres"), (2, "Couronne des Brumes")], c.CrownMap!.Names);
        Assert.Equal(["cite", "combe", "marais"], c.CrownMap.Zones.Select(z => z.Id));
        Assert.True(c.CrownMap.Zones[0].Discovered);
        Assert.Equal("cite", c.CrownMap.Here);
        Assert.Contains(c.CrownMap.Sites, s => s.Zone == "cite" && s.Spot == "filon-1");
    }

    [Fact]
    public async Task Building_on_a_tower_slot_makes_a_tower_paid_from_the_depot_with_a_war_alert()
    {
        // The "defense" hunt is the war arena; its spawn is expected to have a tower slot within
        // reach.
        using var c = await InHunt("defense");
        WarAlertMsg? alert = null;
        c.WarAlert += a => alert = a;
        Until(c, () => c.War is not null);
        Assert.Equal(("defense", true), (c.War!.Arenas[0].Id, c.War.Arenas[0].Defense));
        // Single requires exactly one tower slot within 2.5 units of the spawn.
        var slot = c.Latest!.Entities.Single(e => e.Kind == EntityKind.TowerSlot && Vector2.Distance(e.Position, c.Mover!.Position) < 2.5f);
        c.Build(slot.Id);
        Until(c, () => alert is not null && c.Latest!.Entities.Any(e => e.Id == slot.Id && e.Kind == EntityKind.Tower));
        Assert.Equal(WarAlertLevel.Good, alert!.Level);
        // The depot's materials drop from 12 to 7 once the tower is paid for.
        Assert.Equal(12 - 5, c.War!.DepotMaterials);
    }

    [Fact]
    public async Task Building_out_of_reach_or_on_no_slot_is_refused()
    {
        using var c = await InHunt("defense");
        // The first repair slot is expected to be out of building reach from the spawn.
        var far = c.Latest!.Entities.First(e => e.Kind == EntityKind.RepairSlot);
        Assert.Equal("Trop loin pour bâtir.", LastNotice(c, () => c.Build(far.Id)));
        // The player's own entity is not a building slot.
        Assert.Equal("Rien à bâtir ici.", LastNotice(c, () => c.Build(c.Welcome!.YourEntityId)));
    }
}
