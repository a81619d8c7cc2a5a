/*
 * Two answers for the Puits run, descend or ascend, sent as one byte.
 */
namespace Brimetia.Shared.Net;

public enum PuitsDecision : byte { Descend = 0, Ascend = 1 }
