/*
 * Recall progress: it starts, then is either interrupted or done.
 */
namespace Brimetia.Shared.Net;

public enum RecallPhase : byte
{
    Started = 0,
    Interrupted = 1,
    Done = 2,
}
