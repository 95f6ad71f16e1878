using System.Net;

namespace Evnevan.Tests.Avatar;

/// <summary>A clock on which every wait ends at once, so a back-off takes no time.</summary>
internal sealed class Hurried : TimeProvider
{
    public override ITimer CreateTimer(TimerCallback callback, object? state, TimeSpan dueTime, TimeSpan period) =>
        base.CreateTimer(callback, state, TimeSpan.Zero, period);
}

/// <summary>Roblox answering every request with a 429.</summary>
internal sealed class Limited : HttpMessageHandler
{
    public int Sent;

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Interlocked.Increment(ref Sent);
        return Task.FromResult(new HttpResponseMessage(HttpStatusCode.TooManyRequests));
    }
}
