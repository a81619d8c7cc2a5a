using System;

namespace Brimetia.Shared.Net;

/// <summary>
/// Bits combine. For example, Aiming | UseHeal is 5, so one input can charge and drink at once.
/// </summary>
[Flags]
public enum InputFlags : byte
{
    None = 0,
    Aiming = 1,   // holding the fire button: the charge is growing
    Cast = 2,     // released: ask for the power, the server charges
    UseHeal = 4,  // consume the healing potion (spends 1)
    UseGuard = 8, // consume the guard potion (spends 1)
}
