/*
 * Sorts places into personal, public or hunt, each sent as one byte.
 */
namespace Brimetia.Shared.Net;

public enum PlaceKind : byte { Personal = 0, Public = 1, Hunt = 2 }
