/*
 * Fetches one game's links from the configured service over HTTP and turns the JSON answer into at
 * most seven GameLink values. The constructor checks the origin and takes ownership of the
 * handler. LinksAsync builds the request URL, applies its own deadline linked to the caller's
 * token, maps statuses and transport failures to RobloxApiException with the fixed messages, reads
 * the body through the capped ReadAsync, and hands the bytes to Parse. Parse is public and static,
 * so it can be used on bytes without a client.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Evnevan.Core.Games;

namespace Evnevan.Core.Discover;

/// <summary>Game links the Evnevan service serves.</summary>
public sealed class GameLinksApi : IDisposable
{
    /// <summary>
    /// The body cap is enforced twice: against the Content-Length header before reading, and again
    /// on the bytes actually read, since that header may be absent or wrong.
    /// </summary>
    public const int MaxBytes = 16384;
    public const int MaxLinks = 7;
    public const string FailedMessage = "The Evnevan service could not get this game's links.";
    public const string UnreachableMessage = "Could not reach the Evnevan service.";
    public const string TimeoutMessage = "The Evnevan service did not answer in time.";
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(10);

    private readonly HttpClient client;
    private readonly Uri service;
    private readonly string userAgent;
    private readonly TimeSpan timeout;

    public GameLinksApi(string serviceOrigin, HttpMessageHandler handler, string userAgent, TimeSpan? timeout = null)
    {
        ArgumentNullException.ThrowIfNull(handler);
        if (!ServiceConfig.IsApiOrigin(serviceOrigin))
        {
            throw new ArgumentException(
                "The Evnevan service must be https://host[:port], or http://127.0.0.1:port for a local server.",
                nameof(serviceOrigin));
        }

        service = new(serviceOrigin, UriKind.Absolute);
        this.userAgent = userAgent;
        this.timeout = timeout ?? DefaultTimeout;
        // The client's own timeout is switched off because each call sets its deadline through a
        // linked token source. Disposing the client also disposes the handler passed in.
        client = new(handler, disposeHandler: true) { Timeout = Timeout.InfiniteTimeSpan };
    }

    public static GameLinksApi CreateDefault(string serviceOrigin, string version) =>
        new(serviceOrigin, RobloxPublicApi.CreateHandler(), "Evnevan/" + version);

    /// <summary>
    /// The game's links in the service's order, or null when the service answers 404.
    /// </summary>
    public async Task<IReadOnlyList<GameLink>?> LinksAsync(string universeId, CancellationToken cancellation)
    {
        if (!GameIds.IsUniverseId(universeId))
        {
            throw new ArgumentException("Invalid universe id.", nameof(universeId));
        }

        Uri url = new(service, "/v1/games/" + universeId + "/links");
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // The linked token fires on whichever comes first: the caller's cancellation or this
        // instance's timeout.
        deadline.CancelAfter(timeout);
        byte[] body;
        try
        {
            using HttpRequestMessage request = new(HttpMethod.Get, url);
            request.Headers.TryAddWithoutValidation("User-Agent", userAgent);
            request.Headers.TryAddWithoutValidation("Accept", "application/json");
            // ResponseHeadersRead lets the status and length be checked before any of the body is
            // downloaded.
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }

            // A missing Content-Length is null, and a lifted comparison of null with MaxBytes is
            // false, so unknown lengths pass here and are capped by ReadAsync instead.
            if (response.StatusCode != HttpStatusCode.OK || response.Content.Headers.ContentLength > MaxBytes)
            {
                throw new RobloxApiException(FailedMessage);
            }

            body = await ReadAsync(response.Content, deadline.Token);
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            // The filter separates the two causes of cancellation. If only the deadline fired,
            // this becomes a timeout error; if the caller cancelled, the
            // OperationCanceledException propagates unchanged.
            throw new RobloxApiException(TimeoutMessage);
        }
        catch (Exception error) when (error is HttpRequestException or IOException)
        {
            throw new RobloxApiException(UnreachableMessage);
        }

        return Parse(body);
    }

    /// <summary>
    /// At most <see cref="MaxLinks"/> links, a kind only once; an empty answer is a real one.
    /// </summary>
    public static IReadOnlyList<GameLink> Parse(byte[] body)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(body,
                new JsonDocumentOptions { MaxDepth = 8 });
            // The root must be an object with a "links" array. Going deeper than MaxDepth 8 raises
            // a JsonException, which is turned into the failure message below.
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || document.RootElement.TryGetProperty("links", out var links) is false
                || links.ValueKind != JsonValueKind.Array)
            {
                throw new RobloxApiException(FailedMessage);
            }

            List<GameLink> found = new();
            foreach (var item in links.EnumerateArray())
            {
                // Once seven links are kept, later items are ignored even if they are valid.
                if (found.Count == MaxLinks)
                {
                    break;
                }

                if (item.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                string? kind = Text(item, "kind");
                GameLink? link = GameLinks.Checked(Text(item, "title"), Text(item, "url"));
                // An item is kept only if GameLinks.Checked returns a link, that link's Kind
                // equals the declared "kind", and no earlier kept link has the same Kind. For
                // example, of two valid items of one kind, only the first is kept.
                if (link is not null
                    && link.Kind == kind
                    && found.All(other => other.Kind != link.Kind))
                {
                    found.Add(link);
                }
            }

            return found;
        }
        catch (JsonException)
        {
            throw new RobloxApiException(FailedMessage);
        }
    }

    private static string? Text(JsonElement item, string name)
    {
        // A missing property or a non-string value yields null, so Parse treats it as an unusable
        // item rather than an error.
        if (!item.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        try
        {
            return value.GetString();
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    private static async Task<byte[]> ReadAsync(HttpContent content, CancellationToken cancellation)
    {
        await using var stream = await content.ReadAsStreamAsync(cancellation);
        using MemoryStream buffer = new();
        byte[] bytes = new byte[8192];
        while (true)
        {
            int read = await stream.ReadAsync(bytes, cancellation);
            if (read == 0)
            {
                break;
            }

            // The check runs before writing. With 16000 bytes buffered, a read of 500 makes 16500,
            // which is over 16384 and throws. A body of exactly 16384 bytes is allowed.
            if (buffer.Length + read > MaxBytes)
            {
                throw new RobloxApiException(FailedMessage);
            }

            buffer.Write(bytes, 0, read);
        }

        return buffer.ToArray();
    }

    public void Dispose() => client.Dispose();
}
