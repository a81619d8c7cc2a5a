/*
 * Runs a real GameClient against the server that ServerFixture starts once for the whole class,
 * covering city interactions, inventory moves, reward chests, crafting, stored bodies and patch
 * downloads. Most tests get a freshly registered client from InWorld, so accounts are separate
 * even though the server is shared. When a test needs server-side setup, such as adding a body or
 * a reward chest, it changes the server's Account objects directly under server.Server.Sync. It
 * then observes the result through the client's async calls, or through events raised while Until
 * pumps the client's frame loop.
 */
using System.IO.Compression;
using Brimetia.Shared.Client;
using Brimetia.Shared.Net;
using Brimetia.StandIn;
using static Brimetia.Tests.Server.ServerFixture;

namespace Brimetia.Tests.Server;

/// <summary>GameClient's city jobs against the stand-in server: interactions, inventory, rewards, workshop, bodies.</summary>
public sealed class CityTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    /// <summary>Interacts with the map object of that type and waits for the panel it opens.</summary>
    private static OpenPanelMsg Open(GameClient c, string type)
    {
        // Stays null until the PanelOpened handler fires during one of the Update calls that Until
        // makes.
        OpenPanelMsg? panel = null;
        void Opened(OpenPanelMsg m) => panel = m;
        // Subscribes before Interact so that a panel arriving on the very first pumped frame is
        // not missed.
        c.PanelOpened += Opened;
        // First throws if the map has no object of that type; when several exist, the first in map
        // order is used.
        c.Interact(c.Map!.Objects.First(o => o.Type == type).Id);
        Until(c, () => panel is not null);
        // Unsubscribing matters when one test calls Open several times on the same client, as the
        // five-station test does, so earlier handlers do not pile up.
        c.PanelOpened -= Opened;
        // Until asserts on timeout, so panel is non-null by the time this line runs.
        return panel!;
    }

    /// <summary>
    /// The trailing ! assumes the client's name was registered, which InWorld always does before
    /// returning.
    /// </summary>
    private Account AccountOf(GameClient c) => server.Server.Accounts.ByName(c.Name)!;

    /// <summary>A hunt chest for the client's account, as a hunt stage leaves it.</summary>
    private Guid Reward(GameClient c, params (string, int)[] items)
    {
        // Locks on the server's Sync object because the account is also touched by the running
        // server. Returns the new reward chest's id, which the tests pass to TakeAllAsync and
        // CloseRewardAsync.
        lock (server.Server.Sync) return Inventory.AddReward(AccountOf(c), items, new RewardSummary("essai", [], 0, 0, 0, 0, 1));
    }

    [Fact]
    public async Task Each_station_opens_its_panel()
    {
        using var c = await server.InWorld();
        // The body is stored directly on the account, so the bodies panel has exactly one entry
        // for Assert.Single to find.
        var stored = new Body(StandInBodies.Pisteur);
        lock (server.Server.Sync) AccountOf(c).Bodies.Add(stored);
        // In the public city, the "coffre" object opens a Deposit panel; at home the same object
        // type opens a Chest panel, as the door test checks.
        Assert.Equal(PanelKind.Deposit, Open(c, "coffre").Kind);
        var mount = Open(c, "montage");
        // The mount panel must carry the client's current incarnation.
        Assert.Equal((PanelKind.Mount, c.CurrentIncarnation), (mount.Kind, mount.Incarnation));
        var bodies = Open(c, "coffre-corps");
        Assert.Equal((PanelKind.Bodies, stored.Id), (bodies.Kind, Assert.Single(bodies.Bodies).Id));
        Assert.Equal(PanelKind.Workshop, Open(c, "atelier").Kind);
        var hunts = Open(c, "portail-chasse");
        Assert.Equal(PanelKind.Hunts, hunts.Kind);
        Assert.NotEmpty(hunts.Hunts);
    }

    [Fact]
    public async Task The_door_leads_home_where_the_chest_opens()
    {
        using var c = await server.InWorld();
        // Going through the door switches place, which the client learns from a new Welcome whose
        // Place is Personal.
        c.Interact(c.Map!.Objects.First(o => o.Type == "porte").Id);
        Until(c, () => c.Welcome!.Place == PlaceKind.Personal);
        Assert.Equal(PanelKind.Chest, Open(c, "coffre").Kind);
    }

    [Fact]
    public async Task An_npc_greets_with_topics_answers_a_choice_then_offers_the_topics_again()
    {
        using var c = await server.InWorld();
        var said = new List<DialogueMsg>();
        // The messages are kept in arrival order: index 0 is the greeting, 1 is the answer to the
        // choice, and 2 is the greeting sent again after DialogueDone.
        c.DialogueReceived += said.Add;
        c.Interact(c.Map!.Objects.First(o => o.Type == "pnj").Id);
        Until(c, () => said.Count == 1);
        Assert.Equal("Varka, forgeronne", said[0].Speaker);
        // Choice index 1 needs at least two topics in the greeting, otherwise Choices[1] below
        // would throw.
        c.ChooseDialogue(said[0].Token, 1);
        Until(c, () => said.Count == 2);
        // The answer must be exactly the lines the NPC book gives for the chosen topic.
        Assert.Equal(World.Npcs["Varka"].Lines(said[0].Choices[1]), said[1].Lines);
        Assert.Empty(said[1].Choices);
        // Acknowledges the answer by its own token, which the test expects to bring back the
        // original topic list.
        c.DialogueDone(said[1].Token);
        Until(c, () => said.Count == 3);
        Assert.Equal(said[0].Choices, said[2].Choices);
    }

    [Fact]
    public async Task An_object_with_nothing_to_do_is_refused_with_a_notice()
    {
        using var c = await server.InWorld();
        string? notice = null;
        c.Notice += n => notice = n;
        c.Interact(c.Map!.Objects.First(o => o.Type == "gisement").Id);
        // Only the arrival of some notice is checked, not its text.
        Until(c, () => notice is not null);
    }

    [Fact]
    public async Task Transfer_moves_a_quantity_to_the_bag_and_destroy_removes_it()
    {
        using var c = await server.InWorld();
        var inv = await c.GetInventoryAsync(c.CurrentIncarnation);
        // Needs a starting chest line with more than two units, so that two can move and some
        // remain; for example, 5 units leave 3.
        var line = inv.Chest.Items.First(i => i.Quantity > 2);
        inv = await c.TransferAsync(inv.Chest.Id, inv.Bag.Id, line, 2);
        Assert.Equal(line.Quantity - 2, inv.Chest.Items.Single(i => i.DefId == line.DefId).Quantity);
        var moved = Assert.Single(inv.Bag.Items);
        // The bag starts empty, so its Used weight equals 2 × the line's unit weight.
        Assert.Equal((line.DefId, 2, 2 * line.Weight), (moved.DefId, moved.Quantity, inv.Bag.Used));
        // Destroying 1 of the 2 moved units leaves a single line of quantity 1.
        inv = await c.DestroyAsync(inv.Bag.Id, moved, 1);
        Assert.Equal(1, Assert.Single(inv.Bag.Items).Quantity);
    }

    [Fact]
    public async Task Transferring_more_than_there_is_is_refused()
    {
        using var c = await server.InWorld();
        // A null incarnation still returns the account's chest and bag.
        var inv = await c.GetInventoryAsync(null);
        var line = inv.Chest.Items.First();
        // Asks for one unit more than the line holds.
        await Assert.ThrowsAsync<InventoryRefused>(() => c.TransferAsync(inv.Chest.Id, inv.Bag.Id, line, line.Quantity + 1));
    }

    [Fact]
    public async Task An_artifact_mounts_on_a_slot_of_its_kind_and_unmounts_to_the_chest()
    {
        using var c = await server.InWorld();
        var body = c.CurrentIncarnation!.Value;
        // The reward chest holds one fiole; taking all moves it into the otherwise empty bag, so
        // Single picks it.
        var fiole = (await c.TakeAllAsync(Reward(c, ("fiole-soin", 1)))).Bag.Items.Single();
        // Picks the first mount slot whose kind matches the fiole's SlotKind.
        var slot = (await c.GetInventoryAsync(body)).Mounts.First(m => m.SlotKind == fiole.SlotKind).Slot;
        var inv = await c.MountAsync(body, fiole.ArtifactId!.Value, slot);
        Assert.Equal(fiole.ArtifactId, inv.Mounts.Single(m => m.Slot == slot).Artifact?.ArtifactId);
        // The test expects SpanUsed to equal the fiole's Calibre after mounting.
        Assert.Equal(fiole.Calibre, inv.SpanUsed);
        inv = await c.UnmountAsync(body, slot);
        Assert.Null(inv.Mounts.Single(m => m.Slot == slot).Artifact);
        // Unmounting sends the artifact to the chest, not back to the bag.
        Assert.Contains(inv.Chest.Items, i => i.ArtifactId == fiole.ArtifactId);
    }

    [Fact]
    public async Task Mounting_on_a_slot_of_another_kind_is_refused()
    {
        using var c = await server.InWorld();
        var body = c.CurrentIncarnation!.Value;
        var fiole = (await c.TakeAllAsync(Reward(c, ("fiole-soin", 1)))).Bag.Items.Single();
        // Picks the first slot of a different kind, so the mount must be refused.
        var other = (await c.GetInventoryAsync(body)).Mounts.First(m => m.SlotKind != fiole.SlotKind).Slot;
        await Assert.ThrowsAsync<InventoryRefused>(() => c.MountAsync(body, fiole.ArtifactId!.Value, other));
    }

    [Fact]
    public async Task Take_all_empties_a_reward_into_the_bag_and_close_removes_it()
    {
        using var c = await server.InWorld();
        var reward = Reward(c, ("croc", 2));
        var inv = await c.TakeAllAsync(reward);
        // The emptied reward chest is still listed until CloseRewardAsync removes it.
        Assert.Empty(inv.Rewards.Single(r => r.Chest.Id == reward).Chest.Items);
        Assert.Equal(("croc", 2), (inv.Bag.Items.Single().DefId, inv.Bag.Items.Single().Quantity));
        await c.CloseRewardAsync(reward);
        // The fresh account had only this reward, so the list must now be empty.
        Assert.Empty((await c.GetInventoryAsync(null)).Rewards);
    }

    [Fact]
    public async Task Take_all_leaves_what_does_not_fit_and_is_refused_once_the_bag_is_full()
    {
        using var c = await server.InWorld();
        // 50 units of fer are more than the bag can carry, which forces a partial take.
        var reward = Reward(c, ("fer", 50));
        var inv = await c.TakeAllAsync(reward);
        // Allows up to one unit of free space, so the check does not depend on the unit weight of
        // fer dividing the capacity exactly.
        Assert.InRange(inv.Bag.Capacity - inv.Bag.Used, 0, 1);
        Assert.NotEmpty(inv.Rewards.Single().Chest.Items);
        // A second take-all on a full bag throws, even though items remain in the chest.
        await Assert.ThrowsAsync<InventoryRefused>(() => c.TakeAllAsync(reward));
    }

    [Fact]
    public async Task The_workshop_lists_need_and_have_and_crafting_consumes_and_produces()
    {
        using var c = await server.InWorld();
        // Two cuir and one croc are what the next assertions expect arc-court to need: every Have
        // equals its Need, and Max is 1.
        await c.TakeAllAsync(Reward(c, ("cuir", 2), ("croc", 1)));
        var arc = (await c.GetWorkshopAsync()).Recipes.Single(r => r.Id == "arc-court");
        Assert.All(arc.Ingredients, i => Assert.Equal(i.Need, i.Have));
        Assert.Equal(1, arc.Max);
        // The recipe's Version is sent along with its id and a count of 1.
        var shop = await c.CraftAsync(arc.Id, arc.Version, 1);
        Assert.Equal(arc.OutputName, shop.Crafted);
        Assert.Equal(arc.OutputId, Assert.Single(shop.Bag.Items).DefId);
    }

    [Fact]
    public async Task Crafting_without_the_ingredients_is_refused()
    {
        using var c = await server.InWorld();
        var arc = (await c.GetWorkshopAsync()).Recipes.Single(r => r.Id == "arc-court");
        // A fresh account has none of the ingredients, so Max is 0.
        Assert.Equal(0, arc.Max);
        var refused = await Assert.ThrowsAsync<InventoryRefused>(() => c.CraftAsync(arc.Id, arc.Version, 1));
        // The refusal text equals the recipe's Blocked text, so the workshop list already shows
        // why crafting is blocked.
        Assert.Equal(arc.Blocked, refused.Message);
    }

    [Fact]
    public async Task A_body_is_taken_into_the_bag_cannot_move_as_an_item_and_is_stored_back()
    {
        using var c = await server.InWorld();
        var body = new Body(StandInBodies.Pisteur);
        lock (server.Server.Sync) AccountOf(c).Bodies.Add(body);
        // Taking the body moves it from the stored list to the carried list.
        var bodies = await c.TakeBodyAsync(body.Id);
        Assert.Equal(body.Id, Assert.Single(bodies.Carried).Id);
        Assert.Empty(bodies.Chest);
        var inv = await c.GetInventoryAsync(null);
        // The carried body shows up as the bag's only item, and moving it like an item is refused.
        await Assert.ThrowsAsync<InventoryRefused>(() => c.TransferAsync(inv.Bag.Id, inv.Chest.Id, inv.Bag.Items.Single(), 1));
        bodies = await c.StoreBodyAsync(body.Id);
        Assert.Equal(body.Id, Assert.Single(bodies.Chest).Id);
        Assert.Empty(bodies.Carried);
    }

    [Fact]
    public async Task A_patch_file_the_manifest_lists_is_served_gzipped_at_its_packed_size()
    {
        // ReleaseDir belongs to this fixture; writing release code 8 makes the manifest describe
        // this one file.
        File.WriteAllText(Path.Combine(server.ReleaseDir, "release.json"), """{"code":8,"name":"0.8"}""");
        Directory.CreateDirectory(Path.Combine(server.ReleaseDir, "windows"));
        File.WriteAllText(Path.Combine(server.ReleaseDir, "windows", "jeu.pck"), "contenu");
        // Only HTTP is used here, so the client neither registers nor connects.
        using var c = new GameClient(server.Url);
        var file = (await c.GetPatchManifestAsync())!.Files.Single();
        using var http = new HttpClient { BaseAddress = new Uri(server.Url) };
        // The ?v=8 query matches the release code written above.
        var packed = await http.GetByteArrayAsync(Http.PatchFilesPath + file.Path + "?v=8");
        using var gzip = new StreamReader(new GZipStream(new MemoryStream(packed), CompressionMode.Decompress));
        Assert.Equal("contenu", gzip.ReadToEnd());
        // The manifest's Packed size must equal the byte length of the gzipped body actually
        // served.
        Assert.Equal(packed.Length, file.Packed);
    }
}
