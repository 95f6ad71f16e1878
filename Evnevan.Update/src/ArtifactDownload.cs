using System.Security.Cryptography;

namespace Evnevan.Update;

/// <summary>
/// Downloads a release artifact into its operation folder, holding it to the size and SHA-256 the
/// signed feed gives, then hands it to the signature verifier. A failed or cancelled download
/// leaves no file behind.
/// </summary>
public sealed class ArtifactDownload(HttpClient http, IUpdateSignatureVerifier verifier, DriveFreeSpaceProbe freeSpace) : IArtifactDownloader
{
    // Room kept free beyond the package itself, for the install that follows.
    private const long Margin = 64L * 1024 * 1024;

    /// <summary>The client for the feed and the artifacts: no redirects, no cookies.</summary>
    public static HttpClient CreateHttpClient() =>
        new(new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = TimeSpan.FromMinutes(30) };

    public async Task<string> DownloadAndVerifyAsync(UpdateArtifact artifact, string directory, IProgress<DownloadProgress> progress, CancellationToken token)
    {
        Directory.CreateDirectory(directory);
        if (freeSpace.AvailableBytes(directory) < artifact.Size + Margin)
            throw new IOException("There is not enough free disk space for the update.");
        var path = Path.Combine(directory, Path.GetFileName(artifact.Url.AbsolutePath));
        var partial = path + ".partial";
        try
        {
            using var response = await http.GetAsync(artifact.Url, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long received = 0;
            await using (var body = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false))
            await using (var file = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, true))
            {
                var buffer = new byte[64 * 1024];
                for (int read; (read = await body.ReadAsync(buffer, token).ConfigureAwait(false)) > 0;)
                {
                    received += read;
                    if (received > artifact.Size) throw new InvalidDataException("The update is larger than its release says.");
                    hash.AppendData(buffer, 0, read);
                    await file.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
                    progress.Report(new DownloadProgress(received, DownloadStage.Downloading));
                }
            }
            progress.Report(new DownloadProgress(received, DownloadStage.Verifying));
            if (received != artifact.Size ||
                !string.Equals(Convert.ToHexString(hash.GetHashAndReset()), artifact.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The update does not match its release's size and hash.");
            File.Move(partial, path);
            await verifier.VerifyAsync(path).ConfigureAwait(false);
            return path;
        }
        catch
        {
            File.Delete(partial);
            File.Delete(path);
            throw;
        }
    }
}

/// <summary>The free space on the drive that holds a folder.</summary>
public sealed class DriveFreeSpaceProbe
{
    public long AvailableBytes(string path) => new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!).AvailableFreeSpace;
}
