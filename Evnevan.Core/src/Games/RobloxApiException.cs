namespace Evnevan.Core.Games;

/// <summary>
/// A Roblox web API did not give a usable answer. The message is safe to show, and reaches the
/// page as a request's own message does; the status is the HTTP status when one came back (429 is
/// a rate limit).
/// </summary>
public class RobloxApiException : InvalidOperationException
{
    public RobloxApiException(string message) : base(message)
    {
    }

    public RobloxApiException(string message, int statusCode) : base(message)
    {
        StatusCode = statusCode;
    }

    /// <summary>The HTTP status of the answer, or null when none came.</summary>
    public int? StatusCode { get; }
}
