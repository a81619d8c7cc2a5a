/*
 * The stage decision is to take the chest or face the boss.
 */
namespace Brimetia.Shared.Net;

public enum StageDecision : byte { TakeChest = 0, FaceBoss = 1 }
