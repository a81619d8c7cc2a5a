using System.Numerics;
using Brimetia.ClientHost;
using Brimetia.Shared.Net;
using Brimetia.StandIn;
using LiteNetLib;
using static Brimetia.Tests.Client.ClientFixture;

namespace Brimetia.Tests.Client;

/// <summary>The client's city jobs (6, 10-18, 31, 32) through Main and WorldView, on the host against the stand-in server.</summary>
[Collection(ClientCollection.Name)]
public sealed class CityTests(ClientFixture fx)
{
    private void Give(Container to, string item, int qty)
    {
        // Line.Of gives the lines for qty units of the item, and each one is added to the
        // container under the lock, so the server never sees the container half filled.
        lock (fx.Stand.Sync) foreach (var line in Line.Of(Inventory.Defs.Item(item), qty)) to.Add(line);
    }

    [Fact]
    public void The_arrow_keys_move_the_player_on_the_server_until_a_wall()
    {
        var p = fx.InCity();
        Vector2 At() { lock (fx.Stand.Sync) return p.Position; }
        var start = At();
        // Left is fed on every poll until X comes within 0.01 of the wall's limit, 1 plus the
        // radius; with a radius of 0.5, for example, that limit is X 1.5.
        Until(() => { Host.Feed("Left"); return At().X <= 1 + p.Def.Radius + 0.01f; });
        Assert.Equal(start.Y, At().Y, 2);
        // The extra 0.3 without a key lets any movement still under way finish, so the assertion
        // checks where the player rests, not where it was passing.
        Host.RunUntil(() => false, 0.3);
        Assert.Equal(1 + p.Def.Radius, At().X, 2);
    }

    [Fact]
    public void A_chat_line_is_said_to_the_others_and_theirs_is_shown_under_their_name()
    {
        var p = fx.InCity();
        using var other = Task.Run(() => fx.Server.InWorld()).Result;
        var heard = new List<SpeechMsg>();
        other.SpeechReceived += heard.Add;
        Feed("Enter");
        // The spaces around the word are dropped before sending: the other client hears "bonjour"
        // with Shout false, and the own line shows as "Toi : bonjour".
        Feed(">  bonjour  ");
        Feed("Enter");
        // The second client only takes in messages while its Update runs, so Update is called on
        // every poll.
        Until(() => { other.Update(0.02, default, false, Vector2.UnitX); return heard.Count == 1 && Shows("Toi : bonjour"); });
        Assert.Equal((p.Id, "bonjour", false), (heard[0].EntityId, heard[0].Text, heard[0].Shout));
        // The line in capitals comes back as a shout, "crie", under the other player's name.
        other.Say("ON Y VA");
        Until(() => { other.Update(0.02, default, false, Vector2.UnitX); return Shows($"{other.Name} crie : ON Y VA"); });
    }

    [Fact]
    public void An_empty_chat_line_closes_the_bar_and_says_nothing()
    {
        fx.InCity();
        using var other = Task.Run(() => fx.Server.InWorld()).Result;
        var heard = 0;
        other.SpeechReceived += _ => heard++;
        Feed("Enter");
        // Only spaces remain after the '>', so nothing is sent and the bar closes: its "|(Parler"
        // placeholder is gone from the screen.
        Feed(">   ");
        Feed("Enter");
        Assert.DoesNotContain("|(Parler", Host.Screen());
        // The full 0.5 runs with the other client updating, so a late message would still be
        // counted in heard.
        Host.RunUntil(() => { other.Update(0.02, default, false, Vector2.UnitX); return false; }, 0.5);
        Assert.Equal(0, heard);
    }

    [Fact]
    public void Near_the_npc_E_opens_the_dialogue_whose_topic_is_read_then_greets_again()
    {
        var p = fx.InCity();
        fx.Reach(p, "pnj", "Parler à Varka");
        Feed("E");
        Until(() => Shows("Encore un pisteur ? Bienvenue à la forge."));
        Host.RunUntil(() => false, 0.4);
        Feed("Space");
        Assert.Contains("[[2] Où chasser ?]", Host.Screen());
        Feed("Key2");
        Until(() => Shows("Le portail à l'est mène aux chasses."));
        Host.RunUntil(() => false, 0.4);
        Feed("Space");
        Host.RunUntil(() => false, 0.4);
        Assert.Contains("[Allons-y]", Host.Screen());
        // After the last line of the topic, "Allons-y" takes the dialogue back to the greeting,
        // which the test name calls greeting again.
        Feed("Space");
        Until(() => Shows("Encore un pisteur ?"));
        Host.RunUntil(() => false, 0.4);
        Feed("Space");
        // Escape closes the dialogue, so the header with the name of the NPC is gone.
        Feed("Escape");
        Assert.DoesNotContain("Varka, forgeronne", Host.Screen());
    }

    [Fact]
    public void I_shows_the_own_inventory_and_Escape_closes_it()
    {
        fx.InCity();
        Feed("I");
        // A fresh player from InCity has 2 items in the own chest, using 8 of 200, and an empty
        // bag of 12.
        Until(() => Shows("Coffre personnel : 2 objets · 8 / 200"));
        Assert.Contains("0 / 12", Host.Screen());
        Feed("Escape");
        Assert.DoesNotContain("Coffre personnel :", Host.Screen());
    }

    [Fact]
    public void At_home_the_chest_gives_to_the_bag_shows_a_refusal_and_destroys_on_the_second_press()
    {
        var p = fx.InCity();
        // With 10 croc the bag is at 10 / 12, so the leather taken later, which needs 4, does not
        // fit.
        Give(p.Body!.Bag, "croc", 10);
        fx.Reach(p, "porte", "Aller : Porte de la maison");
        Feed("E");
        Until(() => Shows($"Maison de {p.Account.Name}"));
        fx.Reach(p, "coffre", "Coffre personnel");
        Feed("E");
        Until(() => Shows("Croc ×10"));
        Feed("click Cuir");
        Feed("click Prendre");
        // The refusal gives the bag's load and the space the leather needs; once the croc is
        // destroyed, the same take gives 0 + 4 = 4 / 12.
        Until(() => Shows("Pas assez de place : Sac à 10 / 12, il faut 4 de plus."));
        Feed("click Croc");
        // Destroying takes two presses: the first turns the button into "Confirmer ?", and the
        // second destroys.
        Feed("click Détruire");
        Feed("click Confirmer ?");
        Until(() => Shows("Sac · 0 / 12"));
        Feed("click Cuir");
        Feed("click Prendre");
        Until(() => Shows("Sac · 4 / 12"));
        lock (fx.Stand.Sync) Assert.Equal(("cuir", 4), (p.Body.Bag.Lines.Single().Def.Id, p.Body.Bag.Lines.Single().Qty));
    }

    [Fact]
    public void In_the_city_the_chest_only_takes_from_the_bag()
    {
        var p = fx.InCity();
        Give(p.Body!.Bag, "croc", 2);
        fx.Reach(p, "coffre", "Coffre personnel");
        Feed("click Coffre personnel");
        Until(() => Shows("[Confier]"));
        Assert.Contains("Ce que tu confies ici rejoint ton coffre personnel", Host.Screen());
        // In the city the chest only offers Confier, never Prendre, so items can go in but not
        // come out.
        Feed("click Confier");
        Until(() => Shows("Déjà au coffre."));
        Assert.DoesNotContain("[Prendre]", Host.Screen());
        // A second E closes the chest panel.
        Feed("E");
        Assert.DoesNotContain("Coffre personnel ·", Host.Screen());
    }

    [Fact]
    public void At_the_mount_station_an_artifact_of_the_chest_is_mounted_then_taken_off()
    {
        var p = fx.InCity();
        // The artifact is put in the account chest, not the bag, since the mount station lists the
        // artifacts of the chest.
        Give(p.Account.Inventory.Chest, "fiole-soin", 1);
        fx.Reach(p, "montage", "Établi de montage");
        Feed("E");
        Until(() => Shows("Artefacts du coffre personnel"));
        Feed("click Fiole de soin");
        Feed("click Monter");
        Until(() => Shows("[Retirer]"));
        // After Monter the body holds exactly one mounted artifact, the one chosen.
        lock (fx.Stand.Sync) Assert.Equal("fiole-soin", Assert.Single(p.Body!.Mounted.Values).Def.Id);
        Feed("click Retirer");
        Until(() => { lock (fx.Stand.Sync) return p.Body!.Mounted.Count == 0; });
    }

    [Fact]
    public void A_hunt_reward_is_taken_whole_then_closed_and_the_player_recalled()
    {
        var p = fx.InCity();
        Guid reward;
        lock (fx.Stand.Sync)
        {
            reward = Inventory.AddReward(p.Account, [("croc", 2)], new RewardSummary("La Combe", [], 3, 0, 1, 0, 42));
            // No hunt runs, so the reward is made on the server and the RewardReady message with
            // its id is sent directly.
            fx.World.Send(p, fx.World.Message(w => { w.Put((byte)MsgType.RewardReady); w.Put(reward.ToString()); }), DeliveryMethod.ReliableOrdered);
        }
        Until(() => Shows("1 de rapidité en 42 s") && Shows("[[1] Prendre tout ce qui rentre]"));
        // Key1 takes everything that fits; the 2 croc bring the bag to 2 / 12.
        Feed("Key1");
        Until(() => Shows("Sac · 2 / 12"));
        // Key2 closes the reward; the server then removes it from the account and starts the
        // recall.
        Feed("Key2");
        Until(() => { lock (fx.Stand.Sync) return p.Recalling && !p.Account.Inventory.Rewards.ContainsKey(reward); });
        Assert.DoesNotContain("Coffre de chasse", Host.Screen());
    }

    [Fact]
    public void At_the_workshop_a_recipe_is_crafted_from_the_bag_or_its_lack_is_shown()
    {
        var p = fx.InCity();
        fx.Reach(p, "atelier", "Atelier");
        Feed("click Atelier");
        Until(() => Shows("Il manque : 2 Cuir, 1 Croc."));
        Assert.Contains("[Fabriquer × 1] (disabled)", Host.Screen());
        Feed("Escape");
        // Exactly the missing 2 Cuir and 1 Croc are given, so the recipe becomes possible, and E
        // reopens the workshop with the button enabled.
        Give(p.Body!.Bag, "cuir", 2);
        Give(p.Body.Bag, "croc", 1);
        Feed("E");
        Until(() => Shows("[Fabriquer × 1]") && !Shows("[Fabriquer × 1] (disabled)"));
        Feed("click Fabriquer × 1");
        Until(() => Shows("Fabriqué : Arc court. C'est dans ton sac."));
        // Crafting uses up the leather and croc, so the bag ends with a single line, the bow.
        lock (fx.Stand.Sync) Assert.Equal("arc-court", Assert.Single(p.Body.Bag.Lines).Def.Id);
    }

    [Fact]
    public void At_the_body_chest_a_body_is_carried_stored_worn_and_left()
    {
        var p = fx.InCity();
        var spare = new Body(StandInBodies.Pisteur);
        lock (fx.Stand.Sync) p.Account.Bodies.Add(spare);
        fx.Reach(p, "coffre-corps", "Coffre des corps");
        Feed("E");
        Until(() => Shows("[Prendre dans le sac]"));
        // Closed before the server answers: the late answer touches no freed node.
        lock (fx.Stand.Sync)
        {
            Feed("click Prendre dans le sac");
            Feed("Escape");
        }
        Until(() => { lock (fx.Stand.Sync) return p.Body!.Bag.Bodies.Contains(spare); });
        Feed("E");
        Until(() => Shows("[Ranger au coffre]"));
        Feed("click Ranger au coffre");
        Until(() => Shows("[Prendre dans le sac]"));
        // Investir wears the spare body, and the panel then closes on its own.
        Feed("click Investir");
        Until(() => { lock (fx.Stand.Sync) return p.Body == spare; });
        Until(() => !Shows("Coffre à corps ·") && Shows("[Coffre des corps]"));
        Feed("E");
        Until(() => Shows("[Ranger ce corps]"));
        // Storing the worn body leaves the player a spirit without a body.
        Feed("click Ranger ce corps");
        Until(() => Shows("Esprit sans corps"));
    }

    [Fact]
    public void A_spirit_is_told_so_and_refused_by_a_notice_that_fades()
    {
        var p = fx.InCity();
        lock (fx.Stand.Sync)
        {
            // Clearing Worn and entering the world again makes the server show the player as a
            // spirit.
            p.Account.Worn = null;
            fx.World.Enter(p, p.Place, p.Position);
        }
        Until(() => Shows("Esprit sans corps : choisis un corps au coffre à corps"));
        Assert.DoesNotContain("[Inventaire (I)]", Host.Screen());
        fx.Reach(p, "montage", "Établi de montage");
        Feed("E");
        Until(() => Shows("Un esprit n'a rien à monter"));
        // The notice disappears by itself within the longer wait of 8.
        Until(() => !Shows("Un esprit n'a rien à monter"), 8);
    }

    [Fact]
    public void The_scripted_run_walks_the_route_talks_says_and_opens_the_inventory()
    {
        // The command-line arguments walk to the NPC, say a line and open the inventory, with no
        // key fed.
        fx.InCity("--route", "pnj=Varka", "--say", "me voici", "--inventory");
        Until(() => Shows("Toi : me voici") && Shows("Coffre personnel : 2 objets"));
        // Closing the inventory lets the scripted dialogue with Varka show.
        Feed("Escape");
        Until(() => Shows("Varka, forgeronne"), 8);
    }
}
