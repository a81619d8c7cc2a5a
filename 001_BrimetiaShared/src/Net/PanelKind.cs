/*
 * Panels the server can ask a client to open, each sent as one byte.
 */
namespace Brimetia.Shared.Net;

public enum PanelKind : byte { Chest = 0, Mount = 1, Bodies = 2, Hunts = 3, Workshop = 4, Deposit = 5 }
