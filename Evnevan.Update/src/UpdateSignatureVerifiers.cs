using System.Security.Cryptography;

namespace Evnevan.Update;

/// <summary>The package's Authenticode signer must be one of the pinned publishers (Windows only).</summary>
public sealed class EvnevanMsiSignatureVerifier(IReadOnlyList<string> pins) : IUpdateSignatureVerifier
{
    public Task VerifyAsync(string path)
    {
        using var stream = UpdatePathLease.OpenRead(path);
        if (!UpdatePublisher.Pinned(pins).SignedByPinnedPublisher(path, stream.SafeFileHandle))
            throw new InvalidDataException("The update is not signed by the Evnevan publisher.");
        return Task.CompletedTask;
    }
}

/// <summary>
/// A feed-only build's download check: the size and hash from the signed feed, already held by the
/// download, are the proof. Without feed-only trust it refuses.
/// </summary>
public sealed class FeedOnlyDownloadVerifier(ReleaseTrust? trust) : IUpdateSignatureVerifier
{
    public Task VerifyAsync(string path) => trust is { FeedOnly: true }
        ? Task.CompletedTask
        : throw new InvalidDataException("This build does not trust unsigned updates.");
}

/// <summary>
/// A feed-only build's check in the updater: the signed feed staged beside it must verify with the
/// stamped keys and name exactly the command's package, size, hash and version, and the package
/// must hash to it again.
/// </summary>
public sealed class FeedOnlyInstallVerifier(ReleaseTrust? trust, UpdaterCommand command) : IUpdateSignatureVerifier
{
    public async Task VerifyAsync(string path)
    {
        if (trust is not { FeedOnly: true } || path != command.MsiPath)
            throw new InvalidDataException("This build does not trust unsigned updates.");
        var feed = await File.ReadAllBytesAsync(Path.Combine(AppContext.BaseDirectory, UpdaterCommand.FeedFileName)).ConfigureAwait(false);
        var release = ReleaseFeedVerifier.Verify(feed, trust.FeedUrl, trust.FeedKeys);
        await using var stream = UpdatePathLease.OpenRead(path);
        var hash = Convert.ToHexString(await SHA256.HashDataAsync(stream).ConfigureAwait(false));
        if (release.Version != command.Version || release.Msi.Size != command.Size || stream.Length != command.Size ||
            !string.Equals(release.Msi.Sha256, command.Sha256, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(hash, command.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The update does not match the signed release.");
    }
}
