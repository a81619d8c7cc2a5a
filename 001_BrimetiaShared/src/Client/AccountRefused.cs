namespace Brimetia.Shared.Client;

/// <summary>A 401 with a reason the server chose (wrong password, name taken, idle timeout) —
/// retrying the same request would only ban our own IP, so callers surface it instead.</summary>
public sealed class AccountRefused(int status, string message) : Exception(message)
{
    /// <summary>
    /// The HTTP status that came with the refusal, kept alongside the server's reason.
    /// </summary>
    public int Status { get; } = status;
}
