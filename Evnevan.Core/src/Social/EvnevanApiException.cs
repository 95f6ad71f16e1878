namespace Evnevan.Core.Social;

/// <summary>
/// The Evnevan service did not give a usable answer. The message is safe to show; the status is
/// the HTTP status when one came back (429 is a rate limit), or 0 when the service could not be
/// reached.
/// </summary>
public sealed class EvnevanApiException(int status, string message) : InvalidOperationException(message)
{
    public int Status { get; } = status;
}
