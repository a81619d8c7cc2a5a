/*
 * Fixed timing: 20 ticks a second gives Dt 0.05 s, so the 0.1 s interpolation delay spans two
 * ticks.
 */
namespace Brimetia.Shared.Sim;

public static class SimConfig
{
    public const int TickRate = 20;
    public const float Dt = 1f / TickRate;
    public const float InterpolationDelay = 0.1f;
}
