/*
 * Keeps account records and removed-account entries in one versioned JSON file under a data root.
 * Read returns an empty result when the file is missing, unreadable or not valid JSON. Otherwise
 * it filters out invalid entries, reports their ids, and flags any version other than the current
 * one as upgraded. Write always stamps the current version and replaces the file only after the
 * full content sits in a temporary sibling.
 */
namespace Evnevan.Core.Accounts;

public sealed record AccountRecord(
    string UserId,
    string Username,
    string DisplayName,
    string HeadshotUrl,
    DateTimeOffset? FirstSeenAt,
    DateTimeOffset? LastSeenAt,
    DateTimeOffset? SignedInAt,
    DateTimeOffset? CheckedAt
)
{
    /// <summary>
    /// The earlier of FirstSeenAt and SignedInAt, or MinValue when neither is known.
    /// </summary>
    public DateTimeOffset Known => Earliest(FirstSeenAt, SignedInAt) ?? DateTimeOffset.MinValue;

    /// <summary>
    /// When both values are set, the smaller wins; otherwise whichever one is set is returned, or
    /// null if neither is.
    /// </summary>
    static DateTimeOffset? Earliest(DateTimeOffset? a, DateTimeOffset? b) =>
        a is { } x && b is { } y ? (x < y ? x : y) : a ?? b;
}

public sealed record RemovedAccount(string UserId, DateTimeOffset RemovedAt);

public sealed record AccountsState(IReadOnlyList<AccountRecord> Accounts, IReadOnlyList<RemovedAccount> Removed)
{
    public static readonly AccountsState Empty = new([], []);
}

public sealed record AccountsRead(AccountsState State, bool Upgraded, IReadOnlyList<string> Dropped)
{
    public static readonly AccountsRead Nothing = new(AccountsState.Empty, false, []);
}

public sealed record SignedInAccount(string UserId, DateTimeOffset? SignedInAt, bool Pro);

/// <summary>
/// The accounts file under the data root. Reading keeps only entries with a Roblox id and
/// reports those it dropped; a file of an older shape (no version) reads as upgraded.
/// </summary>
public sealed class AccountStore(string dataRoot)
{
    public const string FileName = "accounts.json";
    public const int Version = 1;

    private static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web);

    /// <summary>
    /// The root is resolved to a full path once, at construction, so a relative root depends on the
    /// working directory at that moment.
    /// </summary>
    private readonly string path = Path.Combine(Path.GetFullPath(dataRoot), FileName);

    public AccountsRead Read()
    {
        try
        {
            var file = System.Text.Json.JsonSerializer.Deserialize<StoredFile>(File.ReadAllBytes(path), Json);
            if (file is null) return AccountsRead.Nothing;
            // Duplicate ids keep only their first entry in file order; for example, two valid
            // records with the same id yield just the earlier one.
            var accounts = (file.Accounts ?? []).Where(Valid).GroupBy(account => account!.UserId).Select(group => group.First()!).ToList();
            // A null entry shows up in the dropped list as an empty string.
            var dropped = (file.Accounts ?? []).Where(account => !Valid(account)).Select(account => account?.UserId ?? "").ToList();
            var removed = (file.Removed ?? []).Where(entry => entry is not null && Avatar.AvatarRules.IsUserId(entry.UserId)).ToList();
            // A file with no version field deserializes the version as 0, so it reads as upgraded.
            return new AccountsRead(new AccountsState(accounts, removed!), file.Version != Version, dropped);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            return AccountsRead.Nothing;
        }
    }

    public void Write(AccountsState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The random suffix keeps concurrent writers from sharing one temporary file.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllBytes(temporary, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new StoredFile(Version, state.Accounts, state.Removed), Json));
        File.Move(temporary, path, overwrite: true);
    }

    private static bool Valid(AccountRecord? account) =>
        account is not null && Avatar.AvatarRules.IsUserId(account.UserId)
        && account.Username is not null && account.DisplayName is not null && account.HeadshotUrl is not null;

    private sealed record StoredFile(int Version, IReadOnlyList<AccountRecord?>? Accounts, IReadOnlyList<RemovedAccount?>? Removed);
}
