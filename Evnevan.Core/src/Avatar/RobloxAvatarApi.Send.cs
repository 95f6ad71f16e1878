/*
 * Sends one avatar API request under its own deadline, following redirects by hand and checking
 * each hop's host. The outcome becomes a Sent value or a RobloxApiException carrying a fixed
 * message.
 */
using System.Collections.Frozen;
using Evnevan.Core.Games;

namespace Evnevan.Core.Avatar;

public sealed partial class RobloxAvatarApi
{
    /// <summary>
    /// One bounded request: redirects are followed by hand, at most <see cref="MaxRedirects"/>,
    /// and every hop must stay on <paramref name="hosts"/>. A 429 comes back as rate-limited;
    /// a 401 or 403 fails with <paramref name="refused"/> when one is given.
    /// </summary>
    private async Task<Sent> SendAsync(HttpMethod method, Uri uri, byte[]? content, FrozenSet<string> hosts,
        int maxBytes, string accept, string? refused, CancellationToken cancellation)
    {
        // The linked source fires on either the caller's token or the timeout. The first catch
        // below tells them apart by asking whether the caller's token was the one cancelled.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        deadline.CancelAfter(timeout);
        try
        {
            for (int hop = 0; ; hop++)
            {
                // This check runs on every hop, the first included, so a redirect pointing off the
                // allowed hosts throws.
                if (!IsAllowed(uri, hosts))
                {
                    throw Unexpected();
                }

                // A fresh message is built for each hop, because HttpClient does not send the same
                // request message twice.
                using var request = new HttpRequestMessage(method, uri);
                request.Headers.TryAddWithoutValidation("User-Agent", userAgent);
                request.Headers.TryAddWithoutValidation("Accept", accept);
                if (content is not null)
                {
                    request.Content = new ByteArrayContent(content);
                    request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
                }

                using HttpResponseMessage response = await client.SendAsync(
                    request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
                int status = (int)response.StatusCode;
                if (status is 301 or 302 or 303 or 307 or 308)
                {
                    // hop counts redirects already followed. A redirect arriving when hop equals
                    // MaxRedirects, or one without a Location, ends the request.
                    if (hop == MaxRedirects || response.Headers.Location is not { } next)
                    {
                        throw Unexpected();
                    }

                    // A relative Location is resolved against the URI that produced it.
                    uri = next.IsAbsoluteUri ? next : new Uri(uri, next);
                    // Only 303 turns the request into a bodiless GET; 301, 302, 307 and 308 repeat
                    // the same method and body.
                    if (status == 303)
                    {
                        method = HttpMethod.Get;
                        content = null;
                    }

                    continue;
                }

                switch (status)
                {
                    // A declared length over the limit fails before any body is read. ReadAsync
                    // also gets the limit, and its null result throws too.
                    case 200 when response.Content.Headers.ContentLength > maxBytes:
                        throw Unexpected();
                    case 200:
                        return new Sent(await ReadAsync(response.Content, maxBytes, deadline.Token) ?? throw Unexpected(), false);
                    case 429:
                        // Rate limiting is not an error here: it comes back as a Sent with no body
                        // and the flag set.
                        return new Sent(null, true);
                    // Without a refused message, 401 and 403 fall to the default case.
                    case 401 or 403 when refused is not null:
                        throw new RobloxApiException(refused);
                    default:
                        throw Unexpected();
                }
            }
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            // Reached only when the deadline, not the caller, cancelled.
            throw new RobloxApiException(RobloxPublicApi.TimeoutMessage);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            // Transport failures from any hop become the unreachable message.
            throw new RobloxApiException(RobloxPublicApi.UnreachableMessage);
        }
    }
}
