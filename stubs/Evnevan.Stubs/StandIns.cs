using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace Evnevan.Stubs;

/// <summary>
/// The stand-ins for the outside servers, in one small web program on 127.0.0.1 and a free port.
/// Tests start it in-process and hand the clients <see cref="Handler"/>; the program
/// (<c>dotnet run --project stubs/Evnevan.Stubs</c>) prints its address and runs until stopped.
/// </summary>
public sealed class StandIns : IAsyncDisposable
{
    private readonly WebApplication app;
    private readonly ReleaseFeed releases;

    private StandIns(WebApplication app, Uri baseAddress, ReleaseFeed releases)
    {
        this.app = app;
        BaseAddress = baseAddress;
        this.releases = releases;
    }

    /// <summary>Where the stand-ins listen, <c>http://127.0.0.1:port/</c>.</summary>
    public Uri BaseAddress { get; }

    /// <summary>The address as an API origin takes it, <c>http://127.0.0.1:port</c>.</summary>
    public string Origin => BaseAddress.GetLeftPart(UriPartial.Authority);

    /// <summary>Starts every stand-in on 127.0.0.1 and a free port.</summary>
    public static async Task<StandIns> StartAsync(int port = 0)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var releases = ReleaseFeed.Map(app);
        Map(app);
        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features
            .Get<IServerAddressesFeature>()!.Addresses.First();
        return new StandIns(app, new Uri(address + "/"), releases);
    }

    /// <summary>
    /// One line a stand-in. Routes for an outside host say so with <c>RequireHost</c>: the
    /// handler keeps the host the client asked for in the Host header.
    /// </summary>
    private static void Map(WebApplication app)
    {
        TrelloStandIn.Map(app);
        EvnevanApiStandIn.Map(app);
        app.MapRobloxGames();
        app.MapRobloxMarket();
        app.MapRobloxPlayer();
        app.MapRobloxUsers();
    }

    /// <summary>
    /// A handler for a client of an outside host: each request goes to the stand-ins instead,
    /// with its path and query, and the host it was meant for in the Host header. A new one for
    /// each client, since a client disposes its handler.
    /// </summary>
    public HttpMessageHandler Handler() => new Redirect(BaseAddress, new SocketsHttpHandler
    {
        UseCookies = false,
        AllowAutoRedirect = false,
    });

    /// <summary>The release feed stand-in signs its feeds with this key, which a test makes.</summary>
    public void SignReleasesWith(string keyId, System.Security.Cryptography.RSA key) => releases.SignWith(keyId, key);

    /// <summary>The full path of a stand-in's data file.</summary>
    public static string DataFile(string name) => Path.Combine(AppContext.BaseDirectory, "data", name);

    public async ValueTask DisposeAsync()
    {
        await app.StopAsync();
        await app.DisposeAsync();
    }

    private sealed class Redirect(Uri target, HttpMessageHandler inner) : DelegatingHandler(inner)
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var asked = request.RequestUri!;
            if (asked.Host == target.Host && asked.Port == target.Port)
            {
                return await base.SendAsync(request, cancellationToken);
            }
            request.Headers.Host = asked.Authority;
            request.RequestUri = new Uri(target, asked.PathAndQuery);
            try
            {
                return await base.SendAsync(request, cancellationToken);
            }
            finally
            {
                // The client sees its own address again, as if the outside host had answered.
                request.RequestUri = asked;
            }
        }
    }
}
