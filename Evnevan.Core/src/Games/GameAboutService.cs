namespace Evnevan.Core.Games;

/// <summary>
/// A game's about page: its description and numbers from Roblox, and its links from the Evnevan
/// service when someone is signed in and the service is configured.
/// </summary>
public sealed class GameAboutService(RobloxPublicApi? api, GameLinksSource? links, CancellationToken lifetime, Func<bool> signedIn)
{
    /// <summary>The about answer; without the public client (fixture hosts) an empty one.</summary>
    public async Task<object> Get(string universeId, CancellationToken cancellation)
    {
        if (!GameIds.IsUniverseId(universeId))
        {
            throw new ArgumentException("Invalid universe id.", nameof(universeId));
        }
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, lifetime);
        var game = api is null ? null : (await api.GamesAsync([universeId], linked.Token)).FirstOrDefault();
        IReadOnlyList<GameLink>? found = null;
        if (game is not null && links is not null && signedIn())
        {
            found = await links(universeId, linked.Token);
        }
        return new
        {
            universeId,
            found = game is not null,
            name = game?.Name,
            creator = game?.Creator,
            description = game?.Description,
            playing = game?.Playing,
            visits = game?.Visits,
            favorites = game?.Favorites,
            maxPlayers = game?.MaxPlayers,
            created = game?.Created,
            updated = game?.Updated,
            genre = game?.Genre,
            links = found ?? [],
        };
    }
}
