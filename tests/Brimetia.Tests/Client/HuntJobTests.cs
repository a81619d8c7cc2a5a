/*
 * Drives the client on the host through hunts, stages, the well's stairs, loot and the front, each
 * test logging in anew through the shared fixture and then feeding keys, clicks or taps and
 * waiting until the screen text and the server's state agree. Server state (the player, the world,
 * its maps) is read only under Stand.Sync through Read, while the client's own state is reached by
 * reflection into Main's private _client field. InHunt is the common path: city, the hunt portal,
 * E to open its board, a key to choose, then a wait until the server has placed the player in a
 * hunt and the HUD shows its target.
 */
using System.Numerics;
using System.Reflection;
using System.Text.RegularExpressions;
using Brimetia.ClientHost;
using Brimetia.Client;
using Brimetia.Client.Decor;
using Brimetia.Shared.Client;
using Brimetia.Shared.Net;
using Brimetia.Shared.Sim;
using Brimetia.StandIn;
using Brimetia.Tests.Server;
using LiteNetLib;
using LiteNetLib.Utils;
using static Brimetia.Tests.Client.ClientFixture;

namespace Brimetia.Tests.Client;

/// <summary>The hunt jobs of the client (jobs.md §1: 7-9, 19-25, 30, 32), run on the host against the stand-in server.</summary>
[Collection(ClientCollection.Name)]
public sealed class HuntJobTests(ClientFixture f)
{
    /// <summary>What the client holds (read only): Main's GameClient, for where its loot and stairs lie.</summary>
    private static GameClient Client => (GameClient)typeof(Main).GetField("_client", BindingFlags.NonPublic | BindingFlags.Instance)!
        .GetValue(Host.Root.GetChildren().OfType<Main>().Single())!;

    /// <summary>
    /// Takes the server's lock for each single read, so a value is never read while the world is
    /// mid-update; inside an Until predicate the lock is taken anew on every polled frame.
    /// </summary>
    private T Read<T>(Func<T> read)
    {
        lock (f.Stand.Sync) return read();
    }

    /// <summary>In the city, walks to the hunt portal, E, then the board's key <paramref name="key"/>.</summary>
    private Player InHunt(string key = "Key1", params string[] args)
    {
        // Extra arguments go through to InCity and so onto the client's command line, which is how
        // the scripted-run tests pass options such as --stage.
        var p = f.InCity(args);
        f.Reach(p, "portail-chasse", "Portail de chasse");
        Feed("E");
        Until(() => Shows("Partir"));
        Feed(key);
        // Given 15 s instead of Until's default 6 s; both the server's place kind and the HUD's
        // target line must hold in the same poll.
        Until(() => Read(() => p.Place.Kind) == PlaceKind.Hunt && Shows("Cible"), 15);
        return p;
    }

    /// <summary>
    /// The elite's spawn is the map spawn marked 'e'; First throws if the current map has none, so
    /// every test walking there needs a hunt map with such a mark.
    /// </summary>
    private Vector2 Elite(Player p) => Read(() => p.Place.Map.MarkedSpawns.First(m => m.Mark == 'e').Pos);

    [Fact]
    public void The_hunt_board_offers_the_open_hunts_on_keys_and_starts_the_chosen_one()
    {
        var p = f.InCity();
        f.Reach(p, "portail-chasse", "Portail de chasse");
        Feed("E");
        Until(() => Shows("[[1] Partir · ]"));
        // The locked hunt is shown with its note and takes no key: the next open one is [2].
        Assert.Contains("[Verrouillée · Termine d'abord La Combe aux loups.] (disabled)", Host.Screen());
        // Key 1 therefore starts the first open hunt, and the locked one in between is skipped
        // rather than counted.
        Assert.Contains("[[2] Partir · ]", Host.Screen());
        Feed("Key1");
        Until(() => Shows("Vaincre Gardien de la combe"));
        // The place id before its first '-' is the hunt's id, so "essai" confirms which hunt key 1
        // started.
        Assert.Equal("essai", Read(() => p.Place.Id).Split('-')[0]);
        // Choosing a hunt closes the board, so no start button is left on screen.
        Assert.DoesNotContain("Partir", Host.Screen());
    }

    [Fact]
    public void Tab_E_and_the_target_buttons_set_the_priority_the_server_fights_with()
    {
        var p = InHunt();
        Feed("Tab");
        // Each step waits on both the server's Priority and the "(on)" mark of the matching
        // button, proving the key reached the server and the HUD followed.
        Until(() => Read(() => p.Priority) == TargetPriority.LowestHealth && Shows("[Affaibli] (on)"));
        Feed("E");
        Until(() => Read(() => p.Priority) == TargetPriority.Fastest && Shows("[Rapide] (on)"));
        Feed("click À distance");
        Until(() => Read(() => p.Priority) == TargetPriority.Ranged && Shows("[À distance] (on)"));
        Feed("Tab");
        // From Ranged, Tab lands back on Nearest, so the priorities wrap round rather than stop at
        // the last one.
        Until(() => Read(() => p.Priority) == TargetPriority.Nearest && Shows("[Proche] (on)"));
    }

    [Fact]
    public void Keys_1_2_3_use_the_power_the_heal_and_the_guard_and_none_while_a_panel_is_open()
    {
        var p = InHunt();
        Feed("I");
        Until(() => Shows("Sac"));
        Feed("Key1");
        // The pass case is RunUntil returning false: with the bag panel open, key 1 must not start
        // the power's cooldown within 1 s.
        Assert.False(Host.RunUntil(() => Read(() => p.PowerCd) > 0, 1));
        Feed("Escape");
        // "Sac ·" is waited away rather than "Sac", so only the panel's header has to disappear.
        Until(() => !Shows("Sac ·"));
        // Next to a monster the power hits it harder than the auto-attack's 10 points.
        f.WalkTo(p, () => Elite(p), () => Client.Latest?.Entities.Any(e => !BodyKinds.IsPlayer(e.Kind)
            && Vector2.Distance(e.Position, Read(() => p.Position)) < 2) == true);
        // The handler is attached before key 1 so the power's hit cannot arrive unseen; it stays
        // attached for the rest of the test.
        var hits = new List<HitMsg>();
        Client.HitReceived += hits.Add;
        Feed("Key1");
        // The cooldown on the server, the cooldown number after the power's name on the HUD, and a
        // hit on someone other than the player must all hold together.
        Until(() => Read(() => p.PowerCd > 0) && Regex.IsMatch(Host.Screen(), @"Onde de choc : \d")
            && hits.Any(h => h.TargetId != p.Id && h.Amount > 10));
        Feed("Key2");
        // The heal and the guard are checked only through the server's timers, not the screen.
        Until(() => Read(() => p.HealCd > 0));
        Feed("Key3");
        Until(() => Read(() => p.GuardTime > 0));
    }

    [Fact]
    public void Rentrer_recalls_to_the_city()
    {
        var p = InHunt();
        Feed("click Rentrer");
        // Recalling is awaited first, so the move to the city is shown to come from the button and
        // not from anything else.
        Until(() => Read(() => p.Recalling));
        // Arrival gets 8 s; in the city the recall button has no place, as the next assert checks.
        Until(() => Read(() => p.Place) == f.World.City && Shows("La Cité · exemplaire"), 8);
        Assert.DoesNotContain("[Rentrer]", Host.Screen());
    }

    [Fact]
    public void The_stage_panel_folds_on_Tab_and_its_key_2_faces_the_boss()
    {
        var p = InHunt();
        // The walk ends only once the elite's defeat message shows, so the elite must fall while
        // the player stands by its spawn.
        f.WalkTo(p, () => Elite(p), () => Shows("Gardien de la combe est vaincu"));
        Assert.Contains("Éclat de chaos ×5", Host.Screen());
        Assert.Contains("Tenter le boss (Chef de meute)", Host.Screen());
        Feed("Tab");
        // The first Tab folds the panel to its single choose button and hides the reward line.
        Until(() => Shows("[[Tab] Choisir…]") && !Shows("Éclat de chaos ×5"));
        Feed("Tab");
        // The second Tab unfolds it again, now with key 2 bound to the boss.
        Until(() => Shows("[[2] Tenter le boss]"));
        Feed("Key2");
        // The boss's target line replaces the stage panel, which must be gone.
        Until(() => Shows("Vaincre Chef de meute") && !Shows("est vaincu"));
    }

    [Fact]
    public void At_the_open_stairs_the_landing_panel_descends_on_key_1_and_stays_on_Escape()
    {
        var p = f.InCity();
        f.Reach(p, "escalier-puits", "Escalier du puits");
        Feed("E");
        // Client.Puits is only non-null once the well's first floor is entered, and the walks
        // below read its Stairs every frame.
        Until(() => Shows("Le Puits · étage 1") && Client.Puits is not null);
        f.WalkTo(p, () => Client.Puits!.Stairs, () => Shows("Palier · étage 1"));
        Assert.Contains("Record : étage 1/3.", Host.Screen());
        Assert.Contains("Plus bas, les monstres ont 110 % de leur force.", Host.Screen());
        Feed("Key1");
        // Key 1 both changes the HUD's goal to the next floor's stairs and sets the client's floor
        // to 2.
        Until(() => Shows("Rejoindre l'escalier de l'étage 2") && Client.Puits is { Floor: 2 });
        f.WalkTo(p, () => Client.Puits!.Stairs, () => Shows("Palier · étage 2"));
        Feed("Escape");
        Until(() => !Shows("Palier"));
        // Escape only closes the landing panel; the floor stays at 2, with no climb back.
        Assert.Equal(2, Client.Puits!.Floor);
    }

    [Fact]
    public void Each_new_offer_of_the_body_hunt_stage_or_landing_panel_replaces_the_open_one()
    {
        // Each entry pairs a server message, as its Write method taking the offer number, with the
        // text that shows it.
        var p = f.InCity();
        (Func<int, Action<NetDataWriter>> Offer, Func<int, string> Shown)[] panels =
        [
            (n => new OpenPanelMsg { Kind = PanelKind.Bodies, Title = $"Autel {n}" }.Write, n => $"Autel {n}"),
            (n => new OpenPanelMsg { Kind = PanelKind.Hunts, Title = $"Tableau {n}" }.Write, n => $"Tableau {n}"),
            (n => new StageChoiceMsg { Elite = $"Élite {n}", Boss = "Chef" }.Write, n => $"Élite {n} est vaincu"),
            (n => new PuitsLandingMsg { Floor = n, NextFloor = n + 1, Best = n }.Write, n => $"Palier · étage {n}"),
        ];
        // Every panel kind is offered three times in a row; each new one must show and the
        // previous one must be gone. For n = 1 the check for n = 0 passes at once, since nothing
        // numbered 0 was sent.
        foreach (var (offer, shown) in panels)
            for (int n = 1; n <= 3; n++)
            {
                // Sent straight from the server under its lock, ReliableOrdered, so the three
                // offers arrive in the order sent.
                lock (f.Stand.Sync) f.World.Send(p, f.World.Message(offer(n)), DeliveryMethod.ReliableOrdered);
                Until(() => Shows(shown(n)));
                Assert.DoesNotContain(shown(n - 1), Host.Screen());
            }
    }

    /// <summary>
    /// Cropping a 1×1 image whose only pixel has alpha 128 must return the same four bytes 200,
    /// 100, 50, 128, so no colour channel is scaled by the alpha.
    /// </summary>
    [Fact]
    public void A_half_transparent_decor_pixel_keeps_its_colour_when_cut_into_chunks() =>
        Assert.Equal([200, 100, 50, 128], new Rgba(1, 1, [200, 100, 50, 128]).Crop(0, 0, 1, 1).Px);

    [Fact]
    public void Space_picks_up_the_loot_in_reach_into_the_bag()
    {
        var p = InHunt();
        // Walking towards the elite until any loot lies on the ground; the first item the client
        // knows is then the one to fetch.
        f.WalkTo(p, () => Elite(p), () => Client.Ground.Count > 0);
        var loot = Client.Ground.Values.First();
        f.WalkTo(p, () => loot.Position, () => Shows("[Ramasser · "));
        // The ground's ids and the bag's fill are taken just before Space, so the check compares
        // with the state right before the key.
        var (lying, carried) = (Client.Ground.Keys.ToList(), Read(() => p.Body!.Bag.Used));
        Feed("Space");
        // Success needs both sides: one of the earlier ground items gone from the client, and the
        // bag on the server fuller than before.
        Until(() => lying.Any(id => !Client.Ground.ContainsKey(id)) && Read(() => p.Body!.Bag.Used) > carried);
    }

    [Fact]
    public void A_tap_on_the_loot_in_reach_picks_it_up()
    {
        var p = InHunt();
        f.WalkTo(p, () => Elite(p), () => Client.Ground.Count > 0);
        var loot = Client.Ground.Values.First();
        f.WalkTo(p, () => loot.Position, () => Shows("[Ramasser · "));
        // Thirty frames are stepped before the canvas transform is read, so the transform used is
        // the one left after those frames.
        Host.Step(30);
        var view = Host.Root.GetChildren().OfType<Main>().Single().GetChildren().OfType<WorldView>().Single();
        // World units are scaled by WorldView.Px to view pixels, then the canvas transform turns
        // them into the screen point to press.
        var at = view.GetCanvasTransform() * (new Godot.Vector2(loot.Position.X, loot.Position.Y) * WorldView.Px);
        // Only a press is pushed, with no release, and that alone must pick the item up.
        Host.Push(new Godot.InputEventMouseButton { Pressed = true, ButtonIndex = Godot.MouseButton.Left, Position = at });
        Until(() => !Client.Ground.ContainsKey(loot.Id));
    }

    [Fact]
    public void M_and_the_map_button_show_the_crown_map_and_close_it()
    {
        f.InCity();
        Feed("M");
        Until(() => Shows("Couronne 1 · Couronne des Cendres : explorée à 50 %"));
        Assert.Contains("Couronne 2 · Couronne des Brumes : aux mains du Chaos", Host.Screen());
        Assert.Contains("Front : couronne 2 disputée (violet) · 1/2 tenues", Host.Screen());
        Assert.Contains("Tu es ici : La Cité", Host.Screen());
        Feed("M");
        // M toggles the map, and the button labelled with M opens it again.
        Until(() => !Shows("Carte des couronnes"));
        Feed("click Carte (M)");
        Until(() => Shows("Carte des couronnes"));
    }

    [Fact]
    public void The_front_panel_of_the_city_shows_on_arrival_and_a_tower_built_at_the_front()
    {
        f.InCity();
        Until(() => Shows("Front · couronne 2 disputée · 1/2 tenues"));
        // A second client from the server fixture works in a task: it joins the defense hunt,
        // walks to a repair slot and builds, then returns its war state. Result blocks the test
        // until that is done.
        var depot = Task.Run(async () =>
        {
            using var c = await f.Server.InWorld();
            c.ChooseHunt("defense");
            ServerFixture.Until(c, () => c.Welcome is { Place: PlaceKind.Hunt } && c.Latest?.Entities.Any(e => e.Kind == EntityKind.RepairSlot) == true);
            var slot = c.Latest!.Entities.First(e => e.Kind == EntityKind.RepairSlot).Position;
            // This Until overload also moves the mover along the given direction until within 2
            // units of the slot.
            ServerFixture.Until(c, () => Vector2.Distance(c.Mover!.Position, slot) < 2, Vector2.Normalize(slot - c.Mover!.Position));
            c.Build(c.Latest!.Entities.First(e => e.Kind == EntityKind.RepairSlot).Id);
            ServerFixture.Until(c, () => c.Latest!.Entities.Any(e => e.Kind == EntityKind.RepairStation));
            return c.War!;
        }).Result;
        // The city client must then show the same depot counts the other client received.
        Until(() => Shows($"dépôt : {depot.DepotMaterials} matériaux, {depot.DepotParts} pièces, {depot.DepotCells} cellules"));
        Assert.Contains("Arènes : Défense du front (défense, ", Host.Screen());
    }

    [Fact]
    public void E_on_a_tower_slot_builds_it_and_on_the_wreck_salvages_it_into_the_depot_with_front_alerts()
    {
        // Key 2 starts the second open hunt, whose map has a tower slot at the start.
        var p = InHunt("Key2");
        Until(() => Shows("[Construire une tour (5 matériaux)]"));
        Feed("E");
        // The build shows in the log line, brings the front line up and removes the build button.
        Until(() => Shows("a bâti une tour.\n") && Shows("Front : ") && !Shows("[Construire une tour"));
        // The only wreck and the depot's materials are taken just before salvaging, to compare
        // with afterwards.
        var (wreck, stock) = (Client.Latest!.Entities.Single(e => e.Kind == EntityKind.Wreck), Client.War!.DepotMaterials);
        f.WalkTo(p, () => wreck.Position, () => Shows("[Récupérer l'épave]"));
        Feed("E");
        // Salvage must remove that wreck from the client's entities and raise the depot's
        // materials.
        Until(() => Shows("a récupéré une épave.\n") && Client.Latest!.Entities.All(e => e.Id != wreck.Id) && Client.War!.DepotMaterials > stock);
    }

    [Fact]
    public void A_death_in_a_hunt_is_reported_in_the_city()
    {
        var p = InHunt();
        var elite = Elite(p);
        // Hp is set to 1 under the lock, so the first blow near the elite kills the player.
        lock (f.Stand.Sync) p.Hp = 1;
        f.WalkTo(p, () => elite, () => Shows("Corps perdu (Tué par "));
        // The report lists what was received and that nothing was destroyed with the body, and the
        // player is back in the city.
        Assert.Contains(" reçus · détruit avec le corps : rien", Host.Screen());
        Assert.Contains("La Cité · exemplaire", Host.Screen());
    }

    [Fact]
    public void The_scripted_run_chooses_its_hunt_then_recalls()
    {
        // The run is driven by options alone: --route walks to the portal, --hunt chooses essai,
        // --recall 1 recalls.
        var p = f.InCity("--route", "portail-chasse", "--hunt", "essai", "--recall", "1");
        Until(() => Shows("Vaincre Gardien de la combe"), 15);
        Until(() => Read(() => p.Place) == f.World.City && Shows("La Cité · exemplaire"), 10);
    }

    [Fact]
    public void The_scripted_run_takes_the_stage_chest()
    {
        var p = InHunt("Key1", "--stage", "coffre");
        f.WalkTo(p, () => Elite(p), () => Shows("est vaincu"));
        // With --stage coffre the client itself takes the chest once the elite falls, which ends
        // the hunt and closes the stage panel.
        Until(() => Shows("Chasse terminée : rentre avec ton coffre") && !Shows("est vaincu"), 8);
    }
}
