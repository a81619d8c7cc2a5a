namespace Brimetia.Shared.Net;

/// <summary>How loudly a line over an active war zone reads on the client. Good — that is not
/// adverse: your own machines AND an ally's, since both stand on your wire now. Warning — the
/// opposing covenant's ambush, and a convoy's fare out; the heart's own ticket down.
/// Danger — rousing Chaos out there at all: a spawn that pays nothing, and yours.</summary>
public enum WarAlertLevel : byte { Good = 0, Warning = 1, Danger = 2 }
