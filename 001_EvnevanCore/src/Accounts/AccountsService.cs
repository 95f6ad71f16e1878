using Evnevan.Core.Avatar;

namespace Evnevan.Core.Accounts;

/// <summary>
/// The Roblox accounts the Player has signed into on this PC, as its logs show them: the one seen
/// last is the active account. Names are asked of Roblox for an account not yet named.
/// </summary>
public sealed class AccountsService
{
    private readonly AccountStore store;
    private readonly Func<IReadOnlyCollection<string>, CancellationToken, Task<IReadOnlyDictionary<string, RobloxUser>>>? names;
    private readonly CancellationToken lifetime;
    private readonly bool canSignIn;
    private readonly object gate = new();
    private AccountsState state;

    public AccountsService(string dataRoot,
        Func<IReadOnlyCollection<string>, CancellationToken, Task<IReadOnlyDictionary<string, RobloxUser>>>? names,
        CancellationToken lifetime, bool canSignIn = false)
    {
        store = new AccountStore(dataRoot);
        this.names = names;
        this.lifetime = lifetime;
        this.canSignIn = canSignIn;
        var read = store.Read();
        state = read.State;
        if (read.Upgraded || read.Dropped.Count > 0) Write(state);
    }

    /// <summary>Raised with the accounts whenever an account is seen, named, or announced.</summary>
    public event Action<AccountsList>? Changed;

    /// <summary>The account seen last, or null when none was ever seen.</summary>
    public ActiveAccount? Active
    {
        get
        {
            lock (gate) return Newest(state) is { } record ? new(record.UserId, record.Username, record.DisplayName) : null;
        }
    }

    /// <summary>Every account seen on this PC.</summary>
    public IReadOnlyCollection<string> KnownUserIds
    {
        get
        {
            lock (gate) return state.Accounts.Select(account => account.UserId).ToList();
        }
    }

    /// <summary>The accounts as the window shows them.</summary>
    public AccountsList List()
    {
        lock (gate)
        {
            var accounts = state.Accounts.OrderByDescending(account => account.LastSeenAt).Select(Shown).ToList();
            var active = Newest(state);
            return new AccountsList(accounts, active?.UserId ?? "", active is null ? null : Shown(active), canSignIn);
        }
    }

    /// <summary>The logs show an account playing at <paramref name="at"/>.</summary>
    public void Seen(string userId, DateTimeOffset at)
    {
        if (!AvatarRules.IsUserId(userId)) return;
        bool unnamed;
        lock (gate)
        {
            if (state.Removed.Any(entry => entry.UserId == userId && entry.RemovedAt >= at)) return;
            var old = state.Accounts.FirstOrDefault(account => account.UserId == userId);
            var record = old is null
                ? new AccountRecord(userId, "", "", "", at, at, null, null)
                : old with { LastSeenAt = old.LastSeenAt is { } last && last > at ? last : at };
            if (record == old) return;
            state = new AccountsState(state.Accounts.Where(account => account.UserId != userId).Append(record).ToList(),
                state.Removed.Where(entry => entry.UserId != userId).ToList());
            Write(state);
            unnamed = record.CheckedAt is null;
        }

        Announce();
        if (unnamed && names is not null) _ = NameAsync(userId);
    }

    /// <summary>Tells the listeners again, as when Pro or the sign-in changed.</summary>
    public void Announce() => Changed?.Invoke(List());

    private async Task NameAsync(string userId)
    {
        try
        {
            var found = await names!([userId], lifetime);
            if (!found.TryGetValue(userId, out var user)) return;
            lock (gate)
            {
                state = state with
                {
                    Accounts = state.Accounts.Select(account => account.UserId == userId
                        ? account with { Username = user.Username, DisplayName = user.DisplayName, CheckedAt = DateTimeOffset.UtcNow }
                        : account).ToList(),
                };
                Write(state);
            }

            Announce();
        }
        catch (Exception error) when (error is Games.RobloxApiException or IOException or UnauthorizedAccessException or OperationCanceledException)
        {
        }
    }

    private void Write(AccountsState value)
    {
        try
        {
            store.Write(value);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static AccountRecord? Newest(AccountsState state) =>
        state.Accounts.Where(account => account.LastSeenAt is not null).MaxBy(account => account.LastSeenAt);

    private static RobloxAccount Shown(AccountRecord record) => new(record.UserId, record.Username, record.DisplayName,
        record.HeadshotUrl, Stamp(record.FirstSeenAt), Stamp(record.LastSeenAt), Stamp(record.SignedInAt), false);

    private static string Stamp(DateTimeOffset? at) => at?.ToString("O") ?? "";
}
