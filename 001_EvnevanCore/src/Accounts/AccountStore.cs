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
