/*
 * Marks a projectile as a player's auto shot, a player's power or a monster's.
 */
namespace Brimetia.Shared.Net;

public enum ProjectileKind : byte
{
    PlayerAuto = 0,
    PlayerPower = 1,
    Monster = 2
}
