namespace Brimetia.Shared.Net;

/// <summary>One battery slot and whoever is in it.</summary>
public sealed record BodyView(
    System.Guid Id,
    string Name,
    float Hp,
    float MaxHp,
    int Weight,
    string[] Items,
    string Details);

/// <summary>Everything the panel needs in one frame: the battery as
/// housed, what is loose on the ground, and the bag for the carry
/// readout.</summary>
public sealed record BodiesResponse(
    BodyView[] Chest,
    BodyView[] Carried,
    int Slots,
    int BagUsed,
    int BagCapacity);
