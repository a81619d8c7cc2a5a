/*
 * Checks the wire format of the shared network messages using LiteNetLib's NetDataWriter and
 * NetDataReader. Most messages go through RoundTrip, which calls each type's instance Write and
 * static Read by reflection, then compares original and copy as JSON text, so a field that Write
 * drops or Read misreads shows up as a difference. Separate facts pin down byte counts and
 * quantization for Snapshot and PlayerInput, the protocol-version check in WelcomeMsg and the
 * short form of GroundLootMsg. Further tests check lookup helpers on BodyKinds, BodyStatsMsg and
 * CrownMapMsg.
 */
using System.Numerics;
using System.Text.Json;
using Brimetia.Shared.Net;
using Brimetia.Shared.Sim;
using LiteNetLib.Utils;

namespace Brimetia.Tests.Shared;

public class MessagesTests
{
    /// <summary>
    /// IncludeFields makes the serializer emit public fields too. Value tuples such as
    /// StageChoiceMsg.Items keep their values in fields Item1, Item2 and so on, which would
    /// otherwise serialize as empty objects and compare equal whatever they held.
    /// </summary>
    static readonly JsonSerializerOptions AllFields = new() { IncludeFields = true };

    /// <summary>Write, check the leading type byte, Read back, and check nothing is left over.</summary>
    static object RoundTrip(object msg, MsgType type)
    {
        var w = new NetDataWriter();
        // Write is looked up by name on the runtime type because the messages are handled as
        // object here. It must put the MsgType byte first, which the next lines check.
        msg.GetType().GetMethod("Write")!.Invoke(msg, [w]);
        var r = new NetDataReader(w.CopyData());
        Assert.Equal((byte)type, r.GetByte());
        // Read is static, hence the null target. It receives the reader already past the type
        // byte, so it decodes only the body.
        var back = msg.GetType().GetMethod("Read")!.Invoke(null, [r])!;
        // EndOfData catches a Read that consumes fewer bytes than Write produced.
        Assert.True(r.EndOfData, "Read left bytes unread");
        return back;
    }

    /// <summary>
    /// Each row pairs a label, shown when the comparison fails, with a message whose fields are
    /// filled in, including lists, nested records, tuples, negative numbers and non-ASCII text, and
    /// with the type byte it must start with.
    /// </summary>
    public static TheoryData<string, object, MsgType> Messages => new()
    {
        { "Welcome", new WelcomeMsg { YourEntityId = 7, TickRate = 20, ServerTick = 99, MapJson = "{}", MoveSpeed = 4.5f, Radius = .3f,
            AutoAttackRange = 6, PowerRange = 8, PowerCooldown = 12, PowerName = "Onde", PowerItem = "p", HealItem = "h", GuardItem = "g",
            Priority = TargetPriority.Fastest, PlaceId = "ville", PlaceName = "Ville", Place = PlaceKind.Hunt, Copy = 3, BodyName = "Pisteur",
            Rescue = true, Spirit = true, Incarnation = Guid.NewGuid() }, MsgType.Welcome },
        { "BodyStats", new BodyStatsMsg { MoveSpeed = 5, AutoAttackRange = 6, PowerRange = 7, PowerCooldown = 8, PowerName = "n",
            PowerItem = "p", HealItem = "h", GuardItem = "g" }, MsgType.BodyStats },
        { "ProjectileSpawn", new ProjectileSpawnMsg { Id = 4, Kind = ProjectileKind.Monster, OwnerId = 9, ServerTick = 5,
            Origin = new(1.25f, -2), Velocity = new(400, 3), Lifetime = 1.5f }, MsgType.ProjectileSpawn },
        { "Hit", new HitMsg { TargetId = 3, Amount = 65535 }, MsgType.Hit },
        { "Heal", new HealMsg { TargetId = 3, Amount = 12, Regen = true }, MsgType.Heal },
        { "PowerBurst", new PowerBurstMsg { OwnerId = 2, X = 1.5f, Y = 2.5f, Radius = 3 }, MsgType.PowerBurst },
        { "Died", new DeathReport { Cause = "Loup", Kills = 3, DamageDealt = 40, DamageTaken = 100, SurvivedSeconds = 61.5f,
            DestroyedItems = ["arc", "fiole"] }, MsgType.Died },
        { "Speech", new SpeechMsg { EntityId = 1, Shout = true, Text = "HÉ !" }, MsgType.Speech },
        { "Dialogue", new DialogueMsg { Speaker = "Bran", Lines = ["a", "b"], Action = "x", Token = 5, Choices = ["oui", "non"] }, MsgType.Dialogue },
        { "OpenPanel", new OpenPanelMsg { Kind = PanelKind.Bodies, Incarnation = Guid.NewGuid(), Title = "T", Note = "N",
            Bodies = [new(Guid.NewGuid(), "Corps", 10, 20, ["arc"])],
            Hunts = [new("h1", "Chasse", "s", "loups", "Roi", true, false, "n")] }, MsgType.OpenPanel },
        { "GroundLoot", new GroundLootMsg { Op = GroundLootOp.Added, Id = 8, Item = "bois", Name = "Bois", Rarity = "rare",
            Quantity = 3, Position = new(1, 2) }, MsgType.GroundLoot },
        { "PuitsLanding", new PuitsLandingMsg { Floor = 3, NextFloor = 4, Best = 6, Next = "Les Racines" }, MsgType.PuitsLanding },
        { "PuitsState", new PuitsStateMsg { Floor = 2, Floors = 10, Stairs = new(3, 4), StairsOpen = true, PickupRange = 2.5f }, MsgType.PuitsState },
        { "StageChoice", new StageChoiceMsg { Elite = "Chef", Boss = "Roi", Items = [("arc", "Arc", 1), ("bois", "Bois", 5)] }, MsgType.StageChoice },
        { "StageCleared", new StageClearedMsg { At = new(5, 6), Seconds = 42, Dissipated = [(3, EntityKind.MonsterWolf, new(1, 1))] }, MsgType.StageCleared },
        { "RecallState", new RecallStateMsg { Phase = RecallPhase.Interrupted, Seconds = 2.5f }, MsgType.RecallState },
        { "WarFront", new WarFrontMsg { Held = 2, Crowns = 12, Contested = 1, Gauge = -30, TrendPerHour = 1.5f, HoursUntilFall = 5,
            EpicHoursLeft = -1, Arenas = [new("epique-1", "Épique", false, 3, 12)], TowerCoverage = .5f, DepotMaterials = 1,
            DepotParts = 2, DepotCells = 3, TowerCost = 5, RepairCost = 10 }, MsgType.WarFront },
        { "WarAlert", new WarAlertMsg { Level = WarAlertLevel.Danger, Text = "Embuscade" }, MsgType.WarAlert },
        { "PortalStates", new PortalStatesMsg { Portals = [new("h1", true, ""), new("puits", false, "fermé")] }, MsgType.PortalStates },
        { "CrownMap", new CrownMapMsg { Crowns = 12, Held = 2, Contested = 1, Here = "z1", Names = [(1, "Aube")],
            Zones = [new("z1", "Z1", 1, 2, 0, true, 3, 5)], Known = ["z1/mine"],
            Sites = [new("z1", "mine", "Mine", "Nous", true, ["gare"], 10, 50, false, 80)],
            Rails = [new("z1", "z2", "Nous", true, 100, 0)], Convoys = [new("Nous", true, "z1", "z2", 40, "Bois", 20, "front")],
            Wrecks = [new("z2", "Eux", false, "Épave", 4, 5.5f)] }, MsgType.CrownMap },
    };

    [Theory]
    [MemberData(nameof(Messages))]
    public void Message_reads_back_what_was_written(string name, object msg, MsgType type)
    {
        var back = RoundTrip(msg, type);
        // Comparing serialized JSON rather than calling Equals makes lists and arrays compare by
        // content. The row name is the failure message, so a broken message type is identified.
        Assert.True(JsonSerializer.Serialize(msg, AllFields) == JsonSerializer.Serialize(back, AllFields), name);
    }

    [Fact]
    public void GroundLoot_other_ops_carry_only_op_and_id()
    {
        var w = new NetDataWriter();
        // Picked writes six bytes even though Item and Quantity are set, so for this op only the
        // type byte, the op and the id go on the wire.
        new GroundLootMsg { Op = GroundLootOp.Picked, Id = 8, Item = "bois", Quantity = 3 }.Write(w);
        Assert.Equal(6, w.Length);
        // Refused comes back with Item empty instead of "bois", because the item was never
        // written.
        var back = (GroundLootMsg)RoundTrip(new GroundLootMsg { Op = GroundLootOp.Refused, Id = 8, Item = "bois" }, MsgType.GroundLoot);
        Assert.Equal((GroundLootOp.Refused, 8, ""), (back.Op, back.Id, back.Item));
    }

    [Fact]
    public void Welcome_from_another_protocol_version_throws()
    {
        var w = new NetDataWriter();
        // The buffer holds only an int one below Protocol.Version, with no type byte, because Read
        // is called directly and expects the version first. Read must throw
        // InvalidOperationException instead of decoding further.
        w.Put(Protocol.Version - 1);
        Assert.Throws<InvalidOperationException>(() => WelcomeMsg.Read(new NetDataReader(w.CopyData())));
    }

    [Fact]
    public void BodyStats_ApplyTo_overwrites_body_stats_but_keeps_radius_and_place()
    {
        // MoveSpeed and HealItem start with other values to show they get overwritten, while
        // Radius and PlaceId must survive ApplyTo unchanged.
        var welcome = new WelcomeMsg { Radius = .3f, MoveSpeed = 1, PlaceId = "ville", HealItem = "old" };
        new BodyStatsMsg { MoveSpeed = 5, AutoAttackRange = 6, PowerRange = 7, PowerCooldown = 8, PowerName = "n", HealItem = "h" }.ApplyTo(welcome);
        Assert.Equal((5f, 6f, 7f, 8f, "n", "h"), (welcome.MoveSpeed, welcome.AutoAttackRange, welcome.PowerRange, welcome.PowerCooldown, welcome.PowerName, welcome.HealItem));
        Assert.Equal((.3f, "ville"), (welcome.Radius, welcome.PlaceId));
    }

    [Fact]
    public void Snapshot_round_trip_quantizes_as_documented()
    {
        // The values sit at the quantization edges: cooldowns on either side of 10 s, one above
        // the 25.5 s limit of a byte of tenths, a negative GuardTime and fractional health values.
        var s = new Snapshot
        {
            ServerTick = 10, LastProcessedInput = 9, Health = 10.2f, MaxHealth = 100.9f, PowerCooldown = 30,
            HealCooldown = 3.45f, GuardCooldown = 42.2f, GuardTime = -1, CurrentTargetId = 4, Priority = TargetPriority.Ranged,
            OwnPosition = new(123.456f, -7.5f),
        };
        s.Entities.Add(new EntityState { Id = 1, Kind = EntityKind.Wreck, Position = new(12.347f, -3), HealthFraction = 128, JustSpawned = true, Telegraph = true, ZoneTelegraph = true });
        // The second entity is a body kind placed at 400 m, outside the position range, with
        // Guarded set.
        s.Entities.Add(new EntityState { Id = 2, Kind = EntityKind.FlyingBody, Position = new(400, 0), HealthFraction = 255, Guarded = true, ZoneTelegraph = true });
        var w = new NetDataWriter();
        s.Write(w);
        // The length is a fixed header plus a fixed size per entity, so a snapshot's size depends
        // only on how many entities it carries.
        Assert.Equal(Snapshot.HeaderBytes + 2 * Snapshot.EntityBytes, w.Length);
        var r = new NetDataReader(w.CopyData());
        Assert.Equal((byte)MsgType.Snapshot, r.GetByte());
        var b = Snapshot.Read(r);
        // Health 10.2 reads back as 11 while MaxHealth 100.9 reads back as 100, so health rounds
        // up and maximum health rounds down to whole points.
        Assert.Equal((10u, 9u, 11f, 100f), (b.ServerTick, b.LastProcessedInput, b.Health, b.MaxHealth));
        Assert.Equal(25.5f, b.PowerCooldown);  // capped at one byte of tenths
        Assert.Equal(3.5f, b.HealCooldown);    // tenths below 10 s, rounded up
        Assert.Equal(43f, b.GuardCooldown);    // whole seconds above 10 s, rounded up
        // A negative GuardTime is clamped to 0.
        Assert.Equal(0f, b.GuardTime);
        // OwnPosition comes back exactly 123.456, unlike the entity positions below, so it keeps
        // float precision.
        Assert.Equal((4, TargetPriority.Ranged, new Vector2(123.456f, -7.5f)), (b.CurrentTargetId, b.Priority, b.OwnPosition));
        var (m, p) = (b.Entities[0], b.Entities[1]);
        Assert.Equal((1, EntityKind.Wreck, 128, true, true, false, true), (m.Id, m.Kind, (int)m.HealthFraction, m.JustSpawned, m.Telegraph, m.Guarded, m.ZoneTelegraph));
        // 12.347 becomes 12.35, so entity positions are kept to hundredths of a metre.
        Assert.Equal(new Vector2(12.35f, -3), m.Position);
        // Kinds from 32 up keep their flags apart; the shared bit reads as "guarded" for a body; positions clamp at ±327.67 m.
        Assert.Equal((EntityKind.FlyingBody, false, true, false, true), (p.Kind, p.Telegraph, p.Guarded, p.JustSpawned, p.ZoneTelegraph));
        // 400 m is out of range, so X stops at 327.67, which is 32767 hundredths, the largest
        // value a signed 16-bit number holds.
        Assert.Equal(327.67f, p.Position.X);
    }

    [Theory]
    [InlineData(1200, 106)]
    [InlineData(10, 1)]
    public void Snapshot_MaxEntities_fills_a_packet(int budget, int entities) => Assert.Equal(entities, Snapshot.MaxEntities(budget));

    [Fact]
    public void PlayerInput_is_created_clamped_and_crosses_in_9_bytes()
    {
        // Create normalizes a stick longer than 1. (3, 4) has length 5 and becomes (0.6, 0.8); 0.6
        // × 127 = 76.2 rounds to 76 and 0.8 × 127 = 101.6 rounds to 102.
        var input = PlayerInput.Create(42, new(3, 4), Vector2.Zero, InputFlags.Aiming | InputFlags.UseHeal);
        Assert.Equal((76, 102, 0, 0), ((int)input.MoveX, (int)input.MoveY, (int)input.AimX, (int)input.AimY)); // (0.6, 0.8), zero aim stays zero
        Assert.Equal((sbyte)38, PlayerInput.Create(1, new(.3f, 0), new(0, -5), 0).MoveX);           // a partial stick keeps its length
        Assert.Equal((sbyte)-127, PlayerInput.Create(1, default, new(0, -5), 0).AimY);             // aim is normalized
        var w = new NetDataWriter();
        input.Write(w);
        // The whole input fits in nine bytes, and Read is fed the raw buffer with no type byte in
        // front.
        Assert.Equal(9, w.Length);
        var back = PlayerInput.Read(new NetDataReader(w.CopyData()));
        Assert.Equal(input, back);
        // Each flag survives as its own boolean: Aiming and UseHeal are set, Cast and UseGuard are
        // clear.
        Assert.True(back.Aiming && back.UseHeal && !back.Cast && !back.UseGuard);
        Assert.Equal((short.MinValue, (sbyte)-127), (Protocol.QPos(-1000), Protocol.QDir(-1.5f)));   // clamped, -127 not -128
    }

    [Fact]
    public void BodyKinds_map_templates_to_kinds_and_back()
    {
        // Each of the four templates maps to its body kind and back, and each of those kinds
        // counts as both a body and a player.
        foreach (var (t, k) in new[] { ("pisteur", EntityKind.BodyPisteur), ("gardien", EntityKind.BodyGardien),
                     ("veilleur", EntityKind.BodyVeilleur), ("sang_ancien", EntityKind.BodySangAncien) })
            Assert.Equal((k, t, true), (BodyKinds.Of(t), BodyKinds.TemplateOf(k), BodyKinds.IsBody(k) && BodyKinds.IsPlayer(k)));
        // "base" maps to plain Player, and Player maps back to no template, so the mapping is not
        // one-to-one.
        Assert.Equal(EntityKind.Player, BodyKinds.Of("base"));
        Assert.Null(BodyKinds.TemplateOf(EntityKind.Player));
        // FlyingBody counts as a player, Dragging is not a body, and a melee monster is not a
        // player.
        Assert.True(BodyKinds.IsPlayer(EntityKind.FlyingBody) && !BodyKinds.IsBody(EntityKind.Dragging) && !BodyKinds.IsPlayer(EntityKind.MonsterMelee));
    }

    [Fact]
    public void CrownMap_helpers_find_rails_known_spots_and_explored_share()
    {
        var m = new CrownMapMsg
        {
            Rails = [new("a", "b", "x", true, 100, 0)], Known = ["z1/mine"],
            Zones = [new("z1", "", 1, 1, 0, true, 3, 4), new("z2", "", 1, 2, 0, false, 0, 1), new("z3", "", 2, 1, 0, true, 0, 0)],
        };
        // Rail finds a rail whichever end is given first and returns the stored instance. A pair
        // with no rail gives null.
        Assert.Same(m.Rails[0], m.Rail("b", "a"));
        Assert.Null(m.Rail("a", "c"));
        // IsKnown matches the "zone/site" entries in Known, so another site of the same zone is
        // unknown.
        Assert.True(m.IsKnown("z1", "mine"));
        Assert.False(m.IsKnown("z1", "gare"));
        Assert.Equal(4 / 7.0, m.Explored(1), 6);
        // No zone here uses the number 5, and Explored returns 0 for it.
        Assert.Equal(0, m.Explored(5));
    }
}
