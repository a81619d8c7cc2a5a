namespace Brimetia.Shared.Net;

/// <summary>
/// Client-to-server kinds sit below 100 and server-to-client kinds start at 100, so a value's
/// direction shows in its number. The gap after 15 leaves room for new requests. Nothing uses 0, so
/// a zeroed byte matches no message. Values are shared across builds, so never renumber one; add
/// new kinds inside their range.
/// </summary>
public enum MsgType : byte
{
    // Client -> server
    Inputs = 1,
    SetPriority = 2,
    Interact = 3,
    Say = 4,
    ChooseBody = 5,
    Recall = 6,
    DialogueDone = 7,
    ChooseHunt = 8,
    StageDecide = 9,
    LeaveBody = 10,
    PickUp = 11,
    PuitsDecide = 12,
    DialogueChoose = 13,
    Build = 14,
    CrownMapRequest = 15,    // the covenant's midpoint, on demand — the 5 Hz roster stays lean

    // Server -> client
    Welcome = 100,
    Snapshot = 101,
    ProjectileSpawn = 102,
    ProjectileEnd = 103,
    Hit = 104,
    Died = 105,
    Notice = 106,
    Objective = 107,
    RewardReady = 108,
    Roster = 109,         // ids of players currently in the sender's world
    PlayerLeft = 110,     // a player has disconnected — their avatar must go
    Speech = 111,     // a player spoke
    Dialogue = 112,   // a streamed line from an NPC, sent on choice
    OpenPanel = 113,  // server asks this client to open a panel by kind
    StageChoice = 114, // server offers the three-stage decision
    BodyStats = 115,  // a body's full tempered stats + memory, on consultation
    StageCleared = 116, // stage ended by choice, no reward
    RecallState = 117,
    Heal = 118,
    GroundLoot = 119, // the world's floor around you changed (see GroundLootOp)
    PuitsState = 120, // the subterranean run: banked depth, met here, and any open vote
    PuitsLanding = 121, // the run resolved: surface, or banked and home
    PowerBurst = 122, // a power landed: an expanding ring on everyone who was there to see it
    PortalStates = 123, // the deep portals flaring — a combat beacon in an overworld nobody made for it
    WarFront = 124,     // the Crown's three gates morphing — which faction holds each one
    WarAlert = 125,     // you're on a war zone's wire up there in the open (ambush, debuff, eject)
    CrownMap = 126,     // the covenant at a glance: the world, where it's standing, and how it's going
}
