/*
 * Fetches the sponsor JSON answer and sponsor pictures from one origin, and checks each picture
 * against its own bytes. AnswerAsync and ImageAsync both go through GetAsync. GetAsync sends a GET
 * under a deadline linked to the caller's token, rejects any status other than 200 and any
 * oversized declared length, then lets ReadAsync enforce the same byte cap while reading.
 * Timeouts, transport errors and bad content all surface as SponsorUnavailableException, while the
 * caller's own cancellation still escapes as OperationCanceledException. SponsorPictures reads
 * width and height from PNG, JPEG and WebP headers so that ImageAsync can reject pictures with no
 * usable size.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Http.Headers;
using Evnevan.Core.Games;

namespace Evnevan.Core.Sponsors;

/// <summary>
/// Reads the sponsor answer and its pictures. GET only, and every request carries the given user agent.
/// </summary>
public sealed class SponsorApi : IDisposable
{
    /// <summary>
    /// Serves both as the whole-request deadline when no timeout is given and as the connect
    /// timeout in CreateHandler.
    /// </summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Caps the JSON answer at 16 KiB and pictures at 1 MiB, both on the declared Content-Length
    /// and on the bytes actually read.
    /// </summary>
    public const int MaxAnswerBytes = 16384;
    public const int MaxImageBytes = 1048576;

    private static readonly MediaTypeWithQualityHeaderValue JsonType = new("application/json");

    private readonly HttpClient client;
    private readonly string userAgent;
    private readonly TimeSpan timeout;

    public SponsorApi(string origin, HttpMessageHandler handler, string userAgent, TimeSpan? timeout = null)
    {
        if (!ServiceConfig.IsApiOrigin(origin))
        {
            throw new ArgumentException(
                "The Evnevan service must be https://host[:port], or http://127.0.0.1:port for a local server.",
                nameof(origin));
        }

        ArgumentNullException.ThrowIfNull(handler);
        // Control characters such as CR or LF are refused here because GetAsync adds this value
        // with TryAddWithoutValidation, which would not catch them.
        if (string.IsNullOrWhiteSpace(userAgent) || userAgent.Any(char.IsControl))
        {
            throw new ArgumentException("The user agent must be one line.", nameof(userAgent));
        }

        // GetAsync joins this value to each request path by plain string concatenation.
        Origin = origin;
        this.userAgent = userAgent;
        this.timeout = timeout ?? DefaultTimeout;

        // Timeout is infinite: the deadline for one request is a linked token.
        client = new HttpClient(handler, disposeHandler: true) { Timeout = Timeout.InfiniteTimeSpan };
    }

    public string Origin { get; }

    /// <summary>
    /// The handler for the client: no redirects, no cookies, no credentials, a connect deadline
    /// and pooled connections that expire.
    /// </summary>
    public static SocketsHttpHandler CreateHandler() => new()
    {
        UseCookies = false,
        AllowAutoRedirect = false,
        Credentials = null,
        DefaultProxyCredentials = null,
        PreAuthenticate = false,
        AutomaticDecompression = DecompressionMethods.All,
        ConnectTimeout = DefaultTimeout,
        PooledConnectionLifetime = TimeSpan.FromMinutes(10),
    };

    public async Task<byte[]> AnswerAsync(CancellationToken cancellation)
    {
        (byte[] bytes, string? media) = await GetAsync("/v1/sponsor", "application/json", MaxAnswerBytes, cancellation);
        // GetAsync lowercases the media type, so "Application/JSON" passes; a response with no
        // Content-Type gives null and is rejected.
        if (media != "application/json")
        {
            throw new SponsorUnavailableException("The answer is not JSON.");
        }

        return bytes;
    }

    /// <summary>
    /// A picture by its path, not by a URL the caller built: the declared type must match the
    /// bytes, and the dimensions are read out of the file.
    /// </summary>
    public async Task<(byte[] Bytes, ImageFormat Format)> ImageAsync(string path, CancellationToken cancellation)
    {
        // The path is appended to Origin after this check, so it can only address the configured
        // host, never another one.
        if (path is null || !path.StartsWith("/v1/sponsor/", StringComparison.Ordinal))
        {
            throw new ArgumentException("Only a sponsor's picture is fetched.", nameof(path));
        }

        (byte[] bytes, string? media) = await GetAsync(path,
            "image/png,image/jpeg,image/webp", MaxImageBytes, cancellation);
        // MediaType carries no parameters, so a header such as "image/png; charset=x" still maps
        // to Png.
        ImageFormat? format = media switch
        {
            "image/png" => ImageFormat.Png,
            "image/jpeg" => ImageFormat.Jpeg,
            "image/webp" => ImageFormat.WebP,
            _ => null,
        };
        if (format is null)
        {
            throw new SponsorUnavailableException("The picture is not named a PNG, JPEG or WebP picture.");
        }

        // The declared type must match the format detected in the bytes, so a JPEG served as
        // image/png fails here.
        if (ImageCache.Detect(bytes) != format)
        {
            throw new SponsorUnavailableException("The picture is not what its header says.");
        }

        if (!SponsorPictures.Fits(bytes, format.Value))
        {
            throw new SponsorUnavailableException("The picture gives no size, or is larger than 8192 pixels a side.");
        }

        return (bytes, format.Value);
    }

    /// <summary>
    /// The client was built with disposeHandler: true, so this also disposes the handler passed to
    /// the constructor.
    /// </summary>
    public void Dispose() => client.Dispose();

    /// <summary>
    /// One request: the cap against the length the header says and then against the bytes read,
    /// one deadline for the whole request, the response read into memory before it leaves here,
    /// and every failure to reach the service turned into one exception type.
    /// </summary>
    private async Task<(byte[] Bytes, string? MediaType)> GetAsync(
        string path,
        string accept,
        int maxBytes,
        CancellationToken cancellation)
    {
        using HttpRequestMessage request = new(HttpMethod.Get, new Uri(Origin + path, UriKind.Absolute));
        // Without validation the header is sent as given; the constructor's single-line check is
        // what keeps it well formed.
        request.Headers.TryAddWithoutValidation("User-Agent", userAgent);
        request.Headers.TryAddWithoutValidation("Accept", accept);

        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // The same token is passed on to ReadAsync, so the deadline covers reading the body as
        // well as waiting for headers.
        deadline.CancelAfter(timeout);
        try
        {
            using HttpResponseMessage response = await client
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
            // With a handler from CreateHandler, redirects are not followed, so a 3xx response
            // also ends here.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                throw new SponsorUnavailableException(
                    $"The Evnevan service answered {(int)response.StatusCode}.");
            }

            // A response with no Content-Length skips this check and relies on the running total
            // in ReadAsync.
            if (response.Content.Headers.ContentLength is { } length && length > maxBytes)
            {
                throw new SponsorUnavailableException("The answer is too large.");
            }

            // ResponseHeadersRead leaves the body unread, so it must be fully buffered here before
            // the using disposes the response.
            return (await ReadAsync(response.Content, maxBytes, deadline.Token),
                response.Content.Headers.ContentType?.MediaType?.ToLowerInvariant());
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            // Only the linked deadline can reach this point; if the caller cancelled, the filter
            // lets the original OperationCanceledException through.
            throw new SponsorUnavailableException("The Evnevan service did not answer in time.");
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException)
        {
            // IOException covers failures while the body stream is being read, after the headers
            // have arrived.
            throw new SponsorUnavailableException("Could not reach the Evnevan service.");
        }
    }

    /// <summary>
    /// Reads the body in chunks, with the cap checked before the buffer grows and the deadline
    /// applied to every read.
    /// </summary>
    private static async Task<byte[]> ReadAsync(HttpContent content, int maxBytes, CancellationToken cancellation)
    {
        await using Stream stream = await content.ReadAsStreamAsync(cancellation);
        using MemoryStream buffer = new();
        byte[] chunk = new byte[81920];
        while (true)
        {
            int read = await stream.ReadAsync(chunk, cancellation);
            if (read == 0)
            {
                // An empty body returns an empty array; for a picture, the format check then
                // rejects it.
                return buffer.ToArray();
            }

            // The check runs before Write, so the buffer never exceeds the cap. For example, with
            // a cap of 16384 and 16000 bytes buffered, a read of 500 makes 16500 and throws; a
            // total of exactly 16384 is accepted.
            if (buffer.Length + read > maxBytes)
            {
                throw new SponsorUnavailableException("The answer is too large.");
            }

            buffer.Write(chunk, 0, read);
        }
    }
}

/// <summary>
/// The size of a picture, read from the picture bytes alone.
/// </summary>
public static class SponsorPictures
{
    public const int MaxSide = 8192;

    public static bool Fits(ReadOnlySpan<byte> bytes, ImageFormat format)
    {
        (long width, long height)? size = Size(bytes, format);
        // A null size, a zero side or a side above 8192 fails. A 8192×1 picture passes, while
        // 8193×10 fails.
        return size is { width: >= 1 and <= MaxSide, height: >= 1 and <= MaxSide };
    }

    public static (long Width, long Height)? Size(ReadOnlySpan<byte> bytes, ImageFormat format)
    {
        // For PNG, the IHDR width and height sit big-endian at bytes 16 and 20 after the signature
        // and chunk header, so 24 bytes are needed.
        return format switch
        {
            ImageFormat.Png => bytes.Length < 24
                ? null
                : (BinaryPrimitives.ReadUInt32BigEndian(bytes[16..]),
                   BinaryPrimitives.ReadUInt32BigEndian(bytes[20..])),
            ImageFormat.Jpeg => JpegSize(bytes),
            ImageFormat.WebP => WebPSize(bytes),
            _ => null,
        };
    }

    /// <summary>
    /// The size in the first start-of-frame segment.
    /// </summary>
    private static (long Width, long Height)? JpegSize(ReadOnlySpan<byte> bytes)
    {
        // Starts after the two-byte start-of-image marker. The loop condition guarantees that the
        // marker and the two length bytes are in range.
        int offset = 2;
        while (offset + 4 <= bytes.Length)
        {
            if (bytes[offset] != 0xFF)
            {
                return null;
            }

            byte marker = bytes[offset + 1];
            // A run of 0xFF bytes is fill before a marker and is skipped one byte at a time.
            if (marker == 0xFF)
            {
                offset++;
                continue;
            }

            // TEM and the RST0–RST7 markers carry no length field, so only the two marker bytes
            // are skipped.
            bool standalone = marker is 0x01 || marker is >= 0xD0 and <= 0xD7;
            if (standalone)
            {
                offset += 2;
                continue;
            }

            // Reaching another SOI, an EOI or a start-of-scan before any frame header means no
            // size can be found.
            if (marker is >= 0xD8 and <= 0xDA)
            {
                return null;
            }

            ushort length = BinaryPrimitives.ReadUInt16BigEndian(bytes[(offset + 2)..]);
            // The segment length counts its own two bytes, so a value below 2 cannot be valid.
            if (length < 2)
            {
                return null;
            }

            // Start-of-frame markers are C0–CF, excluding C4 (Huffman tables), C8 and CC
            // (arithmetic conditioning). After the length and a precision byte come the height at
            // offset+5 and the width at offset+7, which is why nine bytes are needed.
            if (marker is >= 0xC0 and <= 0xCF && marker is not (0xC4 or 0xC8 or 0xCC))
            {
                if (offset + 9 > bytes.Length)
                {
                    return null;
                }

                return (BinaryPrimitives.ReadUInt16BigEndian(bytes[(offset + 7)..]),
                        BinaryPrimitives.ReadUInt16BigEndian(bytes[(offset + 5)..]));
            }

            // Moves to the next marker. For example, a segment at offset 2 with length 16 puts the
            // next marker at 20.
            offset += 2 + length;
        }

        return null;
    }

    private static (long Width, long Height)? WebPSize(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length < 16)
        {
            return null;
        }

        // The first 12 bytes are the RIFF header; the chunk type that follows decides the layout.
        ReadOnlySpan<byte> chunk = bytes.Slice(12, 4);
        if (chunk.SequenceEqual("VP8X"u8))
        {
            const int MinimumLength = 30;
            // VP8X stores the canvas width minus one at byte 24 and the height minus one at byte
            // 27, each as a 24-bit little-endian value.
            return bytes.Length < MinimumLength
                ? null
                : (UInt24(bytes[24..]) + 1, UInt24(bytes[27..]) + 1);
        }

        if (chunk.SequenceEqual("VP8L"u8))
        {
            const int SignatureOffset = 20, MinimumLength = 25;
            if (bytes.Length < MinimumLength || bytes[SignatureOffset] != 0x2F)
            {
                return null;
            }

            // After the 0x2F signature come two 14-bit values, each holding a side minus one. For
            // example, low bits of 0x3FFF give a width of 16384, which Fits rejects.
            uint packed = BinaryPrimitives.ReadUInt32LittleEndian(bytes[21..]);
            return ((packed & 0x3FFFu) + 1, ((packed >> 14) & 0x3FFFu) + 1);
        }

        if (chunk.SequenceEqual("VP8 "u8))
        {
            const int MinimumLength = 30;
            // Bytes 23–25 must be the VP8 frame start code before the dimensions at 26 and 28 can
            // be read.
            if (bytes.Length < MinimumLength || bytes[23] != 0x9D || bytes[24] != 0x01 || bytes[25] != 0x2A)
            {
                return null;
            }

            // The top two bits of each field are a scale and are masked off; a zero size can come
            // out of this and is refused by Fits.
            return (BinaryPrimitives.ReadUInt16LittleEndian(bytes[26..]) & 0x3FFF,
                    BinaryPrimitives.ReadUInt16LittleEndian(bytes[28..]) & 0x3FFF);
        }

        return null;
    }

    /// <summary>
    /// Assembles a 24-bit little-endian value from the first three bytes.
    /// </summary>
    private static long UInt24(ReadOnlySpan<byte> bytes) => (long)bytes[0] | ((long)bytes[1] << 8) | ((long)bytes[2] << 16);
}
