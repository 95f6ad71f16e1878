using Evnevan.Core.Avatar;

namespace Evnevan.Core.Accounts;

/// <summary>
/// The Roblox accounts the Player has signed into on this PC, as its logs show them: the one seen
/// last is the active account, and the one signed in to Evnevan is recorded with when it signed in.
/// Names are asked of Roblox for an account not yet named.
/// </summary>
public sealed class AccountsService
{
    private readonly AccountStore store;
    private readonly Func<IReadOnlyCollection<string>, CancellationToken, Task<IReadOnlyDictionary<string, RobloxUser>>>? names;
    private readonly CancellationToken lifetime;
    private readonly bool canSignIn;
    private readonly Func<SignedInAccount?>? signedIn;
    private readonly object gate = new();
    private AccountsState state;

    public AccountsService(string dataRoot,
        Func<IReadOnlyCollection<string>, CancellationToken, Task<IReadOnlyDictionary<string, RobloxUser>>>? names,
        CancellationToken lifetime, bool canSignIn = false, Func<SignedInAccount?>? signedIn = null)
    {
        store = new AccountStore(dataRoot);
        this.names = names;
        this.lifetime = lifetime;
        this.canSignIn = canSignIn;
        this.signedIn = signedIn;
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
        var signed = signedIn?.Invoke();
        lock (gate)
        {
            var accounts = state.Accounts.OrderByDescending(account => account.LastSeenAt).Select(account => Shown(account, signed)).ToList();
            var active = Newest(state);
            return new AccountsList(accounts, active?.UserId ?? "", active is null ? null : Shown(active, signed), canSignIn);
        }
    }

    /// <summary>The logs show an account playing at <paramref name="at"/>.</summary>
    public void Seen(string userId, DateTimeOffset at)
    {
        if (AvatarRules.IsUserId(userId) && Keep(userId, at, old => old is null
                ? new AccountRecord(userId, "", "", "", at, at, null, null)
                : old with { FirstSeenAt = old.FirstSeenAt ?? at, LastSeenAt = old.LastSeenAt is { } last && last > at ? last : at }))
            Announce();
    }

    /// <summary>Tells the listeners again, as when Pro or the sign-in changed; a sign-in is recorded first.</summary>
    public void Announce()
    {
        if (signedIn?.Invoke() is { SignedInAt: { } at } account)
            Keep(account.UserId, at, old => (old ?? new AccountRecord(account.UserId, "", "", "", null, null, null, null)) with { SignedInAt = at });
        Changed?.Invoke(List());
    }

    /// <summary>Records what <paramref name="next"/> makes of the account, unless it was removed after <paramref name="at"/>; false when nothing changed.</summary>
    private bool Keep(string userId, DateTimeOffset at, Func<AccountRecord?, AccountRecord> next)
    {
        bool unnamed;
        lock (gate)
        {
            if (state.Removed.Any(entry => entry.UserId == userId && entry.RemovedAt >= at)) return false;
            var old = state.Accounts.FirstOrDefault(account => account.UserId == userId);
            var record = next(old);
            if (record == old) return false;
            state = new AccountsState(state.Accounts.Where(account => account.UserId != userId).Append(record).ToList(),
                state.Removed.Where(entry => entry.UserId != userId).ToList());
            Write(state);
            unnamed = record.CheckedAt is null;
        }

        if (unnamed && names is not null) _ = NameAsync(userId);
        return true;
    }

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

    private static RobloxAccount Shown(AccountRecord record, SignedInAccount? signed) => new(record.UserId, record.Username, record.DisplayName,
        record.HeadshotUrl, Stamp(record.FirstSeenAt), Stamp(record.LastSeenAt), Stamp(record.SignedInAt), signed?.UserId == record.UserId && signed.Pro);

    private static string Stamp(DateTimeOffset? at) => at?.ToString("O") ?? "";
}
