using System.Globalization;
using System.Security.Cryptography;

namespace Evnevan.Update;

/// <summary>Reads the signed release feed, and holds the high-water mark that keeps an older signed feed from being offered again.</summary>
public static class UpdateCheck
{
    internal const int FeedLimit = 32 * 1024;

    /// <summary>GETs the feed (at most 32 KiB) and verifies it with the stamped keys.</summary>
    public static async Task<VerifiedRelease> FetchAsync(Uri feedUri, HttpClient client, IReadOnlyDictionary<string, RSA> keys, CancellationToken token)
    {
        using var response = await client.GetAsync(feedUri, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        await using var body = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
        var buffer = new byte[FeedLimit + 1];
        var length = 0;
        for (int read; length < buffer.Length && (read = await body.ReadAsync(buffer.AsMemory(length), token).ConfigureAwait(false)) > 0;)
            length += read;
        if (length > FeedLimit) throw new InvalidDataException("Update feed is too large or absent.");
        return ReleaseFeedVerifier.Verify(buffer[..length], feedUri, keys);
    }

    /// <summary>Takes <c>Updates/high-water</c> under the data root exclusively, waiting while another process holds it.</summary>
    public static async Task<IUpdateHighWaterLease> AcquireHighWaterLockAsync(string dataRoot, CancellationToken token)
    {
        var path = Path.Combine(dataRoot, "Updates", "high-water");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        while (true)
        {
            try { return new HighWaterLease(new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)); }
            catch (IOException) when (File.Exists(path)) { await Task.Delay(50, token).ConfigureAwait(false); }
        }
    }

    private sealed class HighWaterLease(FileStream file) : IUpdateHighWaterLease
    {
        public void Commit(Version version)
        {
            file.Position = 0;
            var stored = new StreamReader(file, leaveOpen: true).ReadToEnd().Trim();
            var highest = stored.Length == 0 ? null : UpdaterCommand.ParseVersion(stored);
            if (highest is not null && version < highest)
                throw new InvalidDataException("The update feed offers a release older than one already verified.");
            if (highest == version) return;
            file.SetLength(0);
            var text = System.Text.Encoding.ASCII.GetBytes(version.ToString(3));
            file.Write(text);
            file.Flush(true);
        }

        public void Dispose() => file.Dispose();
    }
}
